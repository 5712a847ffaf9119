// Stand-in for UnityEngine.Networking: a request for a local file:// audio clip, decoded on a
// worker thread with NLayer so the clip gets the file's real length; a file NLayer rejects fails.
using System;
using System.Threading.Tasks;
using NLayer;

namespace UnityEngine
{
    public enum AudioType { MPEG }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;
        public override bool isDone => task.IsCompleted;
    }

    public class DownloadHandlerAudioClip
    {
        internal AudioClip clip;
        public static AudioClip GetContent(UnityWebRequest www) => www.downloadHandler.clip;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandlerAudioClip downloadHandler = new DownloadHandlerAudioClip();
        internal string uri;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            return new UnityWebRequestAsyncOperation { task = Task.Run(Load) };
        }

        private void Load()
        {
            string path = uri.StartsWith("file://") ? uri.Substring("file://".Length) : uri;
            try
            {
                using (MpegFile mp3 = new MpegFile(path))
                {
                    float[] buffer = new float[16384];
                    long samples = 0;
                    int read;
                    while ((read = mp3.ReadSamples(buffer, 0, buffer.Length)) > 0) samples += read;
                    if (samples == 0) throw new InvalidOperationException("no audio frames");
                    downloadHandler.clip = new AudioClip { name = path, length = (float)samples / mp3.Channels / mp3.SampleRate };
                }
                result = Result.Success;
            }
            catch (Exception e)
            {
                error = e.Message;
                result = e is System.IO.IOException ? Result.ConnectionError : Result.DataProcessingError;
            }
        }

        /// <summary>
        /// Does nothing here; Unity's Dispose frees the request's native resources and its
        /// handlers.
        /// </summary>
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audio type is ignored, and every file goes through the one MP3 decoder; Unity picks
        /// the decoder by the audio type.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest { uri = uri };
    }
}
