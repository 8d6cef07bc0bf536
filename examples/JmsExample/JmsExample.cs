// Example caller of the JMS client library (001, BelnoRio.Messaging): sends its arguments as text
// messages to a queue or topic, or receives from one and prints each message until stopped.
//
//   mono JmsExample.exe <url> send <queue|topic> <name> <text>...
//   mono JmsExample.exe <url> receive <queue|topic> <name>
//
// The url is t3://host:port, e.g. t3://127.0.0.1:7001 for the JMS stand-in of stubs/JmsServer.
using System;
using System.Collections.Generic;
using BelnoRio.Messaging;

namespace JmsExample
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 4 || (args[1] != "send" && args[1] != "receive") || (args[2] != "queue" && args[2] != "topic"))
            {
                Console.Error.WriteLine("usage: JmsExample.exe <url> send <queue|topic> <name> <text>...");
                Console.Error.WriteLine("       JmsExample.exe <url> receive <queue|topic> <name>");
                return 2;
            }
            IContext context = ContextFactory.CreateContext(new Dictionary<string, object> { { "belnorio.naming.provider.url", args[0] } });
            IConnection connection = context.LookupConnectionFactory("pip.common.XAConnectionFactory").CreateConnection();
            ISession session = connection.CreateSession(Constants.SessionMode.AUTO_ACKNOWLEDGE);
            IDestination destination = args[2] == "queue" ? (IDestination)session.CreateQueue(args[3]) : session.CreateTopic(args[3]);
            if (args[1] == "send")
            {
                IMessageProducer producer = session.CreateProducer(destination);
                for (int i = 4; i < args.Length; i++)
                {
                    ITextMessage message = session.CreateTextMessage(args[i]);
                    producer.Send(message);
                    Console.WriteLine("Sent " + message.JMSMessageID + ": " + args[i]);
                }
                context.CloseAll();
                return 0;
            }
            IMessageConsumer consumer = session.CreateConsumer(destination);
            connection.Start();
            Console.WriteLine("Receiving from " + args[2] + " " + args[3] + "; stop with Ctrl-C");
            for (IMessage message; (message = consumer.Receive()) != null; )
            {
                ITextMessage text = message as ITextMessage;
                Console.WriteLine("Received " + message.JMSMessageID + ": " + (text != null ? text.Text : "(a " + message.GetType().Name + ")"));
            }
            return 0;
        }
    }
}
