using System;
using System.Collections.Generic;
using System.Globalization;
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
    public class IikoRESTTests
    {
        const BindingFlags PRIVATE = BindingFlags.NonPublic | BindingFlags.Instance;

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

        static string evt(string type, string terminal, string user, string sum)
        {
            return string.Format("<event><date>2024-05-06T10:00:00.000+03:00</date><type>{0}</type><attribute><name>terminal</name><value>{1}</value></attribute>" +
                "<attribute><name>user</name><value>{2}</value></attribute><attribute><name>waiter</name><value>U2</value></attribute>" +
                "<attribute><name>sum</name><value>{3}</value></attribute></event>", type, terminal, user, sum);
        }

        /// <summary>The remote iiko service in the plugin's place: each call answers the test's XML for it.</summary>
        class IikoServiceDouble : RealProxy
        {
            public readonly List<IMethodCallMessage> Calls = new List<IMethodCallMessage>();

            public IikoServiceDouble(Type contract) : base(contract) { }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                Calls.Add(call);
                return new ReturnMessage(new MemoryStream(Encoding.UTF8.GetBytes(ANSWERS[call.MethodName])), null, 0, call.LogicalCallContext, call);
            }
        }

        [Fact]
        public void PollSendsTheEventsOfGroupedTerminalsWithNames()
        {
            // The plugin's DLL and its Transformations folder, as they lie in bin/Protocols.
            var folder = Path.Combine(Path.GetTempPath(), "iiko-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Transformations"));
            File.Copy(Path.Combine(MixForwardProcess.Bin, "Protocols", "IikoRESTPlugin.dll"), Path.Combine(folder, "IikoRESTPlugin.dll"));
            File.Copy(Path.Combine(MixForwardProcess.Bin, "Protocols", "Transformations", "IikoEvents.xslt"), Path.Combine(folder, "Transformations", "IikoEvents.xslt"));
            PluginLoader.Instance.LoadPlugins(folder);
            var settings = new XmlDocument();
            settings.LoadXml(string.Format("<IIKOSettings><BaseURL>http://127.0.0.1:{0}/resto/api/</BaseURL><Login>admin</Login><Password>secret</Password>" +
                "<RequestInterval>3600000</RequestInterval></IIKOSettings>", MixForwardProcess.FreePort()));
            var culture = Thread.CurrentThread.CurrentCulture;
            var server = new PluginServer(new MixForwardConfig { ProtocolName = "IikoREST", PluginSettings = new PluginSettings { IIKOSettings = settings.DocumentElement } });
            try
            {
                var plugin = typeof(PluginServer).GetField("_plugin", PRIVATE).GetValue(server);
                var service = new IikoServiceDouble(plugin.GetType().Assembly.GetType("IikoRESTPlugin.IIikoService"));
                plugin.GetType().GetField("_service", PRIVATE).SetValue(plugin, service.GetTransparentProxy());
                var blocks = new List<DataReadyEventArgs>();
                var errors = new List<Exception>();
                server.OnError += (s, e) => errors.Add(e.Data);
                server.CreatePlugin().OnDataReady += (s, e) => blocks.Add(e);

                // The code reads numbers with a decimal comma.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
                var poll = plugin.GetType().GetMethod("onTimer", PRIVATE);
                poll.Invoke(plugin, new object[] { null });

                Assert.Empty(errors);
                Assert.Equal(new[] { "T1", "T1" }, blocks.ConvertAll(b => b.Key));
                var first = blocks[0].XML.DocumentElement;
                Assert.Equal("TransactionBlock", first.Name);
                Assert.Equal("orderPaid", first["FunctionName"].InnerText);
                Assert.Equal("12.50", first["sum"].InnerText);
                Assert.Equal("Anna", first["userName"].InnerText);
                Assert.Equal("U2", first["waiterid"].InnerText);
                Assert.Equal("orderCancelPrecheque", blocks[1].XML.DocumentElement["FunctionName"].InnerText);
                Assert.Equal("Boris", blocks[1].XML.DocumentElement["userName"].InnerText);

                // The next poll asks for the events after the last revision, with the session's token.
                poll.Invoke(plugin, new object[] { null });
                var events = service.Calls.FindLast(c => c.MethodName == "GetEvents");
                Assert.Equal(new object[] { "token-1", 43 }, new[] { events.GetArg(0), events.GetArg(2) });
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                server.Stop();
                Directory.Delete(folder, true);
            }
        }
    }
}
