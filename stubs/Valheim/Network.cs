// Stand-in for the host (Valheim): the network layer of a listen server in one process - ZDO key/value records, ZDOMan with
// world save and load, ZPackage serialisation, routed and per-object RPCs dispatched in-process, ZNet, ZNetView and ZNetScene.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using ValheimStandIn;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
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
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public static implicit operator Vector2s(Vector2i v) => new Vector2s(v.x, v.y);
    public override bool Equals(object other) => other is Vector2i v && this == v;
    public override int GetHashCode() => x * 1000003 ^ y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct Vector2s
{
    public short x;
    public short y;

    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }

    public override bool Equals(object other) => other is Vector2s v && v.x == x && v.y == y;
    public override int GetHashCode() => x * 65599 ^ y;
}

public struct SimulationDistance
{
    internal int m_area;
    internal int m_distantArea;
}

public class World
{
    public string m_name;
    public long m_uid;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDOConnection
{
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_piece = "piece".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_cheatedQueued = "cheatedQueued".GetStableHashCode();
    public static readonly int s_value = "value".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_legItem = "LegItem".GetStableHashCode();
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_worldLevel = "worldLevel".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized }

    public ZDOID m_uid;
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private bool m_distant;
    internal bool m_valid = true;
    internal readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    internal readonly Dictionary<int, Vector3> m_vectors = new Dictionary<int, Vector3>();
    internal readonly Dictionary<int, Quaternion> m_quaternions = new Dictionary<int, Quaternion>();
    internal readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    internal readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    internal readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    internal readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();

    internal ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public bool Persistent { get; set; }
    public bool Created { get; set; }
    public uint DataRevision { get; set; }
    public ObjectType Type { get; set; }
    public bool Distant => m_distant;

    public bool IsValid() => m_valid;
    public void SetType(ObjectType type) => Type = type;
    public void SetDistant(bool distant) => m_distant = distant;
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwner(long uid) => m_owner = uid;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);
    public void AddSessionHash(int hash) { }

    private void Changed() => DataRevision++;

    public void Set(int hash, float value) { m_floats[hash] = value; Changed(); }
    public void Set(int hash, Vector3 value) { m_vectors[hash] = value; Changed(); }
    public void Set(int hash, Quaternion value) { m_quaternions[hash] = value; Changed(); }
    public void Set(int hash, int value, bool okForNotOwner = false) { m_ints[hash] = value; Changed(); }
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, long value) { m_longs[hash] = value; Changed(); }
    public void Set(int hash, string value) { m_strings[hash] = value; Changed(); }
    public void Set(int hash, byte[] value) { m_bytes[hash] = value; Changed(); }
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, ZDOID id)
    {
        Set((name + "_u").GetStableHashCode(), id.UserID);
        Set((name + "_i").GetStableHashCode(), (long)id.ID);
    }

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vectors.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_bytes.TryGetValue(hash, out byte[] v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    public ZDOID GetZDOID(string name) =>
        new ZDOID(GetLong((name + "_u").GetStableHashCode()), (uint)GetLong((name + "_i").GetStableHashCode()));

    public bool RemoveByteArray(int hash)
    {
        bool removed = m_bytes.Remove(hash);
        if (removed) Changed();
        return removed;
    }

    internal void Save(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(Persistent);
        pkg.Write(m_distant);
        pkg.Write((int)Type);
        WriteMap(pkg, m_floats, pkg.Write);
        WriteMap(pkg, m_vectors, pkg.Write);
        WriteMap(pkg, m_quaternions, pkg.Write);
        WriteMap(pkg, m_ints, pkg.Write);
        WriteMap(pkg, m_longs, pkg.Write);
        WriteMap(pkg, m_strings, pkg.Write);
        WriteMap(pkg, m_bytes, pkg.Write);
    }

    internal static ZDO Load(ZPackage pkg)
    {
        ZDO zdo = new ZDO(pkg.ReadZDOID(), Vector3.zero);
        zdo.m_prefab = pkg.ReadInt();
        zdo.m_position = pkg.ReadVector3();
        zdo.m_rotation = pkg.ReadQuaternion();
        zdo.Persistent = pkg.ReadBool();
        zdo.m_distant = pkg.ReadBool();
        zdo.Type = (ObjectType)pkg.ReadInt();
        ReadMap(pkg, zdo.m_floats, pkg.ReadSingle);
        ReadMap(pkg, zdo.m_vectors, pkg.ReadVector3);
        ReadMap(pkg, zdo.m_quaternions, pkg.ReadQuaternion);
        ReadMap(pkg, zdo.m_ints, pkg.ReadInt);
        ReadMap(pkg, zdo.m_longs, pkg.ReadLong);
        ReadMap(pkg, zdo.m_strings, pkg.ReadString);
        ReadMap(pkg, zdo.m_bytes, pkg.ReadByteArray);
        return zdo;
    }

    private static void WriteMap<T>(ZPackage pkg, Dictionary<int, T> map, Action<T> write)
    {
        pkg.Write(map.Count);
        foreach (KeyValuePair<int, T> pair in map)
        {
            pkg.Write(pair.Key);
            write(pair.Value);
        }
    }

    private static void ReadMap<T>(ZPackage pkg, Dictionary<int, T> map, Func<T> read)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            int key = pkg.ReadInt();
            map[key] = read();
        }
    }
}

