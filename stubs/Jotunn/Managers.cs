// Replacement of the modding library's managers (Jotunn.Managers): prefabs, pieces, items and console commands,
// registered into the game stand-in when its ObjectDB and ZNetScene come up.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers;

internal static class JotunnLog
{
    internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");
}

// Postfixes on the game's ObjectDB.Awake and ZNetScene.Awake: once both are up, the vanilla-prefabs event fires, every
// added prefab, piece and item is registered into the game, then the prefabs-registered event fires. Each new world
// scene (new ObjectDB and ZNetScene) goes through this again.
internal static class GameHooks
{
    private static readonly object s_lock = new object();
    private static bool s_initialised;
    private static Harmony s_harmony;
    private static ObjectDB s_awokenDb, s_doneDb;
    private static ZNetScene s_awokenScene, s_doneScene;

    // True while the current scene has been registered: anything added from then on is registered at once.
    internal static bool SceneRegistered =>
        s_doneDb != null && s_doneScene != null && s_doneDb == ObjectDB.instance && s_doneScene == ZNetScene.instance;

    internal static void Init()
    {
        lock (s_lock)
        {
            if (s_initialised) return;
            s_initialised = true;
            s_harmony = new Harmony("jotunn.standin");
            Hook(typeof(ObjectDB), nameof(AfterObjectDBAwake));
            Hook(typeof(ZNetScene), nameof(AfterZNetSceneAwake));
            // Started after the scene came up: take the scene as it is.
            s_awokenDb = ObjectDB.instance;
            s_awokenScene = ZNetScene.instance;
        }
        TryRegister();
    }

    private static void Hook(Type type, string postfix)
    {
        try { s_harmony.Patch(AccessTools.DeclaredMethod(type, "Awake"), postfix: new HarmonyMethod(typeof(GameHooks), postfix)); }
        catch (Exception e) { JotunnLog.Log.LogError($"Could not hook {type.Name}.Awake: {e.Message}"); }
    }

    private static void AfterObjectDBAwake(ObjectDB __instance)
    {
        s_awokenDb = __instance;
        TryRegister();
    }

    private static void AfterZNetSceneAwake(ZNetScene __instance)
    {
        s_awokenScene = __instance;
        TryRegister();
    }

    // Both of this scene's ObjectDB and ZNetScene must have woken up (an old scene's may linger until its end of frame).
    private static void TryRegister()
    {
        ObjectDB db = ObjectDB.instance;
        ZNetScene scene = ZNetScene.instance;
        if (db == null || scene == null || db != s_awokenDb || scene != s_awokenScene || SceneRegistered) return;
        s_doneDb = null;
        s_doneScene = null;

        PrefabManager.RaiseVanillaPrefabsAvailable();
        PrefabManager.Instance.RegisterAll(scene);
        ItemManager.Instance.RegisterAll(db);
        PieceManager.Instance.RegisterAll();
        s_doneDb = db;
        s_doneScene = scene;
        PrefabManager.RaisePrefabsRegistered();
    }

    internal static void SafeInvoke(Action handlers, string what)
    {
        if (handlers == null) return;
        foreach (Action handler in handlers.GetInvocationList().Cast<Action>())
        {
            try { handler(); }
            catch (Exception e) { JotunnLog.Log.LogWarning($"Exception in an {what} handler: {e}"); }
        }
    }
}

public class PrefabManager
{
    private static PrefabManager s_instance;
    private static Action s_vanillaPrefabsAvailable, s_prefabsRegistered;

