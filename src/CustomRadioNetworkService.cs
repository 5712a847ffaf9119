/*
 * Moves audio files through a FishNet server in fixed-size chunks, in two stages. A client reads a
 * local file and sends it to the server at a throttled rate. The server assembles the chunks into
 * a temp file and, once complete, parks it in a moderation queue. Approving a queued track streams
 * it back out to every client, and each client reassembles it and hands the finished file to the
 * audio controller. Pause/seek and volume messages are relayed by the server only for the host
 * connection or moderator ids, and the moderator list is rebroadcast whenever it changes or a
 * client connects. RegisterCallbacks installs the serializers and handlers, so it has to run
 * before any of this traffic, and ProcessTimeouts is meant to be polled to drop stalled transfers.
 */
#pragma warning disable CS0618 // Suppress obsolete warnings for FishNet ServerManager.Broadcast
using BepInEx;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Server;
using FishNet.Serializing;
using FishNet.Transporting; // Contains Channel
using FishNet.Object;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking; // For UnityWebRequest/DownloadHandlerFile

namespace CustomRadioFramework
{
    public class CustomRadioNetworkService
    {
        /// <summary>
        /// Both senders cut files at this size and both receivers seek to chunkIndex * CHUNK_SIZE,
        /// so every side must agree on it or chunks land at wrong offsets; 12288 bytes is 12 KiB.
        /// </summary>
        public const int CHUNK_SIZE = 12288;
        
        // Target data rate (200 KB/s)
        private const float TARGET_BPS = 200.0f * 1024f;

        // Inactivity window before a partial transfer is dropped
        private const float DOWNLOAD_TIMEOUT = 120f;
        /// <summary>
        /// 15728640 is 15 * 1024 * 1024 bytes, which is 1280 chunks of 12288; MAX_CHUNKS of 2000 is
        /// the receive-side ceiling on any announced totalChunks and sits above that.
        /// </summary>
        private const int MAX_FILE_SIZE = 15728640;
        private const int MAX_CHUNKS = 2000;

        private Plugin plugin;
        private CustomRadioAudioController audio;
        private bool isRegistered;
        /// <summary>
        /// The lambda is stored so UnregisterCallbacks can remove this exact delegate instance;
        /// building a fresh lambda there would not unsubscribe anything.
        /// </summary>
        private Action<NetworkConnection, RemoteConnectionStateArgs> onRemoteConnectionState;

        // Active networking dictionaries
        private Dictionary<int, DownloadContext> activeDownloads = new Dictionary<int, DownloadContext>();
        /// <summary>
        /// activeUploads holds partial files the server is assembling from clients, and
        /// activeDownloads holds partial files a client is assembling from the server. Both are
        /// keyed by the absolute track id.
        /// </summary>
        private Dictionary<int, DownloadContext> activeUploads = new Dictionary<int, DownloadContext>();
        
        // Moderation Queue Isolation
        public class PendingTrack { public int TrackId; public string Path; }
        /// <summary>
        /// Server-side list of fully uploaded tracks awaiting ApproveTrack or DenyTrack; the upload
        /// handler refuses to grow it past 10 entries.
        /// </summary>
        private List<PendingTrack> moderationQueue = new List<PendingTrack>();
        /// <summary>
        /// Client ids granted moderation on the server. Changing it directly rather than through
        /// ToggleModerator skips the role broadcast.
        /// </summary>
        public HashSet<int> ServerModerators = new HashSet<int>();
        
        // Client states
        public bool IsLocalModerator = false;
        /// <summary>
        /// Fraction from 0 to 1 of this client's own upload; 0 means no upload in progress, and a
        /// running upload never shows less than 0.01.
        /// </summary>
        public float UploadProgress = 0f;
        public float DownloadProgress = 0f;

        public CustomRadioNetworkService(Plugin plugin, CustomRadioAudioController audio)
        {
            this.plugin = plugin;
            this.audio = audio;
        }

