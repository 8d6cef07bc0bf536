/*
 * Drives the iiko REST protocol plugin in-process, with a RealProxy double standing where the
 * plugin would call its remote service, and checks what one or two polls send out. The class
 * fixture copies the plugin DLL and its XSLT into a temporary folder and loads it once. Each test
 * then calls setup, which builds a PluginServer, reaches the plugin's private _service field by
 * reflection and swaps in the double. Polls are run by invoking the plugin's private onTimer
 * directly, so no timer has to fire, and the double records every call so tests can read the
 * arguments the plugin sent. Blocks and errors the server raises are gathered in lists under
 * locks, since the stop test polls on a thread of its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Threading;
using System.Xml;
using ForwardContracts;
using Xunit;

namespace MixForward.Tests
{
    public class IikoRESTTests : IClassFixture<IikoRESTTests.PluginFolder>, IDisposable
    {
        /// <summary>
        /// Reflection flags for the private instance members of PluginServer and the plugin that
        /// the tests read, set or invoke.
        /// </summary>
        const BindingFlags PRIVATE = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Canned answers of the double, keyed by the service method's name. GetEvents holds three
        /// events and ends at revision 42; only the two events on T1 are expected out, T1 being the
        /// one terminal that has a groupInfo.
        /// </summary>
        static readonly Dictionary<string, string> ANSWERS = new Dictionary<string, string>
        {
            { "Authorize", "token-1" },
            { "GetMetadata", "<groupsList><group><id>orders</id><name>Orders</name><type><id>orderPaid</id><name>Order paid</name>" +
                "<attribute><id>sum</id><name>Sum</name></attribute></type></group></groupsList>" },
            { "SearchTerminals", "<corporateItemDtoes><terminalDtoes><terminalDto><id>T1</id><groupInfo><id>G1</id></groupInfo></terminalDto>" +
                "<terminalDto><id>T2</id></terminalDto></terminalDtoes></corporateItemDtoes>" },
            { "GetEmployees", "<employees><employee><id>U1</id><name>Anna</name></employee><employee><id>U2</id><name>Boris</name></employee></employees>" },
            { "GetEvents", "<eventsList><events>" + evt("orderPaid", "T1", "U1", "12.5") + evt("orderCancelPrecheque", "T1", "U2", "3") +
                evt("orderPaid", "T2", "U1", "7") + "</events><revision>42</revision></eventsList>" },
            { "LogOut", "" },
        };

        /// <summary>
        /// Builds one event element of the given type with terminal, user and sum attributes. The
        /// waiter is fixed at U2 and every event shares the same date.
        /// </summary>
        static string evt(string type, string terminal, string user, string sum)
        {
            return string.Format("<event><date>2024-05-06T10:00:00.000+03:00</date><type>{0}</type><attribute><name>terminal</name><value>{1}</value></attribute>" +
                "<attribute><name>user</name><value>{2}</value></attribute><attribute><name>waiter</name><value>U2</value></attribute>" +
                "<attribute><name>sum</name><value>{3}</value></attribute></event>", type, terminal, user, sum);
        }

        /// <summary>The remote iiko service in the plugin's place: each call answers the test's XML for it.</summary>
        class IikoServiceDouble : RealProxy
        {
            /// <summary>
            /// Every call the plugin made, in order; it is locked because a poll may run on another
            /// thread than the test that reads it.
            /// </summary>
            public readonly List<IMethodCallMessage> Calls = new List<IMethodCallMessage>();
            /// <summary>Runs with the method's name before each answer; what it throws, the call throws.</summary>
            public Action<string> BeforeAnswer = name => { };

            public IikoServiceDouble(Type contract) : base(contract) { }

            /// <summary>
            /// Records the call and lets BeforeAnswer veto it. Otherwise it returns a fresh UTF-8
            /// MemoryStream of the method's text as the return value, with no out arguments.
            /// </summary>
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                lock (Calls) Calls.Add(call);
                try
                {
                    BeforeAnswer(call.MethodName);
                }
                catch (Exception e)
                {
                    // A ReturnMessage built from an exception makes the transparent proxy throw
                    // that exception at the plugin's call site.
                    return new ReturnMessage(e, call);
                }
                return new ReturnMessage(new MemoryStream(Encoding.UTF8.GetBytes(ANSWERS[call.MethodName])), null, 0, call.LogicalCallContext, call);
            }
        }

        /// <summary>The plugin's DLL and its Transformations folder, as they lie in bin/Protocols, loaded once for the class.</summary>
        public sealed class PluginFolder : IDisposable
        {
            /// <summary>
            /// A new GUID per fixture keeps concurrent or leftover runs from sharing a folder.
            /// </summary>
            private readonly string _folder = Path.Combine(Path.GetTempPath(), "iiko-" + Guid.NewGuid().ToString("N"));

            public PluginFolder()
            {
                Directory.CreateDirectory(Path.Combine(_folder, "Transformations"));
                File.Copy(Path.Combine(MixForwardProcess.Bin, "Protocols", "IikoRESTPlugin.dll"), Path.Combine(_folder, "IikoRESTPlugin.dll"));
                File.Copy(Path.Combine(MixForwardProcess.Bin, "Protocols", "Transformations", "IikoEvents.xslt"), Path.Combine(_folder, "Transformations", "IikoEvents.xslt"));
                PluginLoader.Instance.LoadPlugins(_folder);
            }

            public void Dispose()
            {
                Directory.Delete(_folder, true);
            }
        }

        private PluginServer _server;
        private object _plugin;
        private IikoServiceDouble _service;
        private readonly List<DataReadyEventArgs> _blocks = new List<DataReadyEventArgs>();
        private readonly List<Exception> _errors = new List<Exception>();

        /// <summary>
        /// Taking the fixture makes xUnit build PluginFolder before the class's first test and
        /// dispose it after the last.
        /// </summary>
        public IikoRESTTests(PluginFolder folder) { }

        /// <summary>The plugin as PluginServer sets it up, with the double in place of the remote service.</summary>
        private void setup(int requestInterval)
        {
            var settings = new XmlDocument();
            // The stop test passes 100 here, so a timer still running after Stop would show up as
            // further calls within its one-second wait.
            settings.LoadXml(string.Format("<IIKOSettings><BaseURL>http://127.0.0.1:{0}/resto/api/</BaseURL><Login>admin</Login><Password>secret</Password>" +
                "<RequestInterval>{1}</RequestInterval></IIKOSettings>", MixForwardProcess.FreePort(), requestInterval));
            _server = new PluginServer(new MixForwardConfig { ProtocolName = "IikoREST", PluginSettings = new PluginSettings { IIKOSettings = settings.DocumentElement } });
            // PluginServer keeps the plugin in a private field; it is read here so the double can
            // be planted before any poll.
            _plugin = typeof(PluginServer).GetField("_plugin", PRIVATE).GetValue(_server);
            // The double is built over IIikoService as the plugin's own assembly defines it, so
            // its transparent proxy can be assigned to the plugin's field.
            _service = new IikoServiceDouble(_plugin.GetType().Assembly.GetType("IikoRESTPlugin.IIikoService"));
            _plugin.GetType().GetField("_service", PRIVATE).SetValue(_plugin, _service.GetTransparentProxy());
            _server.OnError += (s, e) => { lock (_errors) _errors.Add(e.Data); };
            // CreatePlugin is called here only to reach the OnDataReady event.
            _server.CreatePlugin().OnDataReady += (s, e) => { lock (_blocks) _blocks.Add(e); };
        }

        /// <summary>One poll, as the plugin's timer runs it.</summary>
        private void poll()
        {
            // Passes null as the timer's state argument.
            _plugin.GetType().GetMethod("onTimer", PRIVATE).Invoke(_plugin, new object[] { null });
        }

        private object[] eventRevisions()
        {
            // Argument 2 of GetEvents is the revision the poll asks from.
            lock (_service.Calls)
                return _service.Calls.Where(c => c.MethodName == "GetEvents").Select(c => c.GetArg(2)).ToArray();
        }

        public void Dispose()
        {
            // Null when setup never ran.
            if (_server != null)
                _server.Stop();
        }

        [Fact]
        public void PollSendsTheEventsOfGroupedTerminalsWithNames()
        {
            setup(3600000);
            // The server's numbers are read with a decimal comma, whatever the process's culture.
            var culture = Thread.CurrentThread.CurrentCulture;
            // en-US uses a decimal point, so an output of 12.50 shows the plugin does not lean on
            // the thread's culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                poll();
            }
            finally
            {
                // Restored so later tests on this thread keep the original culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            Assert.Empty(_errors);
            // Three events come back, but only T1's two are sent, each keyed by its terminal; T2
            // has no groupInfo.
            Assert.Equal(new[] { "T1", "T1" }, _blocks.ConvertAll(b => b.Key));
            var first = _blocks[0].XML.DocumentElement;
            Assert.Equal("TransactionBlock", first.Name);
            Assert.Equal("orderPaid", first["FunctionName"].InnerText);
            // The sum 12.5 comes out with two decimals.
            Assert.Equal("12.50", first["sum"].InnerText);
            // userName is looked up in the GetEmployees answer by the user id U1.
            Assert.Equal("Anna", first["userName"].InnerText);
            Assert.Equal("U2", first["waiterid"].InnerText);
            Assert.Equal("orderCancelPrecheque", _blocks[1].XML.DocumentElement["FunctionName"].InnerText);
            Assert.Equal("Boris", _blocks[1].XML.DocumentElement["userName"].InnerText);

            // The next poll asks for the events after the last revision, with the session's token.
            poll();
            var events = _service.Calls.FindLast(c => c.MethodName == "GetEvents");
            // Worked number: the first answer's revision 42 becomes 43 on the next request.
            Assert.Equal(new object[] { "token-1", 43 }, new[] { events.GetArg(0), events.GetArg(2) });
        }

        [Fact]
        public void ALoginThatFailsAfterAuthorisationIsMadeAgain()
        {
            setup(3600000);
            int metadata = 0;
            // Only the first GetMetadata throws; metadata counts the calls.
            _service.BeforeAnswer = name => { if (name == "GetMetadata" && metadata++ == 0) throw new IOException("metadata lost"); };
            poll();
            // The failure comes after Authorize succeeded, and nothing is sent on that poll.
            Assert.Empty(_blocks);

            poll();
            // Two Authorize calls show the second poll logs in again rather than going on with the
            // first session.
            Assert.Equal(2, _service.Calls.Count(c => c.MethodName == "Authorize"));
            Assert.Equal(new[] { "T1", "T1" }, _blocks.ConvertAll(b => b.Key));
        }

        [Fact]
        public void EventsWhoseDeliveryFailedAreAskedForAgain()
        {
            setup(3600000);
            int sent = 0;
            // This handler runs after the one setup added, so the first block is still recorded
            // before the throw.
            _server.CreatePlugin().OnDataReady += (s, e) => { if (sent++ == 0) throw new IOException("forward lost"); };
            poll();
            poll();
            // Both polls asked from revision 0, so the failed delivery did not advance the
            // revision.
            Assert.Equal(new object[] { 0, 0 }, eventRevisions());
            // 3 is the first poll's one block, recorded before its delivery threw, plus the two
            // blocks of the repeated poll.
            Assert.Equal(3, _blocks.Count);
        }

        [Fact]
        public void StopDuringAPollEndsPolling()
        {
            setup(100);
            var polling = new ManualResetEvent(false);
            var answer = new ManualResetEvent(false);
            // Holds the poller inside GetEvents until the test releases it, and signals that it
            // got there.
            _service.BeforeAnswer = name => { if (name == "GetEvents") { polling.Set(); answer.WaitOne(); } };
            var poller = new Thread(poll);
            poller.Start();
            // The ten-second bound makes a poll that never arrives fail the test instead of
            // hanging it.
            Assert.True(polling.WaitOne(10000));
            var stopper = new Thread(_server.Stop);
            stopper.Start();
            // Stop is called while the poll waits for its events.
            Thread.Sleep(300);
            answer.Set();
            // Both threads end before the count is taken, so the poll in progress has finished its
            // calls.
            poller.Join();
            stopper.Join();

            int calls = _service.Calls.Count;
            Thread.Sleep(1000);
            // With a 100 ms interval, a second without new calls shows no timer poll ran after
            // Stop.
            Assert.Equal(calls, _service.Calls.Count);
        }
    }
}
