// Stand-in for the game's start-up and saves (see README.md): FejdStartup (the menu and the world scene it loads),
// Game (profile and the local player), PlayerProfile, World (.fwl file), SaveSystem/SaveWithBackups, Utils, FileHelpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Imitates the game's menu start for a local world, keeping world and character data as key=value
/// text lines under a save folder that the menu's Awake may move with -savedir. StartLocalWorld
/// sets a throwaway profile. It loads the named world's .fwl file, or writes a new one when that
/// file is missing or fails to load, passes the world to ZNet.SetServer and calls LoadMainScene.
/// That method adds network, content, terrain, screen, camera, sound and environment objects and
/// makes the terrain's box collider the ground collider. It then adds Game last, whose Awake loads
/// the profile stored by SetProfile and spawns the player where a downward ray at the origin lands.
/// </summary>
public static class FileHelpers
{
    public enum FileSource
    {
        Auto,
        Local,
        Legacy,
        Cloud
    }
}

public enum SaveDataType
{
    World,
    Character
}

public static class Utils
{
    private static string s_saveDataPath;

    // The save folder (worlds_local and characters_local below it). Default: "save" beside the running program.
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) =>
        s_saveDataPath ?? Path.Combine(AppContext.BaseDirectory, "save");

    public static void SetSaveDataPath(string path) => s_saveDataPath = path;
}

public class SaveFile
{
    public string PathPrimary;
    public FileHelpers.FileSource m_source = FileHelpers.FileSource.Local;
}

public class SaveWithBackups
{
    public string m_name;
    public SaveFile PrimaryFile;

    public bool IsDeleted => PrimaryFile == null || !File.Exists(PrimaryFile.PathPrimary);
}

public static class SaveSystem
{
    private static uint s_saveNumber;

    public static void SetSaveNumber(uint number) => s_saveNumber = number;

    public static string GetFolder(SaveDataType dataType) =>
        Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), dataType == SaveDataType.World ? "worlds_local" : "characters_local");

    // Finds a world (.fwl) or character (.fch) file by name in the save folder.
    public static bool TryGetSaveByName(string name, SaveDataType dataType, out SaveWithBackups save)
    {
        save = null;
        string folder = GetFolder(dataType);
        string extension = dataType == SaveDataType.World ? ".fwl" : ".fch";
        if (string.IsNullOrEmpty(name) || !Directory.Exists(folder)) return false;
        string path = Directory.GetFiles(folder, "*" + extension)
            .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
        if (path == null) return false;
        save = new SaveWithBackups
        {
            m_name = Path.GetFileNameWithoutExtension(path),
            PrimaryFile = new SaveFile { PathPrimary = path, m_source = FileHelpers.FileSource.Local }
        };
        return true;
    }
}

// A world's metadata. SaveWorldFWLData writes a small text file "<save>/worlds_local/<name>.fwl" (name, seed, version).
public class World
{
    public const int CurrentVersion = 36;

    public enum SaveDataError
    {
        None,
        BadVersion,
        LoadError,
        Corrupt,
        MissingMeta,
        MissingDB
    }

    public string m_name = "";
    public string m_seedName = "";
    public long m_uid;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public SaveDataError m_dataError;

