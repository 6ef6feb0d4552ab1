// Stand-in for the game's networking layer (ZDO, ZDOMan, ZNet, ZNetView, ZNetScene, ZRoutedRpc,
// ZPackage). One process is server and client at once: every peer id is this process's session
// id, and RPCs call the handlers registered in this process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Hashes strings with FNV-1a, which gives different numbers from the game's own GetStableHashCode,
/// so any hash the game saved won't match these. Every key in this file, for ZDO values, RPC names
/// and prefab names, goes through this function. ZNet.Awake creates the ZDOMan and ZRoutedRpc
/// singletons. Each ZNetView then takes or creates a ZDO in its Awake and records itself in
/// ZNetScene, and ZNetScene.Destroy drops that record and the ZDO before destroying the object.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and every machine (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}

namespace Splatform
{
    public struct PlatformUserID
    {
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_forward = "forward".GetStableHashCode();
    public static readonly int s_rudder = "rudder".GetStableHashCode();
    public static readonly int s_data = "data".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_velHash = "vel".GetStableHashCode();
    public static readonly int s_bodyVelHash = "body_vel".GetStableHashCode();
    public static readonly int s_bodyAVelHash = "body_avel".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, float> m_floats = new();
    private readonly Dictionary<int, int> m_ints = new();
    private readonly Dictionary<int, long> m_longs = new();
    private readonly Dictionary<int, string> m_strings = new();
    private readonly Dictionary<int, Vector3> m_vecs = new();
    private readonly Dictionary<int, byte[]> m_bytes = new();
    private readonly Dictionary<int, ZDOID> m_zdoids = new();
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    internal bool m_valid = true;

    public ZDOID m_uid;

    internal ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public uint DataRevision { get; private set; }

    private void Changed() => DataRevision++;

    public bool IsValid() => m_valid;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; Changed(); }

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { m_owner = uid; Changed(); }

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { m_position = pos; Changed(); }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; Changed(); }

    private void Put<T>(Dictionary<int, T> map, int hash, T value)
    {
        map[hash] = value;
        Changed();
    }

    private static T Take<T>(Dictionary<int, T> map, int hash, T defaultValue) =>
        map.TryGetValue(hash, out T v) ? v : defaultValue;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(m_ints, hash, value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Put(m_strings, hash, value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => Put(m_vecs, hash, value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, byte[] value) => Put(m_bytes, hash, value);
    public void Set(string name, ZDOID value) => Put(m_zdoids, name.GetStableHashCode(), value);

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Take(m_floats, hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Take(m_ints, hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Take(m_longs, hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Take(m_strings, hash, defaultValue);
    public bool GetString(string name, out string value) => m_strings.TryGetValue(name.GetStableHashCode(), out value);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Take(m_vecs, hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Take(m_bytes, hash, defaultValue);
    public ZDOID GetZDOID(string name) => Take(m_zdoids, name.GetStableHashCode(), ZDOID.None);

    public void RemoveZDOID(string name)
    {
        if (m_zdoids.Remove(name.GetStableHashCode())) Changed();
    }
}

public class ZDOMan
{
    /// <summary>
    /// The game draws a random session id; here it is fixed for the process, so every ZDO this
    /// process creates is owned by this id.
    /// </summary>
    private static long s_sessionID = 1000L + Environment.ProcessId;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();

    public static ZDOMan instance { get; private set; }

    public ZDOMan()
    {
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.m_valid = false;
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (go != null) UnityEngine.Object.Destroy(go);
    }

    /// <summary>Collects the ZDOs of one prefab; true once the scan is complete.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        // All matches are added in one call and index jumps to the object count, so the first call
        // returns true, whereas the game scans part of its objects per call and returns false
        // until it has seen them all.
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objectsByID.Values.Where(z => z.GetPrefab() == hash));
        index = m_objectsByID.Count;
        return true;
    }

    /// <summary>Sending is a no-op here: every peer is this process and already holds the ZDO.</summary>
    public void ForceSendZDO(long peerID, ZDOID id) { }
}

public class ZNetPeer
{
    public Vector3 m_refPos;
}

public class ZNet : MonoBehaviour
{
    private double m_netTime = 2040.0;
    private readonly List<ZNetPeer> m_peers = new();

    public static ZNet instance { get; private set; }

    /// <summary>Set by the host: a dedicated server has no local player.</summary>
    public bool m_dedicated;

    /// <summary>Cleared by a test that plays a player's machine connected to a server.</summary>
    public bool m_isServer = true;

    private void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan();
        new ZRoutedRpc();
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public static long GetUID() => ZDOMan.GetSessionID();

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_dedicated;

    public DateTime GetTime() => new((long)(m_netTime * TimeSpan.TicksPerSecond));

    /// <summary>
    /// No peer is ever added in this stub, so the list stays empty unless the host fills it.
    /// </summary>
    public List<ZNetPeer> GetPeers() => m_peers;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new();

    private void Awake()
    {
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject.name).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>Sends to the owner, which is this process.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        // targetID is ignored: the handler registered in this view runs at once, with the local id
        // as sender, instead of a package going to the target peer; an unregistered name does
        // nothing.
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f))
            RpcCall.Invoke(f, ZNet.GetUID(), parameters);
    }
}

