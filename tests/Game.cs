using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MotorMod.Tests;

/// <summary>
/// The game as the example starts it, once for every in-process test: the plug-in is copied into
/// a plug-in folder of its own and loaded from there by the loader stand-in, then a local world
/// is entered with a throwaway character.
/// </summary>
public sealed class GameFixture
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "motormod-tests-" + Guid.NewGuid().ToString("N"));

    public string ConfigFile => Path.Combine(Paths.ConfigPath, MotorModPlugin.PluginGuid + ".cfg");

    public GameFixture()
    {
        Paths.ConfigPath = Path.Combine(Root, "config");
        string plugins = Path.Combine(Root, "plugins", "MotorMod");
        Directory.CreateDirectory(Path.Combine(plugins, "bundles"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "MotorMod.dll"), Path.Combine(plugins, "MotorMod.dll"));
        foreach (string bundle in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "bundles")))
            File.Copy(bundle, Path.Combine(plugins, "bundles", Path.GetFileName(bundle)));
        Example.Host.Start(Path.Combine(Root, "plugins"), harness: false);
    }
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<GameFixture> { }

/// <summary>What the tests do as a player or as the physics would.</summary>
public static class Play
{
    public static Player Player => Player.m_localPlayer;

    /// <summary>Types a line into the game's console and returns what it printed.</summary>
    public static string Type(string line)
    {
        int before = global::Console.Printed.Count;
        global::Console.instance.TryRunCommand(line);
        EngineLoop.Frames(2);
        return string.Join("\n", global::Console.Printed.Skip(before));
    }

    public static void Seconds(float s) => EngineLoop.Seconds(s);

    /// <summary>Holds the keys for that long, then lets them go.</summary>
    public static void Hold(float seconds, params KeyCode[] keys)
    {
        foreach (KeyCode k in keys) ZInput.SetKey(k, true);
        EngineLoop.Seconds(seconds);
        foreach (KeyCode k in keys) ZInput.SetKey(k, false);
        EngineLoop.Frames(1);
    }

    /// <summary>Presses and lets go of the keys in one frame each.</summary>
    public static void Press(params KeyCode[] keys) => Hold(0.02f, keys);

    /// <summary>Removes every bike and wreck bag, puts the player back at the spawn point and
    /// clears the messages, so each test starts alike.</summary>
    public static void Reset()
    {
        ZInput.ReleaseAll();
        if (Player.GetDoodadController() != null) Player.StopDoodadControl();
        foreach (MotorcycleController b in UnityEngine.Object.FindObjectsByType<MotorcycleController>(FindObjectsSortMode.None))
            ZNetScene.instance.Destroy(b.gameObject);
        EngineLoop.Frames(2);
        Player.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        global::Terminal.m_cheat = false;
        MessageHud.Shown.Clear();
        Player.GetInventory().RemoveAll();
        Player.SetHover(null);
        InventoryGui.instance?.Hide();
        Floating.ClearWater();
    }

    /// <summary>A bike spawned with `motor &lt;key&gt;` 3.5 m ahead of the player, its tank set with
    /// `motor fuel` when a percent is given.</summary>
    public static MotorcycleController Spawn(string key = "hel", int fuel = -1)
    {
        bool cheat = global::Terminal.m_cheat;
        global::Terminal.m_cheat = true;
        Type("motor " + key);
        MotorcycleController bike = UnityEngine.Object.FindObjectsByType<MotorcycleController>(FindObjectsSortMode.None)
            .OrderBy(b => Vector3.Distance(b.transform.position, Player.transform.position)).First();
        EngineLoop.Seconds(0.5f);
        if (fuel >= 0) Type("motor fuel " + fuel);
        global::Terminal.m_cheat = cheat;
        return bike;
    }

    /// <summary>Aims at the object and presses the keys (E, Shift+E, a hotbar key).</summary>
    public static void Use(GameObject at, params KeyCode[] keys)
    {
        Player.SetHover(at);
        Press(keys);
        Player.SetHover(null);
    }

    /// <summary>Gets on the bike with the use key.</summary>
    public static void Mount(MotorcycleController bike)
    {
        Use(bike.gameObject, KeyCode.E);
        Assert.Same(bike, Player.GetDoodadController());
    }

    public static IEnumerable<string> Messages => MessageHud.Shown.Select(m => m.text);
}

/// <summary>The example started as its own process, as a person starts it.</summary>
public static class ExampleProcess
{
    static string ExampleDir => typeof(ExampleProcess).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == "ExampleDir").Value!;

    /// <summary>A copy of the example's output folder, so a test may change its plug-in folder.</summary>
    public static string Copy()
    {
        string dir = Path.Combine(Path.GetTempPath(), "motormod-example-" + Guid.NewGuid().ToString("N"));
        foreach (string f in Directory.GetFiles(ExampleDir, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(dir, Path.GetRelativePath(ExampleDir, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        return dir;
    }

    public static Process Start(string dir, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(dir, "example.dll"));
        foreach (string a in args) info.ArgumentList.Add(a);
        return Process.Start(info)!;
    }

    /// <summary>Runs the example with these lines as its input and returns all it printed.</summary>
    public static string Run(string dir, string[] args, params string[] input)
    {
        using Process p = Start(dir, args);
        var output = new System.Text.StringBuilder();
        p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        foreach (string line in input) p.StandardInput.WriteLine(line);
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(120000), "the example did not end");
        p.WaitForExit();
        lock (output) return output.ToString();
    }
}