    public World()
    {
    }

    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
        m_uid = name.GetStableHashCode() + DateTime.UtcNow.Ticks;
    }

    private static World Failed(string name, SaveDataError error) => new World { m_name = name, m_dataError = error };

    public static string GetMetaPath(string name) => Path.Combine(SaveSystem.GetFolder(SaveDataType.World), name + ".fwl");

    public void SaveWorldFWLData(DateTime backupTimestamp)
    {
        string path = GetMetaPath(m_name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, new[]
        {
            "version=" + CurrentVersion.ToString(CultureInfo.InvariantCulture),
            "name=" + m_name,
            "seed=" + m_seedName,
            "uid=" + m_uid.ToString(CultureInfo.InvariantCulture),
            "saved=" + backupTimestamp.ToString("o", CultureInfo.InvariantCulture),
        });
        m_fileSource = FileHelpers.FileSource.Local;
    }

    // Reads the world's .fwl file; a missing, unreadable or broken file gives a World with m_dataError set.
    public static World LoadWorld(SaveWithBackups save)
    {
        string name = save?.m_name ?? "";
        if (save == null || save.IsDeleted) return Failed(name, SaveDataError.MissingMeta);
        string[] lines;
        try
        {
            lines = File.ReadAllLines(save.PrimaryFile.PathPrimary);
        }
        catch (Exception)
        {
            return Failed(name, SaveDataError.LoadError);
        }
        var values = new Dictionary<string, string>();
        foreach (string line in lines)
        {
            if (line.Trim().Length == 0) continue;
            int eq = line.IndexOf('=');
            if (eq <= 0) return Failed(name, SaveDataError.Corrupt);
            values[line.Substring(0, eq)] = line.Substring(eq + 1);
        }
        if (!values.TryGetValue("version", out string v) || !int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int version)
            || !values.TryGetValue("name", out string worldName) || !values.TryGetValue("seed", out string seed))
            return Failed(name, SaveDataError.Corrupt);
        if (version > CurrentVersion) return Failed(name, SaveDataError.BadVersion);
        World world = new World(worldName, seed) { m_fileSource = save.PrimaryFile.m_source };
        if (values.TryGetValue("uid", out string uid) && long.TryParse(uid, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
            world.m_uid = id;
        return world;
    }
}

// A character. A named one is kept in "<save>/characters_local/<name>.fch" (name and id); "" is a throwaway one.
public class PlayerProfile
{
    private readonly string m_filename;
    private string m_playerName;
    private long m_playerID;

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto)
    {
        m_filename = filename ?? "";
        m_playerName = m_filename.Length > 0 ? m_filename : "Stranger";
        m_playerID = NewID();
    }

    private static long NewID()
    {
        long id = 0;
        while (id <= 0) id = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
        return id;
    }

    private string GetPath() => Path.Combine(SaveSystem.GetFolder(SaveDataType.Character), m_filename + ".fch");

    public bool Load()
    {
        if (m_filename.Length == 0 || !File.Exists(GetPath())) return false;
        foreach (string line in File.ReadAllLines(GetPath()))
        {
            if (line.StartsWith("name=")) m_playerName = line.Substring(5);
            else if (line.StartsWith("id=") && long.TryParse(line.Substring(3), NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)) m_playerID = id;
        }
        return true;
    }

    public string GetName() => m_playerName;

    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private static string m_profileFilename = "";
    private static FileHelpers.FileSource m_profileFileSource = FileHelpers.FileSource.Local;
    private static bool s_paused;

    private PlayerProfile m_playerProfile;

    public static void SetProfile(string filename, FileHelpers.FileSource fileSource)
    {
        m_profileFilename = filename ?? "";
        m_profileFileSource = fileSource;
    }

    // Loads the profile chosen with SetProfile and spawns the local player at the world's spawn point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile(m_profileFilename, m_profileFileSource);
        m_playerProfile.Load();
        SpawnPlayer(FindSpawnPoint());
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public static bool IsPaused() => s_paused;

    // The world's spawn point: the origin, on whatever is there (the ground or a collider).
    private static Vector3 FindSpawnPoint()
    {
        Vector3 p = Vector3.zero;
        p.y = Physics.Raycast(new Vector3(0f, 10000f, 0f), Vector3.down, out RaycastHit hit, 20000f) ? hit.point.y : Physics.GroundHeight;
        return p;
    }

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = new GameObject("Player");
        go.transform.position = spawnPoint;
        go.AddComponent<ZNetView>();
        go.AddComponent<VisEquipment>();
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.height = 1.8f;
        capsule.radius = 0.4f;
        Player player = go.AddComponent<Player>();
        player.m_name = "Human";
        player.m_health = 25f;
        PlayerBody.Build(player);
        go.AddComponent<PlayerController>();
        player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        player.SetLocalPlayer();
        if (ZNet.instance != null) ZNet.instance.SetCharacterID(player.GetZDOID());
        return player;
    }
}

