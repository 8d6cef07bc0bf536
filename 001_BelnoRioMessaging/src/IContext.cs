namespace BelnoRio.Messaging
{
    /// <summary>
    /// A naming context on the server, made by ContextFactory; it looks up connection factories
    /// and destinations by name.
    /// </summary>
    public interface IContext
    {
        IConnectionFactory LookupConnectionFactory(string name);

        IDestination LookupDestination(string name);

        void Close();

        /// <summary>Closes the context together with everything created through it.</summary>
        void CloseAll();
    }

    public interface IConnectionFactory
    {
        IConnection CreateConnection();

        IConnection CreateConnection(string userName, string password);
    }

    /// <summary>
    /// A connection to the server. Messages reach listeners only between Start and Stop; a lost
    /// server is reported through the Exception event.
    /// </summary>
    public interface IConnection
    {
        ISession CreateSession(Constants.SessionMode sessionMode);

        string ClientID { get; set; }

        IConnectionMetaData MetaData { get; }

        event ExceptionEventHandler Exception;

        void Start();

        void Stop();

        void Close();
    }

    public interface IConnectionMetaData
    {
        int JMSMajorVersion { get; }

        int JMSMinorVersion { get; }

        string JMSProviderName { get; }

        string JMSVersion { get; }

        System.Collections.IEnumerator GetJMSXPropertyNames();

        int ProviderMajorVersion { get; }

        int ProviderMinorVersion { get; }

        string ProviderVersion { get; }
    }
}
