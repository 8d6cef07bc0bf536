using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ForwardContracts;
using Xunit;

namespace MixForward.Tests
{
    /// <summary>The autonomous plugins that poll an HTTP service, each against its stand-in in stubs/PollingServices.</summary>
    public class PollingTests
    {
        [Fact]
        public void SelvaVelPurchasesReachTheForward()
        {
            using (var device = new ForwardDevice())
            using (var run = new PollingRun("SelvaVel", "secret", Forward(device, "*")))
            {
                run.GiveData();
                // P2 is awaited because it is raised last; the pattern then checks that P1, with
                // its amount, came before it.
                device.WaitFor("<purchase_id>P2</purchase_id>");
                Assert.Matches("(?s)<FunctionName>Purchase</FunctionName>\\s*<purchase_id>P1</purchase_id>.*<payment_amount>12.5</payment_amount>.*" +
                    "<FunctionName>Purchase</FunctionName>\\s*<purchase_id>P2</purchase_id>", device.Received);
            }
        }

        [Fact]
        public void SelvaVelAsksAgainForTheWindowOfFailedPolls()
        {
            using (var device = new ForwardDevice())
            using (var run = new PollingRun("SelvaVel", "secret", Forward(device, "*")))
            {
                run.Program.WaitForLog("SelvaVel server: Connected client at SelvaVel");
                // Purchases made while the service is down, and polls that fail meanwhile.
                run.WhileServiceDown(() =>
                {
                    run.GiveData();
                    Thread.Sleep(2000);
                });
                // The purchases arrive only if a later poll covers the time span that the failed
                // polls missed.
                device.WaitFor("<purchase_id>P2</purchase_id>");
            }
        }

