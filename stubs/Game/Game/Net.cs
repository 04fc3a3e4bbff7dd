// Stand-in for the game's networking: net packages written and read as bytes, their registry, the
// connection manager of a single-player game, a dedicated server or a client, and a small TCP
// transport on localhost between a server and its clients.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

public class PooledBinaryWriter : BinaryWriter
{
    public PooledBinaryWriter(Stream _s) : base(_s, Encoding.UTF8, true) { }
}

public class PooledBinaryReader : BinaryReader
{
    public PooledBinaryReader(Stream _s) : base(_s, Encoding.UTF8, true) { }
}

public enum NetPackageDirection { Both, ToServer, ToClient }

public abstract class NetPackage
{
    public ClientInfo Sender;
    public virtual NetPackageDirection PackageDirection => NetPackageDirection.Both;

    public abstract void read(PooledBinaryReader _reader);

    // The header every package starts with: its id in the registry.
    public virtual void write(PooledBinaryWriter _writer) => _writer.Write((ushort)NetPackageManager.GetId(GetType()));

    public abstract void ProcessPackage(World _world, GameManager _callbacks);

    public byte[] ToBytes()
    {
        var ms = new MemoryStream();
        using (var w = new PooledBinaryWriter(ms))
            write(w);
        return ms.ToArray();
    }
}

public static class NetPackageManager
{
    private static readonly List<Type> Types = new List<Type>();

    // Ids follow the sorted type names, so a server and its clients agree on them.
    public static void RegisterPackageTypes(IEnumerable<Type> _types)
    {
        Types.AddRange(_types.Where(t => !Types.Contains(t)));
        Types.Sort((a, b) => string.CompareOrdinal(a.FullName, b.FullName));
    }

    public static int GetId(Type _t) => Types.IndexOf(_t);

    public static T GetPackage<T>() where T : NetPackage, new() => new T();

    public static NetPackage ParsePackage(byte[] _bytes, ClientInfo _sender)
    {
        using (var r = new PooledBinaryReader(new MemoryStream(_bytes)))
        {
            int id = r.ReadUInt16();
            var p = (NetPackage)Activator.CreateInstance(Types[id]);
            p.read(r);
            p.Sender = _sender;
            return p;
        }
    }
}

// The game's package with map colours of chunks, sent by a server to the player who revealed them.
public class NetPackageMapChunks : NetPackage
{
    private List<long> _keys = new List<long>();
    private List<ushort[]> _colors = new List<ushort[]>();

    public override NetPackageDirection PackageDirection => NetPackageDirection.ToClient;

    public NetPackageMapChunks Setup(List<long> _chunkKeys, List<ushort[]> _chunkColors)
    {
        _keys = _chunkKeys;
        _colors = _chunkColors;
        return this;
    }

    public override void read(PooledBinaryReader _reader)
    {
        int n = _reader.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            _keys.Add(_reader.ReadInt64());
            var c = new ushort[256];
            for (int j = 0; j < 256; j++)
                c[j] = _reader.ReadUInt16();
            _colors.Add(c);
        }
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(_keys.Count);
        for (int i = 0; i < _keys.Count; i++)
        {
            _writer.Write(_keys[i]);
            foreach (ushort u in _colors[i])
                _writer.Write(u);
        }
    }

    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        IMapChunkDatabase db = _world?.GetPrimaryPlayer()?.ChunkObserver?.mapDatabase;
        if (db == null)
            return;
        for (int i = 0; i < _keys.Count; i++)
            db.Add(WorldChunkCache.ExtractX(_keys[i]), WorldChunkCache.ExtractZ(_keys[i]), _colors[i]);
    }
}

public class ClientInfo
{
    public int entityId;
    public string playerName;
    public PlatformUserIdentifier InternalId;
    // Where this client's packages go: its connection, or whatever a test hands in.
    public Action<byte[]> Send;

    public void SendPackage(NetPackage _package) => Send?.Invoke(_package.ToBytes());
}

public class SingletonMonoBehaviour<T> : MonoBehaviour where T : SingletonMonoBehaviour<T>
{
    public static T Instance { get; private set; }
    protected virtual void Awake() => Instance = (T)this;
    protected virtual void OnDestroy() { if (Instance == this) Instance = null; }
}

public class ConnectionManager : SingletonMonoBehaviour<ConnectionManager>
{
    public bool IsServer = true;
    public readonly List<ClientInfo> Clients = new List<ClientInfo>();
    public NetLink ServerLink;

    public void SendToServer(NetPackage _package, bool _flush = false)
    {
        if (IsServer)
        {
            // Single player: the game is its own server.
            NetPackage local = NetPackageManager.ParsePackage(_package.ToBytes(), null);
            local.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
            return;
        }
        ServerLink?.SendFrame(NetLink.Kind.Package, _package.ToBytes());
    }
}

// One TCP connection: frames of [length][kind][payload]; received frames wait in a queue for the
// main thread.
public class NetLink
{
    public enum Kind : byte { Package, ConsoleLine, ConsoleOutput, Hello, WorldInfo, Spawned }

    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;
    private readonly object _sendLock = new object();
    public readonly ConcurrentQueue<(Kind, byte[])> Received = new ConcurrentQueue<(Kind, byte[])>();
    public volatile bool Closed;
    public ClientInfo Client;

    public NetLink(TcpClient _client)
    {
        _tcp = _client;
        _tcp.NoDelay = true;
        _stream = _tcp.GetStream();
        new Thread(ReadLoop) { IsBackground = true, Name = "NetLink" }.Start();
    }

    public static NetLink Connect(int _port) => new NetLink(new TcpClient("127.0.0.1", _port));

    public void SendFrame(Kind _kind, byte[] _payload)
    {
        if (Closed)
            return;
        try
        {
            lock (_sendLock)
            {
                _stream.Write(BitConverter.GetBytes(_payload.Length + 1), 0, 4);
                _stream.WriteByte((byte)_kind);
                _stream.Write(_payload, 0, _payload.Length);
            }
        }
        catch (IOException) { Closed = true; }
        catch (ObjectDisposedException) { Closed = true; }
    }

    public void SendText(Kind _kind, string _text) => SendFrame(_kind, Encoding.UTF8.GetBytes(_text));

    public void Close()
    {
        Closed = true;
        _tcp.Close();
    }

    private void ReadLoop()
    {
        try
        {
            var len = new byte[4];
            while (true)
            {
                _stream.ReadExactly(len, 0, 4);
                var frame = new byte[BitConverter.ToInt32(len, 0)];
                _stream.ReadExactly(frame, 0, frame.Length);
                Received.Enqueue(((Kind)frame[0], frame.Skip(1).ToArray()));
            }
        }
        catch (Exception) { }
        Closed = true;
    }
}

// Accepts clients on localhost for a dedicated server.
public class NetServer
{
    private readonly TcpListener _listener;
    public readonly ConcurrentQueue<NetLink> Accepted = new ConcurrentQueue<NetLink>();

    public NetServer(int _port)
    {
        _listener = new TcpListener(IPAddress.Loopback, _port);
        _listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                    Accepted.Enqueue(new NetLink(_listener.AcceptTcpClient()));
            }
            catch (Exception) { }
        }) { IsBackground = true, Name = "NetServer" }.Start();
    }

    public void Stop() => _listener.Stop();
}