public static class ZDOExtraData
{
    public static void GetData(ZDOID zid, out List<KeyValuePair<int, float>> floats, out List<KeyValuePair<int, Vector3>> vectors,
        out List<KeyValuePair<int, Quaternion>> quaternions, out List<KeyValuePair<int, int>> ints, out List<KeyValuePair<int, long>> longs,
        out List<KeyValuePair<int, string>> strings, out List<KeyValuePair<int, byte[]>> byteArrays, out ZDOConnection connection)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(zid);
        floats = new List<KeyValuePair<int, float>>(zdo?.m_floats ?? new Dictionary<int, float>());
        vectors = new List<KeyValuePair<int, Vector3>>(zdo?.m_vectors ?? new Dictionary<int, Vector3>());
        quaternions = new List<KeyValuePair<int, Quaternion>>(zdo?.m_quaternions ?? new Dictionary<int, Quaternion>());
        ints = new List<KeyValuePair<int, int>>(zdo?.m_ints ?? new Dictionary<int, int>());
        longs = new List<KeyValuePair<int, long>>(zdo?.m_longs ?? new Dictionary<int, long>());
        strings = new List<KeyValuePair<int, string>>(zdo?.m_strings ?? new Dictionary<int, string>());
        byteArrays = new List<KeyValuePair<int, byte[]>>(zdo?.m_bytes ?? new Dictionary<int, byte[]>());
        connection = null;
    }
}

public class ZDOMan
{
    private static ZDOMan s_instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;
    private float m_releaseTimer;

    internal ZDOMan(long sessionID)
    {
        s_instance = this;
        s_sessionID = sessionID;
    }

    public static ZDOMan instance => s_instance;
    public static long GetSessionID() => s_sessionID;

    internal IEnumerable<ZDO> All => m_objectsByID.Values;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID uid;
        do uid = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(uid));
        ZDO zdo = new ZDO(uid, position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        HandleDestroyedZDO(zdo.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objectsByID.TryGetValue(uid, out ZDO zdo)) return;
        m_objectsByID.Remove(uid);
        zdo.m_valid = false;
        ZNetScene.instance?.RemoveDestroyedInstance(zdo);
    }

    /// <summary>
    /// Nothing is sent here, as the stub has no remote peers; in the game this queues the record to
    /// be pushed to the given peer.
    /// </summary>
    public void ForceSendZDO(long peerID, ZDOID id) { }

    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i zone = zdo.GetSector();
            int ring = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (ring <= distance.m_area) sectorObjects.Add(zdo);
            else if (distantSectorObjects != null && zdo.Distant && ring <= distance.m_area + distance.m_distantArea) distantSectorObjects.Add(zdo);
        }
    }

    internal void Update(float dt)
    {
        m_releaseTimer += dt;
        if (m_releaseTimer < 2f) return;
        m_releaseTimer = 0f;
        ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), s_sessionID);
    }

    // As in the game: unowned records near a peer are handed to that peer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        Vector2i zone = ZoneSystem.GetZone(refPosition);
        List<ZDO> near = new List<ZDO>();
        FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), near, null);
        foreach (ZDO zdo in near)
            if (zdo.Persistent && zdo.GetOwner() == 0L) zdo.SetOwner(uid);
    }

    internal void Save(ZPackage pkg)
    {
        List<ZDO> persistent = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.Persistent) persistent.Add(zdo);
        pkg.Write(m_nextUid);
        pkg.Write(persistent.Count);
        foreach (ZDO zdo in persistent) zdo.Save(pkg);
    }

    internal void Load(ZPackage pkg)
    {
        m_objectsByID.Clear();
        m_nextUid = (uint)pkg.ReadInt();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDO zdo = ZDO.Load(pkg);
            m_objectsByID[zdo.m_uid] = zdo;
        }
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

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

    public void Write(bool value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public void Write(uint value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(ulong value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(double value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value ?? "");
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public int Size() => (int)m_stream.Length;
    public void SetPos(int pos) => m_stream.Position = pos;

    // The RPC argument types the game serialises, written and read by their declared type.
    internal void WriteArgument(object value)
    {
        switch (value)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case ulong v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case ZPackage v: Write(v); break;
            case ZDOID v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case byte[] v: Write(v); break;
            case List<string> v:
                Write(v.Count);
                foreach (string s in v) Write(s);
                break;
            default: throw new ArgumentException("RPC argument type " + (value?.GetType().Name ?? "null") + " cannot be serialised.");
        }
    }

    internal object ReadArgument(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(ulong)) return ReadULong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(List<string>))
        {
            int count = ReadInt();
            List<string> list = new List<string>();
            for (int i = 0; i < count; i++) list.Add(ReadString());
            return list;
        }
        throw new ArgumentException("RPC argument type " + type.Name + " cannot be deserialised.");
    }
}

