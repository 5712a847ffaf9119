/*
 * Exercises the plug-in end to end, the way the game loads it, one test per job. Each test builds
 * a HostGame, then drives it with frames, FishNet broadcasts, clicks and Y presses, and checks the
 * audio and network services or the drawn screen. Tests with two players add a ClientGame process
 * and read its screen over stdin and stdout.
 */
using System.IO;
using System.Linq;
using CustomRadioFramework;
using FishNet;
using UnityEngine;
using Xunit;

/// <summary>One test a job, through the plug-in as the game loads it.</summary>
public class JobTests
{
    [Fact]
    public void Start_RegistersWithFishNet_AndUnregistersOnDestroy()
    {
        using HostGame game = new HostGame();
        // The host's own client sends a volume message; the audio volume changes only once the
        // plug-in's handlers are registered with FishNet.
        InstanceFinder.ClientManager.Broadcast(new RadioVolumeMsg { volume = 0.3f });
        game.Until(() => game.Audio.CurrentVolume == 0.3f);

        // After the handlers are removed, the next frame registers them again.
        game.Network.UnregisterCallbacks();
        game.Frames(1);
        InstanceFinder.ClientManager.Broadcast(new RadioVolumeMsg { volume = 0.5f });
        game.Until(() => game.Audio.CurrentVolume == 0.5f);

        // Once the plug-in's object is destroyed, its handlers are gone, so the 0.9 message is not
        // applied even after five frames.
        Object.Destroy(game.Plugin.gameObject);
        InstanceFinder.ClientManager.Broadcast(new RadioVolumeMsg { volume = 0.9f });
        game.Frames(5);
        Assert.Equal(0.5f, game.Audio.CurrentVolume);
    }

    [Fact]
    public void PlayerWindow_YToggles_AndLanguageButtonFlips()
    {
        using HostGame game = new HostGame();
        game.KeyY();
        Assert.NotNull(game.Audio.Source);
        // The language button spans 285–330 by 25–45, so the click at 300,30 below falls inside it
        // and flips EN to RU.
        Assert.Contains("Button 285,25 45x20 \"EN\"", GUI.Screen());
        Assert.Contains("\"Upload MP3 to Server\"", GUI.Screen());
        Assert.Contains("\"Track queue is empty\"", GUI.Screen());

        game.Click(300, 30);
        Assert.Contains("Button 285,25 45x20 \"RU\"", GUI.Screen());
        Assert.Contains("\"Загрузить MP3 на сервер\"", GUI.Screen());

        game.KeyY();
        // A screen holding only "--" has nothing drawn, so the second Y closed the window.
        Assert.Equal("--", GUI.Screen());
    }

    [Fact]
    public void Upload_FromAnotherPlayer_ReachesTheHostsQueue_ThenDialogCancels()
    {
        using HostGame game = new HostGame();
        // Six copies of the test MP3 take several chunks and about half a second at 200 KB/s.
        string song = Path.Combine(Application.temporaryCachePath, "six-tones.mp3");
        // Six copies joined end to end.
        File.WriteAllBytes(song, Enumerable.Repeat(File.ReadAllBytes(HostGame.Mp3), 6).SelectMany(b => b).ToArray());
        using ClientGame client = new ClientGame(game.Port, song);
        // Two clients means the host's own client plus the spawned process.
        game.Until(() => InstanceFinder.ServerManager.Clients.Count == 2);
        client.Send("key Y");
        // Y opens the client's window, and the click at 180,67 starts the upload.
        client.Send("click 180 67");
        game.Until(() => client.Screen().Contains("\"Uploading... "));
        // Four more screen reads in a row still show the progress label, so the upload spans
        // several frames.
        Assert.All(Enumerable.Range(0, 4), i => Assert.Contains("\"Uploading... ", client.Screen()));
        game.Until(() => game.Network.GetModerationQueue().Count == 1);
        // The host's queued file must match the sent file byte for byte.
        Assert.Equal(File.ReadAllBytes(song), File.ReadAllBytes(game.Network.GetModerationQueue()[0].Path));

        // The same button is pressed again; the queue stays at one track and the label returns to
        // idle, so nothing more is sent.
        client.Send("click 180 67");
        game.Frames(30);
        Assert.Single(game.Network.GetModerationQueue());
        Assert.Contains("\"Upload MP3 to Server\"", client.Screen());
    }

