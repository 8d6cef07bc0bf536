namespace BelnoRio.Messaging
{
    /// <summary>A queue or topic, as looked up in a context or created by a session.</summary>
    public interface IDestination
    {
        bool IsQueue { get; }

        bool IsTopic { get; }

        bool IsTemporary { get; }

        Constants.DestinationType DestinationType { get; }
    }

    public interface IQueue : IDestination
    {
        string QueueName { get; }
    }

    public interface ITopic : IDestination
    {
        string TopicName { get; }
    }
}