    public static PrefabManager Instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new PrefabManager();
                GameHooks.Init();
            }
            return s_instance;
        }
    }

    // Fired once the game's ObjectDB and ZNetScene hold the vanilla prefabs, before the added ones are registered.
    public static event Action OnVanillaPrefabsAvailable
    {
        add { s_vanillaPrefabsAvailable += value; _ = Instance; }
        remove { s_vanillaPrefabsAvailable -= value; }
    }

    // Fired after every added prefab, piece and item was registered into the game.
    public static event Action OnPrefabsRegistered
    {
        add { s_prefabsRegistered += value; _ = Instance; }
        remove { s_prefabsRegistered -= value; }
    }

    internal static void RaiseVanillaPrefabsAvailable() => GameHooks.SafeInvoke(s_vanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
    internal static void RaisePrefabsRegistered() => GameHooks.SafeInvoke(s_prefabsRegistered, nameof(OnPrefabsRegistered));

    internal readonly Dictionary<string, CustomPrefab> Prefabs = new Dictionary<string, CustomPrefab>();
    // Every copy made by CreateClonedPrefab, found by name even when it was never added.
    internal readonly List<GameObject> Clones = new List<GameObject>();

    private PrefabManager() { }

    public GameObject CreateClonedPrefab(string name, GameObject baseObject)
    {
        if (baseObject == null)
        {
            JotunnLog.Log.LogWarning($"Failed to clone {name}: no base object");
            return null;
        }
        // A sleeping copy: it gets no Awake, so its ZNetView makes no ZDO.
        GameObject copy = Object.InstantiatePrefab(baseObject, name);
        Clones.Add(copy);
        return copy;
    }

    public GameObject CreateClonedPrefab(string name, string baseName)
    {
        GameObject baseObject = GetPrefab(baseName);
        if (baseObject == null)
        {
            JotunnLog.Log.LogWarning($"Failed to clone {name}: base prefab {baseName} not found");
            return null;
        }
        return CreateClonedPrefab(name, baseObject);
    }

    public void AddPrefab(CustomPrefab customPrefab)
    {
        if (customPrefab?.Prefab == null)
        {
            JotunnLog.Log.LogWarning("AddPrefab: no prefab");
            return;
        }
        string name = customPrefab.Prefab.name;
        // A prefab destroyed since (the engine stand-in was reset) no longer holds its name.
        if (Prefabs.TryGetValue(name, out CustomPrefab existing) && existing.Prefab == null) Prefabs.Remove(name);
        else if (existing != null)
        {
            if (existing.Prefab != customPrefab.Prefab)
                JotunnLog.Log.LogWarning($"Prefab {name} was already added, this one is left out");
            return;
        }
        Prefabs.Add(name, customPrefab);
        if (GameHooks.SceneRegistered) RegisterToZNetScene(customPrefab.Prefab);
    }

    // Added prefabs first, then the game's scene and items, then the copies made here.
    public GameObject GetPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (Prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab != null) return custom.Prefab;
        return Cache.GetPrefab<GameObject>(name);
    }

    public void RegisterToZNetScene(GameObject gameObject)
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null || gameObject == null) return;
        GameObject existing = scene.GetPrefab(gameObject.name);
        if (existing != null && existing != gameObject)
        {
            JotunnLog.Log.LogWarning($"ZNetScene already holds a prefab named {gameObject.name}, this one is left out");
            return;
        }
        if (!scene.m_prefabs.Contains(gameObject)) scene.m_prefabs.Add(gameObject);
        scene.m_namedPrefabs[gameObject.name.GetStableHashCode()] = gameObject;
    }

    internal void RegisterAll(ZNetScene scene)
    {
        // Prefabs destroyed since (the engine stand-in was reset) are dropped.
        foreach (string dead in Prefabs.Where(p => p.Value.Prefab == null).Select(p => p.Key).ToList()) Prefabs.Remove(dead);
        foreach (CustomPrefab custom in Prefabs.Values.ToList()) RegisterToZNetScene(custom.Prefab);
    }

    public static class Cache
    {
        public static T GetPrefab<T>(string name) where T : Object => GetPrefab(typeof(T), name) as T;

        /// <summary>
        /// This stub searches only the added prefabs, ZNetScene, ObjectDB's items and the
        /// CreateClonedPrefab copies, in that order and newest copy first. It finds only a
        /// GameObject or a Component on one. Jotunn's cache looks through every loaded object of
        /// the type, so assets such as sprites or materials are found there but give null here.
        /// </summary>
        public static Object GetPrefab(Type type, string name)
        {
            if (string.IsNullOrEmpty(name) || type == null) return null;
            PrefabManager manager = Instance;
            foreach (GameObject go in Candidates(manager, name))
            {
                Object found = Pick(go, type);
                if (found != null) return found;
            }
            return null;
        }

        private static IEnumerable<GameObject> Candidates(PrefabManager manager, string name)
        {
            if (manager.Prefabs.TryGetValue(name, out CustomPrefab custom)) yield return custom.Prefab;
            if (ZNetScene.instance != null) yield return ZNetScene.instance.GetPrefab(name);
            if (ObjectDB.instance != null) yield return ObjectDB.instance.GetItemPrefab(name);
            for (int i = manager.Clones.Count - 1; i >= 0; i--)
                if (manager.Clones[i] != null && manager.Clones[i].name == name) yield return manager.Clones[i];
        }

        private static Object Pick(GameObject go, Type type)
        {
            if (go == null) return null;
            if (type.IsAssignableFrom(typeof(GameObject))) return go;
            if (typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            return null;
        }
    }
}

public class PieceManager
{
    private static PieceManager s_instance;

