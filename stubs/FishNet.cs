// Stand-in for FishNet: only the members the plug-in and the host program call. Real TCP between
// processes (on loopback), the host's own player joined in process, broadcasts serialised at once
// with GenericWriter<T> and read with GenericReader<T>; every handler and event runs on the main
// thread, from NetworkManager's Update. No authentication: a connected client counts as authenticated.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager { get; internal set; }
        public static ServerManager ServerManager => NetworkManager?.ServerManager;
        public static ClientManager ClientManager => NetworkManager?.ClientManager;
        public static bool IsServerStarted => ServerManager != null && ServerManager.Started;
    }
}

namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}

namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable, Unreliable }
    public enum RemoteConnectionState { Stopped, Started }
    /// <summary>
    /// Carries only the state here; FishNet's arguments also carry the connection id.
    /// </summary>
    public struct RemoteConnectionStateArgs { public RemoteConnectionState ConnectionState; }
}

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour { }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        public int ClientId { get; }
        /// <summary>The player's object; null until the game sets one.</summary>
        public NetworkObject FirstObject { get; set; }
        internal Action<byte[]> send;
        internal Action close;
        public NetworkConnection(int clientId) { ClientId = clientId; }
    }
}

namespace FishNet.Serializing
{
    public class Writer
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;
        public Writer() { writer = new BinaryWriter(stream); }
        public void WriteInt32(int value) => writer.Write(value);
        public void WriteBoolean(bool value) => writer.Write(value);
        public void WriteSingle(float value) => writer.Write(value);
        /// <summary>A null array is written as size -1.</summary>
        public void WriteBytesAndSize(byte[] value)
        {
            writer.Write(value == null ? -1 : value.Length);
            if (value != null) writer.Write(value);
        }
        internal void WriteKey(string key) => writer.Write(key);
        internal byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public class Reader
    {
        private readonly BinaryReader reader;
        public Reader(byte[] data) { reader = new BinaryReader(new MemoryStream(data)); }
        public int ReadInt32() => reader.ReadInt32();
        public bool ReadBoolean() => reader.ReadBoolean();
        public float ReadSingle() => reader.ReadSingle();
        public byte[] ReadBytesAndSizeAllocated()
        {
            int size = reader.ReadInt32();
            return size < 0 ? null : reader.ReadBytes(size);
        }
        internal string ReadKey() => reader.ReadString();
    }

    public static class GenericWriter<T>
    {
        private static Action<Writer, T> write;
        public static void SetWrite(Action<Writer, T> value) => write = value;
        internal static void Write(Writer writer, T value)
        {
            if (write == null) throw new InvalidOperationException("No writer is set for " + typeof(T).FullName + ".");
            write(writer, value);
        }
    }

    public static class GenericReader<T>
    {
        private static Func<Reader, T> read;
        public static void SetRead(Func<Reader, T> value) => read = value;
        internal static T Read(Reader reader)
        {
            if (read == null) throw new InvalidOperationException("No reader is set for " + typeof(T).FullName + ".");
            return read(reader);
        }
    }
}

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        public ServerManager ServerManager { get; private set; }
        public ClientManager ClientManager { get; private set; }
        /// <summary>Work from the socket threads, run on the main thread.</summary>
        internal readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();

        private void Awake()
        {
            ServerManager = new ServerManager(this);
            ClientManager = new ClientManager(this);
            InstanceFinder.NetworkManager = this;
        }

        private void Update()
        {
            while (inbox.TryDequeue(out Action work)) work();
        }

        private void OnDestroy()
        {
            ClientManager.Stop();
            ServerManager.Stop();
            if (InstanceFinder.NetworkManager == this) InstanceFinder.NetworkManager = null;
        }
    }

    /// <summary>Handlers by message type name; each type's invoker reads the message once for all.</summary>
    internal class HandlerTable
    {
        private readonly Dictionary<string, List<Delegate>> handlers = new Dictionary<string, List<Delegate>>();
        private readonly Dictionary<string, Action<NetworkConnection, Reader, Delegate[]>> invokers = new Dictionary<string, Action<NetworkConnection, Reader, Delegate[]>>();

        public void Add<T>(Delegate handler, Action<NetworkConnection, Reader, Delegate[]> invoker)
        {
            string key = typeof(T).FullName;
            if (!handlers.TryGetValue(key, out List<Delegate> list)) handlers[key] = list = new List<Delegate>();
            list.Add(handler);
            invokers[key] = invoker;
        }

        public void Remove<T>(Delegate handler)
        {
            if (handlers.TryGetValue(typeof(T).FullName, out List<Delegate> list)) list.Remove(handler);
        }

        public void Dispatch(NetworkConnection conn, byte[] payload)
        {
            Reader reader = new Reader(payload);
            string key = reader.ReadKey();
            if (handlers.TryGetValue(key, out List<Delegate> list) && list.Count > 0) invokers[key](conn, reader, list.ToArray());
        }
    }

    /// <summary>Length-prefixed frames on a stream.</summary>
    internal static class Wire
    {
        public static byte[] Pack<T>(T message)
        {
            Writer writer = new Writer();
            writer.WriteKey(typeof(T).FullName);
            GenericWriter<T>.Write(writer, message);
            return writer.ToArray();
        }

        public static void Send(Stream stream, byte[] payload)
        {
            try
            {
                lock (stream)
                {
                    stream.Write(BitConverter.GetBytes(payload.Length), 0, 4);
                    stream.Write(payload, 0, payload.Length);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { } // the reader sees the peer leave
        }

        public static byte[] Receive(Stream stream)
        {
            byte[] size = ReadExactly(stream, 4);
            return size == null ? null : ReadExactly(stream, BitConverter.ToInt32(size, 0));
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] data = new byte[count];
            for (int got = 0; got < count;)
            {
                int read;
                try { read = stream.Read(data, got, count - got); }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException) { return null; }
                if (read <= 0) return null;
                got += read;
            }
            return data;
        }

        /// <summary>Reads frames on a thread of its own and hands each to the main thread.</summary>
        public static void StartReading(NetworkManager manager, Stream stream, Action<byte[]> onFrame, Action onClosed)
        {
            new Thread(() =>
            {
                byte[] frame;
                while ((frame = Receive(stream)) != null)
                {
                    byte[] received = frame;
                    manager.inbox.Enqueue(() => onFrame(received));
                }
                manager.inbox.Enqueue(onClosed);
            }) { IsBackground = true }.Start();
        }
    }
}

