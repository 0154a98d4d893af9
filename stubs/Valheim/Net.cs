// Stand-in for the game's networking in one process: ZNet as a listen server (or, with m_isServer
// off, a client of a server peer) with its world time, peers, player list and object database (ZDOMan), ZRoutedRpc delivering to the target in-process (the host's own id included) through a
// really serialised ZPackage, ZDOID and Vector2i.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword, ErrorAlreadyConnected, ErrorBanned, ErrorFull }

    private static ZNet m_instance;
    public static ZNet instance => m_instance;

    public struct PlayerInfo
    {
        public string m_name;
        public UserInfo m_userInfo;
    }

    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    private ZDOMan m_zdoMan;

    // The world this server runs; the host sets it before the world wakes.
    public static string m_worldName = "Dedicated";
    public static long m_worldUID = 1;

    // The loaded world, while one is.
    public static World World { get; private set; }

    private double m_netTime = 2040.0;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<string> m_adminList = new List<string>();
    private ZRoutedRpc m_routedRpc;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_instance = this;
        World = new World { m_name = m_worldName, m_uid = m_worldUID };
        m_routedRpc = new ZRoutedRpc(IsServer());
        m_zdoMan = new ZDOMan(m_routedRpc.m_id);
    }

    // Start, Update and OnDestroy are public: plugins name them (nameof), as against the game's
    // publicized assembly.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_netTime += Time.deltaTime;
        m_zdoMan.Update(Time.deltaTime);
        m_players.Clear();
        m_players.Add(new PlayerInfo { m_name = Player.m_localPlayer ? Player.m_localPlayer.m_name : "", m_userInfo = UserInfo.GetLocalUser() });
        foreach (var peer in m_peers) m_players.Add(new PlayerInfo { m_name = peer.m_playerName, m_userInfo = new UserInfo { m_id = peer.m_socket.GetHostName() } });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (m_instance != this) return;
        m_instance = null;
        World = null;
        ZRoutedRpc.instance = null;
        m_zdoMan.ShutDown();
    }

    // A client in a test of what clients do; the host itself is a listen server.
    public bool m_isServer = true;

    public bool IsServer() => m_isServer;
    /// <summary>
    /// Fixed false in this stub; the game's ZNet reports whether it runs as a dedicated server.
    /// </summary>
    public bool IsDedicated() => false;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * 10000000.0));
    public void SetNetTime(double time) => m_netTime = time;
    public long GetWorldUID() => m_worldUID;
    public string GetWorldName() => m_worldName;
    /// <summary>
    /// Connected whenever a ZNet exists here; the game's status follows the real connection,
    /// including its error states.
    /// </summary>
    public static ConnectionStatus GetConnectionStatus() => m_instance ? ConnectionStatus.Connected : ConnectionStatus.None;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_peers.FirstOrDefault(p => p.m_server);
    public int GetNrOfPlayers() => m_peers.Count + 1;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public Vector3 GetReferencePosition() => Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;

    // A client joins: a peer with its own id; what is routed to it lands in its inbox.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetPeer AddPeer(string hostName, string playerName)
    {
        var peer = new ZNetPeer(new ZSocket(hostName), false) { m_uid = ZRoutedRpc.NewId(), m_playerName = playerName };
        m_peers.Add(peer);
        m_zdoMan.AddPeer(peer);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        m_zdoMan.RemovePeer(peer);
    }
}

public class World
{
    public string m_name = "";
    public long m_uid;
}

public interface ISocket
{
    string GetHostName();
    bool IsConnected();
}

// A player's platform identity ("Steam_<id>").
public class UserInfo
{
    public static UserInfo s_localUser = new UserInfo { m_id = "Steam_76561190000000001" };
    public string m_id = "";
    public string UserId => m_id;
    public static UserInfo GetLocalUser() => s_localUser;
}

public class ZSocket : ISocket
{
    private readonly string m_host;
    public ZSocket(string host) { m_host = host; }
    public string GetHostName() => m_host;
    /// <summary>
    /// Always true in this stub; the game's sockets report their real connection state.
    /// </summary>
    public bool IsConnected() => true;
}

