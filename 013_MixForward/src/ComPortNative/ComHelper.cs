using System;
using System.IO.Ports;
using System.Threading;

using DRAREREX.Misc;

namespace ComPortNative
{
	/// <summary>
	/// A serial port that reads on its own thread and hands each chunk read to OnDataReceived.
	/// </summary>
	public interface IComHelper
	{
		string PortName { get; set; }

		int BaudRate { get; set; }

		bool DTR { get; set; }

		bool RTS { get; set; }

		event EventHandler<ComHelperDataArgs> OnDataReceived;

		bool Open();

		void Close();

		bool Send(byte[] data);
	}

	public class ComHelperDataArgs : EventArgs
	{
		public ComHelperDataArgs(byte[] data)
		{
			Data = data;
		}

		public byte[] Data { get; private set; }
	}

	public static class ComHelperFactory
	{
		public static IComHelper GetComHelper()
		{
			return new SerialPortHelper();
		}
	}

	/// <summary>
	/// IComHelper on System.IO.Ports. The reading thread polls with a read timeout instead of
	/// relying on the DataReceived event, and ends when the port is closed.
	/// </summary>
	class SerialPortHelper : IComHelper
	{
		private const int READ_TIMEOUT = 500;

		private SerialPort _port = new SerialPort();

		public string PortName
		{
			get { return _port.PortName; }
			set { _port.PortName = value; }
		}

		public int BaudRate
		{
			get { return _port.BaudRate; }
			set { _port.BaudRate = value; }
		}

		public bool DTR
		{
			get { return _port.DtrEnable; }
			set { _port.DtrEnable = value; }
		}

		public bool RTS
		{
			get { return _port.RtsEnable; }
			set { _port.RtsEnable = value; }
		}

		public event EventHandler<ComHelperDataArgs> OnDataReceived;

		public bool Open()
		{
			_port.ReadTimeout = READ_TIMEOUT;
			_port.Open();
			new Thread(read) { IsBackground = true, Name = PortName }.Start();

			return _port.IsOpen;
		}

		public void Close()
		{
			if (_port.IsOpen)
				_port.Close();
		}

		public bool Send(byte[] data)
		{
			_port.Write(data, 0, data.Length);
			return true;
		}

		private void read()
		{
			var buffer = new byte[4096];
			while (_port.IsOpen)
			{
				try
				{
					int length = _port.Read(buffer, 0, buffer.Length);
					var data = new byte[length];
					Array.Copy(buffer, data, length);
					CSU.Call(this, OnDataReceived, new ComHelperDataArgs(data));
				}
				catch (TimeoutException)
				{
				}
				catch (Exception)
				{
					// The port was closed or lost while reading.
					break;
				}
			}
		}
	}
}
