// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and Unity.Collections' Allocator:
// NetworkManager as host or client, custom named messages, and FastBufferWriter/Reader that
// serialise values and strings within the capacity they are given (past it they throw). Two
// processes talk over TCP on 127.0.0.1; received messages wait in a queue and are handled on the
// main thread, in the frame loop, as Netcode does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly byte[] _buffer;

        /// <summary>
        /// The allocator is ignored and the buffer is a managed array, and Dispose does nothing;
        /// Netcode allocates native memory with the allocator and frees it on Dispose.
        /// </summary>
        public FastBufferWriter(int size, Unity.Collections.Allocator allocator) { _buffer = new byte[size]; }

        public int Length { get; private set; }

        public void WriteValueSafe(in byte value) => Put(new[] { value });
        public void WriteValueSafe(in bool value) => Put(new[] { value ? (byte)1 : (byte)0 });
        public void WriteValueSafe(in int value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(in float value) => Put(BitConverter.GetBytes(value));

        /// <summary>A string goes as its length in characters, then two bytes a character.</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            // oneByteChars is ignored, so characters always take two bytes here, while Netcode
            // writes one byte per character when it is true.
            Put(BitConverter.GetBytes((uint)s.Length));
            Put(Encoding.Unicode.GetBytes(s));
        }

        private void Put(byte[] bytes)
        {
            if (Length + bytes.Length > _buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            bytes.CopyTo(_buffer, Length);
            Length += bytes.Length;
        }

        public byte[] ToArray()
        {
            var copy = new byte[Length];
            Array.Copy(_buffer, copy, Length);
            return copy;
        }

        public void Dispose() { }
    }

    public sealed class FastBufferReader : IDisposable
    {
        private readonly byte[] _data;
        private int _pos;

        public FastBufferReader(byte[] data, Unity.Collections.Allocator allocator) { _data = data; }

        public void ReadValueSafe(out byte value) => value = Take(1)[0];
        public void ReadValueSafe(out bool value) => value = Take(1)[0] != 0;
        public void ReadValueSafe(out int value) => value = BitConverter.ToInt32(Take(4), 0);
        public void ReadValueSafe(out float value) => value = BitConverter.ToSingle(Take(4), 0);

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            uint chars = BitConverter.ToUInt32(Take(4), 0);
            if (chars > int.MaxValue / 2) throw new OverflowException("Reading past the end of the buffer");
            s = Encoding.Unicode.GetString(Take((int)chars * 2));
        }

        private byte[] Take(int n)
        {
            if (_pos + n > _data.Length) throw new OverflowException("Reading past the end of the buffer");
            var bytes = new byte[n];
            Array.Copy(_data, _pos, bytes, 0, n);
            _pos += n;
            return bytes;
        }

        public void Dispose() { }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager _owner;

        internal CustomMessagingManager(NetworkManager owner) { _owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { _handlers[name] = callback; }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // networkDelivery is ignored: every message goes in order over the same TCP link,
            // whatever delivery is asked for.
            _owner.Send(clientId, messageName, messageStream.ToArray());
        }

        internal void Deliver(ulong sender, string name, byte[] payload)
        {
            if (_handlers.TryGetValue(name, out var handler))
                handler(sender, new FastBufferReader(payload, Unity.Collections.Allocator.Temp));
        }
    }

    /// <summary>
    /// One PC's end of the session. StartHost listens on 127.0.0.1 at the port; StartClient joins it
    /// there. Each message goes as one frame: the name, then the payload, each behind its length.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        private readonly List<ulong> _clients = new List<ulong>();
        private readonly Dictionary<ulong, BinaryWriter> _links = new Dictionary<ulong, BinaryWriter>();
        private readonly ConcurrentQueue<Action> _inbox = new ConcurrentQueue<Action>();
        private TcpListener _listener;
        private TcpClient _server;
        private long _nextClientId;

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _clients;
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public event Action<ulong> OnClientConnectedCallback;

        private void Awake()
        {
            Singleton = this;
            Engine.BeforeUpdate += HandleMessages;
        }

        /// <summary>
        /// Netcode's StartHost and StartClient take no port, which is set on the transport instead.
        /// The host's own id 0 is added here without raising OnClientConnectedCallback, which
        /// Netcode raises for the host too.
        /// </summary>
        public bool StartHost(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _nextClientId = 0;
            Begin(true);
            IsConnectedClient = true;
            _clients.Add(ServerClientId);
            new Thread(Accept) { IsBackground = true }.Start(_listener);
            return true;
        }

        /// <summary>
        /// Connect blocks here and throws when nothing listens on the port; Netcode's StartClient
        /// returns at once and reports a failed connection later.
        /// </summary>
        public bool StartClient(int port)
        {
            _server = new TcpClient();
            _server.Connect(IPAddress.Loopback, port);
            Begin(false);
            _links[ServerClientId] = new BinaryWriter(_server.GetStream());
            new Thread(() => Receive(ServerClientId, _server)) { IsBackground = true }.Start();
            return true;
        }

        private void Begin(bool server)
        {
            IsListening = true;
            IsServer = server;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        /// <summary>Ends the session on this PC: the links close and the other side sees it end.</summary>
        public void Shutdown()
        {
            if (!IsListening) return;
            IsListening = IsServer = IsConnectedClient = false;
            _listener?.Stop();
            _server?.Close();
            lock (_links)
            {
                foreach (var w in _links.Values) { try { w.BaseStream.Close(); } catch (IOException) { } }
                _links.Clear();
            }
            _clients.Clear();
            _listener = null;
            _server = null;
        }

        private void Accept(object state)
        {
            var listener = (TcpListener)state;
            try
            {
                while (true)
                {
                    TcpClient tcp = listener.AcceptTcpClient();
                    ulong id = (ulong)Interlocked.Increment(ref _nextClientId);
                    var w = new BinaryWriter(tcp.GetStream());
                    lock (_links) _links[id] = w;
                    Write(w, "", BitConverter.GetBytes(id));
                    _inbox.Enqueue(() => Connected(id));
                    new Thread(() => Receive(id, tcp)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped: the session is over.
            }
        }

        private void Receive(ulong from, TcpClient tcp)
        {
            try
            {
                var r = new BinaryReader(tcp.GetStream());
                while (true)
                {
                    string name = r.ReadString();
                    byte[] payload = r.ReadBytes(r.ReadInt32());
                    if (name.Length == 0) _inbox.Enqueue(() => Connected(BitConverter.ToUInt64(payload, 0)));
                    else _inbox.Enqueue(() => { if (IsListening) CustomMessagingManager.Deliver(from, name, payload); });
                }
            }
            catch (Exception)
            {
                _inbox.Enqueue(() => Disconnected(from));
            }
        }

        private void Connected(ulong id)
        {
            if (!IsListening) return;
            if (IsServer) _clients.Add(id);
            else IsConnectedClient = true;
            OnClientConnectedCallback?.Invoke(id);
        }

        private void Disconnected(ulong id)
        {
            if (!IsListening) return;
            if (!IsServer) { Shutdown(); return; }
            lock (_links) _links.Remove(id);
            _clients.Remove(id);
        }

        internal void Send(ulong clientId, string name, byte[] payload)
        {
            BinaryWriter w;
            lock (_links) if (!_links.TryGetValue(clientId, out w)) return;
            try { Write(w, name, payload); } catch (IOException) { }
        }

        private static void Write(BinaryWriter w, string name, byte[] payload)
        {
            lock (w)
            {
                w.Write(name);
                w.Write(payload.Length);
                w.Write(payload);
                w.Flush();
            }
        }

        private void HandleMessages()
        {
            while (_inbox.TryDequeue(out var handle)) handle();
        }
    }
}
