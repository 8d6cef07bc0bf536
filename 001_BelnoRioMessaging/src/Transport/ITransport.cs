namespace BelnoRio.Messaging.Transport
{
    /// <summary>
    /// One connection to a peer: services registered under ids receive what the peer sends to
    /// those ids, and send handlers address the peer's services.
    /// </summary>
    public interface ITransport
    {
        /// <summary>The server's service id learned from the bootstrap reply.</summary>
        long BootstrapServiceId { get; set; }

        long AllocateServiceID();

        long GetScratchId();

        ISendHandlerOneWay CreateOneWay(long remoteServiceID);

        ISendHandlerOneWay CreateOneWay(long remoteServiceID, long remoteOrderingID);

        ISendHandlerTwoWay CreateTwoWay(long remoteServiceID);

        ISendHandlerTwoWay CreateTwoWay(long remoteServiceID, long remoteOrderingID);

        ISendHandlerTwoWay CreateTwoWay(long remoteServiceID, long remoteOrderingID, long responseOrderingID);

        IMarshalReadable Bootstrap(string remoteServiceClassName);

        void AddMarshalReadableFactory(IMarshalReadableFactory mrf);

        IMarshalReadable CreateMarshalReadable(int typeCode);

        void RegisterService(long serviceID, IService service);

        void UnregisterService(long serviceID);

        void Shutdown(TransportError reason);

        /// <summary>Hands one received message to the service it is addressed to.</summary>
        void Dispatch(IMarshalReader mr);
    }

    /// <summary>The wire under a transport: it frames and sends messages and names the connection.</summary>
    public interface ITransportPluginSPI
    {
        long GetScratchID();

        IMarshalWriter CreateMarshalWriter();

        void Send(IMarshalWriter mw);
    }

    /// <summary>Runs the transport's work items.</summary>
    public interface ITransportThreadPool
    {
        void Schedule(ITransportExecutable tte);
    }

    public interface ITransportExecutable
    {
        void Execute();
    }
}