// The main menu. Boot and StartLocalWorld (stand-in only) do what a player does there for a local world.
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (ZSteamMatchmaking.instance == null) ZSteamMatchmaking.Initialize();
        // The game's command line argument -savedir <folder> puts the save folder there.
        string[] args = Environment.GetCommandLineArgs();
        int savedir = Array.IndexOf(args, "-savedir");
        if (savedir >= 0 && savedir + 1 < args.Length) Utils.SetSaveDataPath(args[savedir + 1]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Stand-in only: brings up the menu (its Awake runs now, Start on the first frame).
    public static FejdStartup Boot()
    {
        GameObject go = new GameObject("FejdStartup");
        FejdStartup menu = go.AddComponent<FejdStartup>();
        return menu;
    }

    // Stand-in only: the menu's start button for a local world with a throwaway character: the world is loaded from
    // the save folder or created there, hosted locally and entered.
    public void StartLocalWorld(string worldName = "Local", string seed = "local")
    {
        Game.SetProfile("", FileHelpers.FileSource.Local);
        World world = null;
        if (SaveSystem.TryGetSaveByName(worldName, SaveDataType.World, out SaveWithBackups save) && !save.IsDeleted)
        {
            World loaded = World.LoadWorld(save);
            if (loaded.m_dataError == World.SaveDataError.None) world = loaded;
        }
        if (world == null)
        {
            world = new World(worldName, seed) { m_fileSource = FileHelpers.FileSource.Local };
            world.SaveWorldFWLData(DateTime.Now);
        }
        ZNet.SetServer(true, false, false, worldName, "", world);
        LoadMainScene();
    }

    // Builds the world scene: network, content, screens, camera, sound, environment, then the Game with the player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadMainScene()
    {
        World world = ZNet.GetWorldIfHosting();
        if (world != null && !SaveSystem.TryGetSaveByName(world.m_name, SaveDataType.World, out _)) world.SaveWorldFWLData(DateTime.Now);

        WorldGenerator.Initialize(world);
        GameObject main = new GameObject("_GameMain");
        GameObject net = new GameObject("_NetScene");
        net.AddComponent<ZNet>();
        net.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        if (ZRoutedRpc.instance == null) new ZRoutedRpc(true);
        main.AddComponent<ZoneSystem>();

        // The terrain: the engine's flat ground plane reports this object's collider for its hits.
        GameObject terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        terrain.transform.position = new Vector3(0f, Physics.GroundHeight, 0f);
        terrain.AddComponent<Heightmap>();
        Physics.GroundCollider = terrain.AddComponent<BoxCollider>();

        GameObject gui = new GameObject("GUI");
        gui.transform.SetParent(main.transform, false);
        gui.AddComponent<Hud>();
        gui.AddComponent<MessageHud>();
        gui.AddComponent<Console>();
        gui.AddComponent<Chat>();
        gui.AddComponent<Menu>();
        gui.AddComponent<TextInput>();
        gui.AddComponent<InventoryGui>();

        GameObject camera = new GameObject("_GameCamera");
        camera.AddComponent<Camera>();
        camera.AddComponent<AudioListener>();
        camera.AddComponent<GameCamera>();

        new GameObject("_AudioMan").AddComponent<AudioMan>();
        new GameObject("_MusicMan").AddComponent<MusicMan>();
        new GameObject("_EnvMan").AddComponent<EnvMan>();
        new GameObject("_ClutterSystem").AddComponent<ClutterSystem>();

        main.AddComponent<Game>();

        Object.Destroy(gameObject);
    }
}
