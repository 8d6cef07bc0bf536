namespace BelnoRio.Messaging.Transport
{
    /// <summary>
    /// Something registered on a transport under a service id; it is told once when it leaves.
    /// </summary>
    public interface IService
    {
        void OnPeerGone(TransportError te);

        void OnShutdown();

        void OnUnregister();
    }

    public interface IServiceOneWay : IService
    {
        void Invoke(IReceivedOneWay row);
    }

    public interface IServiceTwoWay : IService
    {
        void Invoke(IReceivedTwoWay rtw);
    }

    /// <summary>A message received for a service.</summary>
    public interface IReceivedOneWay
    {
        ITransport Transport { get; }

        long ServiceId { get; }

        IMarshalReadable GetRequest();

        void Pause();

        void Resume();
    }

    /// <summary>A received request whose sender waits for one reply.</summary>
    public interface IReceivedTwoWay : IReceivedOneWay
    {
        void Send(IMarshalWritable mw);

        void Cancel(TransportError te);
    }

    public interface ISendHandlerOneWay
    {
        void Send(IMarshalWritable mw);

        void Cancel(TransportError te);
    }

    public interface ISendHandlerTwoWay
    {
        void Send(IMarshalWritable mw);

        /// <summary>Sends, and hands the reply to the listener instead of GetResponse.</summary>
        void Send(IMarshalWritable mw, ITwoWayResponseListener listener);

        /// <summary>
        /// Returns the reply, or a TransportError when the transport went down first; without
        /// blocking it returns null while no reply has come.
        /// </summary>
        IMarshalReadable GetResponse(bool blocking);
    }

    public interface ITwoWayResponseListener
    {
        void OnResponse(IReceivedOneWay rr);
    }
}