    public static PieceManager Instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new PieceManager();
                _ = PrefabManager.Instance;
            }
            return s_instance;
        }
    }

    internal readonly List<CustomPiece> Pieces = new List<CustomPiece>();

    private PieceManager() { }

    public bool AddPiece(CustomPiece customPiece)
    {
        if (customPiece == null || !customPiece.IsValid())
        {
            JotunnLog.Log.LogWarning($"AddPiece: {customPiece} is not a valid piece (prefab, Piece and piece table needed)");
            return false;
        }
        Pieces.RemoveAll(p => p.PiecePrefab == null);
        if (Pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
        {
            JotunnLog.Log.LogWarning($"Piece {customPiece} was already added");
            return false;
        }
        Pieces.Add(customPiece);
        PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, customPiece.FixReference));
        if (GameHooks.SceneRegistered) Register(customPiece);
        return true;
    }

    // The piece table by its prefab name (PieceTables.Hammer is "_HammerPieceTable"), found on the game's tools.
    public PieceTable GetPieceTable(string name)
    {
        if (ObjectDB.instance == null || string.IsNullOrEmpty(name)) return null;
        foreach (GameObject item in ObjectDB.instance.m_items)
        {
            PieceTable table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (table != null && (table.name == name || item.name == name)) return table;
        }
        return null;
    }

    internal void RegisterAll()
    {
        Pieces.RemoveAll(p => p.PiecePrefab == null);
        foreach (CustomPiece piece in Pieces.ToList()) Register(piece);
    }

    private void Register(CustomPiece custom)
    {
        Piece piece = custom.Piece;
        PieceConfig config = custom.Config;
        piece.m_resources = config.GetRequirements();
        if (!string.IsNullOrEmpty(config.CraftingStation))
        {
            piece.m_craftingStation = PrefabManager.Cache.GetPrefab<CraftingStation>(config.CraftingStation);
            if (piece.m_craftingStation == null)
                JotunnLog.Log.LogWarning($"Piece {custom}: crafting station {config.CraftingStation} not found");
        }
        else if (config.CraftingStation != null)
        {
            piece.m_craftingStation = null;
        }

        PieceTable table = GetPieceTable(custom.PieceTable);
        if (table == null)
        {
            JotunnLog.Log.LogWarning($"Piece {custom}: piece table {custom.PieceTable} not found");
            return;
        }
        if (!table.m_pieces.Contains(custom.PiecePrefab)) table.m_pieces.Add(custom.PiecePrefab);
    }
}

public class ItemManager
{
    private static ItemManager s_instance;

    public static ItemManager Instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new ItemManager();
                _ = PrefabManager.Instance;
            }
            return s_instance;
        }
    }

    internal readonly List<CustomItem> Items = new List<CustomItem>();

    private ItemManager() { }

    public bool AddItem(CustomItem customItem)
    {
        if (customItem == null || !customItem.IsValid())
        {
            JotunnLog.Log.LogWarning($"AddItem: {customItem} is not a valid item (prefab with ItemDrop needed)");
            return false;
        }
        Items.RemoveAll(i => i.ItemPrefab == null);
        if (Items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
        {
            JotunnLog.Log.LogWarning($"Item {customItem} was already added");
            return false;
        }
        Items.Add(customItem);
        PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, customItem.FixReference));
        if (GameHooks.SceneRegistered) Register(ObjectDB.instance, customItem);
        return true;
    }

    internal void RegisterAll(ObjectDB db)
    {
        Items.RemoveAll(i => i.ItemPrefab == null);
        foreach (CustomItem item in Items.ToList()) Register(db, item);
    }

    private static void Register(ObjectDB db, CustomItem custom)
    {
        GameObject prefab = custom.ItemPrefab;
        db.m_items.RemoveAll(i => i != null && i != prefab && i.name == prefab.name);
        if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);

        if (custom.Recipe != null)
        {
            ItemConfig config = custom.Config;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + prefab.name;
            recipe.m_item = custom.ItemDrop;
            recipe.m_resources = config.GetRequirements();
            recipe.m_craftingStation = Station(config.CraftingStation, custom);
            custom.Recipe.Recipe = recipe;
            db.m_recipes.RemoveAll(r => r != null && r.name == recipe.name);
            db.m_recipes.Add(recipe);
        }
        db.UpdateRegisters();
    }

    private static CraftingStation Station(string name, CustomItem owner)
    {
        if (string.IsNullOrEmpty(name)) return null;
        CraftingStation station = PrefabManager.Cache.GetPrefab<CraftingStation>(name);
        if (station == null) JotunnLog.Log.LogWarning($"Item {owner}: crafting station {name} not found");
        return station;
    }
}

public class CommandManager
{
    private static CommandManager s_instance;

    public static CommandManager Instance => s_instance ??= new CommandManager();

    private readonly List<ConsoleCommand> m_commands = new List<ConsoleCommand>();

    private CommandManager() { }

    // Registered into the game's console at once: a typed line "name a b" runs Run(new[] { "a", "b" }).
    public void AddConsoleCommand(ConsoleCommand cmd)
    {
        if (cmd == null || string.IsNullOrEmpty(cmd.Name)) return;
        // The same name again (a plug-in loaded anew): the newer command takes its place.
        m_commands.RemoveAll(c => string.Equals(c.Name, cmd.Name, StringComparison.OrdinalIgnoreCase));
        m_commands.Add(cmd);
        Register(cmd);
    }

    private static void Register(ConsoleCommand cmd)
    {
        // The game's command registers itself in Terminal.commands; its Args hold the command name first.
        new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()), cmd.IsCheat);
    }
}
