/*
 * Adds a reply path to a received request: Send and Cancel both go through the one send handler,
 * and Cancel sends a TransportError in place of a reply. The ordering id is always -1, so Pause
 * throws for these requests.
 */
namespace BelnoRio.Messaging.Transport
{
	public class ReceivedTwoWayImpl : ReceivedOneWayImpl, IReceivedTwoWay
	{
		 SendHandlerOneWayImpl sendHandler;
		internal ReceivedTwoWayImpl( TransportImpl t,
		                             long sid,
		                             IMarshalReader mr,
		                             SendHandlerOneWayImpl sh) 
			: base(t,sid,mr,-1/*no ordering id*/)
		{
			sendHandler = sh;
		}

		public void Cancel( TransportError te) {
			sendHandler.Send( te);
		}

		public void Send( IMarshalWritable mw) {
			sendHandler.Send( mw);
		}

		internal bool IsAlreadySent() {
			return sendHandler.IsAlreadySent();
		}
	}
}
