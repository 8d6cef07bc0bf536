using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace MixForward.Tests
{
    /// <summary>
    /// MixForward started the way the README starts it: mono MixForward.exe under the display of
    /// the test run, from a copy of bin/ that holds the test's own MixForward.exe.xml.
    /// </summary>
    public sealed class MixForwardProcess : IDisposable
    {
        public static readonly string RepoRoot = findRoot();
        public static readonly string Bin = Path.Combine(RepoRoot, "bin");

        public readonly string Folder;
        private readonly Process _process;

        /// <param name="config">The inner elements of mix_forward_configuration.</param>
        /// <param name="prepare">Called with the copied folder before the program starts.</param>
        /// <param name="environment">More environment variables for the program only.</param>
        public MixForwardProcess(string config, Action<string> prepare = null, IDictionary<string, string> environment = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "mixforward-" + Guid.NewGuid().ToString("N"));
            copy(Bin, Folder);
            File.WriteAllText(Path.Combine(Folder, "MixForward.exe.xml"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><mix_forward_configuration>" + config + "</mix_forward_configuration>");
            prepare?.Invoke(Folder);

            var info = new ProcessStartInfo("mono", "MixForward.exe") { WorkingDirectory = Folder, UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (var variable in environment ?? new Dictionary<string, string>())
                info.EnvironmentVariables[variable.Key] = variable.Value;
            _process = Process.Start(info);
        }

        public string LogFile { get { return Path.Combine(Folder, "MixForward.exe.log"); } }

        public string Log
        {
            get { return ReadShared(LogFile) ?? string.Empty; }
        }

        /// <summary>A file that the program may hold open, or null when it cannot be read.</summary>
        public static string ReadShared(string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>Waits until the program's log holds the text; fails the test with the log otherwise.</summary>
        public void WaitForLog(string text, int seconds = 20)
        {
            if (!Wait(() => Log.Contains(text), seconds))
                Assert.Fail(string.Format("'{0}' not in the log:\n{1}", text, Log));
        }

        public static bool Wait(Func<bool> condition, int seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                    _process.Kill();
                _process.WaitForExit(5000);
                Directory.Delete(Folder, true);
            }
            catch (Exception)
            {
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>TCP input on the port, the given protocol, one forward to the device for all ids.</summary>
        public static string TcpConfig(int port, string protocol, int devicePort, string more = "")
        {
            return string.Format("<InputPortType>TCP</InputPortType><ServerPort>{0}</ServerPort><ProtocolName>{1}</ProtocolName>" +
                "<HttpStreaming use=\"false\"/><forwards><forward ip=\"127.0.0.1\" port=\"{2}\" id=\"*\"/></forwards>{3}", port, protocol, devicePort, more);
        }

        private static void copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from))
                copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        private static string findRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "MixForward.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }

    /// <summary>A forward device: listens on loopback and collects what MixForward sends it.</summary>
    public sealed class ForwardDevice : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly StringBuilder _received = new StringBuilder();

        /// <param name="port">0 for any free port.</param>
        public ForwardDevice(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(accept) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public string Received
        {
            get { lock (_received) return _received.ToString(); }
        }

        /// <summary>Waits until the device has received the text; fails the test with what it got otherwise.</summary>
        public void WaitFor(string text, int seconds = 20)
        {
            if (!MixForwardProcess.Wait(() => Received.Contains(text), seconds))
                Assert.Fail(string.Format("'{0}' not received; got:\n{1}", text, Received));
        }

        private void accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => read(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        private void read(TcpClient client)
        {
            var buffer = new byte[65536];
            try
            {
                using (var stream = client.GetStream())
                {
                    int length;
                    while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
                        lock (_received) _received.Append(Encoding.UTF8.GetString(buffer, 0, length));
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }

    /// <summary>
    /// A stand-in of stubs/ started as the README starts it: mono &lt;name&gt;.exe in stubs/&lt;name&gt;/bin,
    /// with what it prints collected and lines written to its standard input.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        /// <param name="started">What the stand-in prints once it listens.</param>
        public StandIn(string name, string arguments, string started)
        {
            var info = new ProcessStartInfo("mono", name + ".exe " + arguments)
            {
                WorkingDirectory = Path.Combine(MixForwardProcess.RepoRoot, "stubs", name, "bin"),
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            _process = Process.Start(info);
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            WaitFor(started);
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        /// <summary>Waits until the stand-in has printed the text; fails the test with its output otherwise.</summary>
        public void WaitFor(string text)
        {
            if (!MixForwardProcess.Wait(() => Output.Contains(text), 20))
                Assert.Fail(string.Format("'{0}' not printed by the stand-in:\n{1}", text, Output));
        }

        public void WriteLine(string line)
        {
            var bytes = Encoding.UTF8.GetBytes(line + "\n");
            _process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            _process.StandardInput.BaseStream.Flush();
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                    _process.Kill();
                _process.WaitForExit(5000);
            }
            catch (Exception)
            {
            }
        }
    }
}
