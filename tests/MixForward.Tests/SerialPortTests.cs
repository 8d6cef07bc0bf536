/*
 * Runs MixForward with a serial input. The stub script creates two linked device paths, MixForward
 * opens one as its RS232 port with the ReceiveSendTest protocol, and the test writes and reads at
 * the other. The text written must reach the forward device and come back to the device end as the
 * plugin's reply. MixForward is started with LD_PRELOAD set to the stub's modemlines.so.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace MixForward.Tests
{
    public class SerialPortTests
    {
        [Fact]
        public void DeviceTextIsForwardedAndTheReplyWrittenBack()
        {
            var stub = Path.Combine(MixForwardProcess.RepoRoot, "stubs", "SerialDevice");
            // A unique base name, so parallel or leftover runs do not share link paths.
            var links = Path.Combine(Path.GetTempPath(), "serial-" + System.Guid.NewGuid().ToString("N"));
            string port = links + ".port", devicePath = links + ".device";
            var pair = Process.Start(new ProcessStartInfo("bash", string.Format("\"{0}/serial-device.sh\" \"{1}\" \"{2}\"", stub, port, devicePath)) { UseShellExecute = false });
            try
            {
                // Waits up to 30 seconds for both links to exist before MixForward is pointed at
                // them.
                Assert.True(MixForwardProcess.Wait(() => File.Exists(port) && File.Exists(devicePath), 30));
                using (var forward = new ForwardDevice())
                using (var program = new MixForwardProcess(string.Format("<InputPortType>RS232</InputPortType><RS232_settings PortName=\"{0}\" BaudRate=\"9600\" RtsEnable=\"0\" DtrEnable=\"0\"/>" +
                    "<ProtocolName>ReceiveSendTest</ProtocolName><HttpStreaming use=\"false\"/><forwards><forward ip=\"127.0.0.1\" port=\"{1}\" id=\"*\"/></forwards>", port, forward.Port),
                    environment: new Dictionary<string, string> { { "LD_PRELOAD", Path.Combine(stub, "bin", "modemlines.so") } }))
                using (var device = new FileStream(devicePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
                {
                    // The awaited line names the port, the baud rate and the DTR and RTS settings,
                    // both 0 in the config.
                    program.WaitForLog("RS232 port " + port + ", 9600, DTR(False), RTS(False): start listeninig...OK");
                    device.Write(Encoding.ASCII.GetBytes("text"), 0, 4);
                    device.Flush();

                    forward.WaitFor("text");
                    var echo = new byte[4];
                    // A read may return fewer bytes than asked for, so it loops until all four
                    // arrive. It runs on a task because a read blocks until data comes.
                    var read = Task.Run(() => { for (int length = 0; length < echo.Length; ) length += device.Read(echo, length, echo.Length - length); });
                    Assert.True(MixForwardProcess.Wait(() => read.IsCompleted, 20), "no reply at the device end");
                    Assert.Equal("text", Encoding.ASCII.GetString(echo));
                }
            }
            finally
            {
                // The script has become socat, which leaves its links when killed.
                pair.Kill();
                File.Delete(port);
                File.Delete(devicePath);
            }
        }
    }
}
