// Stand-in for Valheim's network layer (assembly_valheim): ZPackage, ZRpc, ZNetPeer, ZNet, ZRoutedRpc, ZDOID, over a
// loopback TCP socket. A connection's first packet carries the peer's platform id (as Steam's socket would know it);
// the client asks for the server's handshake, then sends PeerInfo, the server answers with its own; routed RPCs all pass through the server.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using UnityEngine;

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object o) => o is ZDOID z && this == z;
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public override string ToString() => $"{UserID}:{ID}";
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? string.Empty);
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public void SetPos(int pos) => m_stream.Position = pos;

    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int i: Write(i); break;
            case uint u: Write(u); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case byte[] a: Write(a); break;
            case ZPackage p: Write(p); break;
            case ZDOID z: Write(z); break;
            case Vector3 v: Write(v); break;
            default: throw new ArgumentException("Unsupported RPC parameter type " + o?.GetType());
        }
    }

    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(Vector3)) return ReadVector3();
        throw new ArgumentException("Unsupported RPC parameter type " + t);
    }

    /// <summary>
    /// Method ids come from one djb2-style pass (start 5381, then h*33 xor each char); the game
    /// hashes RPC names with its own stable string hash, so these ids do not match the game's.
    /// </summary>
    internal static int Hash(string s)
    {
        unchecked
        {
            int h = 5381;
            foreach (char c in s) h = h * 33 ^ c;
            return h;
        }
    }
}

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    string GetHostName();
    void Dispose();
}

/// <summary>A length-prefixed packet stream over TCP; a reader thread queues what arrives for the game's frame.</summary>
public class ZSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<byte[]> m_received = new ConcurrentQueue<byte[]>();
    private volatile bool m_connected = true;
    private volatile string m_hostName;

    public ZSocket(TcpClient client, string localHostName)
    {
        m_client = client;
        m_stream = client.GetStream();
        if (localHostName != null)
        {
            m_hostName = client.Client.RemoteEndPoint.ToString();
            SendRaw(Encoding.UTF8.GetBytes(localHostName));
        }
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    private void ReadLoop()
    {
        try
        {
            var reader = new BinaryReader(m_stream);
            while (true)
            {
                byte[] data = reader.ReadBytes(reader.ReadInt32());
                if (m_hostName == null) m_hostName = Encoding.UTF8.GetString(data);
                else m_received.Enqueue(data);
            }
        }
        catch (Exception) { }
        m_connected = false;
    }

    private void SendRaw(byte[] data)
    {
        lock (m_stream)
        {
            var buf = new byte[4 + data.Length];
            BitConverter.GetBytes(data.Length).CopyTo(buf, 0);
            data.CopyTo(buf, 4);
            m_stream.Write(buf, 0, buf.Length);
        }
    }

    public bool IsConnected() => m_connected || !m_received.IsEmpty;
    public bool IsIdentified() => m_hostName != null;

    public void Send(ZPackage pkg)
    {
        try { SendRaw(pkg.GetArray()); }
        catch (Exception) { m_connected = false; }
    }

    public ZPackage Recv() => m_received.TryDequeue(out var data) ? new ZPackage(data) : null;
    public string GetHostName() => m_hostName ?? string.Empty;
    public void Dispose() { m_connected = false; m_client.Close(); }
}

