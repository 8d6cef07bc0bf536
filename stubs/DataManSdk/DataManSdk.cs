// Stand-in for the barcode reader maker's SDK (namespaces Cognex.DataMan.SDK, .Utils and .Discovery),
// which no package registry serves. It holds only what 005_DataMan calls, written from those callers, and
// does the real work: it connects to a reader over TCP, turns each result part the reader sends into an
// event, pairs the parts of one read and reports a dropped connection. The reader is a device: any program
// on this machine that speaks the framing below stands in for it (see README, "DataMan").
// Framing, UTF-8 lines ended by '\n':
//   reader to host: "<type> <id> <data>", type ReadXml (data: the result XML on one line) or Image (data:
//                   the image file's bytes in base64); the parts of one read share its id.
//   host to reader: "ResultTypes <types>" once connected, the parts it wants (e.g. "ReadXml, Image").
// Discovery: readers announce themselves with a UDP datagram to port 2558 that holds their TCP port.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Cognex.DataMan.SDK
{
    [Flags]
    public enum ResultTypes
    {
        ReadXml = 1,
        Image = 2
    }

    /// <summary>
    /// Connected: the link is up; Ready: the reader has been told which result types to send.
    /// </summary>
    public enum ConnectionState
    {
        Disconnected,
        Connected,
        Ready
    }

    public class ResultId
    {
        public ResultTypes Type { get; internal set; }
        public int Id { get; internal set; }
    }

    public class SimpleResult
    {
        public ResultId Id { get; internal set; }
        public byte[] Data { get; internal set; }

        public string GetDataAsString()
        {
            return Encoding.UTF8.GetString(Data);
        }
    }

    public class ImageArrivedEventArgs : EventArgs
    {
        public static Image GetImageFromImageBytes(byte[] data)
        {
            // The stream stays open for the life of the image, as Image.FromStream requires.
            return Image.FromStream(new MemoryStream(data));
        }
    }

    /// <summary>
    /// The reader's address. The stand-in readers ask for no login, so the credentials are only kept.
    /// </summary>
    public class EthSystemConnector : IDisposable
    {
        private readonly IPAddress _address;
        private readonly int _port;
        private TcpClient _client;

        public EthSystemConnector(IPAddress address, int port)
        {
            _address = address;
            _port = port;
        }

        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Tries to reach the reader until the timeout (milliseconds) has passed, then throws the last error.
        /// </summary>
        internal NetworkStream Connect(int timeout)
        {
            Dispose();
            var end = DateTime.Now.AddMilliseconds(timeout);
            while (true)
            {
                _client = new TcpClient();
                try
                {
                    _client.Connect(_address, _port);
                    return _client.GetStream();
                }
                catch (SocketException)
                {
                    Dispose();
                    if (DateTime.Now >= end)
                        throw;
                    Thread.Sleep(100);
                }
            }
        }

        internal Socket Socket
        {
            get { return _client.Client; }
        }

        public void Dispose()
        {
            if (_client != null)
                _client.Close();
        }
    }

    public class DataManSystem : IDisposable
    {
        private readonly EthSystemConnector _connector;
        private readonly object _lock = new object();
        private NetworkStream _stream;
        private bool _keepAlive;
        private int _keepAliveTime;
        private int _keepAliveInterval;

        public DataManSystem(EthSystemConnector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// Milliseconds that Connect keeps trying to reach the reader.
        /// </summary>
        public int DefaultTimeout { get; set; }

        public ConnectionState State { get; private set; }

        public event EventHandler SystemConnected;
        public event EventHandler SystemDisconnected;

        internal event Action<SimpleResult> SimpleResultArrived;

        /// <summary>
        /// Applied to each later connection: the first probe after time ms of silence, then one each interval ms.
        /// </summary>
        public void SetKeepAliveOptions(bool enable, int time, int interval)
        {
            _keepAlive = enable;
            _keepAliveTime = time;
            _keepAliveInterval = interval;
        }

        /// <summary>
        /// Throws when the reader cannot be reached; does nothing while connected.
        /// </summary>
        public void Connect()
        {
            NetworkStream stream;
            lock (_lock)
            {
                if (State != ConnectionState.Disconnected)
                    return;
                stream = _stream = _connector.Connect(DefaultTimeout);
                if (_keepAlive)
                {
                    var values = new byte[12];
                    BitConverter.GetBytes(1).CopyTo(values, 0);
                    BitConverter.GetBytes(_keepAliveTime).CopyTo(values, 4);
                    BitConverter.GetBytes(_keepAliveInterval).CopyTo(values, 8);
                    _connector.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    _connector.Socket.IOControl(IOControlCode.KeepAliveValues, values, null);
                }
                State = ConnectionState.Connected;
            }

            SystemConnected?.Invoke(this, EventArgs.Empty);
            new Thread(() => read(stream)) { IsBackground = true }.Start();
        }

        public void SetResultTypes(ResultTypes types)
        {
            var line = Encoding.UTF8.GetBytes(string.Format("ResultTypes {0}\n", types));
            lock (_lock)
            {
                _stream.Write(line, 0, line.Length);
                State = ConnectionState.Ready;
            }
        }

        /// <summary>
        /// Reads the reader's parts until the link ends; a line outside the framing ends it too. Raises
        /// SystemDisconnected unless Dispose ended the link.
        /// </summary>
        private void read(NetworkStream stream)
        {
            try
            {
                var reader = new StreamReader(stream, Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0)
                        continue;
                    var fields = line.Split(new[] { ' ' }, 3);
                    var type = (ResultTypes)Enum.Parse(typeof(ResultTypes), fields[0]);
                    var data = type == ResultTypes.Image ? Convert.FromBase64String(fields[2]) : Encoding.UTF8.GetBytes(fields[2]);
                    SimpleResultArrived?.Invoke(new SimpleResult { Id = new ResultId { Type = type, Id = int.Parse(fields[1]) }, Data = data });
                }
            }
            catch (Exception)
            {
            }

            lock (_lock)
            {
                if (_stream != stream)
                    return;
                _stream = null;
                State = ConnectionState.Disconnected;
                _connector.Dispose();
            }
            SystemDisconnected?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _stream = null;
                State = ConnectionState.Disconnected;
                _connector.Dispose();
            }
        }
    }
}

