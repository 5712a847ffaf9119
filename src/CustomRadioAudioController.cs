/*
 * Plays radio tracks from local MP3 files through one GameObject, created on first use, that holds
 * two AudioSources: Source for the track every player hears and PreviewSource for a local preview.
 * PlayMain and PlayPreview each start a coroutine on the plug-in that loads the file into a clip
 * and puts it in the chosen source. ApplyControlState and ApplyVolume act on Source alone.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace CustomRadioFramework
{
    /// <summary>
    /// Owns the radio's GameObject with two sources: the shared track everyone hears, and the
    /// host's local preview of a queued track.
    /// </summary>
    public class CustomRadioAudioController
    {
        private Plugin plugin;
        private GameObject radioObject;

        public AudioSource Source;
        public AudioSource PreviewSource;
        public bool IsPaused = false;
        /// <summary>
        /// Recorded even before the sources exist, so EnsureRadioExists gives both sources the last
        /// applied volume; after that, ApplyVolume changes only Source.
        /// </summary>
        public float CurrentVolume = 0.5f;

        public CustomRadioAudioController(Plugin plugin)
        {
            this.plugin = plugin;
        }

        public void EnsureRadioExists()
        {
            if (radioObject != null) return;
            radioObject = new GameObject("CustomRadio");
            Source = radioObject.AddComponent<AudioSource>();
            Source.volume = CurrentVolume;
            PreviewSource = radioObject.AddComponent<AudioSource>();
            PreviewSource.volume = CurrentVolume;
        }

        public void PlayMain(string path) => plugin.StartCoroutine(LoadAndPlay(path, false));

        public void PlayPreview(string path) => plugin.StartCoroutine(LoadAndPlay(path, true));

        public void StopPreview()
        {
            if (PreviewSource != null) PreviewSource.Stop();
        }

        public void ApplyControlState(bool isPaused, float time)
        {
            IsPaused = isPaused;
            // With no source or clip yet, only IsPaused is kept; the time position is dropped, not
            // applied later.
            if (Source == null || Source.clip == null) return;
            if (isPaused) Source.Pause();
            else Source.Play();
            // The time is clamped to the clip, so 200 s on a 180 s clip seeks to 180.
            Source.time = Mathf.Clamp(time, 0f, Source.clip.length);
        }

        public void ApplyVolume(float volume)
        {
            CurrentVolume = volume;
            if (Source != null) Source.volume = volume;
        }

        private IEnumerator LoadAndPlay(string path, bool preview)
        {
            EnsureRadioExists();
            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.MPEG))
            {
                yield return www.SendWebRequest();
                if (www.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("[CustomRadio] Could not load " + path + ": " + www.error);
                    yield break;
                }
                // A failed load returns above and leaves both sources as they were; a new main
                // track clears IsPaused because it starts playing.
                AudioSource target = preview ? PreviewSource : Source;
                target.Stop();
                target.clip = DownloadHandlerAudioClip.GetContent(www);
                target.Play();
                if (!preview) IsPaused = false;
            }
        }
    }
}
