// The host's part and no more: plays the game for the plug-in. It creates FishNet's
// NetworkManager and starts it as host or client, adds Plugin to a GameObject as BepInEx would,
// and runs Unity's player loop at about 60 frames a second, taking one command a frame from
// standard input: key K, click X Y, wait S, screen, quit.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using CustomRadioFramework;
using FishNet.Managing;
using UnityEngine;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2 || (args[0] == "client" && args.Length < 3))
        {
            Console.Error.WriteLine("usage: host PORT | client ADDRESS PORT");
            return 2;
        }
        NetworkManager networkManager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        if (args[0] == "host")
        {
            ushort port = ushort.Parse(args[1]);
            networkManager.ServerManager.StartConnection(port);
            networkManager.ClientManager.StartConnection("localhost", port);
        }
        else networkManager.ClientManager.StartConnection(args[1], ushort.Parse(args[2]));
        GameObject pluginObject = new GameObject("BepInEx_Manager");
        pluginObject.AddComponent<Plugin>();

        BlockingCollection<string> commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Add(line);
            commands.CompleteAdding();
        }) { IsBackground = true }.Start();

        float resumeAt = 0f;
        while (true)
        {
            PlayerLoop.Tick();
            Thread.Sleep(16);
            if (Time.realtimeSinceStartup < resumeAt) continue;
            if (!commands.TryTake(out string command))
            {
                if (commands.IsCompleted) break;
                continue;
            }
            string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            try
            {
                switch (words[0])
                {
                    case "key": Input.Press(Enum.Parse<KeyCode>(words[1], true)); break;
                    case "click": GUI.Click(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture)); break;
                    case "wait": resumeAt = Time.realtimeSinceStartup + float.Parse(words[1], CultureInfo.InvariantCulture); break;
                    case "screen": Console.WriteLine(GUI.Screen()); break;
                    case "quit": UnityEngine.Object.Destroy(pluginObject); UnityEngine.Object.Destroy(networkManager.gameObject); return 0;
                    default: Console.Error.WriteLine("unknown command: " + command); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                Console.Error.WriteLine("bad command: " + command);
            }
            // A key or click shows on the screen one frame later.
            if (words[0] == "key" || words[0] == "click") resumeAt = Time.realtimeSinceStartup + 0.05f;
        }
        UnityEngine.Object.Destroy(pluginObject);
        UnityEngine.Object.Destroy(networkManager.gameObject);
        return 0;
    }
}
