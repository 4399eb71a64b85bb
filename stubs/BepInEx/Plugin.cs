// Stand-in for the mod loader's plug-in side (BepInEx): BaseUnityPlugin, PluginInfo, the plug-in attributes and Paths.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class BepInPlugin : Attribute
{
    public string GUID { get; protected set; }
    public string Name { get; protected set; }
    public Version Version { get; protected set; }

    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute
{
    [Flags]
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    public string DependencyGUID { get; protected set; }
    public DependencyFlags Flags { get; protected set; }

    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
    {
        this.DependencyGUID = DependencyGUID;
        this.Flags = Flags;
    }
}

public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }
    public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
    public string Location { get; internal set; }
    public BaseUnityPlugin Instance { get; internal set; }

    public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }

    // Info, Logger and Config are ready before Awake: the loader registers the PluginInfo (with the DLL's path)
    // in Chainloader.PluginInfos before it adds the component; without the loader the type's assembly is used.
    protected BaseUnityPlugin()
    {
        Type type = GetType();
        BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin))
            ?? throw new InvalidOperationException($"{type.FullName} has no BepInPlugin attribute");
        // BepInEx reuses any PluginInfo registered under the GUID, but this stub builds a fresh
        // one when the registered entry already has an Instance.
        if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) || info.Instance != null)
        {
            info = new PluginInfo
            {
                Metadata = metadata,
                Dependencies = (BepInDependency[])Attribute.GetCustomAttributes(type, typeof(BepInDependency)),
                Location = type.Assembly.Location,
            };
        }
        // This stub always sets Instance in the constructor, while BepInEx's loader sets it on a
        // registered PluginInfo only after AddComponent returns.
        info.Instance = this;
        Info = info;
        Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
    }
}

public static class Paths
{
    private static string s_config;

    // ConfigPath is settable (stand-in only) so a test can point it at a temporary folder.
    public static string GameRootPath
    {
        get => AppContext.BaseDirectory;
    }
    public static string BepInExRootPath
    {
        get => Path.Combine(GameRootPath, "BepInEx");
    }
    public static string ConfigPath
    {
        get => s_config ?? Path.Combine(BepInExRootPath, "config");
        set => s_config = value;
    }
}
