/*
 * Declares the FishNet broadcast payloads the radio exchanges: playback state, volume, track data
 * split into indexed chunks for upload and playback, and the list of moderator client IDs.
 */
using FishNet.Broadcast;

namespace CustomRadioFramework
{
    public struct RadioControlMsg : IBroadcast { public bool isPaused; public float timePosition; }
    public struct RadioPlayChunkMsg : IBroadcast { public int trackId; public int chunkIndex; public int totalChunks; public byte[] data; }
    public struct RadioUploadChunkMsg : IBroadcast { public int trackId; public int chunkIndex; public int totalChunks; public byte[] data; }
    public struct RadioVolumeMsg : IBroadcast { public float volume; }

    public struct SyncRolesMsg : IBroadcast { public int[] modIds; }
}
