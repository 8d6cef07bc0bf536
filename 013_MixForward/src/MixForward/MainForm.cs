/*
 * Runs a relay. An input server receives data from clients, a protocol plugin per client turns it
 * into XML, text or bytes, and the result goes out to remote devices through a TCP socket pool or
 * to HTTP streaming clients. Startup must run in order: MainForm_Load loads the plugins, then
 * loadSettings reads the XML config, sets up the outgoing side and starts the input server, and
 * only then does IsConfigured let clients get plugins. m_dicPluginClient and _clientId link client
 * ids and plugins both ways, and m_dicClientLoggers holds the raw input log files. Log lines are
 * buffered per window and copied to the text boxes once a second by outputTextTimer_Tick.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Net.Sockets;
using System.ServiceModel;
using System.Xml;
using DRAREREX.Misc;
using DRAREREX.Framework.Utility.Logging;
using PosNetTransport;
using DRAREREX.Serialization;
using ForwardContracts;
using System.Linq;

namespace MixForward
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Once a text box holds more lines than this, the next timer tick clears it before
        /// appending the new batch.
        /// </summary>
        private const int MAX_TEXT_LINES = 1500;
        /// <summary>
        /// Placeholder for ip and port in the forwards section that onTrySend logs for device ids
        /// that have no configured forward.
        /// </summary>
        public const string MUST_SET = "MUST SET!";

        /// <summary>
        /// Коды окон для вывода
        /// </summary>
        public enum LogWindow
        {
            /// <summary>
            /// The constructor maps LU to leftupText, LD to leftdownText, RU to rightupText and RD
            /// to rightdownText. LD takes startup, settings and file errors. LU takes input client
            /// events. RU takes outgoing data and processing errors. RD takes remote device
            /// connections and plugin errors.
            /// </summary>
            LU = 1,
            LD = 2,
            RU = 3,
            RD = 4
        }

        /// <summary>
        /// Used only by ScrollToBottom, which sends a scroll message straight to a text box's
        /// window handle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);
        private const int WM_VSCROLL = 277;
        private const int SB_PAGEBOTTOM = 7;

        #region Fields

        /// <summary>
        /// Set true only at the very end of a successful loadSettings. IsConfigured depends on it.
        /// </summary>
        private bool m_bLoadSettings = false;

        /// <summary>
        /// When false, closing the form only hides it to the tray. The Close menu item, the tray
        /// "exit" item and a session-end query set it before calling Close.
        /// </summary>
        private bool _reallyClose;
        /// <summary>
        /// Remembers the last window state that was not minimized. Double-clicking the tray icon
        /// restores it.
        /// </summary>
        private FormWindowState _lastWindowState;

        private static string LOGGER_WINDOWS_NAME = Application.ExecutablePath;
        /// <summary>
        /// First part of every raw input log file name. GetFullLogGUID adds the port type and the
        /// client id after it.
        /// </summary>
        private static string LOGGER_CLIENT_NAME = Application.ExecutablePath + ".Client";

        /// <summary>
        /// Passed by ref to ServerFactory.CreateServer, so it holds whatever the factory leaves
        /// there. It is part of each client log file name.
        /// </summary>
        private string _portType = "TCP";
        private Log4NetRollingFile m_loggerWindows = new Log4NetRollingFile(LOGGER_WINDOWS_NAME);
        /// <summary>
        /// Key is the full log name from GetFullLogGUID. A null value means the file could not be
        /// opened, and CreateServerLog tries again. Every access locks this dictionary.
        /// </summary>
        private Dictionary<string, System.IO.FileStream> m_dicClientLoggers = new Dictionary<string, System.IO.FileStream>();

        /// <summary>
        /// One plugin per input client id. It is also the lock object that orders plugin creation,
        /// data processing and removal on disconnect.
        /// </summary>
        private Dictionary<string, IPosPlugin2> m_dicPluginClient = new Dictionary<string, IPosPlugin2>();

        private IServer _server;
        private int _maxLogSize;
        private bool _enabledLogInput;
        private MixForwardConfig _config;
        private PosNetTransport.ClientSocketPool m_Clients;
        private HttpServer m_httpServer;
        
        // Logging fields

        /// <summary>
        /// Список текстовых окон для вывода сообщений в лог
        /// </summary>
        private Dictionary<LogWindow, StringBuilder> _outputText = new Dictionary<LogWindow, StringBuilder>();

        /// <summary>
        /// Список объектов TextBox чтобы добавить в них объекты из Dictionary output_text
        /// </summary>
        private Dictionary<LogWindow, TextBox> _textBoxes = new Dictionary<LogWindow, TextBox>();

        /// <summary>
        /// Reverse of m_dicPluginClient. onResponse uses it to find which input client a responding
        /// plugin belongs to.
        /// </summary>
        private Dictionary<IPosPlugin2, string> _clientId = new Dictionary<IPosPlugin2, string>();

        /// <summary>
        /// Файл с настроенными параметрами для работы программы
        /// </summary>
        private string m_sCfg = Application.ExecutablePath + ".xml";

        /// <summary>
        /// Protocol plugin name from the config. IsConfigured and tryAddClient look it up in
        /// PluginLoader.
        /// </summary>
        private string m_ProtocolName;

        #endregion // Fields

        #region Properties

        /// <summary>
        /// Every device id that onTrySend has seen. Only the keys are used.
        /// </summary>
        private Dictionary<string, string> _senders = new Dictionary<string, string>();

        /// <summary>
        /// True only after settings loaded fully and the configured protocol plugin is loaded.
        /// Until then tryAddClient creates no plugins, so received data is logged but not
        /// processed.
        /// </summary>
        public bool IsConfigured
        {
            get
            {
                try
                {
                    // An exception from the loader lookup, for example before any plugins are
                    // loaded, counts as not configured.
                    return m_bLoadSettings && PluginLoader.Instance.IsLoadedPlugin(m_ProtocolName);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public bool IsUseHttpStreaming
        {
            // Chooses the outgoing path. When true, data goes to HTTP streaming clients through
            // m_httpServer; otherwise it goes to devices through the m_Clients socket pool.
            get { return _config.HttpStreamingSettings.Use; }
        }

        #endregion // Properties


        #region IPC implements

        /// <summary>
        /// Plugins must load before settings, because loadSettings checks whether the configured
        /// protocol is among the loaded plugins.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                // loadSettings catches and logs its own exceptions, so the handlers below mostly
                // see failures from plugin loading.
                findAndCheckPlugins();
                loadSettings();
            }
            catch (System.IO.DirectoryNotFoundException dnfe)
            {
                writeLog(LogWindow.LD, dnfe.Message);
            }
            catch (ArgumentNullException ane)
            {
                // This handler must come before the ArgumentException one, because
                // ArgumentNullException derives from it and would otherwise be unreachable.
                writeLog(LogWindow.LD, string.Format("Programming ERROR:{0}", ane.Message));
            }
            catch (ArgumentException ae)
            {
                writeLog(LogWindow.LD, string.Format("Error setup loggin module:{0}", ae.Message));
            }
            catch (Exception ex)
            {
                writeLog(LogWindow.LD, string.Format("Error load protocols:{0}", ex.Message));
            }

            // The tray menu's "exit" reuses the Close menu handler, so it sets _reallyClose and
            // really closes the form.
            ContextMenuStrip oMenu = new ContextMenuStrip(components);
            oMenu.Items.Add("exit", null, closeToolStripMenuItem_Click);
            notifyIcon1.ContextMenuStrip = oMenu;
        }


        #endregion IPC implements

        /// <summary>
        /// Основная форма
        /// </summary>
        public MainForm()
        {
            InitializeComponent();

            // Must follow InitializeComponent, since prepareLog maps the text box fields that it
            // creates.
            prepareLog();
        }

        private void prepareLog()
        {
            _textBoxes[LogWindow.LD] = leftdownText;
            _textBoxes[LogWindow.LU] = leftupText;
            _textBoxes[LogWindow.RD] = rightdownText;
            _textBoxes[LogWindow.RU] = rightupText;

            // Keys come from _textBoxes, so every window that has a text box also gets a buffer
            // for writeLog to fill.
            foreach (LogWindow log in _textBoxes.Keys)
            {
                _outputText[log] = new StringBuilder();
            }
        }

        /// <summary>
        /// Загрузка и проверка всех модулей
        /// </summary>
        private void findAndCheckPlugins()
        {
            // Подписываемся на события загрузчика
            try
            {
                // Subscribed before LoadPlugins so that the module count and errors raised during
                // loading reach the status bar and the log.
                PluginLoader.Instance.OnLoadEnd += OnLoadModuleEnd;
                PluginLoader.Instance.OnLoadError += OnLoadModuleError;
                string pluginPath = System.IO.Path.Combine(Application.StartupPath, "Protocols");
                PluginLoader.Instance.LoadPlugins(pluginPath);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Needs _config and the outgoing side already set up, because once Start succeeds, client
        /// connects and data can arrive and be forwarded.
        /// </summary>
        private void startServer(MixForwardConfig config)
        {
            _portType = config.InputPortType;
            // The factory may change _portType. Client log names built after this point include
            // its value.
            _server = ServerFactory.CreateServer(config, ref _portType);
            _server.OnClientConnected += onClientConnected;
            _server.OnClientDisconnected += onClientDisconnected;
            _server.OnDataReceived += onDataReceived;
            _server.OnError += onError;

            bool started = _server.Start();

            // A failed start is only logged. loadSettings still goes on and sets m_bLoadSettings.
            string message = string.Format("{0}: start listeninig...{1}", _server.ToString(), started ? "OK" : "Failed");
            writeLog(LogWindow.LD, message);
        }

        private void loadSettings()
        {
            try
            {
                // Cleared first so that IsConfigured stays false while loading and after any step
                // below throws.
                m_bLoadSettings = false;

                DRAREREX.Serialization.XmlFileSerializer<MixForwardConfig> oReader = new XmlFileSerializer<MixForwardConfig>(m_sCfg);
                MixForwardConfig config = oReader.Deserialize();
                // A config that deserializes to null becomes an exception, which the catch below
                // logs to the LD window.
                if (config == null)
                    throw new Exception(m_sCfg + Environment.NewLine + "Cannot load configuration file!");

                _config = config;

                m_ProtocolName = config.ProtocolName;

                // A missing protocol plugin is only reported here. IsConfigured then stays false,
                // so no client gets a plugin.
                string messageFormat = PluginLoader.Instance.IsLoadedPlugin(m_ProtocolName) ? "Using protocol : <{0}>" : "Plugin with protocol <{0}> not found!";
                writeLog(LogWindow.LD, string.Format(messageFormat, m_ProtocolName));

                _maxLogSize = config.LogFileMaxSize;

                // The window logger is renamed and resized here, so the size limit from the config
                // applies to later writes.
                m_loggerWindows.LogFileName = LOGGER_WINDOWS_NAME;
                m_loggerWindows.MaxFileSize = _maxLogSize;
                m_loggerWindows.WriteInfo();

                _enabledLogInput = config.LogInput;

                if (IsUseHttpStreaming)
                {
                    useHttpStreaming();
                }
                else
                {
                    useTcpClientPool();
                }
                
                startServer(config);

                m_bLoadSettings = true;
            }
            catch (Exception ex)
            {
                Debugger.Log(0, "1", ex.Message);

                writeLog(LogWindow.LD, ex.Message);
            }
        }

        /// <summary>
        /// Failure to start is not logged. Only a successful start writes the listening URL.
        /// </summary>
        private void useHttpStreaming()
        {
            m_httpServer = new HttpServer(_config.HttpStreamingSettings.Ip, _config.HttpStreamingSettings.Port);
            m_httpServer.OnClientConnected += OnRemoteClientConnected;
            m_httpServer.OnClientDisconnected += OnRemoteClientDisconnected;

            if (m_httpServer.Start())
            {
                string message = string.Format("Http streaming server start listening at {0}", m_httpServer.Url);
                writeLog(LogWindow.LU, message);
            }
        }

        /// <summary>
        /// Each configured forward registers a device id with its ip and port. With Forwards null
        /// the pool has no destinations, and onTrySend reports every id it meets with MUST SET!.
        /// </summary>
        private void useTcpClientPool()
        {
            m_Clients = new PosNetTransport.ClientSocketPool();
            m_Clients.OnBeginConnect += OnRemoteClientBeginConnect;
            m_Clients.OnConnected += OnRemoteClientConnected;
            m_Clients.OnDisconnected += OnRemoteClientDisconnected;
            m_Clients.OnSendError += OnRemoteClientSendError;
            m_Clients.OnConnectError += OnRemoteClientConnectError;

            m_Clients.OnTrySend += onTrySend;

            if (_config.Forwards != null)
            {
                foreach (var forward in _config.Forwards)
                {
                    writeLog(LogWindow.LD, string.Format("Forward from terminal {0} to {1}:{2}", forward.Id, forward.Ip, forward.Port));
                    m_Clients.Add(forward.Id, forward.Ip, forward.Port);
                }
            }
            m_Clients.PingTime = _config.PingTime;

            writeLog(LogWindow.LD, string.Format("PingTime {0} second(s)", m_Clients.PingTime));
        }

        /// <summary>
        /// Marks the close as real, so MainForm_FormClosing shuts the servers down instead of
        /// hiding the form.
        /// </summary>
        private void closeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _reallyClose = true;
            Close();
        }

        /// <summary>
        /// Запись в FileLog
        /// </summary>
        /// <param name="message"></param>
        private void writeLog(LogWindow param, string message)
        {
            // Hands addLogText and its arguments to CSU.BeginInvoke. The text only reaches the
            // screen on the next timer tick.
            CSU.BeginInvoke(null, addLogText, param, message);
        }

        /// <summary>
        /// Запись в FileLog
        /// </summary>
        /// <param name="param"></param>
        /// <param name="message"></param>
        private void addLogText(LogWindow param, string message)
        {
            // Each message goes to two places: a timestamped line in the window's buffer, and the
            // rolling log file without the timestamp. A window with no buffer still gets the file
            // entry.
            StringBuilder sb;
            _outputText.TryGetValue(param, out sb);

            if (sb != null)
            {
                sb.AppendLine("[" + DateTime.Now + "] " + message);
            }

            m_loggerWindows.Info(message);
        }

        /// <summary>
        /// Updates the status bar count, then lists each loaded plugin type with its DLL file name,
        /// or "unknown" when the loader has no file info for it.
        /// </summary>
        private void OnLoadModuleEnd(int nModuleLoaded)
        {
            toolStatusLoadModule.Text = nModuleLoaded.ToString();
            writeLog(LogWindow.LD, "Supported protocols: ");
            foreach (string type in PluginLoader.Instance.GetLoadedPluginsTypes())
            {
                var file = PluginLoader.Instance.GetPluginFileInfo(type);
                var dllName = file == null ? "unknown" : file.Name;
                writeLog(LogWindow.LD, string.Format("    <{0}>({1})", type, dllName));
            }
        }

        private void OnLoadModuleError(string szErrorModule)
        {
            writeLog(LogWindow.LD, szErrorModule + " is not plugin.");
        }

        /// <summary>
        /// Builds executable path + ".Client." + port type + "." + client id, with colons turned
        /// into underscores because Windows file names cannot hold them. For example, port type TCP
        /// and id "dev:7" give "&lt;exe&gt;.Client.TCP.dev_7".
        /// </summary>
        private string GetFullLogGUID(string logGuid)
        {
            return String.Format("{0}.{1}.{2}", LOGGER_CLIENT_NAME, _portType, logGuid.Replace(':', '_'));
        }

        /// <summary>
        /// Rotates NAME.LOG to NAME.LOG.BAK, deleting any older BAK first, so each client keeps at
        /// most one backup. Errors are logged, not thrown.
        /// </summary>
        private void CreateBackUp(string szLogger)
        {
            try
            {
                string log = String.Format("{0}.LOG", szLogger);
                if (System.IO.File.Exists(log))
                {
                    string bak = String.Format("{0}.BAK", log);
                    System.IO.File.Delete(bak);
                    System.IO.File.Move(log, bak);
                }
            }
            catch (Exception e)
            {
                writeLog(LogWindow.LD, e.Message);
            }
        }

        /// <summary>
        /// Opens or creates NAME.LOG and moves to its end, so new input is appended to what is
        /// already there. Returns null after logging any failure.
        /// </summary>
        private System.IO.FileStream CreateStream(string szLogger)
        {
            string log = String.Format("{0}.LOG", szLogger);
            try
            {
                System.IO.FileStream stream = new System.IO.FileStream(log, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);
                stream.Position = stream.Length;
                return stream;
            }
            catch (Exception e)
            {
                writeLog(LogWindow.LD, e.Message);
            }

            return null;
        }

        private string CreateServerLog(string logGuid)
        {
            // An empty return tells logInput not to write anything: input logging is switched
            // off in the configuration, or the client's log cannot be opened now.
            if (!_enabledLogInput)
                return string.Empty;

            // lock
            string szLogger;
            // Same lock as logInput and RemoveServerLog, so checking, opening and removing a
            // stream cannot interleave.
            lock (m_dicClientLoggers)
            {
                szLogger = GetFullLogGUID(logGuid);
                // A log that could not be opened is tried again on the client's next data.
                if (!m_dicClientLoggers.ContainsKey(szLogger) || m_dicClientLoggers[szLogger] == null)
                {
                    m_dicClientLoggers[szLogger] = CreateStream(szLogger);
                }
                if (m_dicClientLoggers[szLogger] == null)
                    return string.Empty;
            }
            // unlock

            return szLogger;
        }

        /// <summary>
        /// Closes and drops the client's stream on disconnect. If the same id sends again,
        /// CreateServerLog reopens the file and appends to it.
        /// </summary>
        private void RemoveServerLog(string logGuid)
        {
            // lock
            string szLogger;
            lock (m_dicClientLoggers)
            {
                szLogger = GetFullLogGUID(logGuid);
                if (m_dicClientLoggers.ContainsKey(szLogger))
                {
                    if (m_dicClientLoggers[szLogger] != null)
                        m_dicClientLoggers[szLogger].Close();
                    m_dicClientLoggers.Remove(szLogger);
                }
            }
            // unlock
        }

        /// <summary>
        /// Creates the client's plugin and opens its input log as soon as it connects. Senders that
        /// are not an IServer are ignored.
        /// </summary>
        private void onClientConnected(object sender, ServerEventArgs e)
        {
            var server = sender as IServer;
            if (server != null)
            {
                writeLog(LogWindow.LU, string.Format("{0}: Connected client at {1}", server.Name, e.ClientName));

                tryAddClient(e.ClientId);

                CreateServerLog(e.ClientId);
            }
        }

        private void onClientDisconnected(object sender, ServerEventArgs e)
        {
            var server = sender as IServer;
            if (server != null)
            {
                writeLog(LogWindow.LU, string.Format("{0}: Disconnected client from {1}", server.Name, e.ClientName));

                IPosPlugin2 plugin;
                // Unsubscribing stops the removed plugin's events from reaching this form. Both
                // maps are cleared together so they stay consistent.
                lock (m_dicPluginClient)
                {
                    if (m_dicPluginClient.TryGetValue(e.ClientId, out plugin))
                    {
                        plugin.OnPosError -= onPosError;
                        plugin.OnDataReady -= onDataReady;
                        plugin.OnResponse -= onResponse;
                        m_dicPluginClient.Remove(e.ClientId);
                        _clientId.Remove(plugin);
                    }
                }
                
                RemoveServerLog(e.ClientId);
            }
        }

        /// <summary>
        /// tryAddClient returns true only when this call created the plugin, so the "first data"
        /// message appears only for clients that got no plugin at connect time.
        /// </summary>
        private void onDataReceived(object sender, ServerDataEventArgs e)
        {
            var server = sender as IServer;
            if (server != null)
            {
                if (tryAddClient(e.ClientId))
                    writeLog(LogWindow.LU, string.Format("{0}: Received first data from client at {1}:{2}", server.Name, e.ClientName, e.ClientId));

                processData(e);
            }
        }

        private void onError(object sender, ContainingEventArgs<Exception> e)
        {
            writeLog(LogWindow.LU, e.Data.Message);
        }

        // events of remote devices
        public void OnRemoteClientSendError(String str)
        {
            writeLog(LogWindow.RD, str);
        }

        /// <summary>
        /// Connection errors and connect attempts from the pool are subscribed but produce no log
        /// output.
        /// </summary>
        public void OnRemoteClientConnectError(Socket soc, String ip, int port, Exception e)
        {
        }

        private void OnRemoteClientBeginConnect(Socket soc, String ip, int port)
        {
        }

        private void OnRemoteClientConnected(Socket soc, String ip, int port)
        {
            var msg = string.Format("Client connected to {0}:{1}", ip, port);
            writeLog(LogWindow.RD, msg);
        }

        /// <summary>
        /// Overload used by the HTTP streaming server. The socket-based overloads serve the TCP
        /// client pool.
        /// </summary>
        private void OnRemoteClientConnected(System.Net.IPEndPoint endPoint, string terminalId)
        {
            var msg = string.Format("Http client connected: terminalId={0}, remoteAddress={1}:{2}", terminalId, endPoint.Address.ToString(), endPoint.Port);
            writeLog(LogWindow.RD, msg);
        }

        private void OnRemoteClientDisconnected(Socket soc, String ip, int port, Exception e)
        {
            var msg = string.Format("Client disconnected from {0}:{1}", ip, port);
            writeLog(LogWindow.RD, msg);
        }

        private void OnRemoteClientDisconnected(System.Net.IPEndPoint endPoint, string terminalId, string exceptionMessage)
        {
            var msg = string.Format("Client disconnected: terminalId={0}, remoteAddress={1}:{2}, reason={3}", terminalId, endPoint.Address.ToString(), endPoint.Port, exceptionMessage);
            writeLog(LogWindow.RD, msg);
        }

        /// <summary>
        /// Brings the form back from the tray in the state it had before it was minimized.
        /// </summary>
        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            Show();
            WindowState = _lastWindowState;
        }

        /// <summary>
        /// Minimizing hides the form, leaving only the tray icon. Any other state is saved for
        /// restoring later.
        /// </summary>
        private void MainForm_Resize(object sender, EventArgs e)
        {
            if (WindowState != FormWindowState.Minimized)
            {
                _lastWindowState = WindowState;
            }

            if (WindowState == FormWindowState.Minimized)
            {
                Hide();
            }
        }

        private static int WM_QUERYENDSESSION = 0x11;
        /// <summary>
        /// On a session-end query the form closes for real, so FormClosing does not cancel it by
        /// hiding. The message is not passed to the base handler.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_QUERYENDSESSION)
            {
                _reallyClose = true;
                Close();
                return;
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Closing without _reallyClose cancels the close and hides the form. A real close closes
        /// the outgoing pool, disposes the HTTP server, then stops and disposes the input server.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!_reallyClose)
            {
                Hide();
                e.Cancel = true;

                return;
            }

            if (m_Clients != null)
                m_Clients.Close();

            if (m_httpServer != null)
                m_httpServer.Dispose();

            if (_server != null)
            {
                _server.Stop();
                _server.Dispose();
            }
        }

        /// <summary>
        /// Clears three of the four windows. The lower-left window with startup and settings
        /// messages keeps its text.
        /// </summary>
        private void clearToolStripMenuItem_Click(object sender, EventArgs e)
        {
            leftupText.Text = string.Empty;
            rightdownText.Text = string.Empty;
            rightupText.Text = string.Empty;
        }

        /// <summary>
        /// Returns true only when it creates and registers a new plugin for the key. It returns
        /// false if the key already has one, settings are not configured, or no plugin could be
        /// made.
        /// </summary>
        private bool tryAddClient(string key)
        {
            lock (m_dicPluginClient)
            {
                if (!m_dicPluginClient.ContainsKey(key) && IsConfigured)
                {
                    IPosPlugin2 plugin = null;

                    // A PluginServer makes its own plugin. Otherwise the loader's translator is
                    // used, and a plain IPosPlugin is wrapped so it fits IPosPlugin2.
                    var pluginServer = _server as PluginServer;
                    if (pluginServer != null)
                    {
                        plugin = pluginServer.CreatePlugin();
                    }
                    else
                    {
                        var pluginRaw = PluginLoader.Instance.GetPosTranslator(m_ProtocolName);
                        plugin = pluginRaw as IPosPlugin2;
                        if (plugin == null && pluginRaw is IPosPlugin)
                        {
                            plugin = new PosPluginWrapper(pluginRaw as IPosPlugin);
                        }
                    }

                    if (plugin != null)
                    {
                        plugin.OnPosError += onPosError;
                        plugin.OnDataReady += onDataReady;
                        plugin.OnResponse += onResponse;

                        var settingablePlugin = plugin as IPosPluginSettings;
                        if (settingablePlugin != null)
                        {
                            settingablePlugin.SetupPluginSettings(getPluginSettings(_config.PluginSettings));
                        }

                        // Both directions are registered under the lock. processData then finds
                        // the plugin by client id, and onResponse finds the client id by plugin.
                        m_dicPluginClient[key] = plugin;
                        _clientId[plugin] = key;

                        return true;
                    }
                    else
                    {
                        Trace.TraceError("No plugin loaded. Key: {0}", key);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Raw input is written to the client's log file before the plugin sees it, even when the
        /// client has no plugin.
        /// </summary>
        private void processData(ServerDataEventArgs data)
        {
            logInput(data.Data, data.ClientId);

            // Runs the plugin call under the same lock that disconnect removal uses, so a plugin
            // is not removed while processing. This also processes data from all clients one at a
            // time.
            lock (m_dicPluginClient)
            {
                try
                {
                    IPosPlugin2 plugin;
                    if (m_dicPluginClient.TryGetValue(data.ClientId, out plugin))
                    {
                        plugin.ProcessData(data.Data, data.Info);
                    }
                }
                catch (Exception ex)
                {
                    // The failing input is shown as text decoded with the system default code
                    // page.
                    var errorText = string.Format("Some error: {0}{1}Error on input data: {2}", ex.Message, Environment.NewLine, System.Text.Encoding.Default.GetString(data.Data));
                    writeLog(LogWindow.RU, errorText);
                }
            }
        }

        private void onPosError(object sender, PosErrorEventArgs args)
        {
            // Argument order: {0} is the newline, {1} the message and {2} the source, so the
            // source appears on the second line.
            var message = string.Format("Exception(error) message: {1}{0}Exception source: {2}", Environment.NewLine, args.Data.Message, args.Data.Source);

            writeLog(LogWindow.RD, message);
        }

        /// <summary>
        /// Appends the buffer to the client's log file. When the file position reaches _maxLogSize,
        /// it closes the file, moves it to .BAK and starts a new file. For example, with a limit of
        /// 1000 and a write that ends at 1040, the 1040 bytes end up in the backup and the next
        /// write starts a fresh file.
        /// </summary>
        private void logInput(byte[] buffer, string logGUID)
        {
            try
            {
                string logName = CreateServerLog(logGUID);
                if (string.IsNullOrEmpty(logName))
                    return;

                // lock
                lock (m_dicClientLoggers)
                {
                    m_dicClientLoggers[logName].Write(buffer, 0, buffer.Length);
                    if (m_dicClientLoggers[logName].Position >= _maxLogSize)
                    {
                        m_dicClientLoggers[logName].Close();
                        // Set to null before the backup rename. If CreateStream then fails, the
                        // null stays, and the next CreateServerLog call tries to open the file
                        // again.
                        m_dicClientLoggers[logName] = null;
                        CreateBackUp(logName);
                        m_dicClientLoggers[logName] = CreateStream(logName);
                    }
                }
                // unlock
            }
            catch (Exception e)
            {
                writeLog(LogWindow.LD, e.Message);
            }
        }

        private string getPluginSettings(PluginSettings plSettings)
        {
            return string.Empty;
        }

        /// <summary>
        /// Returns null for null input, otherwise indented XML after a leading newline. A
        /// StringWriter reports UTF-16, so the writer declares utf-16, and the replacement makes
        /// the declaration say utf-8 instead.
        /// </summary>
        private string xml2string(XmlDocument xml)
        {
            if (xml == null)
                return null;

            using (var sw = new System.IO.StringWriter())
            {
                using (var wr = new XmlTextWriter(sw))
                {
                    wr.Formatting = Formatting.Indented;
                    xml.Save(wr);
                    return Environment.NewLine + sw.ToString().Replace("utf-16", "utf-8");
                }
            }
        }

        /// <summary>
        /// When codedXml is null, xml2string returns null for it, and sendData then sends the plain
        /// XML.
        /// </summary>
        private void sendXmlToClient(string clientId, XmlDocument xml, XmlDocument codedXml)
        {
            if (xml != null)
            {
                sendStringToClient(clientId, xml2string(xml), xml2string(codedXml));
            }
        }

        /// <summary>
        /// Empty data or a missing client id is logged as "No data received from plugin", and
        /// nothing is sent.
        /// </summary>
        private void sendStringToClient(string clientId, string data, string codedData)
        {
            if (!string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(data))
            {
                writeLog(LogWindow.RU, string.Format("Send XML to {0} <{1}> {2}{3}", IsUseHttpStreaming ? "http client" : "device", clientId, Environment.NewLine, data));
                sendData(clientId, data, codedData);
            }
            else
            {
                writeLog(LogWindow.RU, "No data received from plugin");
            }
        }

        /// <summary>
        /// HTTP clients always get the plain text. Pool devices get the coded text when there is
        /// some, otherwise the plain text, as bytes in the system default code page.
        /// </summary>
        private void sendData(string clientId, string data, string codedData)
        {
            if (IsUseHttpStreaming)
                m_httpServer.PushMessage(clientId, data);
            else if (!string.IsNullOrEmpty(codedData))
                m_Clients.Send(clientId, Encoding.Default.GetBytes(codedData));
            else
                m_Clients.Send(clientId, Encoding.Default.GetBytes(data));
        }

        /// <summary>
        /// Log line gives only the target id, not the bytes themselves.
        /// </summary>
        private void sendBinaryToClient(string clientId, byte[] data)
        {
            if (!string.IsNullOrEmpty(clientId) && data != null)
            {
                writeLog(LogWindow.RU, string.Format("Send binary data to device <{0}> {1}", clientId, Environment.NewLine));
                // HTTP clients take text: the bytes are read in the code page that sendData writes text in.
                if (IsUseHttpStreaming)
                    m_httpServer.PushMessage(clientId, Encoding.Default.GetString(data));
                else
                    m_Clients.Send(clientId, data);
            }
            else
            {
                writeLog(LogWindow.RU, "No data received from plugin");
            }
        }

        /// <summary>
        /// Only one payload is sent, chosen in the order XML, then text, then buffer. An event with
        /// none of them sends and logs nothing.
        /// </summary>
        private void onDataReady(object sender, DataReadyEventArgs e)
        {
            if (e.XML != null)
            {
                sendXmlToClient(e.Key, e.XML, e.CodedXml);
            }
            else if (!string.IsNullOrEmpty(e.Text))
            {
                sendStringToClient(e.Key, e.Text, null);
            }
            else if (e.Buffer != null)
            {
                sendBinaryToClient(e.Key, e.Buffer);
            }
        }

        /// <summary>
        /// Sends the plugin's response back through the input server to the client that owns the
        /// plugin. Responses from plugins no longer in _clientId, such as after a disconnect, are
        /// dropped.
        /// </summary>
        private void onResponse(object sender, ResponseEventArgs e)
        {
            var plugin = sender as IPosPlugin2;
            string id;
            if (plugin != null && _clientId.TryGetValue(plugin, out id))
            {
                _server.Send(id, e.Data);
            }
        }

        private void onTrySend(string id)
        {
            // Runs once per device id the pool tries to send to. Each new id logs a full forwards
            // section covering every id seen so far. Ids without a configured forward appear with
            // MUST SET! as ip and port. Plugins that send from several threads call this at once.
            lock (_senders)
            if (!_senders.ContainsKey(id))
            {
                _senders[id] = id;
                writeLog(LogWindow.LD, string.Format("Found DeviceID {0}.", id));


                List<Forward> list = new List<Forward>();
                foreach (var deviceId in _senders.Keys)
                {
                    var forward = _config != null && _config.Forwards != null ? _config.Forwards.FirstOrDefault(o => o.Id == deviceId) : null;
                    if (forward != null)
                    {
                        list.Add(forward);
                    }
                    else
                    {
                        list.Add(new Forward {Id = deviceId, Ip = MUST_SET, Port = 0});
                    }
                }
                // Ids that parse as integers sort by their value, so "2" comes before "10". Other
                // ids sort by the Forward object's hash code, which can put them anywhere among
                // the numbers.
                list = list.OrderBy(o =>
                {
                    int deviceId;
                    return int.TryParse(o.Id, out deviceId) ? deviceId : o.GetHashCode();
                }).ToList();

                writeLog(LogWindow.LD, string.Format("Devices[{0}]: {1}", _senders.Count, string.Join(";", list.Select(o => o.Id))));

                var doc = new System.Xml.Linq.XElement("forwards");
                list.ForEach(o =>
                {
                    var el =
                        new System.Xml.Linq.XElement("forward",
                        new System.Xml.Linq.XAttribute("ip", o.Ip), new System.Xml.Linq.XAttribute("port", o.Port == 0 ? MUST_SET : o.Port.ToString()), new System.Xml.Linq.XAttribute("id", o.Id));
                    doc.Add(el);
                });

                writeLog(LogWindow.LD, string.Format("Forwards section:{0}{1}", Environment.NewLine, doc.ToString()));
            }
        }

        /// <summary>
        /// Прокрутка текстового окна вниз
        /// </summary>
        /// <param name="textBox"></param>
        public static void ScrollToBottom(TextBox textBox)
        {
            // Sends WM_VSCROLL with the SB_PAGEBOTTOM code so the text box shows its last lines
            // after text is appended.
            SendMessage(textBox.Handle, WM_VSCROLL, new IntPtr(SB_PAGEBOTTOM), IntPtr.Zero);
        }

        /// <summary>
        /// Runs every second (interval 1000 ms, enabled from start). It moves each window's
        /// buffered text into its text box and then empties the buffer, so messages appear at most
        /// about one tick late.
        /// </summary>
        private void outputTextTimer_Tick(object sender, EventArgs e)
        {
            foreach (var kv in _textBoxes)
            {
                var tb = kv.Value;
                if (tb != null)
                {
                    StringBuilder sb;
                    _outputText.TryGetValue(kv.Key, out sb);

                    if (sb != null && sb.Length > 0)
                    {
                        tb.SuspendLayout();
                        // The line count is checked before appending. A box with 1600 lines is
                        // cleared and shows only this batch, while one with 1400 lines keeps them
                        // and can grow past the limit until the next tick.
                        if (tb.Lines.Length > MAX_TEXT_LINES)
                        {
                            tb.Clear();
                        }
                        tb.AppendText(sb.ToString());
                        
                        sb.Clear();

                        ScrollToBottom(tb);

                        tb.ResumeLayout();
                    }
                }
            }
        }
    }
}
