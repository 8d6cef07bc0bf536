namespace BelnoRio.Messaging
{
    /// <summary>Called with a connection failure or an error pushed by the server.</summary>
    public delegate void ExceptionEventHandler(IConnection sender, ExceptionEventArgs e);

    /// <summary>Called with each message delivered to a consumer's listener.</summary>
    public delegate void MessageEventHandler(IMessageConsumer sender, MessageEventArgs args);

    /// <summary>Acknowledges a received message through its session.</summary>
    internal delegate void AcknowledgementHandler(Message message);
}
