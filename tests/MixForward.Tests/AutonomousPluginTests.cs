/*
 * Runs MixForward with an autonomous plugin as its PLUGIN input and checks what reaches a
 * ForwardDevice on loopback. Each test builds the input with AutonomousConfig, which forwards to
 * the device's port under one id, and gives MixForwardProcess a callback that writes the plugin's
 * files into the program's folder. DataManTests plays the barcode reader itself, taking the
 * plugin's TCP connections and feeding it reads. LogisticsSystemTests gives the plugin a CSV file
 * and a start time, then waits for the transaction blocks it sends.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace MixForward.Tests
{
    public class DataManTests
    {
        /// <summary>
        /// Sent as the image part of every read, as is, after the Image keyword.
        /// </summary>
        private const string PNG = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC";

        [Fact]
        public void ReadsGoToTheGeneratorsForwardAndADroppedReaderIsReconnected()
        {
            // Port 0 lets the system pick a free port; Start must come before reading it from
            // LocalEndpoint below.
            var reader = new TcpListener(IPAddress.Loopback, 0);
            reader.Start();
            var settings = string.Format("<Settings><Devices><Device ip=\"127.0.0.1\" port=\"{0}\"/></Devices><SaveImagePathOnBadResults>BadReads</SaveImagePathOnBadResults></Settings>", ((IPEndPoint)reader.LocalEndpoint).Port);
            using (var device = new ForwardDevice())
            using (var program = new MixForwardProcess(AutonomousConfig("DataManPlugin", "", device.Port, "7"),
                folder => File.WriteAllText(Path.Combine(folder, "Protocols", "Settings", "DataManPlugin.xml"), settings)))
            {
                // Disposing the first connection after the good read drops it, so the second send
                // has to wait for the plugin to connect again.
                using (var first = send(reader, 1, "GOOD READ", "ABC123"))
                    device.WaitFor("barcode_GOOD:ABC123");
                using (send(reader, 2, "NO READ", ""))
                {
                    // With an empty code the expected text carries the read's id, 2, and the bad
                    // read's image must appear as BAD_READ_2.jpeg under BadReads within 10
                    // seconds.
                    device.WaitFor("barcode_NO:2");
                    Assert.True(MixForwardProcess.Wait(() => File.Exists(Path.Combine(program.Folder, "BadReads", "BAD_READ_2.jpeg")), 10));
                }
            }
            reader.Stop();
        }

        /// <summary>Waits for the plugin to connect, then sends one read of generator 7 as its XML and image parts.</summary>
        private static TcpClient send(TcpListener reader, int id, string status, string code)
        {
            var accept = reader.AcceptTcpClientAsync();
            // Accepting starts before the wait, and a connection made earlier stays pending on the
            // listener, so it is still taken.
            Assert.True(accept.Wait(20000), "the plugin did not connect to the reader");
            // The code goes out base64 encoded, as the encoding attribute says; generator 7
            // matches the forward id "7" in the test's config.
            var xml = string.Format("<result image_id=\"{0}\"><general><full_string encoding=\"base64\">{1}</full_string><status>{2}</status><generator>7</generator></general></result>",
                id, Convert.ToBase64String(Encoding.UTF8.GetBytes(code)), status);
            // Both parts go in one write, one line each, with the same id.
            var bytes = Encoding.UTF8.GetBytes(string.Format("ReadXml {0} {1}\nImage {0} {2}\n", id, xml, PNG));
            accept.Result.GetStream().Write(bytes, 0, bytes.Length);
            // Left open; the caller disposes it to drop the connection.
            return accept.Result;
        }

        /// <summary>A PLUGIN input with the plugin's settings element and one forward to the device for the id.</summary>
        public static string AutonomousConfig(string protocol, string pluginSettings, int devicePort, string id)
        {
            return string.Format("<InputPortType>PLUGIN</InputPortType><ProtocolName>{0}</ProtocolName><PluginSettings>{1}</PluginSettings>" +
                "<HttpStreaming use=\"false\"/><forwards><forward ip=\"127.0.0.1\" port=\"{2}\" id=\"{3}\"/></forwards>", protocol, pluginSettings, devicePort, id);
        }
    }

    public class LogisticsSystemTests
    {
        [Fact]
        public void AtTimeStartTheStageBlocksOfEachRowAreSentAndTheFileIsDeleted()
        {
            // TimeStart holds minutes only: the coming minute, or the one after when it is too near for the start.
            var start = DateTime.Now.AddSeconds(10);
            // Moves to the next whole minute at least ten seconds ahead: at 12:00:55 the start is
            // 12:01:05 plus 55 seconds, 12:02:00.
            start = start.AddSeconds(60 - start.Second);
            var settings = string.Format("<LogisticsSystemSettings><FileUrl>csv</FileUrl><TimeStart>{0:HH:mm}</TimeStart></LogisticsSystemSettings>", start);
            // 22 columns, one in four a timestamp.
            var columns = Enumerable.Range(0, 22);
            // Columns 1, 5, 9, 13, 17 and 21 are timestamps; in row 2 the cell of column 17 holds
            // day 2 and minute 17.
            var lines = new[] { string.Join(",", columns.Select(i => i % 4 == 1 ? "c" + i + "_timestamp" : "c" + i)) }
                .Concat(new[] { 1, 2 }.Select(row => string.Join(",", columns.Select(i => i % 4 == 1 ? string.Format("2024-05-0{0} 10:{1:00}:00", row, i) : "r" + row + "c" + i))));
            string csv = null;
            using (var device = new ForwardDevice())
            using (var program = new MixForwardProcess(DataManTests.AutonomousConfig("LogisticsSystemPlugin", settings, device.Port, "*"), folder =>
            {
                Directory.CreateDirectory(Path.Combine(folder, "csv"));
                File.WriteAllLines(csv = Path.Combine(folder, "csv", "day.csv"), lines);
            }))
            {
                // Twelve blocks are two rows of six stages; 90 seconds covers a start up to about
                // 70 seconds away.
                Assert.True(MixForwardProcess.Wait(() => Regex.Matches(device.Received, "</TransactionBlock>").Count == 12, 90), device.Received + program.Log);
                // The stages take the columns in their order: ready to load 15-17, handover 18-21.
                Assert.Matches(@"<FunctionName>Container ready to load</FunctionName>\s*<c15>r2c15</c15>\s*<c16>r2c16</c16>\s*" +
                    @"<TransactionTimestamp>2024-05-02T10:17:00.000</TransactionTimestamp>\s*<c17_timestamp>2024-05-02 10:17:00</c17_timestamp>\s*</TransactionBlock>", device.Received);
                Assert.Matches(@"<FunctionName>Handover</FunctionName>\s*<c18>r2c18</c18>\s*<c19>r2c19</c19>\s*<c20>r2c20</c20>\s*" +
                    @"<TransactionTimestamp>2024-05-02T10:21:00.000</TransactionTimestamp>\s*<c21_timestamp>2024-05-02 10:21:00</c21_timestamp>\s*</TransactionBlock>", device.Received);
                // Distinct keeps the order of first appearance, so this checks the six stage names
                // in the order they first arrive.
                Assert.Equal(new[] { "AWB is generated", "AWBs are associated to a container", "Container is sealed", "Container is placed near a gate",
                    "Container ready to load", "Handover" }, Regex.Matches(device.Received, "<FunctionName>(.*?)</FunctionName>").Cast<Match>().Select(m => m.Groups[1].Value).Distinct());
                // The file must be gone within 10 seconds of the blocks arriving.
                Assert.True(MixForwardProcess.Wait(() => !File.Exists(csv), 10));
            }
        }
    }
}
