// Stand-in for the maker's Velletra.Base.Net. Wire format: one glob a line, its type's name, a space, its JSON.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Velletra.Base.Net
{
    interface IReceiveEvent
    {
        void Raise(object glob, IPEndPoint source);
    }

    public class ReceiveEvent<T> : IReceiveEvent
    {
        public event Action<T, IPAddress, int> Event;

        void IReceiveEvent.Raise(object glob, IPEndPoint source)
        {
            Event?.Invoke((T) glob, source.Address, source.Port);
        }
    }

    public class NetGlobSocket
    {
        static readonly JsonConverter[] converters = { new StringEnumConverter() };
        readonly Type[] protocol;
        readonly Dictionary<Type, IReceiveEvent> receiveEvents = new Dictionary<Type, IReceiveEvent>();
        internal readonly List<byte> Received = new List<byte>();

        public event Action<NetGlobSocket> SocketConnectionKilled;

        public Socket Socket { get; } = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

        protected NetGlobSocket(Type[] protocol)
        {
            this.protocol = protocol;
        }

        public ReceiveEvent<T> GetReceiveEvent<T>()
        {
            lock (receiveEvents)
            {
                if (!receiveEvents.ContainsKey(typeof(T)))
                    receiveEvents[typeof(T)] = new ReceiveEvent<T>();
                return (ReceiveEvent<T>) receiveEvents[typeof(T)];
            }
        }

        public void SendGlob(object glob)
        {
            var bytes = Encoding.UTF8.GetBytes(glob.GetType().Name + " " + JsonConvert.SerializeObject(glob, converters) + "\n");
            lock (Socket)
                Socket.Send(bytes);
        }

        public void Dispose()
        {
            NetworkListener.Remove(this);
            Socket.Close();
        }

        internal void Dispatch(string line)
        {
            var parts = line.Split(new[] { ' ' }, 2);
            var type = protocol.First(t => t.Name == parts[0]);
            var glob = JsonConvert.DeserializeObject(parts.Length > 1 ? parts[1] : "{}", type, converters);
            IReceiveEvent e;
            lock (receiveEvents)
                receiveEvents.TryGetValue(type, out e);
            e?.Raise(glob, (IPEndPoint) Socket.RemoteEndPoint);
        }

        internal void Kill()
        {
            NetworkListener.Remove(this);
            SocketConnectionKilled?.Invoke(this);
        }
    }

    public class NetGlobSocketTCP : NetGlobSocket
    {
        public NetGlobSocketTCP(Type[] protocol) : base(protocol) { }

        public bool ConnectTo(IPAddress address, int port)
        {
            try
            {
                Socket.Connect(address, port);
            }
            catch (SocketException)
            {
                return false;
            }
            NetworkListener.Add(this);
            return true;
        }
    }

    // The one thread that reads every connected socket and raises its receive events.
    public static class NetworkListener
    {
        static readonly List<NetGlobSocket> sockets = new List<NetGlobSocket>();
        static volatile bool running;

        public static event Action<Exception, string> ExceptionOccured;

        internal static void Add(NetGlobSocket s)
        {
            lock (sockets)
                sockets.Add(s);
        }

        internal static void Remove(NetGlobSocket s)
        {
            lock (sockets)
                sockets.Remove(s);
        }

        public static void StartListenerThread()
        {
            running = true;
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static void StopListenerThread()
        {
            running = false;
        }

        static void Listen()
        {
            var buffer = new byte[65536];
            while (running)
            {
                List<NetGlobSocket> current;
                lock (sockets)
                    current = sockets.ToList();
                var readable = current.Select(s => s.Socket).ToList();
                try
                {
                    Socket.Select(readable, null, null, 100000);
                }
                catch (Exception)
                {
                    Thread.Sleep(100); // no sockets, or one closed meanwhile
                    continue;
                }
                foreach (var s in current.Where(s => readable.Contains(s.Socket)))
                {
                    int n;
                    try
                    {
                        n = s.Socket.Receive(buffer);
                    }
                    catch (Exception)
                    {
                        n = 0;
                    }
                    if (n == 0)
                    {
                        s.Kill();
                        continue;
                    }
                    s.Received.AddRange(buffer.Take(n));
                    int end;
                    while ((end = s.Received.IndexOf((byte) '\n')) >= 0)
                    {
                        var line = Encoding.UTF8.GetString(s.Received.GetRange(0, end).ToArray()).Trim();
                        s.Received.RemoveRange(0, end + 1);
                        try
                        {
                            if (line.Length > 0)
                                s.Dispatch(line);
                        }
                        catch (Exception e)
                        {
                            ExceptionOccured?.Invoke(e, line);
                        }
                    }
                }
            }
        }
    }
}