public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, (Delegate fn, Type[] types)> m_functions = new Dictionary<int, (Delegate, Type[])>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    public void Register(string name, Action<ZRpc> f) => Add(name, f);
    public void Register<T>(string name, Action<ZRpc, T> f) => Add(name, f);

    private void Add(string name, Delegate f) => m_functions[ZPackage.Hash(name)] = (f, f.GetType().GetGenericArguments().Skip(1).ToArray());

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(ZPackage.Hash(method));
        foreach (var p in parameters) pkg.WriteObject(p);
        m_socket.Send(pkg);
    }

    /// <summary>Handles what arrived; false once the connection is gone.</summary>
    public bool Update()
    {
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null)
        {
            if (!m_functions.TryGetValue(pkg.ReadInt(), out var f)) continue;
            var args = new object[] { this }.Concat(f.types.Select(pkg.ReadObject)).ToArray();
            try { f.fn.DynamicInvoke(args); }
            catch (System.Reflection.TargetInvocationException ex) { UnityEngine.Debug.LogError(ex.InnerException); }
        }
        // Only a closed or failed socket ends the connection: no pings are sent and no timeout is
        // kept, so a silent peer stays; the game's ZRpc.Update takes the frame time, pings, and
        // returns an error code such as a timeout.
        return m_socket.IsConnected();
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public string m_playerName = string.Empty;
    public ZDOID m_characterID = ZDOID.None;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0L;
    public void Dispose() => m_socket.Dispose();
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    private readonly bool m_server;
    private long m_id;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, (Delegate fn, Type[] types)> m_functions = new Dictionary<int, (Delegate, Type[])>();

    public ZRoutedRpc(bool server)
    {
        instance = this;
        m_server = server;
    }

    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);

    private void Add(string name, Delegate f) => m_functions[ZPackage.Hash(name)] = (f, f.GetType().GetGenericArguments().Skip(1).ToArray());

    /// <summary>
    /// The routed packet carries only sender, target, method id and arguments; the game's routed
    /// data also carries a message id and a target ZDOID, and this stub has no overload that
    /// targets a ZDO.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        foreach (var p in parameters) args.WriteObject(p);
        var pkg = new ZPackage();
        pkg.Write(m_id);
        pkg.Write(targetPeerID);
        pkg.Write(ZPackage.Hash(methodName));
        pkg.Write(args);
        pkg.SetPos(0);
        Route(pkg, null);
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg) => Route(pkg, rpc);

    private void Route(ZPackage pkg, ZRpc from)
    {
        long sender = pkg.ReadLong(), target = pkg.ReadLong();
        int hash = pkg.ReadInt();
        var args = pkg.ReadPackage();
        pkg.SetPos(0);
        if ((m_server || from == null) && target != m_id)
        {
            foreach (var peer in m_peers.Where(p => p.IsReady() && p.m_rpc != from).ToList())
                if (!m_server || target == Everybody || target == peer.m_uid)
                    peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
        if (target == Everybody || target == m_id) Handle(sender, hash, args);
    }

    private void Handle(long sender, int hash, ZPackage args)
    {
        if (!m_functions.TryGetValue(hash, out var f)) return;
        var values = new object[] { sender }.Concat(f.types.Select(args.ReadObject)).ToArray();
        try { f.fn.DynamicInvoke(values); }
        catch (System.Reflection.TargetInvocationException ex) { UnityEngine.Debug.LogError(ex.InnerException); }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // Set by the game's start before the ZNet object wakes (the host's command line).
    public static bool m_isServer = true;
    public static bool m_isDedicated;
    public static bool m_publicServer;
    public static int m_openServerPort;
    public static string m_serverHost;
    public static int m_serverHostPort;
    public static string m_worldName = "Dedicated";
    public static string m_playerName = string.Empty;
    public static string m_localHostName = string.Empty;
    private static readonly long s_uid = new System.Random().Next(1, int.MaxValue) * 1000L + 7;

    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<string> m_adminList = new List<string>();
    public ZRoutedRpc m_routedRpc;
    public int m_hostPort;
    private TcpListener m_listener;
    private readonly List<ZSocket> m_pending = new List<ZSocket>();

    public static long GetUID() => s_uid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        string admins = Path.Combine(PlayerProfile.m_saveDir, "adminlist.txt");
        if (File.Exists(admins)) m_adminList = File.ReadAllLines(admins).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("/")).ToList();
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(GetUID());
        if (m_isServer && m_openServerPort > 0)
        {
            m_hostPort = m_openServerPort;
            m_listener = new TcpListener(IPAddress.Loopback, m_hostPort);
            m_listener.Start();
            UnityEngine.Debug.Log($"Server listening on 127.0.0.1:{m_hostPort}");
        }
        else if (!m_isServer)
        {
            var client = new TcpClient();
            client.Connect(m_serverHost, m_serverHostPort);
            var peer = new ZNetPeer(new ZSocket(client, m_localHostName), true);
            m_peers.Add(peer);
            OnNewConnection(peer);
        }
    }

    public void Update()
    {
        while (m_listener != null && m_listener.Pending())
            m_pending.Add(new ZSocket(m_listener.AcceptTcpClient(), null));
        foreach (var socket in m_pending.Where(s => s.IsIdentified()).ToList())
        {
            m_pending.Remove(socket);
            var peer = new ZNetPeer(socket, false);
            m_peers.Add(peer);
            OnNewConnection(peer);
        }
        foreach (var peer in m_peers.ToList())
        {
            if (!peer.m_rpc.Update() && m_peers.Contains(peer))
            {
                UnityEngine.Debug.Log($"Connection lost: {peer.m_playerName}");
                Disconnect(peer);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        peer.m_rpc.Register<ZDOID>("CharacterID", RPC_CharacterID);
        // The reply carries no arguments; the game's ClientHandshake tells the client whether a
        // password is needed, so here a client never sends one.
        if (IsServer()) peer.m_rpc.Register("ServerHandshake", rpc => rpc.Invoke("ClientHandshake"));
        else
        {
            peer.m_rpc.Register("ClientHandshake", rpc => rpc.Invoke("PeerInfo", PeerInfo()));
            peer.m_rpc.Invoke("ServerHandshake");
        }
    }

    /// <summary>
    /// Fixed fields only: uid, a hard-coded version string, position and name; the game's PeerInfo
    /// also carries password and ticket data from a client, and world seed and time from a server.
    /// </summary>
    private ZPackage PeerInfo()
    {
        var pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write("0.219.16");
        pkg.Write(Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero);
        pkg.Write(IsServer() ? m_worldName : m_playerName);
        return pkg;
    }

    /// <summary>
    /// Accepts every peer: the version is read and dropped, and no password, ban or player-limit
    /// check runs, whereas the game's server can answer with an error and disconnect.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        var peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        pkg.ReadString();
        peer.m_refPos = pkg.ReadVector3();
        string name = pkg.ReadString();
        m_routedRpc.AddPeer(peer);
        if (IsServer())
        {
            peer.m_playerName = name;
            UnityEngine.Debug.Log($"Got peer info from {name} ({peer.m_socket.GetHostName()}), uid {peer.m_uid}");
            rpc.Invoke("PeerInfo", PeerInfo());
        }
        else
        {
            m_worldName = name;
            UnityEngine.Debug.Log($"Connected to server, world {name}");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        var peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_characterID = characterID;
        UnityEngine.Debug.Log($"Got character ZDOID from {peer.m_playerName} : {characterID}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Disconnect(ZRpc rpc)
    {
        var peer = GetPeer(rpc);
        if (peer == null) return;
        UnityEngine.Debug.Log(IsServer() ? $"RPC_Disconnect from {peer.m_playerName}" : "Disconnected by the server");
        Disconnect(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        m_routedRpc.RemovePeer(peer);
        peer.Dispose();
    }

    /// <summary>Tells the other side and leaves: a client its server; a server stops listening (its peers stay until it is destroyed).</summary>
    public void Shutdown()
    {
        m_listener?.Stop();
        m_listener = null;
        if (IsServer()) return;
        foreach (var peer in m_peers.ToList())
        {
            peer.m_rpc.Invoke("Disconnect");
            Disconnect(peer);
        }
    }

    public void SetCharacterID(ZDOID id) => GetServerPeer()?.m_rpc.Invoke("CharacterID", id);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        foreach (var peer in m_peers.ToList()) Disconnect(peer);
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public bool IsDedicated() => m_isDedicated;
    public string GetWorldName() => m_worldName;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);
    public ZNetPeer GetServerPeer() => IsServer() ? null : m_peers.FirstOrDefault(p => p.m_server && p.IsReady());
    public bool IsConnected() => GetServerPeer() != null;
    public int GetNrOfPlayers() => m_peers.Count(p => p.IsReady()) + (m_isServer && Player.m_localPlayer ? 1 : 0);
}
