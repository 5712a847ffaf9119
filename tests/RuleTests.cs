/*
 * Checks the rules under the jobs: chunk bounds and upload limits, placement of chunks by index,
 * null arrays in serializers, which senders and values the server relays, the time window after a
 * local change, undecodable audio, and player-name lookup. Most cases go through broadcasts from
 * the host's own client. Private server handlers and the name lookup are called by reflection so
 * that a made-up connection can be the sender.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CustomRadioFramework;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using Xunit;

/// <summary>The rules and error paths the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Sends one upload chunk from the host's own client to the server.
    /// </summary>
    private static void SendChunk(int trackId, int index, int total, byte[] data) =>
        InstanceFinder.ClientManager.Broadcast(new RadioUploadChunkMsg { trackId = trackId, chunkIndex = index, totalChunks = total, data = data });

    /// <summary>
    /// Where the server stages an upload with that track id.
    /// </summary>
    private static string UploadPath(int trackId) => Path.Combine(Application.temporaryCachePath, $"moderation_{trackId}.mp3");

    [Fact]
    public void UploadChunks_OutOfBoundsOrMalformed_AreDropped()
    {
        using HostGame game = new HostGame();
        // Dropped cases: zero chunks, 2001 chunks, index 1 of 1, index -1, null data, and data
        // 1025 bytes over CHUNK_SIZE. Data exactly 1024 over is still accepted.
        SendChunk(501, 0, 0, new byte[1]);
        SendChunk(502, 0, 2001, new byte[1]);
        SendChunk(503, 1, 1, new byte[1]);
        SendChunk(504, -1, 1, new byte[1]);
        SendChunk(505, 0, 1, null);
        SendChunk(506, 0, 1, new byte[CustomRadioNetworkService.CHUNK_SIZE + 1025]);
        SendChunk(507, 0, 1, new byte[CustomRadioNetworkService.CHUNK_SIZE + 1024]);
        game.Until(() => game.Network.GetModerationQueue().Count == 1);
        Assert.Equal(507, game.Network.GetModerationQueue()[0].TrackId);
        // None of the dropped uploads leaves a staging file.
        Assert.All(Enumerable.Range(501, 6), id => Assert.False(File.Exists(UploadPath(id))));
    }

    [Fact]
    public void Uploads_AtMostFiveAtOnce_AndTenQueued()
    {
        using HostGame game = new HostGame();
        // Six two-chunk uploads are started, but only five get a staging file.
        for (int id = 601; id <= 606; id++) SendChunk(id, 0, 2, new byte[1]);
        game.Frames(3);
        Assert.Equal(5, Enumerable.Range(601, 6).Count(id => File.Exists(UploadPath(id))));

        for (int id = 601; id <= 605; id++) SendChunk(id, 1, 2, new byte[1]);
        // With 601–605 completed, 701–705 fill the queue to ten, and 706 is refused without a
        // file.
        for (int id = 701; id <= 706; id++) SendChunk(id, 0, 1, new byte[1]);
        game.Frames(3);
        Assert.Equal(10, game.Network.GetModerationQueue().Count);
        Assert.False(File.Exists(UploadPath(706)));
    }

    [Fact]
    public void UploadChunks_ArePlacedByIndex_AndARepeatIsNotCountedTwice()
    {
        using HostGame game = new HostGame();
        byte[] second = { 7, 8, 9 };
        // Chunk 1 arrives before chunk 0 and is also sent under a negative id; nothing completes
        // yet.
        SendChunk(-801, 1, 2, second);
        SendChunk(801, 1, 2, second);
        game.Frames(3);
        Assert.Empty(game.Network.GetModerationQueue());

        // A first chunk of exactly CHUNK_SIZE puts the second at offset CHUNK_SIZE in the file.
        byte[] first = Enumerable.Repeat((byte)1, CustomRadioNetworkService.CHUNK_SIZE).ToArray();
        SendChunk(801, 0, 2, first);
        game.Until(() => game.Network.GetModerationQueue().Count == 1);
        Assert.Equal(first.Concat(second), File.ReadAllBytes(UploadPath(801)));
    }

    [Fact]
    public void Serializers_RoundTrip_KeepNullArrays()
    {
        using HostGame game = new HostGame();
        SyncRolesMsg roles = default;
        RadioPlayChunkMsg chunk = default;
        // Extra client handlers capture the decoded messages so their fields can be compared.
        InstanceFinder.ClientManager.RegisterBroadcast<SyncRolesMsg>((msg, channel) => roles = msg);
        InstanceFinder.ClientManager.RegisterBroadcast<RadioPlayChunkMsg>((msg, channel) => chunk = msg);

        InstanceFinder.ServerManager.Broadcast(new SyncRolesMsg { modIds = new[] { 3, 1 } });
        InstanceFinder.ServerManager.Broadcast(new RadioPlayChunkMsg { trackId = 9, chunkIndex = 2, totalChunks = 0, data = null });
        game.Frames(2);
        Assert.Equal(new[] { 3, 1 }, roles.modIds);
        // Field values come through unchanged, and null data stays null rather than becoming
        // empty.
        Assert.Equal((9, 2, 0, (byte[])null), (chunk.trackId, chunk.chunkIndex, chunk.totalChunks, chunk.data));

        InstanceFinder.ServerManager.Broadcast(new SyncRolesMsg { modIds = null });
        game.Frames(2);
        Assert.Null(roles.modIds);
    }

    [Fact]
    public void ServerRelays_OnlyValidValues_FromTheHostOrModerators()
    {
        using HostGame game = new HostGame();
        game.Network.ApproveTrack(game.Upload(HostGame.Mp3), 0.5f);
        // The track must be playing so that pause, seek and volume changes can be seen.
        game.Until(() => game.Audio.Source != null && game.Audio.Source.isPlaying);
        MethodInfo onControl = typeof(CustomRadioNetworkService).GetMethod("OnServerReceiveControl", BindingFlags.Instance | BindingFlags.NonPublic);
        MethodInfo onVolume = typeof(CustomRadioNetworkService).GetMethod("OnServerReceiveVolume", BindingFlags.Instance | BindingFlags.NonPublic);
        // Connection 7 is neither the host's connection nor a moderator.
        NetworkConnection player = new NetworkConnection(7);

        // The host's invalid values are dropped: NaN or negative time, and volume 1.5 or NaN.
        // Player 7's valid values are dropped because it has no role, so the state stays unpaused
        // at 0.5.
        InstanceFinder.ClientManager.Broadcast(new RadioControlMsg { isPaused = true, timePosition = float.NaN });
        InstanceFinder.ClientManager.Broadcast(new RadioControlMsg { isPaused = true, timePosition = -1f });
        InstanceFinder.ClientManager.Broadcast(new RadioVolumeMsg { volume = 1.5f });
        InstanceFinder.ClientManager.Broadcast(new RadioVolumeMsg { volume = float.NaN });
        onControl.Invoke(game.Network, new object[] { player, new RadioControlMsg { isPaused = true, timePosition = 1f }, Channel.Reliable });
        onVolume.Invoke(game.Network, new object[] { player, new RadioVolumeMsg { volume = 0.1f }, Channel.Reliable });
        game.Frames(3);
        Assert.False(game.Audio.IsPaused);
        Assert.Equal(0.5f, game.Audio.CurrentVolume);

        // As a moderator, 7's same messages go through: paused at 1 s, with volume 0.1.
        game.Network.ServerModerators.Add(7);
        onControl.Invoke(game.Network, new object[] { player, new RadioControlMsg { isPaused = true, timePosition = 1f }, Channel.Reliable });
        onVolume.Invoke(game.Network, new object[] { player, new RadioVolumeMsg { volume = 0.1f }, Channel.Reliable });
        game.Frames(3);
        Assert.True(game.Audio.IsPaused);
        Assert.Equal(1f, game.Audio.Source.time, 2);
        Assert.Equal(0.1f, game.Audio.Source.volume);
    }

    [Fact]
    public void NetworkChanges_AreIgnoredForPointEightSecondsAfterALocalChange()
    {
        using HostGame game = new HostGame();
        // Marks a local change now; network changes that arrive inside the window are ignored.
        Plugin.LocalIgnoreNetworkTime = Time.realtimeSinceStartup;
        InstanceFinder.ClientManager.Broadcast(new RadioVolumeMsg { volume = 0.2f });
        InstanceFinder.ClientManager.Broadcast(new RadioControlMsg { isPaused = true, timePosition = 0f });
        game.Frames(3);
        Assert.Equal(0.5f, game.Audio.CurrentVolume);
        Assert.False(game.Audio.IsPaused);

        // At exactly 0.8 s later the same messages are applied.
        Time.Advance(0.8f);
        InstanceFinder.ClientManager.Broadcast(new RadioVolumeMsg { volume = 0.2f });
        InstanceFinder.ClientManager.Broadcast(new RadioControlMsg { isPaused = true, timePosition = 0f });
        game.Frames(3);
        Assert.Equal(0.2f, game.Audio.CurrentVolume);
        Assert.True(game.Audio.IsPaused);
    }

    [Fact]
    public void Audio_AFileThatDoesNotDecode_IsNotPlayed()
    {
        using HostGame game = new HostGame();
        string text = Path.Combine(Application.temporaryCachePath, "not-audio.mp3");
        File.WriteAllText(text, "not an mp3");
        game.Audio.PlayMain(text);
        game.Audio.PlayPreview(text);
        // Twenty frames give the load attempt time to finish; both clips stay null.
        game.Frames(20);
        Assert.Null(game.Audio.Source.clip);
        Assert.Null(game.Audio.PreviewSource.clip);
    }

    /// <summary>
    /// Player components that hold a name in a public property or in a private field.
    /// </summary>
    public class NamedByProperty : MonoBehaviour { public string Username { get; set; } }
    public class NamedByField : MonoBehaviour { private string nickName; public void Set(string name) => nickName = name; }

    [Fact]
    public void PlayerNames_AreReadFromThePlayersObject_ElseFallBack()
    {
        using HostGame game = new HostGame();
        MethodInfo getName = typeof(CustomRadioUI).GetMethod("GetPlayerName", BindingFlags.Instance | BindingFlags.NonPublic);
        // Builds a connection with the given id and, when setUp is given, a player object as its
        // first object.
        string NameOf(int id, Action<GameObject> setUp)
        {
            NetworkConnection conn = new NetworkConnection(id);
            if (setUp != null)
            {
                GameObject player = new GameObject("Player(Clone)");
                conn.FirstObject = player.AddComponent<NetworkObject>();
                setUp(player);
            }
            return (string)getName.Invoke(game.Plugin.ui, new object[] { conn });
        }

        Assert.Equal("Alice (ID: 11)", NameOf(11, p => p.AddComponent<NamedByProperty>().Username = "Alice"));
        Assert.Equal("Bob (ID: 12)", NameOf(12, p => p.AddComponent<NamedByField>().Set("Bob")));
        // A name equal to the object's own name "Player(Clone)" falls back to "Player #13", the
        // same as having no object.
        Assert.Equal("Player #13", NameOf(13, p => p.AddComponent<NamedByProperty>().Username = "Player(Clone)"));
        Assert.Equal("Player #14", NameOf(14, null));
    }
}
