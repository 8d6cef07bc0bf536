/*
 * Chooses and builds an IServer implementation from the configured port type, using a table from
 * PortType keys to creator methods. Unknown types fall back to a TCP NetServer, and the ref
 * argument is updated so the caller learns which type was actually built.
 */
using MixForward.Server;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace MixForward
{
	class ServerFactory
	{
		public static IServer CreateServer(MixForwardConfig config, ref string portType)
		{
			// The table is rebuilt on each call; TCPIP is deliberately absent because it is the
			// fallback.
			var dict = new Dictionary<string, Func<MixForwardConfig, IServer>>();
			dict[PortType.RS232] = createComServer;
			dict[PortType.UDP] = createNetServerUdp;
			dict[PortType.MSMQ] = createMSMQServer;
			dict[PortType.PLUGIN] = createPluginServer;
			dict[PortType.WEBSERVICE] = createWebService;
			dict[PortType.JMS] = createJMSClient;
			dict[PortType.TCPCLIENT] = createTcpClient;

			Func<MixForwardConfig, IServer> creator;
			// Lookup is case-sensitive: "udp" or "TCP" both miss the table, so portType becomes
			// "TCP" and a TCP server is created.
			if (!dict.TryGetValue(portType, out creator))
			{
				portType = PortType.TCPIP;
				creator = createNetServerTCP;
			}

			return creator(config);
		}

		private static IServer createNetServerTCP(MixForwardConfig config)
		{
			return new NetServer(config.ServerPort, ProtocolType.Tcp, null);
		}

		private static IServer createNetServerUdp(MixForwardConfig config)
		{
			// With MultiCast set, MultiCastIP is parsed and an unparsable string throws here;
			// otherwise no multicast address is used.
			return new NetServer(config.ServerPort, ProtocolType.Udp, config.MultiCast ? IPAddress.Parse(config.MultiCastIP) : null);
		}

		private static IServer createComServer(MixForwardConfig config)
		{
			RS232Settings settings = config.RS232Settings;
			// Numeric DTR and RTS settings become true when greater than zero, so 1 enables and 0
			// disables.
			return new SerialPortServer(settings.PortName, settings.BaudRate, settings.DtrEnable > 0, settings.RtsEnable > 0);
		}

		private static IServer createMSMQServer(MixForwardConfig config)
		{
			return new MSMQServer(config.MSMQSettings);
		}

		private static IServer createPluginServer(MixForwardConfig config)
		{
			return new PluginServer(config);
		}

		private static IServer createWebService(MixForwardConfig config)
		{
			return new WebServiceHolder(config.ServerPort);
		}

		private static IServer createJMSClient(MixForwardConfig config)
		{
			return new JMSHolder(config.JMSSettings);
		}

		private static IServer createTcpClient(MixForwardConfig config)
		{
			return new TcpClients(config.TcpClientsSettings);
		}
	}
}
