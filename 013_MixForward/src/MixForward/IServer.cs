/*
 * Defines the common shape of every MixForward server: a display name, start and stop, sending
 * bytes to a client by id, and events for connect, disconnect, incoming data and errors.
 * Implementations identify each client by a string id, which is carried with its display name in
 * the event arguments; data events add the received bytes and optional plugin info.
 */
using DRAREREX.Misc;
using System;

namespace MixForward
{
	interface IServer : IDisposable, IErrorReporter
	{
		string Name { get; }

		bool Start();

		void Stop();

		bool Send(string clientId, byte[] data);

		event EventHandler<ServerEventArgs> OnClientConnected;

		event EventHandler<ServerEventArgs> OnClientDisconnected;

		event EventHandler<ServerDataEventArgs> OnDataReceived;
	}

	class ServerEventArgs : EventArgs
	{
		public ServerEventArgs(string clientId, string typeName)
		{
			ClientId = clientId;
			// The typeName argument is stored as the display name; the servers shown pass the same
			// string for both id and name.
			ClientName = typeName;
		}

		public string ClientId { get; private set; }

		public string ClientName { get; private set; }
	}

	class ServerDataEventArgs : ServerEventArgs
	{
		public ServerDataEventArgs(string clientId, string typeName, byte[] data, ForwardContracts.PluginAdditionalInfo additional = null)
			: base(clientId, typeName)
		{
			Data = data;
			Info = additional;
		}

		public byte[] Data { get; private set; }

		/// <summary>
		/// Null unless the server supplies extra details, such as the sender's address.
		/// </summary>
		public ForwardContracts.PluginAdditionalInfo Info { get; private set; }
	}
}