        /// <summary>
        /// Returns the live list rather than a copy, so removing entries from the result changes
        /// the queue itself.
        /// </summary>
        public List<PendingTrack> GetModerationQueue() { return moderationQueue; }

        /// <summary>
        /// Guarded by isRegistered so repeated calls do not register handlers twice. The server
        /// handlers pass true for FishNet's requireAuthentication, so broadcasts from
        /// unauthenticated connections are not delivered to them.
        /// </summary>
        public void RegisterCallbacks()
        {
            if (isRegistered) return;

            // Each message type gets an explicit writer and reader from CustomSerializers, which
            // FishNet uses whenever that type is broadcast or received.
            GenericWriter<RadioUploadChunkMsg>.SetWrite((writer, val) => CustomSerializers.WriteUploadChunk(writer, val));
            GenericReader<RadioUploadChunkMsg>.SetRead((reader) => CustomSerializers.ReadUploadChunk(reader));

            GenericWriter<RadioPlayChunkMsg>.SetWrite((writer, val) => CustomSerializers.WritePlayChunk(writer, val));
            GenericReader<RadioPlayChunkMsg>.SetRead((reader) => CustomSerializers.ReadPlayChunk(reader));

            GenericWriter<RadioControlMsg>.SetWrite((writer, val) => CustomSerializers.WriteControl(writer, val));
            GenericReader<RadioControlMsg>.SetRead((reader) => CustomSerializers.ReadControl(reader));

            GenericWriter<RadioVolumeMsg>.SetWrite((writer, val) => CustomSerializers.WriteVolume(writer, val));
            GenericReader<RadioVolumeMsg>.SetRead((reader) => CustomSerializers.ReadVolume(reader));

            GenericWriter<SyncRolesMsg>.SetWrite((writer, val) => CustomSerializers.WriteSyncRoles(writer, val));
            GenericReader<SyncRolesMsg>.SetRead((reader) => CustomSerializers.ReadSyncRoles(reader));

            InstanceFinder.ClientManager.RegisterBroadcast<RadioPlayChunkMsg>(OnClientReceivePlayChunk);
            InstanceFinder.ClientManager.RegisterBroadcast<RadioControlMsg>(OnClientReceiveControl);
            InstanceFinder.ClientManager.RegisterBroadcast<RadioVolumeMsg>(OnClientReceiveVolume);
            InstanceFinder.ClientManager.RegisterBroadcast<SyncRolesMsg>(OnClientReceiveRoles);

            InstanceFinder.ServerManager.RegisterBroadcast<RadioUploadChunkMsg>(OnServerReceiveUploadChunk, true);
            InstanceFinder.ServerManager.RegisterBroadcast<RadioControlMsg>(OnServerReceiveControl, true);
            InstanceFinder.ServerManager.RegisterBroadcast<RadioVolumeMsg>(OnServerReceiveVolume, true);
            
            // A newly connected client gets the current moderator list through a full rebroadcast.
            // A disconnecting client is removed from the moderator set, and ToggleModerator then
            // rebroadcasts the list.
            onRemoteConnectionState = (conn, args) => 
            {
                if (args.ConnectionState == FishNet.Transporting.RemoteConnectionState.Started) BroadcastRoles();
                else if (args.ConnectionState == FishNet.Transporting.RemoteConnectionState.Stopped) ToggleModerator(conn.ClientId, false);
            };
            InstanceFinder.ServerManager.OnRemoteConnectionState += onRemoteConnectionState;

            isRegistered = true;
        }

