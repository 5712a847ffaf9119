/*
 * Draws an IMGUI radio panel and, on the server host, a moderation panel, and turns button presses
 * and slider drags into calls on the audio controller and the network service. HandleInput handles
 * the Y toggle and passes picked files to the network. DrawUI draws only while that toggle is on
 * and builds its styles on first use. Playback controls change the local audio first and then send
 * the new state, with seek and volume sends throttled. The file picker runs on its own thread and
 * returns the chosen path through a concurrent queue that HandleInput drains.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace CustomRadioFramework
{
    public class CustomRadioUI
    {
        private Plugin plugin;
        private CustomRadioNetworkService network;
        private CustomRadioAudioController audio;
        /// <summary>
        /// Holds paths chosen on the file dialog's thread until HandleInput sends them from the
        /// main thread. It is a concurrent queue because both threads use it.
        /// </summary>
        private ConcurrentQueue<string> pendingFiles = new ConcurrentQueue<string>();

        private bool showUI = false;
        private bool showRolesUI = false;
        /// <summary>
        /// Set before the picker thread starts and cleared by that thread when the dialog closes,
        /// so clicking again while it is open does nothing.
        /// </summary>
        private bool isDialogOpen = false;

        /// <summary>
        /// Time.realtimeSinceStartup of the last seek and volume sends, used to keep sends at least
        /// 0.1 seconds apart while a slider is dragged.
        /// </summary>
        private float lastSeekSendTime = 0f;
        private float lastVolumeSendTime = 0f;

        private GUIStyle windowStyle;
        private GUIStyle btnStyle;
        private GUIStyle labelStyle;
        private GUIStyle sliderTrackStyle;
        private GUIStyle sliderThumbStyle;
        /// <summary>
        /// Styles copy GUI.skin entries, which Unity exposes only during OnGUI, so they are built
        /// on the first DrawUI call rather than in the constructor. This flag makes that happen
        /// once.
        /// </summary>
        private bool stylesInitialized = false;

        /// <summary>
        /// Starts from the system language and flips with the RU/EN button. T chooses between its
        /// two strings by this flag.
        /// </summary>
        private bool isRu = false;
        /// <summary>
        /// Maps ClientId to a display name; only names found by reflection are stored.
        /// </summary>
        private Dictionary<int, string> _nameCache = new Dictionary<int, string>();

        public CustomRadioUI(Plugin plugin, CustomRadioNetworkService network, CustomRadioAudioController audio)
        {
            this.plugin = plugin;
            this.network = network;
            this.audio = audio;
            isRu = Application.systemLanguage == SystemLanguage.Russian || Application.systemLanguage == SystemLanguage.Ukrainian || Application.systemLanguage == SystemLanguage.Belarusian;
        }

        /// <summary>
        /// Returns the first argument when Russian is selected, otherwise the second. The caller
        /// always builds both strings.
        /// </summary>
        private string T(string ru, string en) => isRu ? ru : en;

        private void InitStyles()
        {
            if (stylesInitialized) return;
            windowStyle = new GUIStyle(GUI.skin.box);
            windowStyle.normal.background = MakeTex(2, 2, new Color(0.08f, 0.08f, 0.08f, 0.95f));
            windowStyle.normal.textColor = Color.white;
            windowStyle.alignment = TextAnchor.UpperCenter;
            windowStyle.fontStyle = FontStyle.Bold;
            windowStyle.fontSize = 14;

            btnStyle = new GUIStyle(GUI.skin.button);
            btnStyle.normal.background = MakeTex(2, 2, new Color(0.18f, 0.18f, 0.18f, 1f));
            btnStyle.hover.background = MakeTex(2, 2, new Color(0.35f, 0.35f, 0.35f, 1f));
            btnStyle.active.background = MakeTex(2, 2, new Color(0.50f, 0.50f, 0.50f, 1f));
            btnStyle.normal.textColor = Color.white;
            btnStyle.fontStyle = FontStyle.Bold;

            labelStyle = new GUIStyle(GUI.skin.label);
            labelStyle.normal.textColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            labelStyle.alignment = TextAnchor.MiddleCenter;
            labelStyle.fontSize = 13;

            sliderTrackStyle = new GUIStyle(GUI.skin.horizontalSlider);
            sliderTrackStyle.normal.background = MakeTex(2, 2, new Color(0.2f, 0.2f, 0.2f, 1f));
            sliderTrackStyle.fixedHeight = 6f;
            sliderThumbStyle = new GUIStyle(GUI.skin.horizontalSliderThumb);
            sliderThumbStyle.normal.background = MakeTex(2, 2, new Color(0.8f, 0.8f, 0.8f, 1f));
            sliderThumbStyle.hover.background = MakeTex(2, 2, Color.white);
            sliderThumbStyle.fixedWidth = 14f;
            sliderThumbStyle.fixedHeight = 14f;
            stylesInitialized = true;
        }

        /// <summary>
        /// Builds a texture of the given size filled with one colour, used as a flat style
        /// background. Apply uploads the pixels so the texture can be drawn.
        /// </summary>
        private Texture2D MakeTex(int width, int height, Color col)
        {
            Color[] pix = new Color[width * height];
            for (int i = 0; i < pix.Length; ++i) pix[i] = col;
            Texture2D result = new Texture2D(width, height);
            result.SetPixels(pix);
            result.Apply();
            return result;
        }

        /// <summary>
        /// Called each frame. Y shows or hides the panels, and EnsureRadioExists is called on every
        /// toggle, whether opening or closing.
        /// </summary>
        public void HandleInput()
        {
            if (Input.GetKeyDown(KeyCode.Y))
            {
                showUI = !showUI;
                audio.EnsureRadioExists();
            }
            // Sends at most one queued file per call, so several picks go out on successive
            // frames.
            if (pendingFiles.TryDequeue(out string file))
            {
                network.SendFile(file);
            }
        }

        /// <summary>
        /// Tries to read a display name by reflection from the player's first object and caches a
        /// name it finds; falls back to "Player #id" uncached, so a name that syncs later is shown.
        /// </summary>
        private string GetPlayerName(NetworkConnection conn)
        {
            if (_nameCache.TryGetValue(conn.ClientId, out string cachedName))
                return cachedName;

            // unnamed acts as a marker: if fallbackName still equals it after the search, no name
            // was found.
            string unnamed = string.Format("{0} #{1}", T("Игрок", "Player"), conn.ClientId);
            string fallbackName = unnamed;
            if (conn.FirstObject != null)
            {
                var behaviours = conn.FirstObject.GetComponentsInChildren<MonoBehaviour>();
                // Each candidate is tried as a property and then as a field, on every behaviour in
                // order. The first non-empty string without "(Clone)" wins. For example, a string
                // field playerName = "Rider" on client 3 gives "Rider (ID: 3)".
                string[] commonNames = new string[] { "Username", "Nickname", "PlayerName", "playerName", "nickName", "_username", "_nickname", "_playerName", "steamName", "SteamName" };
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                foreach (var b in behaviours)
                {
                    if (b == null) continue;
                    Type type = b.GetType();
                    // Engine and networking components are skipped, so only game-specific
                    // behaviours are searched.
                    if (type.Namespace != null && (type.Namespace.StartsWith("UnityEngine") || type.Namespace.StartsWith("FishNet"))) continue;

                    foreach (var name in commonNames)
                    {
                        var prop = type.GetProperty(name, flags);
                        if (prop != null && prop.PropertyType == typeof(string))
                        {
                            string val = (string)prop.GetValue(b);
                            if (!string.IsNullOrEmpty(val) && !val.Contains("(Clone)"))
                            {
                                fallbackName = string.Format("{0} (ID: {1})", val, conn.ClientId);
                                // This break leaves only the loop over candidate names; the check
                                // after that loop stops the loop over behaviours.
                                break;
                            }
                        }
                        var field = type.GetField(name, flags);
                        if (field != null && field.FieldType == typeof(string))
                        {
                            string val = (string)field.GetValue(b);
                            if (!string.IsNullOrEmpty(val) && !val.Contains("(Clone)"))
                            {
                                fallbackName = string.Format("{0} (ID: {1})", val, conn.ClientId);
                                break;
                            }
                        }
                    }
                    if (fallbackName != unnamed) break;
                }
            }
            // Not caching the fallback also keeps its text following the RU/EN switch.
            if (fallbackName != unnamed) _nameCache[conn.ClientId] = fallbackName;
            return fallbackName;
        }

        /// <summary>
        /// Draws every control at fixed screen coordinates on each IMGUI pass, and returns at once
        /// while the panel is hidden.
        /// </summary>
        public void DrawUI()
        {
            if (!showUI) return;
            InitStyles();
            // The server host and players marked as moderators can change playback. Everyone else
            // sees the same controls disabled.
            bool canControl = InstanceFinder.IsServerStarted || network.IsLocalModerator;

            // --- Окно игрока ---
            GUI.Box(new Rect(20, 20, 320, 200), "\nC U S T O M   R A D I O", windowStyle);

            string langBtn = isRu ? "RU" : "EN";
            if (GUI.Button(new Rect(285, 25, 45, 20), langBtn, btnStyle)) isRu = !isRu;

            // UploadProgress above zero means an upload is running. The button then shows the
            // percentage and ignores clicks; for example, 0.374 shows 37%.
            string uploadText = network.UploadProgress > 0f ? T($"Отправка... {Mathf.RoundToInt(network.UploadProgress * 100)}%", $"Uploading... {Mathf.RoundToInt(network.UploadProgress * 100)}%") : T("Загрузить MP3 на сервер", "Upload MP3 to Server");
            if (GUI.Button(new Rect(40, 55, 280, 25), uploadText, btnStyle) && network.UploadProgress == 0f)
            {
                OpenWindowsExplorerSafe();
            }

            // While a download runs, a progress line replaces the whole playback block.
            if (network.DownloadProgress > 0f)
            {
                GUI.Label(new Rect(40, 110, 280, 20), T($"⬇ Скачивание трека... {Mathf.RoundToInt(network.DownloadProgress * 100)}%", $"⬇ Downloading track... {Mathf.RoundToInt(network.DownloadProgress * 100)}%"), labelStyle);
            }
            else if (audio.Source != null && audio.Source.clip != null)
            {
                string timeText = FormatTime(audio.Source.time) + "  /  " + FormatTime(audio.Source.clip.length);
                GUI.Label(new Rect(40, 85, 280, 20), timeText, labelStyle);

                GUI.enabled = canControl;
                // GUI.changed is reset right before each slider, so the check after it reflects
                // only that slider.
                GUI.changed = false;

                float newSeekValue = GUI.HorizontalSlider(new Rect(40, 105, 280, 15), audio.Source.time, 0f, audio.Source.clip.length, sliderTrackStyle, sliderThumbStyle);

                if (GUI.changed && canControl)
                {
                    // Seeking applies locally on every change; only the network send is throttled.
                    audio.Source.time = newSeekValue;
                    Plugin.LocalIgnoreNetworkTime = Time.realtimeSinceStartup;
                    // With 0.1 s spacing, a continuous drag sends about ten updates per second.
                    if (Time.realtimeSinceStartup - lastSeekSendTime > 0.1f)
                    {
                        lastSeekSendTime = Time.realtimeSinceStartup;
                        network.SendControl(audio.IsPaused, newSeekValue);
                    }
                }

                if (GUI.Button(new Rect(100, 130, 45, 25), "<<", btnStyle) && canControl)
                {
                    // Skips back 15 seconds, clamped at zero: from 10 s it goes to 0.
                    float newPos = Mathf.Max(0f, audio.Source.time - 15f);
                    audio.Source.time = newPos;
                    Plugin.LocalIgnoreNetworkTime = Time.realtimeSinceStartup;
                    network.SendControl(audio.IsPaused, newPos);
                }
                string pp = audio.IsPaused ? "Play" : "Pause";
                if (GUI.Button(new Rect(155, 130, 50, 25), pp, btnStyle) && canControl)
                {
                    // The toggled paused state and the current time go to the audio controller and
                    // to the network.
                    bool paused = !audio.IsPaused;
                    audio.ApplyControlState(paused, audio.Source.time);
                    Plugin.LocalIgnoreNetworkTime = Time.realtimeSinceStartup;
                    network.SendControl(paused, audio.Source.time);
                }
                if (GUI.Button(new Rect(215, 130, 45, 25), ">>", btnStyle) && canControl)
                {
                    // Clamped to the clip length: at 170 s on a 180 s clip it goes to 180.
                    float newPos = Mathf.Min(audio.Source.clip.length, audio.Source.time + 15f);
                    audio.Source.time = newPos;
                    Plugin.LocalIgnoreNetworkTime = Time.realtimeSinceStartup;
                    network.SendControl(audio.IsPaused, newPos);
                }

                GUI.Label(new Rect(40, 165, 70, 20), $"Vol: {Mathf.RoundToInt(audio.CurrentVolume * 100)}%", labelStyle);
                GUI.changed = false;

                float newVol = GUI.HorizontalSlider(new Rect(110, 170, 210, 15), audio.CurrentVolume, 0f, 1f, sliderTrackStyle, sliderThumbStyle);
                // Volume uses the same pattern as seeking: apply at once, send at most every 0.1
                // s.
                if (GUI.changed && canControl)
                {
                    audio.ApplyVolume(newVol);
                    Plugin.LocalIgnoreNetworkTime = Time.realtimeSinceStartup;
                    if (Time.realtimeSinceStartup - lastVolumeSendTime > 0.1f)
                    {
                        lastVolumeSendTime = Time.realtimeSinceStartup;
                        network.SendVolume(newVol);
                    }
                }
                // Restores GUI.enabled so controls drawn afterwards are not left disabled.
                GUI.enabled = true;
            }

            // --- Окно модератора ---
            if (InstanceFinder.IsServerStarted)
            {
                GUI.Box(new Rect(360, 20, 320, 290), "\n" + T("М О Д Е Р А Ц И Я   ( Х О С Т )", "M O D E R A T I O N   ( H O S T )"), windowStyle);

                string rBtn = showRolesUI ? T("Вернуться к трекам", "Back to tracks") : T("Игроки и роли", "Players & Roles");
                if (GUI.Button(new Rect(380, 55, 280, 25), rBtn, btnStyle)) showRolesUI = !showRolesUI;

                if (showRolesUI)
                {
                    int rY = 90;
                    GUI.Label(new Rect(380, rY, 280, 20), T("Выдача прав на управление радио:", "Radio management permissions:"), labelStyle);
                    rY += 25;
                    foreach (var client in InstanceFinder.ServerManager.Clients.Values)
                    {
                        // The host's own connection is left out of the role list.
                        if (client == InstanceFinder.ClientManager.Connection) continue;
                        string pName = GetPlayerName(client);
                        bool isMod = network.ServerModerators.Contains(client.ClientId);
                        bool newIsMod = GUI.Toggle(new Rect(380, rY, 280, 20), isMod, " " + pName + " - " + T("Модератор", "Mod"));
                        // ToggleModerator is called only when a checkbox actually changes state.
                        if (newIsMod != isMod) network.ToggleModerator(client.ClientId, newIsMod);
                        rY += 25;
                    }
                }
                else
                {
                    var queue = network.GetModerationQueue();
                    if (queue.Count == 0)
                    {
                        GUI.Label(new Rect(370, 90, 300, 30), T("Очередь треков пуста", "Track queue is empty"), labelStyle);
                        // Returning here also skips the preview controls below for this frame.
                        return;
                    }

                    int y = 90;
                    // Shows at most the first three queued tracks, 35 pixels apart.
                    for (int i = 0; i < Mathf.Min(queue.Count, 3); i++)
                    {
                        var track = queue[i];
                        GUI.Label(new Rect(370, y, 120, 25), $"{T("Трек", "Track")} #{track.TrackId}", labelStyle);
                        if (GUI.Button(new Rect(490, y, 55, 25), T("Слушать", "Preview"), btnStyle)) audio.PlayPreview(track.Path);

                        // The preview volume, or 0.5 when there is no preview source, is passed to
                        // ApproveTrack as the starting volume.
                        float initialVolume = audio.PreviewSource != null ? audio.PreviewSource.volume : 0.5f;
                        // Approving or deleting a track stops any preview first.
                        if (GUI.Button(new Rect(555, y, 40, 25), "OK", btnStyle)) { audio.StopPreview(); network.ApproveTrack(track, initialVolume); }
                        if (GUI.Button(new Rect(605, y, 40, 25), "Del", btnStyle)) { audio.StopPreview(); network.DenyTrack(track); }
                        y += 35;
                    }

                    // These controls act only on the local preview source; nothing here is sent
                    // over the network.
                    if (audio.PreviewSource != null && audio.PreviewSource.clip != null)
                    {
                        GUI.Label(new Rect(380, 195, 280, 20), T("Настройка перед запуском у всех:", "Settings before playing for everyone:"), labelStyle);
                        string prevPP = audio.PreviewSource.isPlaying ? "Pause" : "Play";
                        if (GUI.Button(new Rect(380, 215, 60, 20), prevPP, btnStyle))
                        {
                            if (audio.PreviewSource.isPlaying) audio.PreviewSource.Pause();
                            else audio.PreviewSource.Play();
                        }

                        GUI.changed = false;
                        float seek = GUI.HorizontalSlider(new Rect(450, 218, 210, 15), audio.PreviewSource.time, 0f, audio.PreviewSource.clip.length, sliderTrackStyle, sliderThumbStyle);
                        if (GUI.changed) audio.PreviewSource.time = seek;

                        GUI.Label(new Rect(380, 245, 60, 20), $"Vol: {Mathf.RoundToInt(audio.PreviewSource.volume * 100)}%", labelStyle);
                        GUI.changed = false;
                        float vol = GUI.HorizontalSlider(new Rect(450, 248, 210, 15), audio.PreviewSource.volume, 0f, 1f, sliderTrackStyle, sliderThumbStyle);
                        if (GUI.changed) audio.PreviewSource.volume = vol;
                    }
                }
            }
        }

        /// <summary>
        /// Splits seconds into zero-padded minutes and seconds and drops fractions: 125.7 gives
        /// 02:05.
        /// </summary>
        private string FormatTime(float timeInSeconds)
        {
            int mins = Mathf.FloorToInt(timeInSeconds / 60);
            int secs = Mathf.FloorToInt(timeInSeconds % 60);
            return string.Format("{0:00}:{1:00}", mins, secs);
        }

        /// <summary>
        /// Opens the native open-file dialog on a separate thread, so the game loop keeps running
        /// while the dialog is shown.
        /// </summary>
        private void OpenWindowsExplorerSafe()
        {
            if (isDialogOpen) return;
            isDialogOpen = true;

            Thread thread = new Thread(() =>
            {
                OpenFileName ofn = new OpenFileName();
                ofn.structSize = Marshal.SizeOf(ofn);
                ofn.filter = "MP3 Files (*.mp3)\0*.mp3\0";
                // A 1024-character buffer of NUL characters that the dialog fills. maxFile tells
                // the dialog the buffer size, and TrimEnd strips the unused tail.
                ofn.file = new String(new char[1024]);
                ofn.maxFile = ofn.file.Length;
                ofn.title = T("Выберите песню для радио", "Select a song for the radio");
                ofn.flags = 0x00080000 | 0x00001000 | 0x00000008;

                // A chosen path is only queued here; HandleInput sends it from the main thread.
                if (LocalDialog.GetOpenFileName(ofn))
                {
                    pendingFiles.Enqueue(ofn.file.TrimEnd('\0'));
                }

                // Cleared whether or not a file was chosen.
                isDialogOpen = false;
            });
            thread.Start();
        }
    }
}
