/*
 * Adapts a TCP or UDP transport server to IServer. The constructor wires the transport's connect,
 * disconnect, data and error callbacks to private handlers, which turn endpoints into
 * "address:port" client ids and re-raise them as IServer events. Connected sockets are kept in a
 * dictionary keyed by that id, so Send can only reach a client between its connect and disconnect
 * callbacks. Start passes port, protocol and optional multicast address to the transport's Listen.
 */
using DRAREREX.Misc;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace MixForward
{
	class NetServer : IServer
	{
		int _port;
		ProtocolType _protocolType;
		IPAddress _multicastIp;
		
		public event EventHandler<ServerEventArgs> OnClientConnected;

		public event EventHandler<ServerEventArgs> OnClientDisconnected;

		public event EventHandler<ServerDataEventArgs> OnDataReceived;

		public event ContainingEventHandler<Exception> OnError;

		private PosNetTransport.NetTransportServer _server = new PosNetTransport.NetTransportServer();
		/// <summary>
		/// Maps client id to its socket; filled on connect and emptied on disconnect, read by Send.
		/// </summary>
		private Dictionary<string, Socket> _sockets = new Dictionary<string, Socket>();

		public NetServer(int port, ProtocolType protocolType, IPAddress multicastIp)
		{
			_port = port;
			_protocolType = protocolType;
			_multicastIp = multicastIp;
			_server.OnClientConnected += onClientConnected;
			_server.OnClientDisconnected += onClientDisconnected;
			_server.OnRawDataReceived += onDataReceived;
			_server.OnTransportError += onError;
		}

		public string Name
		{
			// For example, TCP on port 5000 gives "'TCP' server at port 5000"; any protocol other
			// than Tcp is labelled UDP.
			get { return string.Format("'{0}' server at port {1}", (_protocolType == ProtocolType.Tcp ? "TCP" : "UDP"), _port); }
		}

		public bool Start()
		{
			return _server.Listen(_port, _protocolType, _multicastIp);
		}

		public void Stop()
		{
			_server.Stop();
		}

		public bool Send(string clientId, byte[] data)
		{
			try
			{
				Socket socket;
				// An unknown id returns false without raising an error; true means the
				// asynchronous send was issued, not that it finished.
				if (_sockets.TryGetValue(clientId, out socket))
				{
					var args = new SocketAsyncEventArgs();
					args.SetBuffer(data, 0, data.Length);
					args.Completed += new EventHandler<SocketAsyncEventArgs>(socketSendCompleted);
					socket.SendAsync(args);

					return true;
				}
			}
			catch (Exception e)
			{
				onError(e);
			}

			return false;
		}

		private void socketSendCompleted(object sender, SocketAsyncEventArgs socketAsyncEventArgs)
		{
			// Detaches the sent array from the completed event args.
			socketAsyncEventArgs.SetBuffer(null, 0, 0);
		}

		public void Dispose()
		{
			Stop();
		}

		public override string ToString()
		{
			return Name;
		}

		private void onClientConnected(Socket socket, IPEndPoint pt)
		{
			var clientId = getClientId(pt);
			_sockets[clientId] = socket;
			OnClientConnected.Call(this, new ServerEventArgs(clientId, clientId));
		}

		private void onClientDisconnected(Socket socket, IPEndPoint pt)
		{
			var clientId = getClientId(pt);
			_sockets.Remove(clientId);
			OnClientDisconnected.Call(this, new ServerEventArgs(clientId, clientId));
		}

		private void onDataReceived(Socket socket, byte[] buffer, int length, IPEndPoint pt)
		{
			try
			{
				var clientId = getClientId(pt);
				// Copies only the first length bytes so subscribers get an array sized to the
				// received data, separate from the transport's buffer.
				var tempBuff = new byte[length];
				Array.Copy(buffer, tempBuff, length);
				OnDataReceived.Call(this, new ServerDataEventArgs(clientId, clientId, tempBuff, new ForwardContracts.PluginAdditionalInfo { Address = pt.Address }));
			}
			catch (Exception e)
			{
				onError(e);
			}
		}

		/// <summary>
		/// Matches the transport error event's signature; the cast selects the Exception overload,
		/// otherwise this method would call itself.
		/// </summary>
		private void onError(SocketException ex)
		{
			onError((Exception)ex);
		}

		private void onError(Exception ex)
		{
			OnError.Call(this, ex);
		}

		private string getClientId(IPEndPoint pt)
		{
			// A null endpoint yields an empty id; otherwise, for example, port 5000 gives
			// "<address>:5000".
			if (pt == null) return string.Empty;

			return string.Format("{0}:{1}", pt.Address, pt.Port);
		}
	}
}