        [Fact]
        public void SelvaVelRequesterSendsWithoutHeadersOrLogHandler()
        {
            // HttpListener prefixes must end in a slash; the same string serves as the requester's
            // base URL.
            var url = string.Format("http://127.0.0.1:{0}/", MixForwardProcess.FreePort());
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Serves exactly one request, answering with "pong" and the request's path, then the
            // task ends.
            Task.Run(() =>
            {
                var context = listener.GetContext();
                var body = Encoding.UTF8.GetBytes("pong " + context.Request.Url.AbsolutePath);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            // The HttpHelper types are reached by reflection from the plugin's DLL. Only baseUrl
            // and method are set, so headers and any log handler stay unset.
            var http = Assembly.LoadFrom(Path.Combine(MixForwardProcess.Bin, "Protocols", "SelvaVel.dll"));
            var parameters = Activator.CreateInstance(http.GetType("HttpHelper.HttpBaseParams"));
            parameters.GetType().GetProperty("baseUrl").SetValue(parameters, url);
            var requester = Activator.CreateInstance(http.GetType("HttpHelper.SimpleHttpRequester"), parameters);
            var request = Activator.CreateInstance(http.GetType("HttpHelper.RequestParams"));
            request.GetType().GetProperty("method").SetValue(request, "GET");

            try
            {
                // The expected answer shows that SendRequest appends "ping" to the base URL,
                // giving the path /ping at the listener.
                Assert.Equal("pong /ping", requester.GetType().GetMethod("SendRequest").Invoke(requester, new[] { "ping", request }));
            }
            finally
            {
                // The listener is stopped in finally, so its port is released even when the
                // assertion fails.
                listener.Stop();
            }
        }

        [Fact]
        public void OfdReceiptsOfTwoRegistersReachTheirForwards()
        {
            using (var till1 = new ForwardDevice())
            using (var till2 = new ForwardDevice())
            using (var run = new PollingRun("OFDPlatform", "secret", Forward(till1, "0001") + Forward(till2, "0002")))
            {
                // Each till's forward has a register number as its id, so a receipt should reach
                // only the device of its own register.
                run.GiveData();
                waitForReceipt(till1, "11", "0001", "Milk", "Bread");
                waitForReceipt(till2, "21", "0002", "Tea", "Salt");
                // Tea belongs to register 0002's receipt, so its absence at till1 shows the
                // routing by register.
                Assert.DoesNotContain("Tea", till1.Received);
            }
        }

        [Fact]
        public void OfdReceiptsMadeWhileTheServiceIsDownComeWithTheNextPoll()
        {
            using (var till = new ForwardDevice())
            using (var run = new PollingRun("OFDPlatform", "secret", Forward(till, "*")))
            {
                run.Program.WaitForLog("Connected client at OFDPlatform");
                run.WhileServiceDown(() =>
                {
                    run.GiveData();
                    run.Program.WaitForLog("Error processing receipts");
                    Thread.Sleep(2000);
                });
                waitForReceipt(till, "11", "0001", "Milk", "Bread");
            }
        }

        [Theory]
        [InlineData("SelvaVel", "SelvaVelSettings")]
        [InlineData("OFDPlatform", "OFDSettings")]
        public void StoppedDuringAPollPollsNoMore(string type, string settings)
        {
            // Port 0 lets the system choose a port. This listener accepts TCP but never answers
            // HTTP, so the plugin's first request waits.
            var service = new TcpListener(IPAddress.Loopback, 0);
            service.Start();
            var loader = new PluginLoader();
            // Loading in process lets the test call Setup, Start and Stop itself.
            loader.LoadPlugins(MixForwardProcess.Bin + "/Protocols");
            var plugin = (IAutonomousPosPlugin)loader.GetPosTranslator(type);
            string error = null;
            // The settings root element is named by the theory's data. A 100 ms interval makes any
            // poll after Stop show up well inside the 3-second wait below.
            Assert.True(plugin.Setup(string.Format("<{1}><BaseUrl>http://127.0.0.1:{0}/</BaseUrl><Token>secret</Token><RequestInterval>100</RequestInterval></{1}>",
                ((IPEndPoint)service.LocalEndpoint).Port, settings), false, ref error), error);
            plugin.Start();
            // Stop comes while the first poll waits for its answer, which then fails.
            var poll = service.AcceptTcpClientAsync();
            Assert.True(poll.Wait(20000), "the plugin did not poll");
            plugin.Stop();
            // Closing the accepted connection makes the pending request fail after Stop has been
            // called.
            poll.Result.Close();
            // No connection for 3 seconds, about 30 intervals of 100 ms, shows that polling has
            // ended.
            Assert.False(service.AcceptTcpClientAsync().Wait(3000), "the plugin polled after Stop");
            service.Stop();
        }

        [Theory]
        [InlineData("SelvaVel", "Error parsing xml response")]
        [InlineData("OFDPlatform", "Incorrect organization kkts obtaining process: The remote server returned an error: (401) Unauthorized")]
        public void AWrongTokenGivesNoDataAndThePluginsErrorReachesTheLog(string type, string error)
        {
            using (var device = new ForwardDevice())
            using (var run = new PollingRun(type, "wrong", Forward(device, "*")))
            {
                run.GiveData();
                run.Program.WaitForLog(error);
                // Asserts that the condition never held within 3 seconds; the device's text is the
                // failure message if it did.
                Assert.False(MixForwardProcess.Wait(() => device.Received.Length > 0, 3), device.Received);
            }
        }

        /// <summary>The receipt block, one block per item and the closing block, in that order.</summary>
        private static void waitForReceipt(ForwardDevice till, string rqId, string register, string item1, string item2)
        {
            // With (?s) the dots also span line breaks. The pattern asks, in order, for the rqId
            // and kktRegId, FunctionNumber 1, each item name under a FunctionNumber 2, then
            // FunctionNumber 3 followed directly by the same rqId and kktRegId. For rqId 11 and
            // register 0001 it needs <rqId>11</rqId> and <kktRegId>0001</kktRegId> at both ends.
            var blocks = string.Format("(?s)<rqId>{0}</rqId>.*<kktRegId>{1}</kktRegId>.*<FunctionNumber>1</FunctionNumber>.*<name>{2}</name>.*<FunctionNumber>2</FunctionNumber>" +
                ".*<name>{3}</name>.*<FunctionNumber>2</FunctionNumber>.*<FunctionNumber>3</FunctionNumber>\\s*<rqId>{0}</rqId>\\s*<kktRegId>{1}</kktRegId>", rqId, register, item1, item2);
            Assert.True(MixForwardProcess.Wait(() => Regex.IsMatch(till.Received, blocks), 20), till.Received);
        }

        private static string Forward(ForwardDevice device, string id)
        {
            // In these tests the id is "*" when one device takes every block, or an OFD register
            // number.
            return string.Format("<forward ip=\"127.0.0.1\" port=\"{0}\" id=\"{1}\"/>", device.Port, id);
        }
    }

    /// <summary>
    /// The plugin's stand-in started as the README starts it (token "secret", data file with no
    /// transactions yet), then MixForward with a PLUGIN config for the plugin pointed at it.
    /// </summary>
    sealed class PollingRun : IDisposable
    {
        /// <summary>
        /// JSON prefix listing register 0001 in branch 1 and register 0002 in its nested branch 2.
        /// It ends at the opening of the receipts array, so each writer appends receipts and closes
        /// it with "]}".
        /// </summary>
        private const string Kkts = "{\"kktList\":{\"orgName\":\"Shop\",\"orgBranches\":[{\"branchId\":1,\"kkts\":[{\"kktRegNumber\":\"0001\"}]," +
            "\"branches\":[{\"branchId\":2,\"branches\":[],\"kkts\":[{\"kktRegNumber\":\"0002\"}]}]}]},\"receipts\":[";

        public readonly MixForwardProcess Program;
        private readonly string _type;
        private readonly bool _selvaVel;
        /// <summary>
        /// Created on construction and deleted in Dispose.
        /// </summary>
        private readonly string _data = Path.GetTempFileName();
        private readonly string _arguments;
        private StandIn _service;

        public PollingRun(string type, string token, string forwards)
        {
            _selvaVel = type == "SelvaVel";
            // SelvaVel's file starts as an empty purchase array; OFD's file starts as the register
            // list with no receipts.
            File.WriteAllText(_data, _selvaVel ? "[]" : Kkts + "]}");
            int port = MixForwardProcess.FreePort();
            _arguments = string.Format("{0} http://127.0.0.1:{1}/ secret \"{2}\"", _selvaVel ? "selvavel" : "ofd", port, _data);
            _service = new StandIn("PollingServices", _arguments, "Listening");

            Program = new MixForwardProcess(string.Format("<InputPortType>PLUGIN</InputPortType><ProtocolName>{0}</ProtocolName><PluginSettings>" +
                "<{1}><BaseUrl>http://127.0.0.1:{2}/</BaseUrl><Token>{3}</Token><RequestInterval>500</RequestInterval></{1}></PluginSettings>" +
                "<HttpStreaming use=\"false\"/><forwards>{4}</forwards>", type, _selvaVel ? "SelvaVelSettings" : "OFDSettings", port, token, forwards));
            _type = type;
        }

        /// <summary>
        /// Two purchases, or a receipt of two items for each of two registers, made now, so that
        /// they fall after the plugin's start (awaited first); the file is replaced whole, as the stand-in reads it
        /// on every request.
        /// </summary>
        public void GiveData()
        {
            Program.WaitForLog(_type + " server: start listeninig...OK");
            // Taken after the start line is logged, so the records are dated after the plugin
            // started.
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var data = _selvaVel
                ? "[" + purchase("P1", "12.5", now) + "," + purchase("P2", "3", now) + "]"
                : Kkts + receipt("0001", "11", now, "Milk", "Bread") + "," + receipt("0002", "21", now, "Tea", "Salt") + "]}";
            File.WriteAllText(_data + ".new", data);
            // File.Replace swaps the whole file in one step, so a request reads either the old
            // content or the new, never a partial write.
            File.Replace(_data + ".new", _data, null);
        }

        /// <summary>Stops the stand-in, runs the action while it is down, then starts it again on the same port and data file.</summary>
        public void WhileServiceDown(Action action)
        {
            _service.Dispose();
            action();
            _service = new StandIn("PollingServices", _arguments, "Listening");
        }

        private static string purchase(string id, string amount, string time)
        {
            // Doubled braces are literal braces in string.Format. The amount goes in unquoted as a
            // JSON number, and the external id is E followed by the purchase id.
            return string.Format("{{\"purchase_id\":\"{0}\",\"external_purchase_id\":\"E{0}\",\"payment_amount\":{1},\"purchase_datetime\":\"{2}\"," +
                "\"sale_point_id\":\"1\",\"sale_point_name\":\"Shop\"}}", id, amount, time);
        }

        private static string receipt(string register, string rqId, string time, string item1, string item2)
        {
            // Two items priced 100 and 200, matching the totalSum of 300.
            return string.Format("{{\"kktRegId\":\"{0}\",\"rqId\":{1},\"receiptDate\":\"{2}\",\"totalSum\":300,\"items\":[" +
                "{{\"name\":\"{3}\",\"price\":100,\"quantity\":1,\"sum\":100}},{{\"name\":\"{4}\",\"price\":200,\"quantity\":1,\"sum\":200}}]}}",
                register, rqId, time, item1, item2);
        }

        public void Dispose()
        {
            // MixForward is stopped before its service, then the data file is removed.
            Program.Dispose();
            _service.Dispose();
            File.Delete(_data);
        }
    }
}
