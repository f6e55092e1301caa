// Stand-in for Unity Netcode for GameObjects, with the Unity.Collections allocator it takes: a
// NetworkManager whose host and clients carry named messages over TCP on this machine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableSequenced }

    public struct NetworkTime
    {
        public double Time { get; internal set; }
    }

    /// <summary>
    /// Messages from the host are read on a socket thread and handed to their handlers in Update,
    /// during the frame step on the main thread. CustomMessagingManager is null until StartHost or
    /// StartClient, each of which makes a new one for its session.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        private readonly Dictionary<ulong, BinaryWriter> _clients = new Dictionary<ulong, BinaryWriter>();
        private readonly ConcurrentQueue<(string Name, ulong Sender, byte[] Data)> _inbox =
            new ConcurrentQueue<(string Name, ulong Sender, byte[] Data)>();
        private ulong _lastClientId;

        /// <summary>Where the host listens and its clients connect.</summary>
        public string Address = "127.0.0.1";
        public int Port = 7777;

        public static NetworkManager Singleton { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        /// <summary>Seconds on the machine's clock, which the host and its clients here share.</summary>
        public NetworkTime ServerTime => new NetworkTime { Time = (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds };

        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get { lock (_clients) return _clients.Keys.Prepend(LocalClientId).ToList(); }
        }

        private void Awake()
        {
            Singleton = this;
        }

        /// <summary>Listens at Address and Port (0 takes a free one); each client gets the next id and is told it.</summary>
        public bool StartHost()
        {
            var listener = new TcpListener(IPAddress.Parse(Address), Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            IsHost = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            new Thread(() =>
            {
                while (true)
                {
                    var writer = new BinaryWriter(listener.AcceptTcpClient().GetStream());
                    lock (_clients)
                    {
                        writer.Write(++_lastClientId);
                        writer.Flush();
                        _clients[_lastClientId] = writer;
                    }
                }
            }) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>Connects to the host and learns this client's id; the client stays connected until the host goes.</summary>
        public bool StartClient()
        {
            var reader = new BinaryReader(new TcpClient(Address, Port).GetStream());
            LocalClientId = reader.ReadUInt64();
            IsConnectedClient = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            new Thread(() =>
            {
                try
                {
                    while (true)
                        _inbox.Enqueue((reader.ReadString(), reader.ReadUInt64(), reader.ReadBytes(reader.ReadInt32())));
                }
                catch (IOException)
                {
                }
                IsConnectedClient = false;
            }) { IsBackground = true }.Start();
            return true;
        }

        internal void Send(string name, ulong clientId, byte[] data)
        {
            lock (_clients)
            {
                if (!_clients.TryGetValue(clientId, out BinaryWriter writer))
                    return;
                try
                {
                    writer.Write(name);
                    writer.Write(LocalClientId);
                    writer.Write(data.Length);
                    writer.Write(data);
                    writer.Flush();
                }
                catch (IOException)
                {
                    _clients.Remove(clientId);
                }
            }
        }

        private void Update()
        {
            while (_inbox.TryDequeue(out var message))
                CustomMessagingManager.Deliver(message.Name, message.Sender, message.Data);
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers =
            new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) => _manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery) =>
            _manager.Send(name, clientId, messageStream.ToArray());

        /// <summary>A message whose name has no handler is dropped.</summary>
        internal void Deliver(string name, ulong sender, byte[] data)
        {
            if (_handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
                handler(sender, new FastBufferReader(data));
        }
    }

    /// <summary>Strings are a length and then one or two bytes a char; a write past the size throws.</summary>
    public class FastBufferWriter : IDisposable
    {
        private readonly byte[] _buffer;
        private int _length;

        public FastBufferWriter(int size, Unity.Collections.Allocator allocator) => _buffer = new byte[size];

        public void WriteValueSafe(string s, bool oneByteChars)
        {
            Write(BitConverter.GetBytes(s.Length));
            foreach (char c in s)
                Write(oneByteChars ? new[] { (byte)c } : BitConverter.GetBytes(c));
        }

        public void WriteValueSafe(double value) => Write(BitConverter.GetBytes(value));

        private void Write(byte[] bytes)
        {
            if (_length + bytes.Length > _buffer.Length)
                throw new OverflowException("Writing past the end of the buffer");
            bytes.CopyTo(_buffer, _length);
            _length += bytes.Length;
        }

        internal byte[] ToArray() => _buffer.Take(_length).ToArray();

        public void Dispose()
        {
        }
    }

    public class FastBufferReader
    {
        private readonly byte[] _data;
        private int _position;

        internal FastBufferReader(byte[] data) => _data = data;

        public void ReadValueSafe(out string s, bool oneByteChars)
        {
            var chars = new char[BitConverter.ToInt32(Take(4))];
            for (int i = 0; i < chars.Length; i++)
                chars[i] = oneByteChars ? (char)Take(1)[0] : BitConverter.ToChar(Take(2));
            s = new string(chars);
        }

        public void ReadValueSafe(out double value) => value = BitConverter.ToDouble(Take(8));

        private ReadOnlySpan<byte> Take(int count)
        {
            if (_position + count > _data.Length)
                throw new OverflowException("Reading past the end of the buffer");
            _position += count;
            return _data.AsSpan(_position - count, count);
        }
    }
}
