using System;
using System.Collections.Generic;
using System.IO;
using ForwardContracts;
using Xunit;

namespace MixForward.Tests
{
    public class SecurOSTests
    {
        /// <summary>
        /// Three events: a DETECTION and a MATCH of face server 1, each with camera 5 in its
        /// comment JSON, and a VCA_EVENT of camera 5 with a description and an empty comment.
        /// </summary>
        const string EVENTS = @"[
  {""type"": ""FACE_X_SERVER"", ""action"": ""DETECTION"", ""id"": ""1"", ""time"": ""2024-05-06T07:08:08.000"", ""params"": {""comment"": ""{\""cam_id\"": \""5\""}""}},
  {""type"": ""FACE_X_SERVER"", ""action"": ""MATCH"", ""id"": ""1"", ""time"": ""2024-05-06T07:08:09.000"",
   ""params"": {""comment"": ""{\""cam_id\"": \""5\"", \""similarity\"": 0.5, \""person\"": {\""first_name\"": \""Ivan\"", \""middle_name\"": \""I.\"", \""last_name\"": \""Petrov\""}}""}},
  {""type"": ""CAM"", ""action"": ""VCA_EVENT"", ""id"": ""5"", ""time"": ""2024-05-06T07:08:10.000"",
   ""params"": {""description"": ""Line crossed"", ""commentText"": ""Zone 1"", ""comment"": """"}}
]";

        [Fact]
        public void SubscribedEventsArriveAsBlocksFromTheStandIn()
        {
            int apiPort = MixForwardProcess.FreePort(), callbackPort = MixForwardProcess.FreePort();
            var events = Path.GetTempFileName();
            File.WriteAllText(events, EVENTS);
            // Only MATCH of the face server: its DETECTION, though SecurOS posts it, is dropped by the plugin.
            var settings = "<PluginSettings>" + securOSSettings(apiPort, callbackPort) + "</PluginSettings>";
            try
            {
                using (var securOS = new StandIn("SecurOSServer", string.Format("http://127.0.0.1:{0}/api/v1/ securos secret", apiPort), "SecurOS stand-in at"))
                using (var device = new ForwardDevice())
                using (var program = new MixForwardProcess("<InputPortType>PLUGIN</InputPortType><ProtocolName>SecurOS</ProtocolName><HttpStreaming use=\"false\"/>" +
                    string.Format("<forwards><forward ip=\"127.0.0.1\" port=\"{0}\" id=\"*\"/></forwards>", device.Port) + settings))
                {
                    program.WaitForLog("SecurOS server: start listeninig...OK");
                    // Two subscriptions, one per ObjectInfo in the settings. The events are
                    // written only after both exist.
                    securOS.WaitFor("subscribed 2:");
                    securOS.WriteLine(events);

                    device.WaitFor("<description>Line crossed</description>");
                    // Carriage returns are removed so that the newline between elements compares
                    // the same on any platform.
                    var received = device.Received.Replace("\r", "");
                    // The MATCH becomes function 2 and the VCA event function 3, each named by its
                    // type and action joined with a dot.
                    Assert.Contains("<FunctionNumber>2</FunctionNumber>\n  <FunctionName>FACE_X_SERVER.MATCH</FunctionName>", received);
                    Assert.Contains("<cam_id>5</cam_id>", received);
                    // The person's first, middle and last names are joined with spaces.
                    Assert.Contains("<person>Ivan I. Petrov</person>", received);
                    Assert.Contains("<FunctionNumber>3</FunctionNumber>\n  <FunctionName>CAM.VCA_EVENT</FunctionName>", received);
                    Assert.DoesNotContain("DETECTION", received);
                    // The match is keyed by its camera, the VCA event by the terminal of its object.
                    program.WaitForLog("Send XML to device <5>");
                    program.WaitForLog("Send XML to device <7>");
                }
            }
            finally
            {
                // The events file is removed whether or not the test passes.
                File.Delete(events);
            }
        }

        [Fact]
        public void EventsAfterARequestWhoseHandlerThrowsStillArrive()
        {
            int apiPort = MixForwardProcess.FreePort(), callbackPort = MixForwardProcess.FreePort();
            var events = Path.GetTempFileName();
            File.WriteAllText(events, EVENTS);
            var loader = new PluginLoader();
            loader.LoadPlugins(MixForwardProcess.Bin + "/Protocols");
            // Loading in process lets the test attach the host's handlers itself.
            var plugin = (IAutonomousPosPlugin)loader.GetPosTranslator("SecurOS");
            var blocks = new List<string>();
            // The host's handler throws; the plugin calls it once, on the first request (the MATCH of the first subscription).
            plugin.OnConnected += (s, e) => { throw new InvalidOperationException("host busy"); };
            // Blocks may arrive on the plugin's own threads while the test polls the list, so
            // every access takes the lock.
            plugin.OnDataReady += (s, e) => { lock (blocks) blocks.Add(e.XML.DocumentElement["FunctionName"].InnerText); };
            try
            {
                using (var securOS = new StandIn("SecurOSServer", string.Format("http://127.0.0.1:{0}/api/v1/ securos secret", apiPort), "SecurOS stand-in at"))
                {
                    string error = null;
                    Assert.True(plugin.Setup(securOSSettings(apiPort, callbackPort), false, ref error), error);
                    plugin.Start();
                    securOS.WaitFor("subscribed 2:");
                    securOS.WriteLine(events);
                    Assert.True(MixForwardProcess.Wait(() => { lock (blocks) return blocks.Contains("CAM.VCA_EVENT"); }, 20), securOS.Output);
                    plugin.Stop();
                }
            }
            finally
            {
                File.Delete(events);
            }
        }

        /// <summary>The face server's MATCH events, and the VCA events of the cameras for terminal 7.</summary>
        private static string securOSSettings(int apiPort, int callbackPort)
        {
            // The FACE_X_SERVER object is chosen by id 1 and the CAM objects by idTerminal 7. Each
            // ObjectInfo subscribes one event name, and the plugin posts back to CallbackUrl.
            return string.Format("<SecurOSSettings><BaseApiURL>http://127.0.0.1:{0}/api/v1/</BaseApiURL><Login>securos</Login><Password>secret</Password>" +
                "<Subscribtions><CallbackUrl>http://127.0.0.1:{1}/</CallbackUrl><ObjectInfo Type=\"FACE_X_SERVER\" id=\"1\"><SubscribeEvent Name=\"MATCH\"/></ObjectInfo>" +
                "<ObjectInfo Type=\"CAM\" idTerminal=\"7\"><SubscribeEvent Name=\"VCA_EVENT\"/></ObjectInfo></Subscribtions></SecurOSSettings>", apiPort, callbackPort);
        }
    }
}