namespace Cognex.DataMan.SDK.Utils
{
    public class ComplexResult
    {
        public ComplexResult(List<SimpleResult> simpleResults)
        {
            SimpleResults = simpleResults;
        }

        public List<SimpleResult> SimpleResults { get; private set; }
    }

    /// <summary>
    /// Pairs the parts of one read, which a reader sends one after another, into a ComplexResult once a part
    /// of each requested type has come. A part of another read drops the pending parts; a part of a type not
    /// requested is dropped at once.
    /// </summary>
    public class ResultCollector : IDisposable
    {
        private readonly DataManSystem _system;
        private readonly ResultTypes _types;
        private List<SimpleResult> _pending = new List<SimpleResult>();

        public event EventHandler<ComplexResult> ComplexResultCompleted;
        public event EventHandler<SimpleResult> SimpleResultDropped;

        public ResultCollector(DataManSystem system, ResultTypes types)
        {
            _system = system;
            _types = types;
            _system.SimpleResultArrived += collect;
        }

        private void collect(SimpleResult result)
        {
            if ((result.Id.Type & _types) == 0)
            {
                SimpleResultDropped?.Invoke(this, result);
                return;
            }

            if (_pending.Count > 0 && _pending[0].Id.Id != result.Id.Id)
            {
                _pending.ForEach(o => SimpleResultDropped?.Invoke(this, o));
                _pending.Clear();
            }
            _pending.Add(result);

            ResultTypes collected = 0;
            _pending.ForEach(o => collected |= o.Id.Type);
            if (collected == _types)
            {
                var complete = new ComplexResult(_pending);
                _pending = new List<SimpleResult>();
                ComplexResultCompleted?.Invoke(this, complete);
            }
        }

        public void Dispose()
        {
            _system.SimpleResultArrived -= collect;
        }
    }
}

namespace Cognex.DataMan.SDK.Discovery
{
    /// <summary>
    /// Listens for readers that announce themselves (see the top of this file) from Discover on.
    /// </summary>
    public class EthSystemDiscoverer : IDisposable
    {
        private const int DISCOVERY_PORT = 2558;
        private UdpClient _udp;

        public class SystemInfo
        {
            public IPAddress IPAddress { get; internal set; }
            public int Port { get; internal set; }
        }

        public delegate void SystemDiscoveredHandler(SystemInfo systemInfo);

        public event SystemDiscoveredHandler SystemDiscovered;

        public void Discover()
        {
            _udp = new UdpClient(DISCOVERY_PORT);
            new Thread(listen) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Ends when Dispose closes the socket; an announcement that holds no port is ignored.
        /// </summary>
        private void listen()
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    int port;
                    if (int.TryParse(Encoding.ASCII.GetString(_udp.Receive(ref from)).Trim(), out port))
                        SystemDiscovered?.Invoke(new SystemInfo { IPAddress = from.Address, Port = port });
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            if (_udp != null)
                _udp.Close();
        }
    }
}
