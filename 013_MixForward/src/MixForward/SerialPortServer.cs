using DRAREREX.Misc;
using System;

namespace MixForward
{
	/// <summary>
	/// Exposes a single serial port as an IServer with one fixed client named "RS232". Port name,
	/// baud rate, DTR and RTS are set in the constructor, and received bytes are re-raised as data
	/// events. Start and Send turn exceptions into OnError events and return false.
	/// </summary>
	class SerialPortServer : IServer
	{
		private const string RS232 = "RS232";

		/// <summary>
		/// A serial port has no connect notification, so subscriptions are discarded.
		/// </summary>
		public event EventHandler<ServerEventArgs> OnClientConnected
		{
			add { }
			remove { }
		}

		public event EventHandler<ServerEventArgs> OnClientDisconnected;

		public event EventHandler<ServerDataEventArgs> OnDataReceived;

		public event ContainingEventHandler<Exception> OnError;

		private ComPortNative.IComHelper _serialPort = ComPortNative.ComHelperFactory.GetComHelper();

		public SerialPortServer(string portName, int baudRate, bool DTR, bool RTS)
		{
			_serialPort.PortName = portName;
			_serialPort.BaudRate = baudRate;
			_serialPort.DTR = DTR;
			_serialPort.RTS = RTS;
			_serialPort.OnDataReceived += onDataReceived;
		}

		public string Name
		{
			get { return string.Format("Server at RS232 port {0}", _serialPort.PortName); }
		}

		public bool Start()
		{
			try
			{
				return _serialPort.Open();
			}
			catch (Exception e)
			{
				OnError.Call(this, e);
			}

			return false;
		}

		public void Stop()
		{
			// Disconnect is announced before the port is closed.
			OnClientDisconnected.Call(this, new ServerEventArgs(RS232, RS232));
			_serialPort.Close();
		}

		/// <summary>
		/// clientId is ignored; data always goes to the one serial port.
		/// </summary>
		public bool Send(string clientId, byte[] data)
		{
			try
			{
				return _serialPort.Send(data);
			}
			catch (Exception e)
			{
				OnError.Call(this, e);
			}

			return false;
		}

		public void Dispose()
		{
			Stop();
		}

		public override string ToString()
		{
			return string.Format("{0}, {1}, DTR({2}), RTS({3})", Name, _serialPort.BaudRate, _serialPort.DTR, _serialPort.RTS);
		}

		private void onDataReceived(object sender, ComPortNative.ComHelperDataArgs e)
		{
			// Every chunk is tagged with the fixed RS232 id as both client id and name.
			OnDataReceived.Call(this, new ServerDataEventArgs(RS232, RS232, e.Data));
		}
	}
}
