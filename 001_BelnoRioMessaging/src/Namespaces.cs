// Namespaces that files name in using lines but that hold no types of their own.
namespace BelnoRio.Messaging.Exceptions { }
namespace BelnoRio.Messaging.Extensibility { }
namespace BelnoRio.Messaging.Util.StatePattern { }
namespace BelnoRio.Messaging.Transport.T3Server { }
