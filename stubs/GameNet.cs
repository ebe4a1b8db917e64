// Stand-in for the game's networking and world objects (global namespace, as the game has them):
// ZDOs kept by id with values by hashed key, the scene's instances, and routed calls. A call to
// another peer is recorded, not sent: a test or the example delivers it, playing the other side.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process (FNV-1a).</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }

    public static bool IsNullOrWhiteSpace(this string s) => string.IsNullOrWhiteSpace(s);
}

public static class VectorExtensions
{
    public static float DistanceSqrXZ(this Vector3 a, Vector3 b) => (a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z);
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_spawnPoint = "SpawnPoint".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, Portal }
}

public class ZDO
{
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    int m_prefab;
    internal bool m_valid = true;
    public ZDOID m_uid;
    public Vector3 m_position;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public bool IsValid() => m_valid;

    T Get<T>(int key, T defaultValue) => m_values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
    public string GetString(int key, string defaultValue = "") => Get(key, defaultValue);
    public long GetLong(int key, long defaultValue = 0L) => Get(key, defaultValue);
    public Vector3 GetVec3(int key, Vector3 defaultValue) => Get(key, defaultValue);
    public Vector3 GetVec3(string key, Vector3 defaultValue) => GetVec3(key.GetStableHashCode(), defaultValue);
    public void Set(int key, string value) => m_values[key] = value;
    public void Set(int key, long value) => m_values[key] = value;
    public void Set(int key, Vector3 value) => m_values[key] = value;
    public void Set(string key, Vector3 value) => Set(key.GetStableHashCode(), value);

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => m_connections[type] = target;
}

public class ZDOMan
{
    public static ZDOMan instance;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly long m_sessionID;
    uint m_nextUid = 1;

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => CreateNewZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash);

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHashIn = 0)
    {
        var zdo = new ZDO { m_uid = uid, m_position = position };
        zdo.SetPrefab(prefabHashIn);
        m_objectsByID[uid] = zdo;
        return zdo;
    }

    /// <summary>Files the ZDO in its zone; here every ZDO lies in one.</summary>
    public void AddToSector(ZDO zdo) { }

    public void DestroyZDO(ZDO zdo)
    {
        ZNetScene.instance?.OnZDODestroyed(zdo);
        HandleDestroyedZDO(zdo.m_uid);
    }

    public void HandleDestroyedZDO(ZDOID uid)
    {
        if (m_objectsByID.TryGetValue(uid, out ZDO zdo)) zdo.m_valid = false;
        m_objectsByID.Remove(uid);
    }

    public static bool InvalidZDO(ZDO zdo) => !zdo.IsValid();
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    /// <summary>
    /// An empty body: the ZDO's owner is left as it was, where the game's version makes this
    /// process the owner.
    /// </summary>
    public void ClaimOwnership() { }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    /// <summary>Makes the scene object of a ZDO from the prefab it names.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        if (!m_namedPrefabs.TryGetValue(zdo.GetPrefab(), out GameObject prefab)) return null;
        GameObject go = UnityEngine.Object.Instantiate(prefab);
        go.transform.position = zdo.m_position;
        ZNetView nview = go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>();
        nview.m_zdo = zdo;
        AddInstance(zdo, nview);
        return go;
    }

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;

    public void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView v))
        {
            m_instances.Remove(zdo);
            UnityEngine.Object.Destroy(v?.gameObject);
        }
    }
}

/// <summary>A connection to one peer; each call made on it is recorded.</summary>
public class ZRpc
{
    public readonly List<(string method, object[] args)> m_sent = new List<(string, object[])>();
    public void Invoke(string method, params object[] args) => m_sent.Add((method, args));
}

public class ZNetPeer
{
    public ZRpc m_rpc = new ZRpc();
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public bool IsReady() => true;
}

public class RoutedMethod<T1, T2, T3, T4, T5, T6>
{
    public delegate void Method(long sender, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, T6 p6);
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public long m_id;
    readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    /// <summary>Calls made to other peers, for the other side to deliver.</summary>
    public readonly List<(long target, string method, object[] args)> m_sent = new List<(long, string, object[])>();

    public ZRoutedRpc(long id) { m_id = id; instance = this; }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T1, T2, T3, T4, T5, T6>(string name, RoutedMethod<T1, T2, T3, T4, T5, T6>.Method f) => m_functions[name] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != m_id) m_sent.Add((targetPeerID, methodName, parameters));
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(m_id, methodName, parameters);
    }

    /// <summary>Runs a call that arrived from a peer with this process's handler of that name.</summary>
    public void HandleRoutedRPC(long sender, string methodName, object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out Delegate f)) f.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray());
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool IsSinglePlayer;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public bool m_isServer = true;
    public bool m_isDedicated;
    public bool m_publicReferencePosition;
    public float m_netTime;

    public void Awake() => instance = this;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public void SetPublicReferencePosition(bool pub) => m_publicReferencePosition = pub;
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);

    /// <summary>A client's handshake answered by the server: this process has joined it.</summary>
    public void RPC_ClientHandshake(ZRpc rpc, bool needPassword, string serverPasswordSalt) { }

    /// <summary>A server answering a client's handshake.</summary>
    public void RPC_ServerHandshake(ZRpc rpc) => rpc.Invoke("ClientHandshake", false, "");

    /// <summary>A peer tells the server which character it plays.</summary>
    public void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) peer.m_characterID = characterID;
    }

    public void SendPeriodicData(float dt) { }

    public void SendNetTime()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_rpc.Invoke("NetTime", m_netTime);
    }

    public void SendPlayerList()
    {
        string[] names = m_peers.Select(p => p.m_playerName).ToArray();
        foreach (ZNetPeer peer in m_peers) peer.m_rpc.Invoke("PlayerList", (object)names);
    }

    /// <summary>Leaves the session: the peers are dropped.</summary>
    public void Shutdown() => m_peers.Clear();
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static bool isModded;
    public PlayerProfile m_playerProfile = new PlayerProfile();

    public void Awake() => instance = this;
    public void Start() { }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    public long m_playerID = 1L;
    public string m_playerName = "Player";
    public long GetPlayerID() => m_playerID;
}

public class FejdStartup : MonoBehaviour
{
    public void Start() { }
}

public class World
{
    public string m_name = "";
    public void LoadWorld() { }
}
