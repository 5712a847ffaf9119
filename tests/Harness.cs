/*
 * Runs the plug-in inside a test process. HostGame picks a free loopback port, starts FishNet's
 * server and its own client on it, and adds the Plugin. It then moves the game along by ticking
 * the static PlayerLoop, and feeds clicks and key presses through the GUI and Input stubs.
 * ClientGame starts the example as a separate client process, writes its commands to stdin and
 * reads each screen dump back from stdout. Every HostGame resets that static loop when it is built
 * and again when it is disposed, and tests share the GUI, Input and Time state, so test
 * parallelization is turned off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CustomRadioFramework;
using FishNet.Managing;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A game hosting in this process, joined as the example joins it: FishNet started as host, Plugin added.</summary>
public sealed class HostGame : IDisposable
{
    /// <summary>
    /// The tone MP3 shipped next to the test assembly, under a data folder.
    /// </summary>
    public static readonly string Mp3 = Path.Combine(AppContext.BaseDirectory, "data", "tone.mp3");
    public readonly NetworkManager Manager;
    public readonly Plugin Plugin;
    public readonly ushort Port;

    public HostGame()
    {
        // Reset comes first so that objects and callbacks left by an earlier test do not tick in
        // this one.
        PlayerLoop.Reset();
        // Pins LANG so every machine sees the same value; the window test expects English labels
        // first.
        Environment.SetEnvironmentVariable("LANG", "en_US.UTF-8");
        // Binding to port 0 lets the OS pick a free port. The listener is stopped right away so
        // that FishNet's server can bind that port itself.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        // The server starts before the client, which then connects to the same port, so this
        // process is the host.
        Manager.ServerManager.StartConnection(Port);
        Manager.ClientManager.StartConnection("localhost", Port);
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // Two ticks run the first frames of the new components before a test uses them.
        Frames(2);
    }

    public CustomRadioAudioController Audio => Plugin.audio;
    public CustomRadioNetworkService Network => Plugin.network;

    public void Frames(int count)
    {
        // The 5 ms sleep after each tick gives loopback and socket traffic time to arrive before
        // the next frame.
        for (int i = 0; i < count; i++) { PlayerLoop.Tick(); Thread.Sleep(5); }
    }

    /// <summary>Runs frames until the condition holds, for at most 15 s.</summary>
    public void Until(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            // The condition is checked before each frame; once 15 s have passed, the assert fails
            // the test with "timed out".
            Assert.True(watch.Elapsed.TotalSeconds < 15, "timed out");
            Frames(1);
        }
    }

    /// <summary>
    /// Two frames let the GUI handle the input and redraw before the test reads the screen.
    /// </summary>
    public void Click(float x, float y) { GUI.Click(x, y); Frames(2); }
    public void KeyY() { Input.Press(KeyCode.Y); Frames(2); }

    /// <summary>Uploads the test MP3 from the host's own player and waits for it in the queue.</summary>
    public CustomRadioNetworkService.PendingTrack Upload(string path)
    {
        // The count is taken before sending, so the new entry is expected at that index: with an
        // empty queue, queued is 0, the wait ends at Count 1, and [0] is returned.
        int queued = Network.GetModerationQueue().Count;
        Network.SendFile(path);
        Until(() => Network.GetModerationQueue().Count > queued);
        return Network.GetModerationQueue()[queued];
    }

    public void Dispose() => PlayerLoop.Reset();
}

/// <summary>A second player: the example started as a client process and driven by its commands.</summary>
public sealed class ClientGame : IDisposable
{
    private readonly Process process;

    public ClientGame(ushort port, string files = "")
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" client 127.0.0.1 {port}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        // The files argument reaches the example through this variable; the upload test passes its
        // MP3 path here.
        start.Environment["COMDLG32_FILES"] = files;
        process = Process.Start(start);
        // stderr is read asynchronously and thrown away so that a full pipe cannot block the
        // child.
        process.ErrorDataReceived += (s, e) => { };
        process.BeginErrorReadLine();
    }

    public void Send(string command) => process.StandardInput.WriteLine(command);

    public string Screen()
    {
        Send("screen");
        List<string> lines = new List<string>();
        string line;
        while ((line = process.StandardOutput.ReadLine()) != "--") lines.Add(line ?? throw new InvalidOperationException("client ended"));
        return string.Join("\n", lines);
    }

    public void Dispose()
    {
        // The client is asked to quit if it is still running, and killed if it has not exited
        // after 10 s.
        if (!process.HasExited) Send("quit");
        if (!process.WaitForExit(10000)) process.Kill();
    }
}
