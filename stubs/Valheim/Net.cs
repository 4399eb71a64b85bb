// Stand-in for the game's networking (see README.md): ZNet (local server, one peer), ZDO, ZNetView, ZNetScene, ZRoutedRpc, ZPackage.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public enum OnlineBackendType
{
    None,
    Steamworks,
    PlayFab,
    CustomSocket
}

public static class StringExtensionMethods
{
    // A stable 32-bit FNV-1a hash over the UTF-16 code units: the same string gives the same number in every run.
    public static int GetStableHashCode(this string str)
    {
        // Unlike the game's GetStableHashCode, which uses a different two-part hash and fails on a
        // null string, this stub hashes with FNV-1a and treats null as empty. So hashes made here
        // never match the game's values for the same name, and only agree with other hashes made
        // by this stub.
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str ?? "")
            {
                hash = (hash ^ (byte)c) * 16777619u;
                hash = (hash ^ (byte)(c >> 8)) * 16777619u;
            }
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID.ToString(CultureInfo.InvariantCulture) + ":" + ID.ToString(CultureInfo.InvariantCulture);
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
}

// One networked object's data: typed values by hash, owner and position.
public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid;

    private long m_owner;
    private Vector3 m_position;
    private bool m_valid = true;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;

    public void Set(int hash, float value) { m_floats[hash] = value; }
    public void Set(int hash, int value, bool okForNotOwner = false) { m_ints[hash] = value; }
    public void Set(int hash, long value) { m_longs[hash] = value; }
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
    }

    public override string ToString() => "ZDO " + m_uid;
}

// Keeps the ZDOs of the session by id.
public class ZDOMan
{
    private static ZDOMan s_instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1u;

    public static ZDOMan instance => s_instance ??= new ZDOMan();

    public ZDOMan() => s_instance = this;

    internal static void Reset() => s_instance = null;

    public static long GetSessionID() => ZNet.GetUID();

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(GetSessionID(), m_nextUid++), position);
        zdo.SetOwner(GetSessionID());
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo.Invalidate();
    }
}

// The session: a local server with one peer, this machine.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.Steamworks;

    private static long s_uid;
    private static bool s_isServer = true;
    private static bool s_openServer;
    private static string s_serverName = "";
    private static string s_serverHost = "";
    private static World s_world;

    private double m_netTime;
    private ZDOID m_characterID;

    private void Awake()
    {
        instance = this;
        new ZDOMan();
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZRoutedRpc.ClearInstance();
        ZDOMan.Reset();
    }

    // This machine's session id, made once per process.
    public static long GetUID()
    {
        if (s_uid == 0L) s_uid = new System.Random().NextInt64(1L, long.MaxValue);
        return s_uid;
    }

    public bool IsServer() => s_isServer;
    /// <summary>
    /// Always false in this stub; the game's ZNet reports whether it is running as a dedicated
    /// server.
    /// </summary>
    public bool IsDedicated() => false;
    public static bool IsOpenServer() => s_openServer;
    public static World GetWorldIfHosting() => s_isServer ? s_world : null;

    // This machine plus its peers, of which there are none.
    public int GetNrOfPlayers() => 1;

    public double GetTimeSeconds() => m_netTime;

    public string GetWorldName() => s_world != null ? s_world.m_name : s_serverName;

    public void SetCharacterID(ZDOID id) => m_characterID = id;

    // The ZDOs of the players' characters: this machine's own, as the only peer.
    public List<ZDO> GetAllCharacterZDOS()
    {
        var list = new List<ZDO>();
        ZDOID id = m_characterID;
        if (id.IsNone() && Player.m_localPlayer != null) id = Player.m_localPlayer.GetZDOID();
        ZDO own = ZDOMan.instance.GetZDO(id);
        if (own != null) list.Add(own);
        return list;
    }

    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        // The publicServer and password arguments are dropped here, while the game keeps them for
        // the server it hosts; only the server flag, open flag, name and world are stored.
        s_isServer = server;
        s_openServer = openServer;
        s_serverName = serverName ?? "";
        s_world = world;
    }

    public static void ResetServerHost() => s_serverHost = "";
}

public class ZSteamMatchmaking
{
    private static ZSteamMatchmaking s_instance;
    private bool m_listing;

    public static ZSteamMatchmaking instance => s_instance;

    public static void Initialize()
    {
        if (s_instance == null) s_instance = new ZSteamMatchmaking();
    }

    /// <summary>
    /// Only clears a flag that nothing reads; the game's matchmaking also takes the server off the
    /// Steam server list.
    /// </summary>
    public void StopServerListing() => m_listing = false;
}

// Hands RPC arguments over in process: what goes over the wire in the game is copied here (packages, hit data),
// numbers are converted to the receiver's parameter type.
internal static class RpcArgs
{
    public static T Get<T>(object[] args, int index, string method)
    {
        if (args == null || index >= args.Length)
            throw new ArgumentException($"RPC {method}: argument {index + 1} is missing");
        return (T)Convert(args[index], typeof(T), method);
    }

