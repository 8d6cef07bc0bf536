/*
 * Starts the program as a separate process through MixForwardProcess, with an XML configuration
 * fragment per test. Each test feeds one input (UDP, TCP server, TCP client or web service) and
 * watches the outputs: the text a ForwardDevice receives, the program's log, HTTP streams, and
 * input log files in the program's folder. With the test protocol, data that reaches the plugin is
 * expected at the device wrapped as <A>…</A>, which is what most tests wait for. Ports come from
 * MixForwardProcess.FreePort or from a listener on port 0, and waits are bounded, so a lost
 * message fails the test rather than blocking it. One test instead drives the web service's XML
 * route in-process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MixForward.Server;
using Xunit;

namespace MixForward.Tests
{
    /// <summary>The other inputs and outputs of the started program (issue 6).</summary>
    public class InputsTests
    {
        /// <summary>
        /// Config tail shared by several tests: HTTP streaming off, the test protocol, and one
        /// forward to the device on port {0} with id *.
        /// </summary>
        private const string Forward = "<HttpStreaming use=\"false\"/><ProtocolName>test</ProtocolName><forwards><forward ip=\"127.0.0.1\" port=\"{0}\" id=\"*\"/></forwards>";

        [Theory]
        [InlineData(null)]
        [InlineData("239.255.77.7")]
        public void UdpDatagramsReachThePluginAndTheForward(string group)
        {
            int port = MixForwardProcess.FreePort();
            // Without a group the datagram goes to loopback as unicast; with one, the program is
            // told to join that multicast address.
            string multicast = group == null ? "" : "<MultiCast>true</MultiCast><MultiCastIP>" + group + "</MultiCastIP>";
            using (var device = new ForwardDevice())
            using (var program = new MixForwardProcess(string.Format("<InputPortType>UDP</InputPortType><ServerPort>{0}</ServerPort>", port) + multicast + string.Format(Forward, device.Port)))
            using (var udp = new UdpClient())
            {
                // UDP has no connection to wait on, so a datagram sent before the listener is up
                // would be lost.
                program.WaitForLog("'UDP' server at port " + port + ": start listeninig...OK");
                // TTL 0 keeps the datagram on this host: the kernel loops it back to the group's members and sends nothing out.
                udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 0);
                // 6 is the length of "weight"; the multicast TTL has no effect on the unicast
                // case.
                udp.Send(Encoding.ASCII.GetBytes("weight"), 6, group ?? "127.0.0.1", port);

                device.WaitFor("<A>weight</A>");
            }
        }

        [Fact]
        public void UdpGoesOnReceivingAfterAnEmptyDatagram()
        {
            int port = MixForwardProcess.FreePort();
            using (var device = new ForwardDevice())
            using (var program = new MixForwardProcess(string.Format("<InputPortType>UDP</InputPortType><ServerPort>{0}</ServerPort>", port) + string.Format(Forward, device.Port)))
            using (var udp = new UdpClient())
            {
                program.WaitForLog("'UDP' server at port " + port + ": start listeninig...OK");
                // A zero-length datagram comes first; the arrival of the second one shows the
                // receive loop went on after it.
                udp.Send(new byte[0], 0, "127.0.0.1", port);
                udp.Send(Encoding.ASCII.GetBytes("text"), 4, "127.0.0.1", port);

                device.WaitFor("<A>text</A>");
            }
        }

        [Fact]
        public void TcpServesClientsAfterOneResetsAtOnce()
        {
            int port = MixForwardProcess.FreePort();
            using (var device = new ForwardDevice())
            using (var program = new MixForwardProcess(MixForwardProcess.TcpConfig(port, "test", device.Port)))
            {
                program.WaitForLog("start listeninig...OK");
                // A probe resets at once; it may lose the race with the accept, so it repeats until one is refused.
                Assert.True(MixForwardProcess.Wait(() =>
                {
                    // Linger on with a zero timeout makes the dispose close the connection with a
                    // reset instead of a normal FIN.
                    using (var probe = new TcpClient("127.0.0.1", port))
                        probe.LingerState = new LingerOption(true, 0);
                    // This text in the log shows a probe's reset reached the program; Wait repeats
                    // the probe until it appears.
                    return program.Log.Contains("The socket is not connected");
                }, 20), program.Log);
                // A normal client afterwards must still be forwarded, which shows the reset did
                // not stop the server accepting.
                using (var pos = new TcpClient("127.0.0.1", port))
                    pos.GetStream().Write(Encoding.ASCII.GetBytes("text"), 0, 4);

                device.WaitFor("<A>text</A>");
            }
        }

        [Fact]
        public void TcpClosesItsEndOfAConnectionThatTheClientClosed()
        {
            int port = MixForwardProcess.FreePort();
            using (var device = new ForwardDevice())
            using (var program = new MixForwardProcess(MixForwardProcess.TcpConfig(port, "test", device.Port)))
            {
                program.WaitForLog("start listeninig...OK");
                using (var pos = new TcpClient("127.0.0.1", port))
                {
                    pos.GetStream().Write(Encoding.ASCII.GetBytes("text"), 0, 4);
                    device.WaitFor("<A>text</A>");
                    // Half-closes the connection: the client sends its FIN but can still read.
                    pos.Client.Shutdown(SocketShutdown.Send);
                    // Read would block indefinitely if the program kept its end open; the timeout
                    // turns that into an IOException.
                    pos.GetStream().ReadTimeout = 20000;
                    // A read of zero bytes means the program closed its end in answer.
                    Assert.Equal(0, pos.GetStream().Read(new byte[1], 0, 1));
                }
            }
        }

        [Fact]
        public void WebServicePosEventReachesThePluginAndAnswersTheStatus()
        {
            int port = MixForwardProcess.FreePort();
            using (var device = new ForwardDevice())
            using (var program = new MixForwardProcess(string.Format("<InputPortType>WEBSERVICE</InputPortType><ServerPort>{0}</ServerPort>", port) + string.Format(Forward, device.Port)))
            {
                program.WaitForLog("start listeninig...OK");
                // A JSON block carrying the three fields the route checks.
                string block = "{\"Terminal\":\"7\",\"FunctionNumber\":\"1\",\"TransactionTimestamp\":\"2024-01-02T03:04:05.678\"}";

                // The answer is JSON, and the device gets the posted text unchanged inside <A>.
                Assert.Contains("\"Status\":\"ok\"", post(port, "PosEvent", block));
                device.WaitFor("<A>" + block + "</A>");
                // With only Terminal given, the route answers with an error status that mentions
                // mandatory parameters.
                string missing = post(port, "PosEvent", "{\"Terminal\":\"7\"}");
                Assert.Contains("\"Status\":\"error\"", missing);
                Assert.Contains("Mandatory parameters", missing);
            }
        }

        [Fact]
        public void WebServiceRawEventsReachThePluginUnchecked()
        {
            int port = MixForwardProcess.FreePort();
            using (var device = new ForwardDevice())
            using (var program = new MixForwardProcess(string.Format("<InputPortType>WEBSERVICE</InputPortType><ServerPort>{0}</ServerPort>", port) + string.Format(Forward, device.Port)))
            {
                program.WaitForLog("start listeninig...OK");
                // Each pair is the content query value and a body; neither body has all the fields
                // PosEvent requires, yet both are accepted.
                foreach (var raw in new[] { new[] { "xml", "<PosEvent><Terminal>7</Terminal></PosEvent>" }, new[] { "json", "{\"Terminal\":\"8\"}" } })
                {
                    // The status may come back as XML or as JSON; the pattern accepts either form.
                    Assert.Matches("<Status>ok</Status>|\"Status\":\"ok\"", post(port, "RawEvent?content=" + raw[0], raw[1]));
                    device.WaitFor("<A>" + raw[1] + "</A>");
                }
            }
        }

        /// <summary>The XML route, called as WCF calls it, with the holder that the program's ServerFactory makes (Mono's WCF does not route its query).</summary>
        [Fact]
        public void WebServiceXmlPosEventChecksTheTransactionBlock()
        {
            // CreateServer takes the port type by ref, so it is held in a local variable.
            string type = PortType.WEBSERVICE;
            var holder = ServerFactory.CreateServer(new MixForwardConfig { InputPortType = type }, ref type);
            var received = new List<ServerDataEventArgs>();
            // The holder's event is where PosEventXml's data shows up; the test relies on a
            // WebServiceServer made afterwards delivering to this holder.
            holder.OnDataReceived += (s, e) => received.Add(e);
            Func<string, string> post = body =>
            {
                var answer = new WebServiceServer().PosEventXml(new MemoryStream(Encoding.UTF8.GetBytes(body)));
                // Joins status and description, so a success with an empty description reads "ok:
                // ".
                return answer.Status + ": " + answer.Description;
            };
            string block = "<TransactionBlock><Terminal>7</Terminal><FunctionNumber>1</FunctionNumber><TransactionTimestamp>2024-01-02T03:04:05.678</TransactionTimestamp></TransactionBlock>";

            Assert.Equal("ok: ", post(block));
            // The posted XML bytes reach the holder unchanged, with the terminal read from the
            // block.
            Assert.Equal(block, Encoding.UTF8.GetString(received.Single().Data));
            Assert.Equal("7", received.Single().Info.Terminal);
            // A root element other than TransactionBlock is rejected.
            Assert.Equal("error: Invalid xml data", post(block.Replace("TransactionBlock", "PosEvent")));
            // An empty Terminal counts as missing.
            Assert.StartsWith("error: Mandatory parameters", post(block.Replace("<Terminal>7</Terminal>", "<Terminal/>")));
            // Still one delivery: neither rejected post raised OnDataReceived.
            Assert.Single(received);
        }

        [Fact]
        public void TcpClientAsksEachAddressAndHandsTheAnswerToThePlugin()
        {
            // Port 0 lets the OS pick a free port; the program is configured to connect out to it.
            var peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            try
            {
                string address = string.Format("<TcpClients_Settings><Address IpAddress=\"127.0.0.1\" Port=\"{0}\" Message=\"GET\" Interval=\"1000\" IdTerminal=\"5\"/></TcpClients_Settings>", ((IPEndPoint)peer.LocalEndpoint).Port);
                using (var device = new ForwardDevice())
                using (var program = new MixForwardProcess("<InputPortType>TCPCLIENT</InputPortType>" + address + string.Format(Forward, device.Port)))
                {
                    // Pending turns true once the program's outgoing connection is waiting to be
                    // accepted.
                    Assert.True(MixForwardProcess.Wait(peer.Pending, 20), "MixForward did not connect:\n" + program.Log);
                    using (var client = peer.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        // The configured Message arrives with a carriage return after it.
                        Assert.Equal("GET\r", readUntil(stream, "\r"));
                        // The peer's reply goes to the plugin like any other input data.
                        stream.Write(Encoding.ASCII.GetBytes("W=12.5"), 0, 6);

                        device.WaitFor("<A>W=12.5</A>");
                    }
                }
            }
            finally
            {
                // Stopped in finally so the listener's port is freed even when an assertion fails.
                peer.Stop();
            }
        }

        [Fact]
        public void TcpClientPeerDropReleasesTheClientAndWritesOutItsInputLog()
        {
            var peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            // The input log's file name carries the peer's address and port.
            int peerPort = ((IPEndPoint)peer.LocalEndpoint).Port;
            string address = string.Format("<TcpClients_Settings><Address IpAddress=\"127.0.0.1\" Port=\"{0}\" Message=\"GET\" Interval=\"1000\" IdTerminal=\"5\"/></TcpClients_Settings>", peerPort);
            using (var device = new ForwardDevice())
            using (var program = new MixForwardProcess("<InputPortType>TCPCLIENT</InputPortType><LogInput>true</LogInput>" + address + string.Format(Forward, device.Port)))
            {
                Assert.True(MixForwardProcess.Wait(peer.Pending, 20), "MixForward did not connect:\n" + program.Log);
                using (var client = peer.AcceptTcpClient())
                {
                    // The peer goes away for good: no reconnect opens the log again.
                    peer.Stop();
                    // Waits for the first request before answering it.
                    readUntil(client.GetStream(), "GET\r");
                    client.GetStream().Write(Encoding.ASCII.GetBytes("W=1;"), 0, 4);
                    device.WaitFor("<A>W=1;</A>");
                }
                // The client's release is logged after the peer drops the connection.
                program.WaitForLog("Disconnected client");
                string log = Path.Combine(program.Folder, "MixForward.exe.Client.TCPCLIENT.127.0.0.1_" + peerPort + ".LOG");
                // Polled, because the log's content is expected only after the disconnect; it must
                // hold exactly what the peer sent.
                Assert.True(MixForwardProcess.Wait(() => MixForwardProcess.ReadShared(log) == "W=1;", 20), "LOG holds: " + MixForwardProcess.ReadShared(log));
                // No log named by the port type alone is created.
                Assert.False(File.Exists(Path.Combine(program.Folder, "MixForward.exe.Client.TCPCLIENT.TCPCLIENT.LOG")));
            }
        }

        [Fact]
        public void ForwardIsReconnectedAndPingedAndNewDeviceIdsLogTheForwardsSection()
        {
            // devicePort is chosen, but nothing listens on it when the program starts.
            int port = MixForwardProcess.FreePort(), devicePort = MixForwardProcess.FreePort();
            using (var program = new MixForwardProcess(MixForwardProcess.TcpConfig(port, "test", devicePort, "<PingTime>1</PingTime>")))
            {
                program.WaitForLog("start listeninig...OK");
                // The device comes up only now: the pool's next attempt connects, then the idle line is pinged.
                using (var device = new ForwardDevice(devicePort))
                {
                    // The first text the device is expected to see carries FunctionNumber 77777,
                    // before any POS data is sent.
                    device.WaitFor("<FunctionNumber>77777</FunctionNumber>");
                    foreach (var text in new[] { "one", "two" })
                        using (var pos = new TcpClient("127.0.0.1", port))
                        {
                            pos.GetStream().Write(Encoding.ASCII.GetBytes(text), 0, 3);
                            device.WaitFor("<A>" + text + "</A>");
                        }

                    // The program is expected to log a forward entry for id 1 with placeholder ip
                    // and port values.
                    program.WaitForLog("<forward ip=\"MUST SET!\" port=\"MUST SET!\" id=\"1\" />");
                    // The section header appears once, though two blocks went out.
                    Assert.Single(Regex.Matches(program.Log, "Forwards section:").Cast<Match>());
                }
            }
        }

        [Fact]
        public void ForwardDeliveredToOneOfTwoDevicesReportsOnlyTheOneNotConnected()
        {
            int port = MixForwardProcess.FreePort(), deadPort = MixForwardProcess.FreePort();
            using (var device = new ForwardDevice())
            using (var program = new MixForwardProcess(string.Format("<InputPortType>TCP</InputPortType><ServerPort>{0}</ServerPort>", port) +
                string.Format(Forward, device.Port).Replace("</forwards>", string.Format("<forward ip=\"127.0.0.1\" port=\"{0}\" id=\"*\"/></forwards>", deadPort))))
            {
                // Waiting for the live device's connection keeps the first send from racing it.
                program.WaitForLog("Client connected to 127.0.0.1:" + device.Port);
                foreach (var text in new[] { "one", "two" })
                {
                    using (var pos = new TcpClient("127.0.0.1", port))
                        pos.GetStream().Write(Encoding.ASCII.GetBytes(text), 0, 3);
                    device.WaitFor("<A>" + text + "</A>");
                }
                // The second send's error follows all of the first send's.
                Assert.True(MixForwardProcess.Wait(() => Regex.Matches(program.Log, "No connection with 127.0.0.1:" + deadPort).Count == 2, 20), program.Log);
                // Each block reached one device, so no missing-destination message is logged.
                Assert.DoesNotContain("don't have destination", program.Log);
            }
        }

        [Fact]
        public void HttpStreamingClientGetsThePluginOutputForItsTerminal()
        {
            // port takes POS data over TCP; httpPort serves the streams.
            int port = MixForwardProcess.FreePort(), httpPort = MixForwardProcess.FreePort();
            using (var program = new MixForwardProcess(httpConfig(port, httpPort)))
            {
                program.WaitForLog("start listeninig...OK");
                using (var http = httpGet(httpPort, "/transactions?terminalId=1"))
                {
                    var stream = http.GetStream();
                    // Data is sent only after the stream's registration is logged.
                    program.WaitForLog("Http client connected: terminalId=1");
                    foreach (var text in new[] { "one", "two" })
                    {
                        using (var pos = new TcpClient("127.0.0.1", port))
                            pos.GetStream().Write(Encoding.ASCII.GetBytes(text), 0, 3);
                        // Each block arrives as a "data:" line followed by a blank line.
                        readUntil(stream, "data: <A>" + text + "</A>\r\n\r\n");
                    }
                }
            }
        }

        [Fact]
        public void HttpStreamingTerminalThatReconnectsKeepsItsNewStreamWhenTheOldOneFails()
        {
            int port = MixForwardProcess.FreePort(), httpPort = MixForwardProcess.FreePort();
            using (var program = new MixForwardProcess(httpConfig(port, httpPort)))
            {
                program.WaitForLog("start listeninig...OK");
                // The second connection for terminal 1 outlives the first.
                TcpClient renewed;
                using (httpGet(httpPort, "/transactions?terminalId=1"))
                {
                    program.WaitForLog("Http client connected: terminalId=1");
                    renewed = httpGet(httpPort, "/transactions?terminalId=1");
                    // Matching the renewed client's own local port makes sure it is the second
                    // connection that got registered.
                    program.WaitForLog("Http client connected: terminalId=1, remoteAddress=127.0.0.1:" + ((IPEndPoint)renewed.Client.LocalEndPoint).Port);
                }
                using (renewed)
                {
                    // The old stream's next keep-alive finds it closed.
                    program.WaitForLog("Client disconnected: terminalId=1");
                    using (var pos = new TcpClient("127.0.0.1", port))
                        pos.GetStream().Write(Encoding.ASCII.GetBytes("text"), 0, 4);
                    // The data goes to the stream that remains.
                    readUntil(renewed.GetStream(), "data: <A>text</A>\r\n\r\n");
                }
            }
        }

        [Fact]
        public void HttpStreamingAnswersRequestsWithoutATerminalOrOnAnotherPath()
        {
            int port = MixForwardProcess.FreePort(), httpPort = MixForwardProcess.FreePort();
            using (var program = new MixForwardProcess(httpConfig(port, httpPort)))
            {
                program.WaitForLog("start listeninig...OK");
                // One path lacks terminalId and the other is not /transactions itself; both must
                // still get an HTTP/1.1 answer.
                foreach (var path in new[] { "/transactions", "/transactions/other" })
                    using (var http = httpGet(httpPort, path))
                        Assert.StartsWith("HTTP/1.1 ", readUntil(http.GetStream(), "\r\n\r\n"));
            }
        }

        [Fact]
        public void ReceiveSendTestPluginRepliesToThePosSocket()
        {
            int port = MixForwardProcess.FreePort();
            using (var device = new ForwardDevice())
            using (var program = new MixForwardProcess(MixForwardProcess.TcpConfig(port, "ReceiveSendTest", device.Port)))
            {
                program.WaitForLog("start listeninig...OK");
                using (var pos = new TcpClient("127.0.0.1", port))
                {
                    pos.GetStream().Write(Encoding.ASCII.GetBytes("ping"), 0, 4);
                    // The plugin sends the received bytes back on the POS's own socket.
                    Assert.Equal("ping", readUntil(pos.GetStream(), "ping"));
                }
                // The same text also reaches the device, with no <A> around it.
                device.WaitFor("ping");
            }
        }

        [Fact]
        public void InputLogRollsToBakPastLogFileMaxSize()
        {
            int port = MixForwardProcess.FreePort();
            using (var device = new ForwardDevice())
            using (var program = new MixForwardProcess(MixForwardProcess.TcpConfig(port, "test", device.Port, "<LogInput>true</LogInput><LogFileMaxSize>10</LogFileMaxSize>")))
            {
                // The program log rolls at the same tiny size, so the input port itself tells when the program is up.
                TcpClient pos = null;
                // Retries until the connection is accepted.
                Assert.True(MixForwardProcess.Wait(() => { try { pos = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } }, 20));
                // The input log's name carries the client's local port.
                string log = Path.Combine(program.Folder, "MixForward.exe.Client.TCP.127.0.0.1_" + ((IPEndPoint)pos.Client.LocalEndPoint).Port + ".LOG");
                using (pos)
                {
                    // 12 bytes exceed the 10-byte limit, so the log rolls over to .BAK.
                    pos.GetStream().Write(Encoding.ASCII.GetBytes("0123456789AB"), 0, 12);
                    Assert.True(MixForwardProcess.Wait(() => File.Exists(log + ".BAK"), 20), "no " + log + ".BAK");
                    // The data after the roll goes into a new log.
                    pos.GetStream().Write(Encoding.ASCII.GetBytes("xyz"), 0, 3);
                    device.WaitFor("<A>xyz</A>");
                }
                // The open log is buffered: the disconnect closes it.
                Assert.True(MixForwardProcess.Wait(() => MixForwardProcess.ReadShared(log) == "xyz", 20), "LOG holds: " + MixForwardProcess.ReadShared(log));
                // The .BAK keeps the whole first write.
                Assert.Equal("0123456789AB", MixForwardProcess.ReadShared(log + ".BAK"));
            }
        }

        [Fact]
        public void InputLogThatCannotBeOpenedIsTriedAgainAndItsClientStillServes()
        {
            // first and second are local ports the clients bind to, so each client's log name is
            // known in advance.
            int port = MixForwardProcess.FreePort(), first = MixForwardProcess.FreePort(), second = MixForwardProcess.FreePort();
            using (var device = new ForwardDevice())
            using (var program = new MixForwardProcess(MixForwardProcess.TcpConfig(port, "test", device.Port, "<LogInput>true</LogInput>")))
            {
                program.WaitForLog("start listeninig...OK");
                // A folder in the place of a client's log: the file cannot be opened while it stands.
                Func<int, string> blockLog = clientPort =>
                    Directory.CreateDirectory(Path.Combine(program.Folder, "MixForward.exe.Client.TCP.127.0.0.1_" + clientPort + ".LOG")).FullName;
                // Binding the local end to a given port fixes the name of that client's log.
                Func<int, TcpClient> connectFrom = clientPort =>
                {
                    var client = new TcpClient(new IPEndPoint(IPAddress.Loopback, clientPort));
                    client.Connect("127.0.0.1", port);
                    return client;
                };
                // The first client's log stays blocked throughout, yet its data is still
                // forwarded.
                blockLog(first);
                using (var pos = connectFrom(first))
                {
                    pos.GetStream().Write(Encoding.ASCII.GetBytes("one"), 0, 3);
                    device.WaitFor("<A>one</A>");
                }
                string log = blockLog(second);
                using (var pos = connectFrom(second))
                {
                    pos.GetStream().Write(Encoding.ASCII.GetBytes("two"), 0, 3);
                    device.WaitFor("<A>two</A>");
                    // Removing the folder lets the next write open the log.
                    Directory.Delete(log);
                    pos.GetStream().Write(Encoding.ASCII.GetBytes("xyz"), 0, 3);
                    device.WaitFor("<A>xyz</A>");
                }
                // Only the data written after the folder went away is in the log; the earlier
                // "two" is not there.
                Assert.True(MixForwardProcess.Wait(() => MixForwardProcess.ReadShared(log) == "xyz", 20), "LOG holds: " + MixForwardProcess.ReadShared(log));
            }
        }


        /// <summary>
        /// TCP input on port and HTTP streaming on httpPort, with no forwards section.
        /// </summary>
        private static string httpConfig(int port, int httpPort)
        {
            return string.Format("<InputPortType>TCP</InputPortType><ServerPort>{0}</ServerPort><ProtocolName>test</ProtocolName>" +
                "<HttpStreaming use=\"true\" ip=\"http://127.0.0.1\" port=\"{1}\"/>", port, httpPort);
        }

        /// <summary>Opens a connection to the HTTP streaming server and sends a GET of the path on it.</summary>
        private static TcpClient httpGet(int httpPort, string path)
        {
            var http = new TcpClient("127.0.0.1", httpPort);
            // No Connection header is sent; the caller keeps the socket to read the stream.
            var get = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
            http.GetStream().Write(get, 0, get.Length);
            return http;
        }

        private static string post(int port, string path, string body)
        {
            using (var client = new WebClient())
            {
                // Mono's WCF stops the process on application/json: text/plain it takes.
                client.Headers[HttpRequestHeader.ContentType] = "text/plain";
                // UploadString throws WebException on a non-success status, so only answers sent
                // as success reach the asserts.
                return client.UploadString(string.Format("http://localhost:{0}/{1}", port, path), body);
            }
        }

        /// <summary>Reads the stream until it holds the text; fails after 20 seconds.</summary>
        private static string readUntil(Stream stream, string text)
        {
            var received = new StringBuilder();
            var buffer = new byte[4096];
            // A read that gets nothing for 20 s throws IOException.
            stream.ReadTimeout = 20000;
            while (!received.ToString().Contains(text))
            {
                int length = stream.Read(buffer, 0, buffer.Length);
                // A zero-length read means the peer closed the connection.
                Assert.True(length > 0, "closed before '" + text + "'; got: " + received);
                // Decoded as ASCII, which covers every text the tests match.
                received.Append(Encoding.ASCII.GetString(buffer, 0, length));
            }
            // Returns all the text read, which may run past the text searched for.
            return received.ToString();
        }
    }
}
