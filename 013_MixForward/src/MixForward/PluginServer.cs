/*
 * Wraps an autonomous POS plugin, looked up by protocol name, as an IServer. The constructor fails
 * with an exception if the plugin is not autonomous or its Setup rejects the settings. Plugin
 * connect, disconnect and error events are forwarded, with the plugin type string serving as
 * client id and name. Data does not flow through OnDataReceived; callers obtain a plugin wrapper
 * from CreatePlugin instead.
 */
using DRAREREX.Misc;
using System;

namespace MixForward
{
	class PluginServer : IServer
	{
		private ForwardContracts.IAutonomousPosPlugin _plugin;

		public event EventHandler<ServerEventArgs> OnClientConnected;

		public event EventHandler<ServerEventArgs> OnClientDisconnected;

		public event EventHandler<ServerDataEventArgs> OnDataReceived
		{
			// Subscriptions are discarded, so handlers attached here are never called.
			add { }
			remove { }
		}

		public event ContainingEventHandler<Exception> OnError;

		public PluginServer(MixForwardConfig config)
		{
			_plugin = PluginLoader.Instance.GetPosTranslator(config.ProtocolName) as ForwardContracts.IAutonomousPosPlugin;
			if (_plugin == null)
			{
				throw new Exception(string.Format("Cannot create server. Autonomous plugin type: {0}", config.ProtocolName));
			}

			_plugin.OnConnected += onConnected;
			_plugin.OnDisconnected += onDisconnected;
			_plugin.OnPosError += onError;

			// Setup runs only when plugin settings are present; with none, the plugin is left
			// unconfigured.
			if (config.PluginSettings != null)
			{
				var errMessage = string.Empty;
				if (!_plugin.Setup(getPluginServerSettings(config.PluginSettings), config.PrivateLog, ref errMessage))
				{
					throw new Exception(string.Format("Error setup plugin. Autonomous plugin type: {0}, errorMessage: {1}", config.ProtocolName, errMessage));
				}
			}
		}

		private string getPluginServerSettings(PluginSettings plSettings)
		{
			// Picks the XML settings section by the plugin's reported type; for example "SecurOS"
			// returns the SecurOS section's outer XML.
			switch (_plugin.GetPluginType())
			{
				case "IikoREST":
					return plSettings.IIKOSettings.OuterXml;
				case "SecurOS":
					return plSettings.SecurOSSettings.OuterXml;
				case "OFDPlatform":
					return plSettings.OFDSettings.OuterXml;
				case "SelvaVel":
					return plSettings.GALLEDEXSettings.OuterXml;
				case "LogisticsSystemPlugin":
					return plSettings.LogisticsSystemSettings.OuterXml;
				default:
					break;
			}

			// Unrecognised plugin types receive an empty settings string.
			return string.Empty;
		}

		public string Name
		{
			get
			{
				return string.Format("{0} server", _plugin.GetPluginType());
			}
		}

		public override string ToString()
		{
			return Name;
		}

		public bool Start()
		{
			return _plugin.Start();
		}

		public void Stop()
		{
			_plugin.Stop();
		}

		public bool Send(string clientId, byte[] data)
		{
			// Reports the unsupported operation through OnError and returns false rather than
			// throwing.
			onError(new NotImplementedException("Send operation is not implemented"));
			return false;
		}

		public void Dispose()
		{
			// Disposes the plugin directly; Stop is not called here.
			_plugin.Dispose();
		}

		public ForwardContracts.IPosPlugin2 CreatePlugin()
		{
			return new AutonomousPluginWrapper(_plugin);
		}

		private void onConnected(object sender, EventArgs e)
		{
			OnClientConnected.Call(this, new ServerEventArgs(_plugin.GetPluginType(), _plugin.GetPluginType()));
		}

		private void onDisconnected(object sender, EventArgs e)
		{
			OnClientDisconnected.Call(this, new ServerEventArgs(_plugin.GetPluginType(), _plugin.GetPluginType()));
		}

		private void onError(object sender, ForwardContracts.PosErrorEventArgs e)
		{
			onError(e.Data);
		}

		private void onError(Exception ex)
		{
			OnError.Call(this, ex);
		}
	}
}
