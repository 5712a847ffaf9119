// Stand-in for UnityEngine: only the members the plug-in calls, plus the player loop, key presses
// and clicks that the host program (example/, tests/) drives. It draws nothing and plays no sound.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>Destroys at once: a GameObject's behaviours get OnDestroy and leave the player loop.</summary>
        public static void Destroy(Object obj)
        {
            // Unity defers destruction to the end of the current frame; here, OnDestroy runs
            // before Destroy returns.
            if (obj is GameObject go) foreach (Component c in go.components.ToArray()) Destroy(c);
            else if (obj is MonoBehaviour b && PlayerLoop.Behaviours.Remove(b)) PlayerLoop.Call(b, "OnDestroy");
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public GameObject(string name = "GameObject") { this.name = name; }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this, name = name };
            components.Add(c);
            if (c is MonoBehaviour b)
            {
                PlayerLoop.Behaviours.Add(b);
                // Only Awake runs here; Unity also calls OnEnable now and Start before the
                // behaviour's first Update.
                PlayerLoop.Call(b, "Awake");
            }
            return c;
        }

        /// <summary>This stand-in has no hierarchy, so an object's children are none.</summary>
        public T[] GetComponentsInChildren<T>() => components.FindAll(c => c is T).ConvertAll(c => (T)(object)c).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class Coroutine { internal IEnumerator routine; internal MonoBehaviour owner; }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine co = new Coroutine { routine = routine, owner = this };
            // As in Unity, the coroutine runs at once up to its first yield.
            if (PlayerLoop.Step(co)) PlayerLoop.Coroutines.Add(co);
            return co;
        }
    }

    /// <summary>The frame the host ticks: Update of every behaviour, then coroutines, then one OnGUI pass.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        public static void Tick()
        {
            Input.NextFrame();
            // Only Update runs in this stub; Unity also calls FixedUpdate and LateUpdate for each
            // behaviour.
            foreach (MonoBehaviour b in Behaviours.ToArray()) if (Behaviours.Contains(b)) Call(b, "Update");
            foreach (Coroutine co in Coroutines.ToArray())
                if (!Behaviours.Contains(co.owner) || !Step(co)) Coroutines.Remove(co);
            GUI.BeginPass();
            // One OnGUI call per frame here; Unity calls OnGUI at least twice a frame, for layout
            // and repaint, and again for each input event.
            foreach (MonoBehaviour b in Behaviours.ToArray()) if (Behaviours.Contains(b)) Call(b, "OnGUI");
            GUI.EndPass();
        }

        /// <summary>Destroys every behaviour and clears input, so a test starts from a new game.</summary>
        public static void Reset()
        {
            foreach (MonoBehaviour b in Behaviours.ToArray()) Object.Destroy(b);
            Coroutines.Clear();
            Input.NextFrame(); Input.NextFrame();
            GUI.Reset();
        }

        /// <summary>Resumes a coroutine unless it waits on an unfinished operation; false once it ends.</summary>
        internal static bool Step(Coroutine co)
        {
            if (co.routine.Current is AsyncOperation op && !op.isDone) return true;
            return co.routine.MoveNext();
        }

        internal static void Call(MonoBehaviour b, string method)
        {
            MethodInfo m = b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException.ToString()); }
        }
    }

    public class AsyncOperation { public virtual bool isDone { get; } }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static float shift;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds + shift;
        /// <summary>For tests: moves the clock forward.</summary>
        public static void Advance(float seconds) => shift += seconds;
    }

    /// <summary>
    /// Only five languages here; Unity's SystemLanguage has a value for many more.
    /// </summary>
    public enum SystemLanguage { English, Russian, Ukrainian, Belarusian, Unknown }

    public static class Application
    {
        private static string cachePath;

        /// <summary>A folder per process, so two games on one machine never share files.</summary>
        public static string temporaryCachePath
        {
            get
            {
                // Each process gets its own folder in this stub; Unity gives one folder per
                // application, shared by every running copy.
                if (cachePath == null)
                    cachePath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CustomRadioGame", Process.GetCurrentProcess().Id.ToString())).FullName;
                return cachePath;
            }
        }

        public static SystemLanguage systemLanguage
        {
            get
            {
                string lang = Environment.GetEnvironmentVariable("LANG");
                // Reads the LANG variable, then falls back to the current UI culture; Unity asks
                // the operating system for its language.
                if (string.IsNullOrEmpty(lang) || lang == "C" || lang == "POSIX") lang = CultureInfo.CurrentUICulture.Name;
                switch (lang.Length >= 2 ? lang.Substring(0, 2) : lang)
                {
                    case "ru": return SystemLanguage.Russian;
                    case "uk": return SystemLanguage.Ukrainian;
                    case "be": return SystemLanguage.Belarusian;
                    case "en": return SystemLanguage.English;
                    default: return SystemLanguage.Unknown;
                }
            }
        }
    }

    public static class Mathf
    {
        public static int Abs(int value) => Math.Abs(value);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();
        /// <summary>Max is exclusive, as in Unity's int overload.</summary>
        public static int Range(int min, int max) { lock (random) return random.Next(min, max); }
    }

    /// <summary>
    /// Only Y in this stub, so parsing any other key name fails; Unity's KeyCode has a value for
    /// every key.
    /// </summary>
    public enum KeyCode { Y }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static HashSet<KeyCode> down = new HashSet<KeyCode>();

        /// <summary>For the host: the key counts as pressed in the next frame.</summary>
        public static void Press(KeyCode key) { lock (pressed) pressed.Add(key); }
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        internal static void NextFrame()
        {
            lock (pressed) { down = new HashSet<KeyCode>(pressed); pressed.Clear(); }
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(float px, float py) => px >= x && px < x + width && py >= y && py < y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public class Texture2D : Object
    {
        private Color[] pixels;
        public Texture2D(int width, int height) { pixels = new Color[width * height]; }
        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }
        /// <summary>
        /// Does nothing in this stub; Unity's Apply uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public enum TextAnchor { UpperCenter, MiddleCenter }
    public enum FontStyle { Normal, Bold }

    public class GUIStyleState { public Texture2D background; public Color textColor; }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public int fontSize;
        public float fixedWidth, fixedHeight;
        public GUIStyle() { }
        /// <summary>
        /// Copies only these five fields, so the normal, hover and active states start empty;
        /// Unity's copy constructor copies the whole style, including the states.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle(), button = new GUIStyle(), label = new GUIStyle();
        public GUIStyle horizontalSlider = new GUIStyle(), horizontalSliderThumb = new GUIStyle();
    }

    /// <summary>
    /// Draws nothing: each pass records its controls, and a click the host gives is applied to the
    /// first enabled control under the point in the next pass.
    /// </summary>
    public static class GUI
    {
        public static bool enabled = true;
        public static bool changed;
        public static GUISkin skin = new GUISkin();

        private static readonly object sync = new object();
        private static float[] pendingClick, click;
        private static List<string> drawing = new List<string>();
        private static List<string> lastPass = new List<string>();

        /// <summary>For the host: a click at a screen point, applied in the next pass.</summary>
        public static void Click(float x, float y) { lock (sync) pendingClick = new[] { x, y }; }

        /// <summary>What the last pass drew, one control a line.</summary>
        public static string Screen()
        {
            lock (sync) return string.Join("\n", lastPass) + (lastPass.Count > 0 ? "\n" : "") + "--";
        }

        internal static void BeginPass()
        {
            lock (sync) { click = pendingClick; pendingClick = null; }
            drawing = new List<string>();
            enabled = true;
        }

        internal static void EndPass() { lock (sync) { lastPass = drawing; click = null; } }
        internal static void Reset() { lock (sync) { pendingClick = click = null; lastPass = new List<string>(); } }

        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", position, text, null);
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text, null);

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record("Button", position, text, null);
            return TakeClick(position) != null;
        }

        public static bool Toggle(Rect position, bool value, string text)
        {
            if (TakeClick(position) != null) value = !value;
            Record("Toggle", position, text, value ? "on" : "off");
            return value;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            float? x = TakeClick(position);
            if (x != null) value = leftValue + Mathf.Clamp((x.Value - position.x) / position.width, 0f, 1f) * (rightValue - leftValue);
            Record("Slider", position, "", value.ToString("0.###", CultureInfo.InvariantCulture));
            return value;
        }

        private static float? TakeClick(Rect position)
        {
            if (click == null || !enabled || !position.Contains(click[0], click[1])) return null;
            float x = click[0];
            click = null;
            changed = true;
            return x;
        }

        private static void Record(string kind, Rect r, string text, string value)
        {
            StringBuilder line = new StringBuilder();
            line.AppendFormat(CultureInfo.InvariantCulture, "{0} {1},{2} {3}x{4} \"{5}\"", kind, r.x, r.y, r.width, r.height, text.Replace("\n", "\\n"));
            if (value != null) line.Append(' ').Append(value);
            if (!enabled) line.Append(" disabled");
            drawing.Add(line.ToString());
        }
    }

    public class AudioClip : Object
    {
        public float length;
    }

    /// <summary>No sound: while playing, the position runs with real time until the clip's end.</summary>
    public class AudioSource : Component
    {
        public AudioClip clip;
        public float volume = 1f;
        private bool playing;
        private float position, startedAt;

        public bool isPlaying { get { Advance(); return playing; } }

        public float time
        {
            get { Advance(); return playing ? position + Time.realtimeSinceStartup - startedAt : position; }
            set { position = Mathf.Clamp(value, 0f, clip != null ? clip.length : 0f); startedAt = Time.realtimeSinceStartup; }
        }

        /// <summary>Plays from the current position; after the clip's end, from the start.</summary>
        public void Play()
        {
            // A source that is already playing is left alone in this stub; Unity's Play restarts
            // the clip.
            if (clip == null || isPlaying) return;
            playing = true;
            startedAt = Time.realtimeSinceStartup;
        }

        public void Pause() { position = time; playing = false; }
        public void Stop() { playing = false; position = 0f; }

        private void Advance()
        {
            if (playing && clip != null && position + Time.realtimeSinceStartup - startedAt >= clip.length) { playing = false; position = 0f; }
        }
    }
}