namespace FishNet.Managing.Server
{
    public class ServerManager
    {
        private readonly NetworkManager manager;
        private TcpListener listener;
        private int lastClientId;
        internal readonly HandlerTable handlers = new HandlerTable();
        internal ushort Port;

        public bool Started { get; private set; }
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

        internal ServerManager(NetworkManager manager) { this.manager = manager; }

        public bool StartConnection(ushort port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = port;
            // Started is true as soon as the listener starts here, while FishNet reports the
            // server started only once its transport has started.
            Started = true;
            new Thread(AcceptClients) { IsBackground = true }.Start();
            return true;
        }

        private void AcceptClients()
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = listener.AcceptTcpClient(); }
                catch (Exception) { return; } // the listener was stopped
                NetworkStream stream = tcp.GetStream();
                NetworkConnection conn = new NetworkConnection(Interlocked.Increment(ref lastClientId)) { send = payload => Wire.Send(stream, payload), close = tcp.Close };
                // The client learns its id before anything else.
                Wire.Send(stream, BitConverter.GetBytes(conn.ClientId));
                manager.inbox.Enqueue(() => AddClient(conn));
                Wire.StartReading(manager, stream, frame => handlers.Dispatch(conn, frame), () => RemoveClient(conn));
            }
        }

        internal void AddClient(NetworkConnection conn)
        {
            Clients[conn.ClientId] = conn;
            Debug.Log("[FishNet] Client " + conn.ClientId + " connected.");
            OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs { ConnectionState = RemoteConnectionState.Started });
        }

        private void RemoveClient(NetworkConnection conn)
        {
            if (!Clients.Remove(conn.ClientId)) return;
            Debug.Log("[FishNet] Client " + conn.ClientId + " disconnected.");
            OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs { ConnectionState = RemoteConnectionState.Stopped });
        }

        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, IBroadcast
        {
            handlers.Add<T>(handler, (conn, reader, list) =>
            {
                T message = GenericReader<T>.Read(reader);
                foreach (Action<NetworkConnection, T, Channel> h in list) h(conn, message, Channel.Reliable);
            });
        }

        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast => handlers.Remove<T>(handler);

        /// <summary>Sends to every connected client, the host's own included.</summary>
        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            // The channel argument is ignored: every message goes over the one reliable stream,
            // and handlers on both sides get Channel.Reliable, while FishNet sends on the channel
            // given and passes that channel to handlers.
            byte[] payload = Wire.Pack(message);
            foreach (NetworkConnection conn in Clients.Values.ToArray()) conn.send(payload);
        }

        internal void Stop()
        {
            if (!Started) return;
            Started = false;
            listener.Stop();
            foreach (NetworkConnection conn in Clients.Values) conn.close?.Invoke();
            Clients.Clear();
        }
    }
}

namespace FishNet.Managing.Client
{
    public class ClientManager
    {
        private readonly NetworkManager manager;
        private Action<byte[]> send;
        private TcpClient tcp;
        internal readonly HandlerTable handlers = new HandlerTable();

        public bool Started { get; private set; }
        public NetworkConnection Connection { get; private set; }

        internal ClientManager(NetworkManager manager) { this.manager = manager; }

        public bool StartConnection(string address, ushort port)
        {
            ServerManager server = manager.ServerManager;
            if (server.Started && server.Port == port)
            {
                // The host's own player joins its server in process, as client 0; its connection is
                // the same object as its entry in the server's Clients.
                Connection = new NetworkConnection(0) { send = payload => manager.inbox.Enqueue(() => handlers.Dispatch(null, payload)) };
                send = payload => manager.inbox.Enqueue(() => server.handlers.Dispatch(Connection, payload));
                manager.inbox.Enqueue(() => server.AddClient(Connection));
            }
            else
            {
                tcp = new TcpClient();
                // Connect blocks and throws if no server listens here; FishNet's StartConnection
                // returns at once and reports the outcome later through the client's connection
                // state.
                tcp.Connect(address, port);
                NetworkStream stream = tcp.GetStream();
                Connection = new NetworkConnection(BitConverter.ToInt32(Wire.Receive(stream), 0));
                send = payload => Wire.Send(stream, payload);
                Wire.StartReading(manager, stream, frame => handlers.Dispatch(null, frame), () =>
                {
                    Started = false;
                    Debug.Log("[FishNet] Disconnected from the server.");
                });
            }
            Started = true;
            return true;
        }

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            handlers.Add<T>(handler, (conn, reader, list) =>
            {
                T message = GenericReader<T>.Read(reader);
                foreach (Action<T, Channel> h in list) h(message, Channel.Reliable);
            });
        }

        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast => handlers.Remove<T>(handler);

        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            byte[] payload = Wire.Pack(message);
            if (Started) send(payload);
        }

        internal void Stop()
        {
            Started = false;
            tcp?.Close();
        }
    }
}
