// Stand-in for the mod loader's own part (BepInEx.Bootstrap.Chainloader): loads plug-in DLLs and starts their plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

    // Stand-in only: every *.dll under the folder (and its subfolders), plug-ins started in dependency order.
    public static List<BaseUnityPlugin> LoadPlugins(string pluginFolder)
    {
        var found = new List<(Type type, PluginInfo info)>();
        foreach (string dll in Directory.GetFiles(pluginFolder, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
        {
            try { found.AddRange(FindPlugins(dll)); }
            catch (Exception e) when (e is BadImageFormatException || e is FileLoadException || e is ReflectionTypeLoadException)
            {
                Log.LogWarning($"Skipped {Path.GetFileName(dll)}: {e.Message}");
            }
        }
        return Start(found);
    }

    private static List<(Type type, PluginInfo info)> FindPlugins(string dllPath)
    {
        string path = Path.GetFullPath(dllPath);
        Assembly assembly = LoadAssembly(path);
        var result = new List<(Type, PluginInfo)>();
        Type[] types;
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
        foreach (Type type in types)
        {
            if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            if (metadata == null) continue;
            result.Add((type, new PluginInfo
            {
                Metadata = metadata,
                Dependencies = (BepInDependency[])Attribute.GetCustomAttributes(type, typeof(BepInDependency)),
                Location = path,
            }));
        }
        return result;
    }

    // An assembly of the same simple name already in the process (or one the host itself references, loaded by name)
    // is used as it is, so that a test that references the plug-in shares its types (and statics) with the loaded
    // plug-in. Info.Location stays the path given.
    private static Assembly LoadAssembly(string path)
    {
        AssemblyName name = AssemblyName.GetAssemblyName(path);
        Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
        if (loaded != null) return loaded;
        string tpa = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? "";
        if (tpa.Split(Path.PathSeparator).Any(p => string.Equals(Path.GetFileNameWithoutExtension(p), name.Name, StringComparison.OrdinalIgnoreCase)))
            return Assembly.Load(name);
        return Assembly.LoadFrom(path);
    }

    private static List<BaseUnityPlugin> Start(List<(Type type, PluginInfo info)> found)
    {
        var started = new List<BaseUnityPlugin>();
        // A plug-in still alive is not started twice: its instance is handed back.
        foreach (var f in found)
            if (IsLoaded(f.info.Metadata.GUID)) started.Add(PluginInfos[f.info.Metadata.GUID].Instance);
        var pending = found.Where(f => !IsLoaded(f.info.Metadata.GUID)).ToList();
        var batch = new HashSet<string>(pending.Select(f => f.info.Metadata.GUID));
        var failed = new HashSet<string>();
        while (pending.Count > 0)
        {
            // The next plug-in whose hard dependencies are all up (or can never come from this batch).
            int next = pending.FindIndex(f => f.info.Dependencies.All(d => IsLoaded(d.DependencyGUID) || !batch.Contains(d.DependencyGUID) || failed.Contains(d.DependencyGUID)));
            if (next < 0) next = 0; // a cycle: take them in order
            (Type type, PluginInfo info) = pending[next];
            pending.RemoveAt(next);
            batch.Remove(info.Metadata.GUID);

            string missing = info.Dependencies
                .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                .Select(d => d.DependencyGUID)
                .FirstOrDefault(guid => !IsLoaded(guid) && !ProvidedByReference(type.Assembly, guid));
            if (missing != null)
            {
                Log.LogError($"Could not load [{info}] because it has a missing dependency: {missing}");
                failed.Add(info.Metadata.GUID);
                continue;
            }

            Log.LogInfo($"Loading [{info}]");
            PluginInfos[info.Metadata.GUID] = info;
            GameObject go = null;
            try
            {
                go = new GameObject(info.Metadata.Name);
                Object.DontDestroyOnLoad(go);
                var plugin = (BaseUnityPlugin)go.AddComponent(type);
                started.Add(plugin);
            }
            catch (Exception e)
            {
                if (go != null) Object.Destroy(go);
                PluginInfos.Remove(info.Metadata.GUID);
                failed.Add(info.Metadata.GUID);
                Log.LogError($"Error loading [{info}]: {(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e)}");
            }
        }
        return started;
    }

    private static bool IsLoaded(string guid) => PluginInfos.TryGetValue(guid, out PluginInfo p) && p.Instance != null;

    // A dependency counts as present when an assembly the plug-in references directly declares it with [BepInPlugin]
    // (the modding library replacement does so on its Main class; it is a plain library here, not a loaded plug-in).
    private static bool ProvidedByReference(Assembly pluginAssembly, string guid)
    {
        foreach (AssemblyName reference in pluginAssembly.GetReferencedAssemblies())
        {
            try
            {
                Assembly referenced = Assembly.Load(reference);
                foreach (Type t in referenced.GetExportedTypes())
                    if (Attribute.GetCustomAttribute(t, typeof(BepInPlugin)) is BepInPlugin meta && meta.GUID == guid)
                        return true;
            }
            catch (Exception)
            {
                // an unloadable reference provides nothing
            }
        }
        return false;
    }
}
