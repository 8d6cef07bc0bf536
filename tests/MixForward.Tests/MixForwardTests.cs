/*
 * Runs the forwarding program end to end and checks plugin discovery in process. The first test
 * starts MixForwardProcess with a TCP input and the "test" protocol. It writes bytes as a client
 * would, then waits for the wrapped text at a ForwardDevice and for the send line in the log. The
 * second test points a PluginLoader at a temporary folder of copied DLLs. It checks which types
 * get registered and which files are reported through the loader's events.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace MixForward.Tests
{
    public class MixForwardTests
    {
        [Fact]
        public void TcpInputIsForwardedThroughTheTestPlugin()
        {
            // The port is chosen before the process starts, so the TCP config and the client below
            // agree on it.
            int port = MixForwardProcess.FreePort();
            using (var device = new ForwardDevice())
            // A plugin whose constructor throws (VelreRio without its settings) is reported; the others still serve.
            using (var program = new MixForwardProcess(MixForwardProcess.TcpConfig(port, "test", device.Port),
                folder => File.Delete(Path.Combine(folder, "Protocols", "Settings", "FenmeroSettings.xml"))))
            {
                // The log lines are awaited in turn, ending with the listener's start, so the
                // client connects only once the port is open.
                program.WaitForLog("VelreRio.dll (");
                program.WaitForLog("<test>(TestPlugin.dll)");
                program.WaitForLog("start listeninig...OK");
                // Disposing the client closes the connection right after the four bytes are
                // written.
                using (var pos = new TcpClient("127.0.0.1", port))
                    pos.GetStream().Write(Encoding.ASCII.GetBytes("text"), 0, 4);

                // The test plugin's block is the input text inside an A element.
                device.WaitFor("<A>text</A>");
                program.WaitForLog("Send XML to device <1>");
            }
        }
    }

    public class PluginLoaderTests
    {
        [Fact]
        public void FindsPluginClassesAndReportsDllsWithoutOne()
        {
            // A fresh folder per run, so no copy left by an earlier run is scanned.
            var folder = Path.Combine(Path.GetTempPath(), "protocols-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // LbvPlugin's class is internal; SyteTra holds no plugin. (VelreRio is not copied: a test process keeps the first
            // copy it loads, and StreamPluginTests loads it from bin/Protocols, beside its settings.)
            foreach (var dll in new[] { "Protocols/TestPlugin.dll", "Protocols/LbvPlugin.dll", "SyteTra.dll" })
                File.Copy(Path.Combine(MixForwardProcess.Bin, dll), Path.Combine(folder, Path.GetFileName(dll)));
            // A file with the .dll extension but text content, which the loader must report as an
            // error and then go on scanning.
            File.WriteAllText(Path.Combine(folder, "readme.dll"), "not an assembly");

            var loader = new PluginLoader();
            var errors = new List<string>();
            // -1 shows that OnLoadEnd was never raised; when raised, it carries the count of
            // plugin types registered.
            int count = -1;
            loader.OnLoadError += errors.Add;
            loader.OnLoadEnd += n => count = n;
            loader.LoadPlugins(folder);

            // TestPlugin's "test" and LbvPlugin are the two registered types; SyteTra.dll and
            // readme.dll are the two reports.
            Assert.Equal(2, count);
            // The SortedSet makes the comparison independent of the order in which the loader
            // lists its types.
            Assert.Equal(new[] { "LbvPlugin", "test" }, new SortedSet<string>(loader.GetLoadedPluginsTypes()));
            Assert.Equal("LbvPlugin.dll", loader.GetPluginFileInfo("LbvPlugin").Name);
            Assert.Equal(2, errors.Count);
            Assert.Contains(errors, e => e.Contains("SyteTra.dll"));
            Assert.Contains(errors, e => e.Contains("readme.dll"));
            // Each GetPosTranslator call builds a new instance, and an unknown type name gives
            // null.
            Assert.NotSame(loader.GetPosTranslator("test"), loader.GetPosTranslator("test"));
            Assert.Null(loader.GetPosTranslator("none"));
        }
    }
}