        /// <summary>
        /// Each manager is checked on its own, so one side is still unregistered when the other is
        /// null, and isRegistered is cleared either way.
        /// </summary>
        public void UnregisterCallbacks()
        {
            if (!isRegistered) return;

            if (InstanceFinder.ClientManager != null)
            {
                InstanceFinder.ClientManager.UnregisterBroadcast<RadioPlayChunkMsg>(OnClientReceivePlayChunk);
                InstanceFinder.ClientManager.UnregisterBroadcast<RadioControlMsg>(OnClientReceiveControl);
                InstanceFinder.ClientManager.UnregisterBroadcast<RadioVolumeMsg>(OnClientReceiveVolume);
                InstanceFinder.ClientManager.UnregisterBroadcast<SyncRolesMsg>(OnClientReceiveRoles);
            }
            if (InstanceFinder.ServerManager != null)
            {
                InstanceFinder.ServerManager.UnregisterBroadcast<RadioUploadChunkMsg>(OnServerReceiveUploadChunk);
                InstanceFinder.ServerManager.UnregisterBroadcast<RadioControlMsg>(OnServerReceiveControl);
                InstanceFinder.ServerManager.UnregisterBroadcast<RadioVolumeMsg>(OnServerReceiveVolume);
                InstanceFinder.ServerManager.OnRemoteConnectionState -= onRemoteConnectionState;
            }
            isRegistered = false;
        }

        /// <summary>
        /// Server-only. Adding an existing id or removing an absent one leaves the set as it was
        /// but still triggers a broadcast.
        /// </summary>
        public void ToggleModerator(int clientId, bool state)
        {
            if (!InstanceFinder.IsServerStarted) return;
            if (state) ServerModerators.Add(clientId);
            else ServerModerators.Remove(clientId);
            BroadcastRoles();
        }

        /// <summary>
        /// Copies the set into an array because the message carries an int[]. The whole list is
        /// sent each time, so clients replace their view rather than merging changes.
        /// </summary>
        private void BroadcastRoles()
        {
            if (!InstanceFinder.IsServerStarted) return;
            int[] modIdsArray = new int[ServerModerators.Count];
            ServerModerators.CopyTo(modIdsArray);
            
            SyncRolesMsg msg = new SyncRolesMsg { modIds = modIdsArray };
            InstanceFinder.ServerManager.Broadcast(msg, true, Channel.Reliable);
        }

        /// <summary>
        /// A client counts as a moderator only if its own ClientId appears in the received array; a
        /// null array or no connection leaves or sets the flag false.
        /// </summary>
        private void OnClientReceiveRoles(SyncRolesMsg msg, Channel channel)
        {
            if (InstanceFinder.ClientManager == null || InstanceFinder.ClientManager.Connection == null) return;
            int myId = InstanceFinder.ClientManager.Connection.ClientId;
            IsLocalModerator = (msg.modIds != null && Array.IndexOf(msg.modIds, myId) >= 0);
        }

        /// <summary>
        /// Starts the upload on the plugin's coroutine runner and returns at once; progress is
        /// visible only through UploadProgress.
        /// </summary>
        public void SendFile(string path) => plugin.StartCoroutine(ClientUploadCoroutine(path));

