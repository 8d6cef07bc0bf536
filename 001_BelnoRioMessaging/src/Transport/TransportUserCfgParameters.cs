namespace BelnoRio.Messaging.Transport
{
	/// <summary>
	/// This class holds the information to set up the parameters for Transport Configuration
	/// </summary>
	public class TransportUserCfgParameters
	{
		/// <summary>
		/// Values are not range-checked. The defaults below are 60000 for the socket timeout, 10000
		/// for the heartbeat period and 4 allowed missed heartbeats.
		/// </summary>
		internal int SocketTimeout
		{
			get { return socketTimout; }
			set { socketTimout = value; }			
		}
		internal int HeartbeatPeriod
		{
			get { return heartbeatInterval; }
			set { heartbeatInterval = value; }			
		}
		internal int MaxAllowedMissedHeartbeats
		{
			get { return allowedMissedHeartbeats; }
			set { allowedMissedHeartbeats = value; }			
		}
		//Setting Default Values
		int socketTimout = 60000;
		int heartbeatInterval = 10000;
		int allowedMissedHeartbeats = 4;
		internal TransportUserCfgParameters(){}		
	}
}