public class ZNetPeer
{
    public ISocket m_socket;
    public bool m_server;
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public ZDOID m_characterID = ZDOID.None;
    // Routed calls that reached this remote peer: method name and its serialised parameters.
    public readonly List<KeyValuePair<string, ZPackage>> m_received = new List<KeyValuePair<string, ZPackage>>();

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_server = server;
    }

    public bool IsReady() => true;
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private static long s_nextId = 100000;

    public long m_id;
    private readonly bool m_server;
    private readonly Dictionary<int, KeyValuePair<Delegate, Type[]>> m_functions = new Dictionary<int, KeyValuePair<Delegate, Type[]>>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        m_id = NewId();
        instance = this;
    }

    internal static long NewId() => ++s_nextId;

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);

    private void Add(string name, Delegate f) =>
        m_functions[name.GetStableHashCode()] = new KeyValuePair<Delegate, Type[]>(f, f.GetType().GetGenericArguments().Skip(1).ToArray());

    public long GetServerPeerID() => ZNet.instance && !ZNet.instance.IsServer() ? ZNet.instance.GetServerPeer()?.m_uid ?? 0L : m_id;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        ZRpc.Serialize(parameters, ref pkg);
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(m_id, methodName, new ZPackage(pkg.GetArray()));
        if (!ZNet.instance) return;
        foreach (var peer in ZNet.instance.GetPeers())
            if (targetPeerID == Everybody || targetPeerID == peer.m_uid)
                peer.m_received.Add(new KeyValuePair<string, ZPackage>(methodName, new ZPackage(pkg.GetArray())));
    }

    // A remote peer's call arriving at this server.
    public void Receive(long sender, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        ZRpc.Serialize(parameters, ref pkg);
        HandleRoutedRPC(sender, methodName, new ZPackage(pkg.GetArray()));
    }

    private void HandleRoutedRPC(long sender, string methodName, ZPackage pkg)
    {
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out var f)) return;
        var args = new List<object> { sender };
        args.AddRange(ZRpc.Deserialize(f.Value, pkg));
        try { f.Key.DynamicInvoke(args.ToArray()); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
    }
}

public static class ZRpc
{
    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        foreach (var p in parameters)
        {
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case List<string> v: pkg.Write(v.Count); foreach (var s in v) pkg.Write(s); break;
                default: throw new ArgumentException("Unsupported routed parameter " + p?.GetType());
            }
        }
    }

    public static object[] Deserialize(Type[] types, ZPackage pkg) => types.Select(t => Read(t, pkg)).ToArray();

    private static object Read(Type t, ZPackage pkg)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(List<string>)) return Enumerable.Range(0, pkg.ReadInt()).Select(_ => pkg.ReadString()).ToList();
        throw new ArgumentException("Unsupported routed parameter " + t);
    }
}

// The game's binary package: little-endian values, strings with a 7-bit length prefix.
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
    public ZPackage(string base64) : this() => Load(Convert.FromBase64String(base64));
    public ZPackage(byte[] data) : this() => Load(data);
    public ZPackage(byte[] data, int dataSize) : this() => Load(data.Take(dataSize).ToArray());

    public void Load(byte[] data)
    {
        Clear();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(ulong v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(byte v) => m_writer.Write(v);
    public void Write(sbyte v) => m_writer.Write(v);
    public void Write(char v) => m_writer.Write(v);
    public void Write(short v) => m_writer.Write(v);
    public void Write(ushort v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage v) => Write(v.GetArray());
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Quaternion v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); m_writer.Write(v.w); }
    public void Write(ZDOID v) { m_writer.Write(v.UserID); m_writer.Write(v.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public sbyte ReadSByte() => m_reader.ReadSByte();
    public char ReadChar() => m_reader.ReadChar();
    public short ReadShort() => m_reader.ReadInt16();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(ReadInt(), ReadInt());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) { m_writer.Flush(); m_stream.Position = pos; }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID o) => this == o;
    public override bool Equals(object o) => o is ZDOID z && this == z;
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public Vector2i(Vector2 v) { x = (int)v.x; y = (int)v.y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public static Vector2i operator +(Vector2i a, Vector2i b) => new Vector2i(a.x + b.x, a.y + b.y);
    public static Vector2i operator -(Vector2i a, Vector2i b) => new Vector2i(a.x - b.x, a.y - b.y);
    public int Magnitude() => Math.Abs(x) + Math.Abs(y);
    public bool Equals(Vector2i o) => this == o;
    public override bool Equals(object o) => o is Vector2i v && this == v;
    public override int GetHashCode() => x * 397 ^ y;
    public override string ToString() => "(" + x + ", " + y + ")";
}
