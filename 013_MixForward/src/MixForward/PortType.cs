/*
 * String keys naming server kinds, matched against configured port types in ServerFactory.
 */
namespace MixForward
{
	static class PortType
	{
		public const string TCPIP = "TCP";
		public const string UDP = "UDP";
		public const string RS232 = "RS232";
		public const string MSMQ = "MSMQ";
		public const string PLUGIN = "PLUGIN";
		public const string WEBSERVICE = "WEBSERVICE";
		public const string JMS = "JMS";
		public const string TCPCLIENT = "TCPCLIENT";
	}
}