        /// <summary>
        /// Files over 15 MB are dropped silently before any progress is shown. The track id is
        /// random in [1000, 999999), because Random.Range with int bounds excludes the maximum. A
        /// 30000-byte file gives ceil(30000 / 12288) = 3 chunks of 12288, 12288 and 5424 bytes.
        /// </summary>
        private IEnumerator ClientUploadCoroutine(string path)
        {
            if (InstanceFinder.ClientManager == null) yield break;
            FileInfo fileInfo = new FileInfo(path);
            if (fileInfo.Length > MAX_FILE_SIZE) yield break; // 15 MB hard limit
            
            int trackId = UnityEngine.Random.Range(1000, 999999);
            int totalChunks = Mathf.CeilToInt(fileInfo.Length / (float)CHUNK_SIZE);
            
            UploadProgress = 0.01f;
            
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[CHUNK_SIZE];
                int chunkIndex = 0;
                
                // Allowance bucket: accrues sending credits to throttle dispatch rate
                float allowance = CHUNK_SIZE;
                // The bucket starts with one chunk of credit so the first chunk goes out at once.
                // Credit then accrues at 204800 bytes per second of real time, so refilling a full
                // chunk takes about 12288 / 204800 = 0.06 s.
                float lastTime = Time.realtimeSinceStartup;
                
                int bytesRead;
                while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Shows chunks already sent, not the one about to go; chunk index 1 of 3 shows
                    // 0.33.
                    UploadProgress = Mathf.Max(0.01f, (float)chunkIndex / totalChunks);
                    
                    // Wait until payload transmission credit is sufficient
                    while (allowance < bytesRead)
                    {
                        yield return null;
                        float now = Time.realtimeSinceStartup;
                        allowance += (now - lastTime) * TARGET_BPS;
                        lastTime = now;
                    }
                    
                    // Cap allowance to prevent bursting too many packets at once
                    if (allowance > CHUNK_SIZE * 4) allowance = CHUNK_SIZE * 4;
                    
                    byte[] chunkData;
                    // A short final read is copied into an array of exactly bytesRead bytes so the
                    // message length matches the real data; full reads pass the buffer itself.
                    if (bytesRead < CHUNK_SIZE)
                    {
                        chunkData = new byte[bytesRead];
                        Buffer.BlockCopy(buffer, 0, chunkData, 0, bytesRead);
                    }
                    else
                    {
                        chunkData = buffer;
                    }
                    
                    // The trailing yield after each send means at most one chunk leaves per frame,
                    // whatever credit remains.
                    InstanceFinder.ClientManager.Broadcast(new RadioUploadChunkMsg { trackId = trackId, chunkIndex = chunkIndex, totalChunks = totalChunks, data = chunkData }, Channel.Reliable);
                    allowance -= bytesRead;
                    chunkIndex++;
                    
                    yield return null;
                }
            }
            // Reset to 0 only after the last chunk is sent, marking the upload as idle.
            UploadProgress = 0f;
        }

        /// <summary>
        /// Server side of an upload. The packet is rejected if its counts fall outside 1..2000 or
        /// its data is null or longer than CHUNK_SIZE + 1024 bytes.
        /// </summary>
        private void OnServerReceiveUploadChunk(NetworkConnection conn, RadioUploadChunkMsg msg, Channel channel)
        {
            if (msg.totalChunks <= 0 || msg.totalChunks > MAX_CHUNKS) return;
            if (msg.chunkIndex < 0 || msg.chunkIndex >= msg.totalChunks) return;
            if (msg.data == null || msg.data.Length > CHUNK_SIZE + 1024) return; // Drop malformed/oversized packets

            // Negative ids fold onto their positive counterparts, so -5000 and 5000 feed the same
            // temp file.
            int safeTrackId = Mathf.Abs(msg.trackId); // Handle any negative edge cases
            if (!activeUploads.TryGetValue(safeTrackId, out DownloadContext ctx))
            {
                // At most five uploads are assembled at once; chunks that would start a sixth
                // track are ignored until a slot frees up.
                if (activeUploads.Count >= 5) return;
                string tempPath = System.IO.Path.Combine(Application.temporaryCachePath, $"moderation_{safeTrackId}.mp3");
                // Each new track gets a temp file named after its id, opened with FileShare.None,
                // which blocks other opens while it is being written.
                ctx = new DownloadContext { TempPath = tempPath, Stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None), ExpectedChunks = msg.totalChunks, ReceivedChunks = new HashSet<int>(), LastActivityTime = Time.realtimeSinceStartup };
                activeUploads[safeTrackId] = ctx;
            }
            // A chunk that passed the checks above against a larger totalChunks of its own is
            // still dropped here if it exceeds the count fixed by the first chunk.
            if (msg.chunkIndex >= ctx.ExpectedChunks) return;

            // Chunks may arrive in any order because each is written at its own offset; chunk 3
            // lands at byte 36864. A repeated index rewrites the same bytes and does not raise the
            // count, since ReceivedChunks is a set.
            ctx.Stream.Seek(msg.chunkIndex * (long)CHUNK_SIZE, SeekOrigin.Begin);
            ctx.Stream.Write(msg.data, 0, msg.data.Length);
            ctx.ReceivedChunks.Add(msg.chunkIndex);
            ctx.LastActivityTime = Time.realtimeSinceStartup;

            // The upload finishes only when every index from 0 to ExpectedChunks - 1 has arrived,
            // because indices outside that range are rejected above. ExpectedChunks is taken from
            // the first chunk seen for the track, so a later chunk's own totalChunks cannot widen it.
            if (ctx.ReceivedChunks.Count >= ctx.ExpectedChunks)
            {
                // The stream is closed before queueing so the file is complete and readable when
                // streamed later. If ten tracks are already waiting, the new file is deleted and
                // the upload is dropped.
                ctx.Stream.Dispose(); activeUploads.Remove(safeTrackId);
                if (moderationQueue.Count >= 10)
                {
                    if (File.Exists(ctx.TempPath)) File.Delete(ctx.TempPath);
                    return;
                }
                moderationQueue.Add(new PendingTrack { TrackId = safeTrackId, Path = ctx.TempPath });
            }
        }

        /// <summary>
        /// Removes the track from the queue and broadcasts the chosen starting volume to all
        /// clients before any audio chunk goes out, then streams the file under the id it was
        /// uploaded with.
        /// </summary>
        public void ApproveTrack(PendingTrack track, float initialVolume)
        {
            moderationQueue.Remove(track);
            InstanceFinder.ServerManager.Broadcast(new RadioVolumeMsg { volume = initialVolume }, true, Channel.Reliable);
            plugin.StartCoroutine(ServerStreamCoroutine(track.Path, track.TrackId));
        }

        /// <summary>
        /// Denying a track removes it from the queue and deletes its temp file.
        /// </summary>
        public void DenyTrack(PendingTrack track)
        {
            moderationQueue.Remove(track);
            if (File.Exists(track.Path)) File.Delete(track.Path);
        }

        /// <summary>
        /// Uses the same token-bucket throttle, per-frame yield and short-final-chunk copy as the
        /// client upload. The broadcast flag true sends each chunk only to authenticated clients.
        /// </summary>
        private IEnumerator ServerStreamCoroutine(string path, int trackId)
        {
            if (InstanceFinder.ServerManager == null) yield break;
            FileInfo fileInfo = new FileInfo(path);
            int totalChunks = Mathf.CeilToInt(fileInfo.Length / (float)CHUNK_SIZE);
            
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[CHUNK_SIZE];
                int chunkIndex = 0;
                
                // Allowance bucket: accrues sending credits to throttle dispatch rate
                float allowance = CHUNK_SIZE;
                float lastTime = Time.realtimeSinceStartup;
                
                int bytesRead;
                while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Wait until payload transmission credit is sufficient
                    while (allowance < bytesRead)
                    {
                        yield return null;
                        float now = Time.realtimeSinceStartup;
                        allowance += (now - lastTime) * TARGET_BPS;
                        lastTime = now;
                    }
                    
                    // Cap allowance to prevent bursting too many packets at once
                    if (allowance > CHUNK_SIZE * 4) allowance = CHUNK_SIZE * 4;
                    
                    byte[] chunkData;
                    if (bytesRead < CHUNK_SIZE)
                    {
                        chunkData = new byte[bytesRead];
                        Buffer.BlockCopy(buffer, 0, chunkData, 0, bytesRead);
                    }
                    else
                    {
                        chunkData = buffer;
                    }
                    
                    InstanceFinder.ServerManager.Broadcast(new RadioPlayChunkMsg { trackId = trackId, chunkIndex = chunkIndex, totalChunks = totalChunks, data = chunkData }, true, Channel.Reliable);
                    allowance -= bytesRead;
                    chunkIndex++;
                    
                    yield return null;
                }
            }
            // The temp file is deleted once every chunk has been sent, so an approved track can be
            // streamed only once.
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// Client side of playback. It mirrors the server's assembly but checks no data length and
        /// has no limit on concurrent tracks. The temp file is named radio_sync_ plus the track id.
        /// </summary>
        private void OnClientReceivePlayChunk(RadioPlayChunkMsg msg, Channel channel)
        {
            if (msg.totalChunks <= 0 || msg.totalChunks > MAX_CHUNKS) return;
            if (msg.chunkIndex < 0 || msg.chunkIndex >= msg.totalChunks) return;

            int safeTrackId = Mathf.Abs(msg.trackId);
            if (!activeDownloads.TryGetValue(safeTrackId, out DownloadContext ctx))
            {
                string path = System.IO.Path.Combine(Application.temporaryCachePath, $"radio_sync_{safeTrackId}.mp3");
                ctx = new DownloadContext { TempPath = path, Stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None), ExpectedChunks = msg.totalChunks, ReceivedChunks = new HashSet<int>(), LastActivityTime = Time.realtimeSinceStartup };
                activeDownloads[safeTrackId] = ctx;
            }
            if (msg.chunkIndex >= ctx.ExpectedChunks) return;

            ctx.Stream.Seek(msg.chunkIndex * (long)CHUNK_SIZE, SeekOrigin.Begin);
            ctx.Stream.Write(msg.data, 0, msg.data.Length);
            ctx.ReceivedChunks.Add(msg.chunkIndex);
            ctx.LastActivityTime = Time.realtimeSinceStartup;
            
            // For a 1280-chunk track, 640 distinct chunks received gives 0.5.
            DownloadProgress = (float)ctx.ReceivedChunks.Count / ctx.ExpectedChunks;
            
            if (ctx.ReceivedChunks.Count >= ctx.ExpectedChunks)
            {
                DownloadProgress = 0f;
                // The stream is closed before PlayMain so every written byte is on disk when the
                // controller opens the file.
                ctx.Stream.Dispose(); activeDownloads.Remove(safeTrackId);
                audio.PlayMain(ctx.TempPath);
            }
        }

        // --- LIVE STATE SYNC ---
        // These methods serialize and transmit control status updates.
        public void SendControl(bool isPaused, float time)
        {
            // Sends to the server, which decides whether to relay it; nothing is applied locally
            // here.
            if (InstanceFinder.ClientManager != null) 
                InstanceFinder.ClientManager.Broadcast(new RadioControlMsg { isPaused = isPaused, timePosition = time }, Channel.Reliable);
        }

        /// <summary>
        /// Goes through the same server permission check as control messages before anyone hears
        /// it.
        /// </summary>
        public void SendVolume(float vol)
        {
            if (InstanceFinder.ClientManager != null) 
                InstanceFinder.ClientManager.Broadcast(new RadioVolumeMsg { volume = vol }, Channel.Reliable);
        }

        /// <summary>
        /// Non-finite or negative positions are dropped before the permission check.
        /// </summary>
        private void OnServerReceiveControl(NetworkConnection conn, RadioControlMsg msg, Channel channel)
        {
            // Validate incoming data to prevent corrupted tracking values
            if (float.IsNaN(msg.timePosition) || float.IsInfinity(msg.timePosition) || msg.timePosition < 0f) return;

            // Only the host's own client connection or a client id in ServerModerators may change
            // playback. Accepted messages go to every authenticated client, including the sender.
            if (conn != InstanceFinder.ClientManager.Connection && !ServerModerators.Contains(conn.ClientId)) return;
            InstanceFinder.ServerManager.Broadcast(msg, true, Channel.Reliable);
        }

        private void OnServerReceiveVolume(NetworkConnection conn, RadioVolumeMsg msg, Channel channel)
        {
            // Volume must be a finite value in [0, 1]; anything else is dropped before the
            // permission check.
            if (float.IsNaN(msg.volume) || float.IsInfinity(msg.volume) || msg.volume < 0f || msg.volume > 1.0f) return;

            if (conn != InstanceFinder.ClientManager.Connection && !ServerModerators.Contains(conn.ClientId)) return;
            InstanceFinder.ServerManager.Broadcast(msg, true, Channel.Reliable);
        }

        private void OnClientReceiveControl(RadioControlMsg msg, Channel channel)
        {
            // Since the server echoes changes back to everyone, updates arriving within 0.8 s of
            // Plugin.LocalIgnoreNetworkTime are ignored. This keeps a relayed or older state from
            // overwriting a change just made here.
            if (Time.realtimeSinceStartup - Plugin.LocalIgnoreNetworkTime < 0.8f) return; // Skip if locally modified
            audio.ApplyControlState(msg.isPaused, msg.timePosition);
        }

        private void OnClientReceiveVolume(RadioVolumeMsg msg, Channel channel)
        {
            if (Time.realtimeSinceStartup - Plugin.LocalIgnoreNetworkTime < 0.8f) return; // Skip if locally modified
            audio.ApplyVolume(msg.volume);
        }

        /// <summary>
        /// A transfer is dropped after more than 120 s without a new chunk: its stream is closed,
        /// its temp file deleted and its entry removed. Expired keys are gathered first because
        /// removing from a Dictionary while enumerating it throws, and the lists are created only
        /// if something expires.
        /// </summary>
        public void ProcessTimeouts()
        {
            float now = Time.realtimeSinceStartup;
            List<int> toRemoveUploads = null;
            foreach (KeyValuePair<int, DownloadContext> kvp in activeUploads)
            {
                if (now - kvp.Value.LastActivityTime > DOWNLOAD_TIMEOUT)
                {
                    if (toRemoveUploads == null) toRemoveUploads = new List<int>();
                    toRemoveUploads.Add(kvp.Key);
                }
            }
            if (toRemoveUploads != null)
            {
                foreach (int id in toRemoveUploads)
                {
                    DownloadContext ctx = activeUploads[id];
                    ctx.Stream.Dispose();
                    if (File.Exists(ctx.TempPath)) File.Delete(ctx.TempPath);
                    activeUploads.Remove(id);
                }
            }

            List<int> toRemove = null;
            foreach (KeyValuePair<int, DownloadContext> kvp in activeDownloads)
            {
                if (now - kvp.Value.LastActivityTime > DOWNLOAD_TIMEOUT)
                {
                    if (toRemove == null) toRemove = new List<int>();
                    toRemove.Add(kvp.Key);
                }
            }
            if (toRemove != null)
            {
                foreach (int id in toRemove)
                {
                    DownloadContext ctx = activeDownloads[id];
                    ctx.Stream.Dispose();
                    if (File.Exists(ctx.TempPath)) File.Delete(ctx.TempPath);
                    activeDownloads.Remove(id);
                }
            }

            // Progress is reset only once nothing is in flight, so a bar left from an abandoned
            // download is cleared. UploadProgress belongs to this game's own upload coroutine, not
            // to the uploads the server assembles, and that coroutine resets it itself.
            if (activeDownloads.Count == 0) DownloadProgress = 0f;
        }

        /// <summary>
        /// Shared bookkeeping for one partially received file, used both by server uploads and by
        /// client downloads. ReceivedChunks counts distinct indices, and LastActivityTime feeds the
        /// timeout check.
        /// </summary>
        private class DownloadContext
        {
            public FileStream Stream;
            public int ExpectedChunks;
            public HashSet<int> ReceivedChunks;
            public float LastActivityTime;
            public string TempPath;
        }
    }
}
