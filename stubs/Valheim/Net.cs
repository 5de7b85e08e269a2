// A plain stand-in for Valheim: the world's network side (ZNet, ZNetScene, ZNetView, ZDO, ZDOMan,
// ZRoutedRpc, ZPackage) and the game's stable string hash. One machine: the peers are the host's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // The game's hash: deterministic over the characters, the same on every machine.
    public static int GetStableHashCode(this string str)
    {
        int a = 5381, b = a;
        for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
        {
            a = ((a << 5) + a) ^ str[i];
            if (i == str.Length - 1 || str[i + 1] == '\0') break;
            b = ((b << 5) + b) ^ str[i + 1];
        }
        return a + b * 1566083941;
    }
}

// The world's data object: what is saved of a networked object, values keyed by int hashes.
public class ZDO
{
    public bool Persistent;
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public long m_owner;
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(int hash, int value, bool okForNotOwner = false) => m_ints[hash] = value;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
}

// The ZDO variable names the game itself uses.
public static class ZDOVars
{
    public static readonly int s_overrideHoverName = "OverrideHoverName".GetStableHashCode();
    public static readonly int s_despawnInDay = "despawnInDay".GetStableHashCode();
    public static readonly int s_eventCreature = "eventCreature".GetStableHashCode();
}

// Every ZDO of the world.
public class ZDOMan
{
    public static ZDOMan instance;
    public readonly List<ZDO> m_objects = new List<ZDO>();

    public ZDOMan() { instance = this; }

    /// <summary>
    /// Always 1 here, so every ZDO made on this machine is owned by the same ID on each run. The
    /// game makes a new ID for each session.
    /// </summary>
    public static long GetSessionID() => 1L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_prefab = prefabHash, m_position = position, m_owner = GetSessionID() };
        m_objects.Add(zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo);
}

// A networked object's link to its ZDO: made on Awake when the world is up, or handed in by
// ZNetScene.CreateObject for a saved one.
public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public static ZDO m_initZDO;
    static bool m_ghostInit;
    ZDO m_zdo;

    public static void StartGhostInit() => m_ghostInit = true;
    public static void FinishGhostInit() => m_ghostInit = false;

    void Awake()
    {
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null) return;
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.m_rotation = transform.rotation;
            if (m_ghostInit)
            {
                // A ghost keeps its data to itself: not saved, not in the scene.
                ZDOMan.instance.DestroyZDO(m_zdo);
                return;
            }
        }
        ZNetScene.instance?.m_instances.Add(m_zdo, this);
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.m_instances.Remove(m_zdo);
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.m_owner = ZDOMan.GetSessionID(); }
}

// The scene's networked prefabs and the objects made from them.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p != null && p.name.GetStableHashCode() == hash);

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            m_instances.Remove(view.GetZDO());
            ZDOMan.instance?.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }

    // The instance of a saved object: its prefab, placed where its ZDO says, with that ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.m_prefab);
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.m_position, zdo.m_rotation);
        ZNetView.m_initZDO = null;
        return go;
    }

    // Where each object stands now is written back into its ZDO, as the game's sync does.
    public void SyncTransforms()
    {
        foreach (var pair in m_instances)
        {
            if (pair.Value == null) continue;
            pair.Key.m_position = pair.Value.transform.position;
            pair.Key.m_rotation = pair.Value.transform.rotation;
        }
    }
}

// The session: server or client, and the world it is on.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool m_isServer = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc(m_isServer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this) instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }

    public bool IsServer() => m_isServer;

    // A client is an admin only when its server says so; the host always is.
    public bool LocalPlayerIsAdminOrHost() => IsServer();

    /// <summary>
    /// A fixed ID here, whatever world is up. The game gives the UID of the world it loaded.
    /// </summary>
    public long GetWorldUID() => 4211L;
}

// Named messages routed to a peer. One to this machine (or to everybody) is handled here by its
// registered handler; one to another peer goes to the host, which keeps it in GameHost.Sent.
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public Action<long> m_onNewPeer;
    readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();
    readonly bool m_server;

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    // This machine on a server; a client's server is a peer of its own.
    public long GetServerPeerID() => m_server ? ZDOMan.GetSessionID() : 100L;

    public void Register<T>(string name, Action<long, T> f) where T : ZPackage =>
        m_functions[name.GetStableHashCode()] = (sender, package) => f(sender, (T)package);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Only the first parameter travels, and it must be a ZPackage or this cast throws. The
        // game packs every parameter it can serialize.
        var package = (ZPackage)parameters[0];
        if (targetPeerID != ZDOMan.GetSessionID() && targetPeerID != Everybody) GameHost.Send(targetPeerID, methodName, package);
        else Receive(ZDOMan.GetSessionID(), methodName, package);
    }

    // A message that arrived from a peer: its registered handler is called with the sender.
    public void Receive(long sender, string methodName, ZPackage package)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var f)) f(sender, new ZPackage(package.GetArray()));
    }
}

// A buffer of values written and read back in order.
public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public int Size() => (int)m_stream.Length;
}