// A registered RPC handler: the arguments travel through a ZPackage and are read back by the handler's own parameter types.
internal sealed class RpcMethod
{
    private readonly Delegate m_handler;
    private readonly Type[] m_types;

    internal RpcMethod(Delegate handler)
    {
        m_handler = handler;
        m_types = handler.GetType().GetGenericArguments();
    }

    internal static ZPackage Pack(object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        foreach (object p in parameters) pkg.WriteArgument(p);
        pkg.SetPos(0);
        return pkg;
    }

    internal void Invoke(long sender, ZPackage args)
    {
        args.SetPos(0);
        object[] values = new object[m_types.Length];
        values[0] = sender;
        for (int i = 1; i < m_types.Length; i++) values[i] = args.ReadArgument(m_types[i]);
        try { m_handler.DynamicInvoke(values); }
        catch (TargetInvocationException e) { HostLog.Exception(e.InnerException ?? e, "RPC handler " + m_handler.Method.Name); }
    }
}

public class ZRoutedRpc
{
    public static long Everybody = 0L;
    private static ZRoutedRpc s_instance;
    private readonly Dictionary<int, RpcMethod> m_functions = new Dictionary<int, RpcMethod>();
    private readonly long m_id;

    internal ZRoutedRpc(long id)
    {
        m_id = id;
        s_instance = this;
    }

    public static ZRoutedRpc instance => s_instance;

    internal void Shutdown() { if (s_instance == this) s_instance = null; }

    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);

    private void Add(string name, Delegate f) => m_functions.Add(name.GetStableHashCode(), new RpcMethod(f));

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(m_id, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        ZPackage args = RpcMethod.Pack(parameters);
        // Calls aimed at any peer other than this process, or at everybody, are dropped here
        // instead of being sent; the game routes them over the network to the target peer or to
        // all peers.
        if (targetPeerID != m_id && targetPeerID != Everybody) return;
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(methodName.GetStableHashCode(), out RpcMethod method)) method.Invoke(m_id, args);
            return;
        }
        GameObject target = ZNetScene.instance?.FindInstance(targetZDO);
        target?.GetComponent<ZNetView>()?.HandleRoutedRPC(m_id, methodName, args);
    }
}

public interface ISocket
{
    string GetHostName();
}

public class ZRpc
{
    private readonly ISocket m_socket;
    public ISocket GetSocket() => m_socket;
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public bool m_server;
    public ZDOID m_characterID;
}

public class ZNet : MonoBehaviour
{
    private static ZNet s_instance;
    private static World m_world;
    private static long s_uid;
    public static bool m_loadError;
    internal static string s_worldSavePath;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly HashSet<string> m_adminList = new HashSet<string>();
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private double m_netTime = 2040.0;
    internal Vector3 m_referencePosition;

    public static ZNet instance => s_instance;
    public static long GetUID() => s_uid;

    internal static void SetServer(World world, string worldSavePath)
    {
        m_world = world;
        s_worldSavePath = worldSavePath;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_instance = this;
        s_uid = ((long)new System.Random().Next(1, int.MaxValue) << 16) | 1L;
        m_zdoMan = new ZDOMan(s_uid);
        m_routedRpc = new ZRoutedRpc(s_uid);
        ServerLoadWorld();
    }

    private void OnDestroy()
    {
        m_routedRpc.Shutdown();
        if (s_instance == this) s_instance = null;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        m_zdoMan.Update(Time.deltaTime);
    }

