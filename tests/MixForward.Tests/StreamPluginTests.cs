/*
 * Loads each stream plugin in process through load, which attaches handlers that collect the
 * raised blocks and the error messages. decode feeds strings to ProcessData as ASCII bytes, one
 * call per chunk, so a record split across chunks tests the plugin's buffering. blocks asserts
 * that no error was reported, then flattens each block. Tests that expect errors clear _errors
 * before calling blocks. The first test instead starts MixForwardProcess and checks the protocol
 * list in its log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using ForwardContracts;
using Xunit;

namespace MixForward.Tests
{
    /// <summary>
    /// Each stream plugin loaded from bin/Protocols by its type name, as MainForm loads it, fed a
    /// device's bytes; every block it raises is written "key root: element=text;…" (the timestamp left out).
    /// </summary>
    public class StreamPluginTests
    {
        private static readonly string NL = Environment.NewLine;
        /// <summary>
        /// Locked because some blocks are raised after ProcessData returns, as with LanleNix's No
        /// data blocks, which the test awaits.
        /// </summary>
        private readonly List<DataReadyEventArgs> _ready = new List<DataReadyEventArgs>();
        /// <summary>
        /// Error messages from OnPosError; blocks requires this list to be empty.
        /// </summary>
        private readonly List<string> _errors = new List<string>();

        private IPosPlugin2 load(string type)
        {
            // A new loader on each call, so each test gets its own plugin instance.
            var loader = new PluginLoader();
            loader.LoadPlugins(MixForwardProcess.Bin + "/Protocols");
            var plugin = (IPosPlugin2)loader.GetPosTranslator(type);
            plugin.OnDataReady += (s, e) => { lock (_ready) _ready.Add(e); };
            plugin.OnPosError += (s, e) => _errors.Add(e.Data.Message);
            return plugin;
        }

        private string[] decode(string type, PluginAdditionalInfo info, params string[] chunks)
        {
            var plugin = load(type);
            foreach (var chunk in chunks)
                plugin.ProcessData(Encoding.ASCII.GetBytes(chunk), info);
            return blocks();
        }

        private string[] blocks()
        {
            // Any reported error fails the test before the blocks are compared.
            Assert.Empty(_errors);
            lock (_ready)
                return _ready.Select(e => e.Key + " " + e.XML.DocumentElement.Name + ": " + string.Join(";",
                    e.XML.DocumentElement.ChildNodes.Cast<XmlElement>().Where(x => x.Name != "TransactionTimestamp").Select(x => x.Name + "=" + x.InnerText))).ToArray();
        }

        [Fact]
        public void StartedProgramListsEveryPluginOfProtocols()
        {
            using (var device = new ForwardDevice())
            using (var program = new MixForwardProcess(MixForwardProcess.TcpConfig(MixForwardProcess.FreePort(), "LbvPlugin", device.Port)))
            {
                program.WaitForLog("Using protocol : <LbvPlugin>");
                // Each expected type must appear as "<type>(" in the log's plugin list.
                foreach (var type in new[] { "AriusPlugin", "VelreRio", "GAAPPlugin", "LbvPlugin", "LOCPlugin", "LanleNix", "ReceiveSendTest",
                    "TeraokaPlugin", "TransformXmlPlugin", "TruckScale1Plugin", "TruckScalesPlugin", "test", "IikoREST", "SelvaVel",
                    "OFDPlatform", "SecurOS", "DataManPlugin", "LogisticsSystemPlugin" })
                    Assert.Contains("<" + type + ">(", program.Log);
                // The SDK replacement beside DataMan.dll is the only DLL of Protocols without a plugin.
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(program.Log, "is not plugin"));
                Assert.Contains("Cognex.DataMan.SDK.dll is not plugin", program.Log);
            }
        }

        [Fact]
        public void AriusKeepsTrailingZerosOfNumbers()
        {
            // Fixed-width fields. The first twelve characters carry cashier 000001 and function
            // 3004, followed by a 13-digit code and a 25-character padded description. Quantity
            // 00001250 reads with three decimals as 1,250, then come the unit and two values with
            // two decimals, e.g. 0000001050 as 10,50. Records end in a NUL.
            string item = "000001003004" + "0000000000123" + "Coffee".PadRight(25) + "00001250" + "KG" + "0000001050" + "0000001313";
            // A payment of function 4001 with code 1 and a blank description becomes Code=MONEY,
            // and its zero quantity and unit value print as 0.
            string payment = "000001004001" + "0000000000001" + "".PadRight(25) + "00000000" + "  " + "0000000000" + "0000002000";
            Assert.Equal(new[]
            {
                "* TransactionBlock: FunctionNumber=3004;FunctionName=Item inclusion;CashierNumber=000001;Code=0000000000123;Description=Coffee;Quantity=1,250;Unit=KG;UnitaryValue=10,50;TotalValue=13,13",
                "* TransactionBlock: FunctionNumber=4001;FunctionName=Payment;CashierNumber=000001;Code=MONEY;Description=;Quantity=0;Unit=  ;UnitaryValue=0;TotalValue=20,00",
            }, decode("AriusPlugin", null, item + "\0" + payment + "\0"));
        }

        [Fact]
        public void AriusPutsAZeroBeforeTheCommaOfValuesUnderOne()
        {
            // Values under one keep a zero before the comma: 00000500 gives 0,500, 0000000099
            // gives 0,99 and -000000050 gives -0,50.
            string item = "000001003004" + "0000000000124" + "Sugar".PadRight(25) + "00000500" + "KG" + "0000000099" + "-000000050";
            Assert.Equal(new[]
            {
                "* TransactionBlock: FunctionNumber=3004;FunctionName=Item inclusion;CashierNumber=000001;Code=0000000000124;Description=Sugar;Quantity=0,500;Unit=KG;UnitaryValue=0,99;TotalValue=-0,50",
            }, decode("AriusPlugin", null, item + "\0"));
        }

        [Fact]
        public void VelreRioStartsEachLineAtItsDollar()
        {
            // Text before a dollar sign is dropped, and a line cut across two chunks is joined.
            // Only the first three comma-separated fields of each line appear, and every block is
            // keyed 1.
            Assert.Equal(new[]
            {
                "1 TransactionBlock: FunctionNumber=1;item0=GPGGA;item1=123519;item2=4807.038",
                "1 TransactionBlock: FunctionNumber=1;item0=GPRMC;item1=123520;item2=A",
            }, decode("VelreRio", null, "junk$GPGGA,1235", "19,4807.038,N\r\n$GPRMC,123520,A,4807.040\r\n"));
        }

        [Fact]
        public void GaapSendsEachReceiptWhenTheNextBegins()
        {
            // A receipt is raised when the next Table line begins, so Table 3 in the last chunk
            // releases the second receipt and stays pending. Item lines are joined into Value with
            // the platform newline, and CREDIT CARD becomes Credit_card.
            Assert.Equal(new[]
            {
                "* TransactionBlock: FunctionNumber=1;FunctionName=Info;Table=Table   12;Staff=Anna Smith;Value=Tea      1.50" + NL + "Cake     2.00" + NL +
                    ";SubTotal=3.50;Tender=5.00;Change=1.50",
                "* TransactionBlock: FunctionNumber=1;FunctionName=Info;Table=Table    7;Staff=Bob Lee;Value=Soup     4.20" + NL + "Bread    0.80" + NL +
                    ";SubTotal=5.00;Credit_card=5.00",
            }, decode("GAAPPlugin", null,
                "Table   12\r\nAnna Smith   Tea      1.50\r\nCake     2.00\r\nSubTotal      3.50\r\nTender       5.00\r\nChange       1.50\r\n",
                "Table    7\r\nBob Lee      Soup     4.20\r\nBread    0.80\r\nSubTotal      5.00\r\nCREDIT CARD             5.00\r\n",
                "Table    3\r\n"));
        }

        [Fact]
        public void GaapReportsAShortReceiptAndSendsTheOthers()
        {
            var plugin = load("GAAPPlugin");
            // The first receipt is reported as not GAAP data and is not sent. Table 3's lines
            // arrive in the second call and are sent once Table 4 begins, so the buffer carries
            // over between calls.
            plugin.ProcessData(Encoding.ASCII.GetBytes("Table   12\r\nAnna Smith   Tea      1.50\r\nSubTotal      1.50\r\nTender  2\r\n" +
                "Table    7\r\nBob Lee      Soup     4.20\r\nSubTotal      4.20\r\nCREDIT CARD             4.20\r\nTable    3\r\n"), null);
            plugin.ProcessData(Encoding.ASCII.GetBytes("Ann Lee      Cake     2.00\r\nSubTotal      2.00\r\nTable    4\r\n"), null);

            Assert.StartsWith("Incorrect data. Not GAAP format data", Assert.Single(_errors));
            _errors.Clear();
            // Skip(2).Take(2) keeps the Table and Staff fields, which follow FunctionNumber and
            // FunctionName.
            Assert.Equal(new[] { "Table=Table    7;Staff=Bob Lee", "Table=Table    3;Staff=Ann Lee" }, blocks().Select(b => string.Join(";", b.Split(';').Skip(2).Take(2))));
        }

        [Fact]
        public void LbvSendsMarkedLines()
        {
            // Lines containing a dollar sign are sent whole, including any text before it and the
            // trailing \r; other lines are dropped.
            Assert.Equal(new[]
            {
                "* TransactionBlock: FunctionNumber=1;FunctionName=Info;Value=$SXHDM,123.4,M*1A\r",
                "* TransactionBlock: FunctionNumber=1;FunctionName=Info;Value=X$SXDBT,12.5,f,3.8,M*2B\r",
            }, decode("LbvPlugin", null, "noise\r\n$SXHDM,123.4,M*1A\r\nskip\r\nX$SXDBT,12.5,f,3.8,M*2B\r\n"));
        }

        [Fact]
        public void LocKeysEachRecordByItsTerminal()
        {
            // Each record runs from "D," to "cls". Its four-digit terminal, without leading zeros,
            // becomes the key, and the text between becomes Value.
            Assert.Equal(new[]
            {
                "42 TransactionBlock: FunctionNumber=1;FunctionName=Info;Value=Tea 1.50 showt Total 1.50 showt",
                "43 TransactionBlock: FunctionNumber=1;FunctionName=Info;Value=Cake 2.00 s h o w t",
            }, decode("LOCPlugin", null, "D,0042,Tea 1.50 showt Total 1.50 showt cls D,0043,Cake 2.00 s h o w t cls"));
        }

        [Fact]
        public void LocReportsAFailedDelivery()
        {
            var plugin = load("LOCPlugin");
            // A second handler that throws. Its message comes out through OnPosError instead of
            // escaping ProcessData.
            plugin.OnDataReady += (s, e) => { throw new InvalidOperationException("forward down"); };
            plugin.ProcessData(Encoding.ASCII.GetBytes("D,0042,Tea 1.50 showt cls"), null);
            Assert.Equal(new[] { "forward down" }, _errors);
        }

        [Fact]
        public void LanleNixReportsDetectorsAndTheirSilence()
        {
            // Two detector reports, the second split across chunks, give Info blocks keyed by
            // detector id. The plugin later raises a No data block for each detector on its own,
            // which the wait allows up to 15 seconds for.
            decode("LanleNix", null,
                "<?xml version=\"1.0\"?><host id=\"h1\"><detector id=\"7\"><date value=\"2024-01-05\"/><time value=\"12:00:00\"/><rssi value=\"-60\"/>" +
                "<metal_found value=\"1\"/></detector></host>\r\n<?xml version=\"1.0\"?><host id=\"h1\"><detector id=\"8\"><date value=\"2024-01-05\"/>",
                "<time value=\"12:00:01\"/><temperature value=\"21.5\"/><battery_voltage value=\"3.7\"/></detector></host>\r\n");
            Assert.True(MixForwardProcess.Wait(() => { lock (_ready) return _ready.Count >= 4; }, 15));
            Assert.Equal(new[]
            {
                "7 TransactionBlock: FunctionNumber=1;FunctionName=Info;Terminal=7;date=2024-01-05;time=12:00:00;rssi=-60;metal_found=1",
                "8 TransactionBlock: FunctionNumber=1;FunctionName=Info;Terminal=8;date=2024-01-05;time=12:00:01;temperature=21.5;battery_voltage=3.7",
                "7 TransactionBlock: FunctionNumber=2;FunctionName=No data;Terminal=7",
                "8 TransactionBlock: FunctionNumber=2;FunctionName=No data;Terminal=8",
            }, blocks().Take(4));
        }

        [Fact]
        public void LanleNixSendsAReportOnceWhenTheNextLacksItsDeclaration()
        {
            // The report that follows has no XML declaration and raises no block, and detector 7's
            // report is raised only once.
            Assert.Equal(new[] { "7 TransactionBlock: FunctionNumber=1;FunctionName=Info;Terminal=7;date=2024-01-05;time=12:00:00" }, decode("LanleNix", null,
                "<?xml version=\"1.0\"?><host id=\"h1\"><detector id=\"7\"><date value=\"2024-01-05\"/><time value=\"12:00:00\"/></detector></host>\r\n" +
                "<host id=\"h1\"><detector id=\"8\"><date value=\"2024-01-05\"/><time value=\"12:00:01\"/></detector></host>\r\n"));
        }

        [Fact]
        public void ReceiveSendTestEchoesToTheForwardAndBack()
        {
            var plugin = load("ReceiveSendTest");
            var responses = new List<string>();
            // OnResponse carries the bytes the plugin sends back to its input.
            plugin.OnResponse += (s, e) => responses.Add(Encoding.ASCII.GetString(e.Data));
            plugin.ProcessData(Encoding.ASCII.GetBytes("PING 1"), null);
            plugin.ProcessData(Encoding.ASCII.GetBytes("PING 2"), null);

            // Each input raises one text block keyed "*" and one response carrying the same text.
            Assert.Equal(new[] { "* PING 1", "* PING 2" }, _ready.Select(e => e.Key + " " + e.Text));
            Assert.Equal(new[] { "PING 1", "PING 2" }, responses);
        }

        [Fact]
        public void TeraokaKeysScaleLinesBySenderAddress()
        {
            // Lines start with STX. Since the numbers themselves contain commas, fields are taken
            // by position: count 1,250, total 3,13, price 2,50. The key is the sender's address
            // from PluginAdditionalInfo.
            Assert.Equal(new[]
            {
                "127.0.0.1 TransactionBlock: FunctionNumber=1;item_code=000123;item_name=Apple;item_count=1,250;item_total=3,13;item_price=2,50",
                "127.0.0.1 TransactionBlock: FunctionNumber=1;item_code=000456;item_name=Pear;item_count=0,500;item_total=1,00;item_price=2,00",
            }, decode("TeraokaPlugin", new PluginAdditionalInfo { Address = IPAddress.Loopback },
                "\u0002000123,Apple,1,250,3,13,2,50,0,0\r\n", "\u0002000456,Pear,0,500,1,00,2,00,0,0\r\n"));
        }

        [Fact]
        public void TeraokaSendsEachScaleLineOnceAfterALineThatIsNot()
        {
            // These scale lines start with P2. A line that is not a scale line, between them, must
            // not make any line be sent twice or lost.
            Assert.Equal(new[] { "item_name=Apples", "item_name=Plums", "item_name=Figs" },
                decode("TeraokaPlugin", new PluginAdditionalInfo { Address = IPAddress.Loopback }, "P2000123,Apples,1,250,62,50,50,00,0,1\r\n",
                    "GARBAGE LINE\r\n", "P2000789,Plums,2,000,30,00,15,00,0,3\r\n", "P2000999,Figs,0,500,12,50,25,00,0,4\r\n").Select(b => b.Split(';')[2]));
        }

        [Fact]
        public void TeraokaSendsAScaleLineSplitAcrossReadsOnce()
        {
            // A line cut before its last field is held until the rest arrives, then raised once.
            Assert.Equal(new[] { "item_name=Plums" }, decode("TeraokaPlugin", new PluginAdditionalInfo { Address = IPAddress.Loopback },
                "GARBAGE LINE\r\nP2000789,Plums,2,000,30,00,15,00,0,", "3\r\n").Select(b => b.Split(';')[2]));
        }

        [Fact]
        public void TransformXmlRunsEachBlockThroughTheShippedXslt()
        {
            // Each Transaction runs through the plugin's XSLT and is keyed by its TerminalId. The
            // first is split across two chunks.
            Assert.Equal(new[]
            {
                "5 TransactionBlock: TerminalId=5;Item=Tea;Price=1.50",
                "6 TransactionBlock: TerminalId=6;Item=Cake",
            }, decode("TransformXmlPlugin", null, "<?xml version=\"1.0\"?><Transactions><Transaction><TerminalId>5</TerminalId><Item>Tea</Item>",
                "<Price>1.50</Price></Transaction>\r\n<Transaction><TerminalId>6</TerminalId><Item>Cake</Item></Transaction></Transactions>"));
        }

        [Fact]
        public void TransformXmlSendsABlockOnceWhenTheNextStartTagHasAttributes()
        {
            // When the second start tag carries an attribute, only terminal 5's block is raised,
            // and only once.
            Assert.Equal(new[] { "5 TransactionBlock: TerminalId=5;Item=Tea" }, decode("TransformXmlPlugin", null,
                "<Transaction><TerminalId>5</TerminalId><Item>Tea</Item></Transaction><Transaction id=\"8\"><TerminalId>8</TerminalId></Transaction>"));
        }

        [Fact]
        public void TransformXmlReportsABlockThatIsNotXmlAndGoesOnWithTheNext()
        {
            // The unescaped & makes the first block fail to parse. It is reported once, and the
            // block after it is still raised.
            load("TransformXmlPlugin").ProcessData(Encoding.UTF8.GetBytes("<Transaction><TerminalId>6</TerminalId><Item>Fish & Chips</Item></Transaction>" +
                "<Transaction><TerminalId>7</TerminalId><Item>Cake</Item></Transaction>"), null);
            Assert.Single(_errors);
            _errors.Clear();
            Assert.Equal(new[] { "7 TransactionBlock: TerminalId=7;Item=Cake" }, blocks());
        }

        [Fact]
        public void TruckScale1ReadsWeightsEndingInCr()
        {
            // Each weight is the digits after "ST,GS, " up to the line end.
            Assert.Equal(new[]
            {
                "* TransactionBlock: FunctionNumber=1;FunctionName=Info;Weight=001250",
                "* TransactionBlock: FunctionNumber=1;FunctionName=Info;Weight=002500",
            }, decode("TruckScale1Plugin", null, "ST,GS, 001250\r\nST,GS, 002500\r\n"));
        }

        [Fact]
        public void TruckScalesSendsOnlyChangedValues()
        {
            // Frames run from STX to ETX. The repeated +00125000K frame, cut across chunks, is not
            // sent again, and each value keeps its sign and its first six digits.
            Assert.Equal(new[]
            {
                "* TransactionBlock: FunctionNumber=1;FunctionName=Info;Value=+001250",
                "* TransactionBlock: FunctionNumber=1;FunctionName=Info;Value=-000300",
            }, decode("TruckScalesPlugin", null, "\u0002+00125000K\u0003\u0002+00125000K", "\u0003\u0002-00030000K\u0003"));
        }
    }
}
