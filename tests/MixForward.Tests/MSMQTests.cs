using System;
using System.IO;
using System.Threading;
using Xunit;

namespace MixForward.Tests
{
    public class MSMQTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void QueuedMessagesAreForwardedOnceInArrivalOrder(bool deleteMessages)
        {
            using (var device = new ForwardDevice())
            using (var program = new MixForwardProcess(string.Format("<InputPortType>MSMQ</InputPortType><MSMQ_settings ReconnectTimeout=\"1\" DeleteMessages=\"{0}\">" +
                "<Queue Path=\".\\private$\\orders\" Terminal=\"1\"/></MSMQ_settings><ProtocolName>test</ProtocolName><HttpStreaming use=\"false\"/>" +
                "<forwards><forward ip=\"127.0.0.1\" port=\"{1}\" id=\"*\"/></forwards>", deleteMessages ? "true" : "false", device.Port),
                folder =>
                {
                    // The System.Messaging stub is copied beside the program, and the queue path
                    // .\private$\orders becomes this folder inside the program's folder.
                    File.Copy(Path.Combine(MixForwardProcess.RepoRoot, "stubs", "System.Messaging", "bin", "System.Messaging.dll"), Path.Combine(folder, "System.Messaging.dll"));
                    Directory.CreateDirectory(Path.Combine(folder, "private$", "orders"));
                }))
            {
                program.WaitForLog("MSMQ server: start listeninig...OK");
                var queue = Path.Combine(program.Folder, "private$", "orders");
                // Arrival order is not name order: b arrives first.
                drop(program.Folder, queue, "b", "first", -2);
                drop(program.Folder, queue, "a", "second", -1);

                device.WaitFor("<A>first</A><A>second</A>");
                // Each second the queue is reopened with a new cursor; nothing comes twice.
                Thread.Sleep(2500);
                Assert.Equal("<A>first</A><A>second</A>", device.Received);
                // With DeleteMessages false, both files stay in the queue, and the assert above
                // still shows neither was sent twice.
                Assert.Equal(deleteMessages ? 0 : 2, Directory.GetFiles(queue).Length);
            }
        }

        /// <summary>
        /// The message is written outside the queue, dated, then moved in, so the queue never holds
        /// a half-written file. Its last write time, arrivedSeconds from now, sets the arrival
        /// order.
        /// </summary>
        private static void drop(string folder, string queue, string id, string body, int arrivedSeconds)
        {
            var file = Path.Combine(folder, id);
            File.WriteAllText(file, body);
            File.SetLastWriteTime(file, DateTime.Now.AddSeconds(arrivedSeconds));
            File.Move(file, Path.Combine(queue, id));
        }
    }
}