    /// <summary>
    /// Fixed values here, as the stub is always a listen server; the game's versions report whether
    /// this process is hosting and whether it is a dedicated server.
    /// </summary>
    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world?.m_uid ?? 0L;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;
    /// <summary>
    /// The peer list is never filled in this stub, so this always gives an empty list and GetPeer
    /// always gives null; the game returns the peers that are connected.
    /// </summary>
    public List<ZNetPeer> GetConnectedPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => null;
    /// <summary>
    /// The admin set is never filled here, so this always gives false; the game checks the host
    /// name against the server's admin list.
    /// </summary>
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public SimulationDistance GetSyncedSimulationDistance() => new SimulationDistance { m_area = 2, m_distantArea = 2 };
    public ZDOID LocalPlayerCharacterID => Player.m_localPlayer?.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None;

    internal Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;

    public List<ZDO> GetAllCharacterZDOS()
    {
        List<ZDO> result = new List<ZDO>();
        ZDO local = m_zdoMan.GetZDO(LocalPlayerCharacterID);
        if (local != null) result.Add(local);
        foreach (ZNetPeer peer in m_peers)
        {
            ZDO zdo = m_zdoMan.GetZDO(peer.m_characterID);
            if (zdo != null) result.Add(zdo);
        }
        return result;
    }

    internal void Save() => SaveWorld(true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveWorld(bool sync)
    {
        if (string.IsNullOrEmpty(s_worldSavePath)) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(m_netTime);
        m_zdoMan.Save(pkg);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(s_worldSavePath)));
        File.WriteAllBytes(s_worldSavePath, pkg.GetArray());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ServerLoadWorld()
    {
        m_loadError = false;
        if (string.IsNullOrEmpty(s_worldSavePath) || !File.Exists(s_worldSavePath)) return;
        try
        {
            ZPackage pkg = new ZPackage(File.ReadAllBytes(s_worldSavePath));
            m_netTime = pkg.ReadDouble();
            m_zdoMan.Load(pkg);
        }
        catch (Exception e)
        {
            m_loadError = true;
            HostLog.Write("[Error  : Unity Log] World load failed: " + e.Message);
        }
    }
}

public class ZNetView : MonoBehaviour
{
    public static long Everybody = 0L;
    internal static bool m_useInitZDO;
    internal static ZDO m_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    private ZDO m_zdo;
    private readonly Dictionary<int, RpcMethod> m_functions = new Dictionary<int, RpcMethod>();

    private void Awake()
    {
        if (ZDOMan.instance == null)
        {
            Destroy(this);
            return;
        }
        if (m_useInitZDO)
        {
            m_zdo = m_initZDO;
            m_useInitZDO = false;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.SetDistant(m_distant);
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    internal void ResetZDO() => m_zdo = null;
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(long sender, string method, ZPackage args)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out RpcMethod rpc)) rpc.Invoke(sender, args);
    }
}

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private float m_createDestroyTimer;

    public static ZNetScene instance => s_instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    internal void RemoveDestroyedInstance(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (view != null)
        {
            view.ResetZDO();
            Object.Destroy(view.gameObject);
        }
    }

    private void Update()
    {
        m_createDestroyTimer += Time.deltaTime;
        if (m_createDestroyTimer < 0.1f) return;
        m_createDestroyTimer = 0f;
        CreateDestroyObjects();
    }

    internal void CreateDestroyObjects()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        Vector2i zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        List<ZDO> near = new List<ZDO>();
        List<ZDO> distant = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), near, distant);
        CreateObjects(near, distant);
        RemoveObjects(near, distant);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (ZDO zdo in currentNearObjects) CreateObject(zdo);
        foreach (ZDO zdo in currentDistantObjects) CreateObject(zdo);
    }

    private void CreateObject(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView existing) && existing != null) return;
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_useInitZDO = false;
        ZNetView.m_initZDO = null;
        zdo.Created = true;
    }

    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        HashSet<ZDO> keep = new HashSet<ZDO>(currentNearObjects);
        keep.UnionWith(currentDistantObjects);
        foreach (KeyValuePair<ZDO, ZNetView> pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (pair.Value == null) { m_instances.Remove(pair.Key); continue; }
            if (keep.Contains(pair.Key) && pair.Key.IsValid()) continue;
            m_instances.Remove(pair.Key);
            pair.Value.ResetZDO();
            Object.Destroy(pair.Value.gameObject);
        }
    }
}
