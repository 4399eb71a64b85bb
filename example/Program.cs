// The host's part, nothing more: boots the game stand-in, loads the plug-in from its plug-in folder
// as the mod loader does, enters a local world with a throwaway character (or lets the plug-in's
// harness enter its own with -motorharness), then steps frames and passes each line typed on
// standard input to the game's console. Ends at the end of input or at Application.Quit.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example;

public static class Host
{
    /// <summary>Loads the plug-ins in the folder, starts the menu and, unless the harness takes
    /// over, enters a local world.</summary>
    public static void Start(string pluginFolder, bool harness)
    {
        Chainloader.LoadPlugins(pluginFolder);
        FejdStartup menu = FejdStartup.Boot();
        EngineLoop.Frames(2);
        if (!harness)
        {
            menu.StartLocalWorld();
            EngineLoop.Frames(5);
        }
    }

    public static int Main(string[] args)
    {
        bool harness = Array.IndexOf(args, "-motorharness") >= 0;
        Start(Path.Combine(AppContext.BaseDirectory, "plugins"), harness);

        // Typed lines are read on their own thread so frames keep stepping while nobody types.
        var lines = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            string? line;
            while ((line = System.Console.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();

        // At a terminal the game runs in real time; with scripted input it runs as fast as it can.
        bool realTime = !System.Console.IsInputRedirected;
        while (!Application.QuitRequested && !lines.IsCompleted)
        {
            // Lines wait until the game's console is up.
            if (global::Console.instance != null && lines.TryTake(out string? typed))
            {
                global::Console.instance.TryRunCommand(typed);
                EngineLoop.Frames(10);
                continue;
            }
            EngineLoop.Step();
            if (realTime) Thread.Sleep((int)(Time.fixedDeltaTime * 1000f));
        }
        return 0;
    }
}
