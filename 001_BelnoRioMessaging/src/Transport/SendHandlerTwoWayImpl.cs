using System;
using System.Threading;

namespace BelnoRio.Messaging.Transport
{
    /// <summary>
    /// Sends one request and takes its one reply. The reply is addressed to a service id of its
    /// own, under which this handler is registered until the reply or a transport failure comes.
    /// </summary>
    internal sealed class SendHandlerTwoWayImpl : ISendHandlerTwoWay, IServiceOneWay
    {
        private readonly TransportImpl transportImpl;
        private readonly long remoteServiceId;
        private readonly long remoteOrderingId;
        private readonly long responseOrderingId;
        private readonly long responseId;

        private bool sent;
        private ITwoWayResponseListener listener;
        private IMarshalReadable response;

        internal SendHandlerTwoWayImpl(TransportImpl t, long rid, long rod, long respod)
        {
            transportImpl = t;
            remoteServiceId = rid;
            remoteOrderingId = rod;
            responseOrderingId = respod;
            responseId = t.AllocateServiceID();
        }

        internal long RemoteServiceID { get { return remoteServiceId; } }

        internal long RemoteOrderingID { get { return remoteOrderingId; } }

        internal long ResponseOrderingID { get { return responseOrderingId; } }

        /// <summary>The local service id the peer sends the reply to.</summary>
        internal long ResponseID { get { return responseId; } }

        public void Send(IMarshalWritable mw)
        {
            Send(mw, null);
        }

        public void Send(IMarshalWritable mw, ITwoWayResponseListener responseListener)
        {
            lock (this)
            {
                if (sent)
                {
                    throw new Exception("duplicate send");
                }
                sent = true;
                listener = responseListener;
            }
            // Registered before the request leaves, so even a fast reply finds its service.
            transportImpl.RegisterService(responseId, this);
            transportImpl.SendInternalTwoWay(this, mw);
        }

        public IMarshalReadable GetResponse(bool blocking)
        {
            lock (this)
            {
                while (blocking && response == null)
                {
                    Monitor.Wait(this);
                }
                return response;
            }
        }

        private void Complete(IReceivedOneWay received)
        {
            IMarshalReadable result = received.GetRequest();
            ITwoWayResponseListener toCall;
            lock (this)
            {
                if (response != null)
                {
                    return;
                }
                response = result;
                toCall = listener;
                Monitor.PulseAll(this);
            }
            if (toCall != null)
            {
                toCall.OnResponse(received);
            }
        }

        /// <summary>A failure of the transport becomes the reply, so no caller waits for ever.</summary>
        private void Fail(TransportError te)
        {
            Complete(new ReceivedOneWayImpl(transportImpl, responseId, te));
        }

        public void Invoke(IReceivedOneWay row)
        {
            transportImpl.UnregisterServiceSilent(responseId);
            Complete(row);
        }

        public void OnPeerGone(TransportError te)
        {
            Fail(te);
        }

        public void OnShutdown()
        {
            Fail(new TransportError("Transport was shut down", false));
        }

        public void OnUnregister()
        {
            Fail(new TransportError("Reply service was unregistered", false));
        }
    }
}