    private static object Convert(object value, Type type, string method)
    {
        if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (value is ZPackage pkg) value = new ZPackage(pkg.GetArray());
        else if (value is HitData hit) value = hit.Clone();
        if (type.IsInstanceOfType(value)) return value;
        try
        {
            if (type.IsEnum) return Enum.ToObject(type, System.Convert.ToInt64(value, CultureInfo.InvariantCulture));
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException) { }
        throw new ArgumentException($"RPC {method}: a {value.GetType().Name} can't be read as {type.Name}");
    }

    // Calls a handler. As on the game's network, a failing handler is logged at the receiver and the caller goes on.
    public static void Call(string method, Action<long, object[]> handler, long sender, object[] args)
    {
        try { handler(sender, args ?? Array.Empty<object>()); }
        catch (Exception e)
        {
            Debug.LogError($"RPC {method} failed: {e}");
        }
    }
}

// Named RPC handlers by hash, shared by ZNetView and ZRoutedRpc.
public class RpcTable
{
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public void Add(string name, Action<long, object[]> call) => m_functions[name.GetStableHashCode()] = call;
    public bool TryGet(string name, out Action<long, object[]> call) => m_functions.TryGetValue(name.GetStableHashCode(), out call);
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    private static ZRoutedRpc s_instance;
    private readonly RpcTable m_functions = new RpcTable();

    public static ZRoutedRpc instance => s_instance;

    public ZRoutedRpc(bool server)
    {
        // The server argument is ignored in this stub, whereas the game's routed RPC records
        // whether it runs on the server; here the server is always this machine.
        s_instance = this;
    }

    internal static void ClearInstance() => s_instance = null;

    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name, (s, a) => f(s, RpcArgs.Get<T>(a, 0, name)));

    // The server is this machine.
    public long GetServerPeerID() => ZNet.GetUID();

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    // Delivered at once when it is meant for everybody or for this machine; other peers don't exist, so nothing
    // else arrives anywhere.
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != ZNet.GetUID()) return;
        long sender = ZNet.GetUID();
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGet(methodName, out Action<long, object[]> call)) RpcArgs.Call(methodName, call, sender, parameters);
            return;
        }
        ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(targetZDO)?.GetComponent<ZNetView>() : null;
        if (view != null) view.HandleRoutedRPC(sender, methodName, parameters);
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    public static bool m_forceDisableInit;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    private ZDO m_zdo;
    private RpcTable m_functions;

    private RpcTable Functions => m_functions ??= new RpcTable();

    private void Awake()
    {
        if (m_forceDisableInit || ZNetScene.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        ZDO zdo = m_zdo;
        m_zdo = null;
        if (ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(zdo);
        if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
    }

    public string GetPrefabName()
    {
        string n = gameObject.name;
        int clone = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? n.Substring(0, clone) : n).Trim();
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public void ResetZDO() => m_zdo = null;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !m_zdo.IsOwner()) m_zdo.SetOwner(ZNet.GetUID());
    }

    public void Register(string name, Action<long> f) => Functions.Add(name, (s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => Functions.Add(name, (s, a) => f(s, RpcArgs.Get<T>(a, 0, name)));

    // To the object's owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    // To one peer, or to Everybody (this machine included).
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
        else if (targetID == Everybody || targetID == ZNet.GetUID()) HandleRoutedRPC(ZNet.GetUID(), method, parameters);
    }

    internal void HandleRoutedRPC(long sender, string method, object[] parameters)
    {
        if (Functions.TryGet(method, out Action<long, object[]> call)) RpcArgs.Call(method, call, sender, parameters);
    }
}

// The network scene: the named prefabs (ZNetScene.Awake fills them with the vanilla content) and the live instances
// by ZDO.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    // Prefabs by the stable hash of their name (the modding library adds its own here too).
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in Vanilla.NetPrefabs)
            if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        foreach (GameObject prefab in Vanilla.NonNetPrefabs)
            if (!m_nonNetViewPrefabs.Contains(prefab)) m_nonNetViewPrefabs.Add(prefab);
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The owner's objects keep their ZDO's position in step with where they are.
    private void LateUpdate()
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            if (pair.Value == null || !pair.Key.IsOwner()) continue;
            pair.Key.SetPosition(pair.Value.transform.position);
        }
    }

    public GameObject GetPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) && prefab != null && prefab.name == name) return prefab;
        foreach (GameObject p in m_prefabs)
            if (p != null && p.name == name) return p;
        foreach (GameObject p in m_nonNetViewPrefabs)
            if (p != null && p.name == name) return p;
        return null;
    }

    // The whole world is loaded around every point.
    public bool IsAreaReady(Vector3 point) => true;

    // Ends a networked object: its ZDO goes (when this machine owns it), then the object.
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }
}

// Marks an object whose transform the game sends to other peers; with one machine nothing is sent.
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncBodyVelocity;
}

// A binary message, written and read with BinaryWriter/BinaryReader.
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    public void Load(byte[] data)
    {
        Clear();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0L;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }

    public void Write(bool data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}
