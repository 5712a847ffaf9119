using System.Runtime.InteropServices;

namespace CustomRadioFramework
{
    /// <summary>
    /// The Windows open-file dialog; it blocks until the user picks a file or cancels.
    /// </summary>
    public class LocalDialog
    {
        [DllImport("Comdlg32.dll", SetLastError = true, ThrowOnUnmappableChar = true, CharSet = CharSet.Auto)]
        public static extern bool GetOpenFileName([In, Out] OpenFileName ofn);
    }
}