    [Fact]
    public void Moderation_PreviewIsLocal_DelDeletesTheTrack()
    {
        using HostGame game = new HostGame();
        CustomRadioNetworkService.PendingTrack track = game.Upload(HostGame.Mp3);
        game.KeyY();
        Assert.Contains($"\"Track #{track.TrackId}\"", GUI.Screen());

        game.Click(510, 100);
        game.Until(() => game.Audio.PreviewSource.isPlaying);
        // Clip length is compared to 2 decimal places.
        Assert.Equal(4.0751f, game.Audio.PreviewSource.clip.length, 2);
        // The slider starts at x 450 and is 210 wide, so 450 + 42 = 492 sets the preview volume to
        // 0.2.
        game.Click(450 + 210 * 0.2f, 255);
        Assert.Equal(0.2f, game.Audio.PreviewSource.volume, 2);
        // The main source keeps its default 0.5 volume and has no clip, so the preview played only
        // on this machine.
        Assert.Equal(0.5f, game.Audio.Source.volume);
        Assert.Null(game.Audio.Source.clip);

        // The click at 625,100 deletes the track: the queue entry, its file and the preview
        // playback all go.
        game.Click(625, 100);
        Assert.Empty(game.Network.GetModerationQueue());
        Assert.False(File.Exists(track.Path));
        Assert.False(game.Audio.PreviewSource.isPlaying);
    }

    [Fact]
    public void Playback_ApprovedTrackStreamsToThePlayers_AndPlays()
    {
        using HostGame game = new HostGame();
        CustomRadioNetworkService.PendingTrack track = game.Upload(HostGame.Mp3);
        game.KeyY();
        // The click at 575,100 approves the track, which then streams and plays on the main
        // source.
        game.Click(575, 100);
        game.Until(() => game.Audio.Source.isPlaying);
        Assert.Equal(4.0751f, game.Audio.Source.clip.length, 2);
        // The streamed copy is cached as radio_sync_{id}.mp3 and matches the source MP3.
        Assert.Equal(File.ReadAllBytes(HostGame.Mp3), File.ReadAllBytes(Path.Combine(Application.temporaryCachePath, $"radio_sync_{track.TrackId}.mp3")));
        // A clip of about 4.08 s is shown as 00:04.
        Assert.Contains("\"00:00  /  00:04\"", GUI.Screen());
    }

    [Fact]
    public void Roles_ModeratorSharesTheControls_UntilItLeaves()
    {
        using HostGame game = new HostGame();
        // Not under using, because the client is disposed partway through the test.
        ClientGame client = new ClientGame(game.Port);
        game.Until(() => InstanceFinder.ServerManager.Clients.Count == 2);
        game.Network.ApproveTrack(game.Upload(HostGame.Mp3), 0.5f);
        client.Send("key Y");
        // A plain player sees Pause disabled.
        game.Until(() => client.Screen().Contains("Button 155,130 50x25 \"Pause\" disabled"));

        game.KeyY();
        game.Click(520, 67);
        Assert.Contains("Toggle 380,115 280x20 \" Player #1 - Mod\" off", GUI.Screen());
        // The click at 500,120 falls in the toggle's box (380–660 by 115–135) and makes connection
        // 1 a moderator.
        game.Click(500, 120);
        Assert.Contains(1, game.Network.ServerModerators);
        // The newline right after "Pause" shows that the disabled suffix has gone.
        game.Until(() => client.Screen().Contains("Button 155,130 50x25 \"Pause\"\n"));

        // The click at 180,142 falls in the client's Pause button (155–205 by 130–155), and the
        // host pauses.
        client.Send("click 180 142");
        game.Until(() => game.Audio.IsPaused);

        client.Dispose();
        // When the client leaves, its toggle disappears and it stops being a moderator.
        game.Until(() => !GUI.Screen().Contains("Toggle"));
        Assert.Empty(game.Network.ServerModerators);
    }

    [Fact]
    public void Timeouts_CloseAndDeleteStaleTransfers()
    {
        using HostGame game = new HostGame();
        // Chunk 0 of 2 in each direction opens a staging file for the upload and for the download.
        InstanceFinder.ClientManager.Broadcast(new RadioUploadChunkMsg { trackId = 4242, chunkIndex = 0, totalChunks = 2, data = new byte[10] });
        InstanceFinder.ServerManager.Broadcast(new RadioPlayChunkMsg { trackId = 4242, chunkIndex = 0, totalChunks = 2, data = new byte[10] });
        string upload = Path.Combine(Application.temporaryCachePath, "moderation_4242.mp3");
        string download = Path.Combine(Application.temporaryCachePath, "radio_sync_4242.mp3");
        game.Until(() => File.Exists(upload) && File.Exists(download));
        game.Frames(2);
        // One of two chunks received gives a progress of 0.5.
        Assert.Equal(0.5f, game.Network.DownloadProgress);

        // Moving time on 121 s makes both transfers stale on the next frame; their files are
        // deleted and progress drops to 0.
        Time.Advance(121f);
        game.Frames(1);
        Assert.False(File.Exists(upload));
        Assert.False(File.Exists(download));
        Assert.Equal(0f, game.Network.DownloadProgress);
    }
}