/// <summary>Calls a registered RPC handler the way a received package would: sender first, then the arguments.</summary>
internal static class RpcCall
{
    public static void Invoke(Delegate f, long sender, object[] parameters)
    {
        var types = f.Method.GetParameters().Select(p => p.ParameterType).ToArray();
        int offset = types.Length - parameters.Length - 1;
        var args = new object[parameters.Length + 1];
        args[0] = sender;
        for (int i = 0; i < parameters.Length; i++)
        {
            Type target = types[i + 1 + offset];
            object value = parameters[i];
            // A package travels as its bytes: the handler reads a fresh copy from the start.
            if (value is ZPackage pkg) value = new ZPackage(pkg.GetArray());
            args[i + 1] = value == null || target.IsInstanceOfType(value) ? value : Convert.ChangeType(value, target);
        }
        f.DynamicInvoke(args);
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    private readonly Dictionary<int, Delegate> m_functions = new();

    public static ZRoutedRpc instance { get; set; }

    public ZRoutedRpc()
    {
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>Sends to the server, which is this process.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(Everybody, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // targetPeerID is ignored, and the local handler runs at once with this process as sender;
        // an unregistered name does nothing.
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f))
            RpcCall.Invoke(f, ZNet.GetUID(), parameters);
    }
}

public class ZNetScene : MonoBehaviour
{
    public List<GameObject> m_prefabs = new();
    public List<GameObject> m_nonNetViewPrefabs = new();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new();

    public static ZNetScene instance { get; private set; }

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject go) && go != null) return go;
        // Prefabs added to the lists after Awake are found too, as the game re-reads its lists.
        go = m_prefabs.Concat(m_nonNetViewPrefabs).FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);
        if (go != null) m_namedPrefabs[hash] = go;
        return go;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v.gameObject : null;

    public GameObject FindInstance(ZDOID id) => FindInstance(ZDOMan.instance.GetZDO(id));

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            RemoveInstance(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    public GameObject SpawnObject(Vector3 pos, Quaternion rot, GameObject prefab) => Instantiate(prefab, pos, rot);
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}

public class ZSyncTransform : MonoBehaviour
{
    private ZNetView m_nview;
    private Rigidbody m_body;
    private Vector3 m_tempRelPos;
    private bool m_haveTempRelPos;
    private bool m_isKinematicBody;
    private float m_targetPosTimer;
    private int m_lastUpdateFrame = -1;
    private uint m_posRevision;

    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    public bool m_syncBodyVelocity;
    public bool m_characterParentSync;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_isKinematicBody = m_body != null && m_body.isKinematic;
    }

    private void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) OwnerSync();
        else ClientSync(Time.deltaTime);
        m_lastUpdateFrame = Time.frameCount;
    }

    private void OwnerSync()
    {
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition) zdo.SetPosition(transform.position);
        if (m_syncRotation) zdo.SetRotation(transform.rotation);
        m_posRevision = zdo.DataRevision;
    }

    /// <summary>Takes the owner's position and rotation from the ZDO.</summary>
    private void ClientSync(float dt)
    {
        ZDO zdo = m_nview.GetZDO();
        // The transform takes the ZDO's values directly each frame, with none of the smoothing the
        // game applies between updates.
        if (m_syncPosition) transform.position = zdo.GetPosition();
        if (m_syncRotation) transform.rotation = zdo.GetRotation();
        m_targetPosTimer += dt;
        m_posRevision = zdo.DataRevision;
    }
}

public class ZoneSystem : MonoBehaviour
{
    private readonly HashSet<string> m_globalKeys = new();

    public static ZoneSystem instance { get; private set; }

    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());

    private void Awake()
    {
        instance = this;
    }

    private void Update() { }
}
