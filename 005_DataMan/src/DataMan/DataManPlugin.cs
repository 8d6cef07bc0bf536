/*
 * Reads the plugin settings from DataManPlugin.xml in the plugin settings folder. It then finds
 * DataMan readers, either through network discovery or from a configured device list, and creates
 * and connects one DataManEthSystem client for each. Each client's connect, disconnect, data,
 * error and log events are forwarded as this plugin's events, and images sent for bad reads are
 * saved as JPEG files. Setup must succeed before Start, because Start reads the deserialized
 * settings. Dispose releases the discoverer, every tracked client and the optional private logger.
 */
using ForwardContracts;
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Net;
using PluginPathHelper;
using Cognex.DataMan.SDK;
using Cognex.DataMan.SDK.Discovery;
using DRAREREX.Misc;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace DataMan
{
    /// <summary>
    /// Root object deserialized from the settings file; UseAutoSearchDevice true selects discovery,
    /// false selects the Devices list.
    /// </summary>
    public class Settings
    {
        public bool UseAutoSearchDevice { get; set; }

        /// <summary>
        /// Written as a Devices element holding Device children; the array stays null when that
        /// element is absent.
        /// </summary>
        [XmlArray("Devices")]
        [XmlArrayItem("Device")]
        public Device[] Devices;

        /// <summary>
        /// Created in Setup, then used as the folder for BAD_READ image files.
        /// </summary>
        public string SaveImagePathOnBadResults { get; set; }
    }

    public class Device
    {
        /// <summary>
        /// Kept as text and parsed only when connecting, so malformed values surface as OnPosError
        /// events rather than settings errors.
        /// </summary>
        [XmlAttribute("ip")]
        public string Ip;
        [XmlAttribute("port")]
        public string Port;

        /// <summary>
        /// Checks presence only, not format: Ip "abc" with Port "1" passes here and fails later in
        /// IPAddress.Parse.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(Ip) && !string.IsNullOrEmpty(Port);
        }
    }

    class DataManPlugin : IAutonomousPosPlugin
    {
        /// <summary>
        /// Every client created is added here after its Connect call, so Dispose can release it.
        /// </summary>
        private List<DataManEthSystem> m_dataManClients = new List<DataManEthSystem>();
        private EthSystemDiscoverer m_ethSystemDiscoverer;


        private PluginLogger.PLogger _logger;

        private Settings _settings;

        public event EventHandler OnConnected;
        public event EventHandler OnDisconnected;
        public event EventHandler<DataReadyEventArgs> OnDataReady;
        public event EventHandler<PosErrorEventArgs> OnPosError;


        /// <summary>
        /// The settings argument appears only in the error message; values always come from the
        /// fixed file. Any read, parse or directory failure returns false, and the logger is
        /// created only after success when privateLog is true.
        /// </summary>
        public bool Setup(string settings, bool privateLog, ref string errorMessage)
        {
            var ser = new XmlSerializer(typeof(Settings));

            try
            {
                using (TextReader tr = new StreamReader(Path.Combine(PathHelper.folderSettings(), "DataManPlugin.xml")))
                {
                    _settings = (Settings)ser.Deserialize(tr); // tr Dispose
                }

                Directory.CreateDirectory(_settings.SaveImagePathOnBadResults);
            }
            catch (Exception ex)
            {
                errorMessage = string.Format("Invalid settings: settigs={0}, message={1}", settings, ex.Message);

                return false;
            }

            if (privateLog)
                _logger = new PluginLogger.PLogger(GetPluginType());


            return true;
        }

        /// <summary>
        /// In static mode the connections run on a worker task, so returning true does not mean any
        /// device is connected yet.
        /// </summary>
        public bool Start()
        {
            if (_settings.UseAutoSearchDevice)
            {
                m_ethSystemDiscoverer = new EthSystemDiscoverer();
                m_ethSystemDiscoverer.SystemDiscovered += OnEthSystemDiscovered;
                m_ethSystemDiscoverer.Discover();
            }
            else
            {
                staticConnectToDevice();
            }
            return true;
        }


        /// <summary>
        /// Each discovery callback creates and connects a new client for the reported address and
        /// port.
        /// </summary>
        void OnEthSystemDiscovered(EthSystemDiscoverer.SystemInfo systemInfo)
        {
            createEthSystemClient(systemInfo.IPAddress, systemInfo.Port);
        }


        async void staticConnectToDevice()
        {
            await Task.Factory.StartNew(connectToDevices);
        }

        void connectToDevices()
        {
            // Pauses the worker for one second before the first connection attempt.
            System.Threading.Thread.Sleep(1000);

            // A missing Devices element leaves the array null: no devices to connect to.
            foreach (Device settingsDevice in _settings.Devices ?? new Device[0])
            {
                // Catching per device lets the loop go on: Port "abc" makes int.Parse throw,
                // raises OnPosError, and the next device is still tried.
                try
                {
                    if (settingsDevice.IsValid())
                        createEthSystemClient(IPAddress.Parse(settingsDevice.Ip), int.Parse(settingsDevice.Port));
                }
                catch (Exception ex)
                {
                    CSU.Call(this, OnPosError, new PosErrorEventArgs(ex));
                }
            }
        }

        void createEthSystemClient(IPAddress ip, int port)
        {
            // All handlers are attached before Connect so that events raised while connecting are
            // forwarded.
            var dataManSystem = new DataManEthSystem(ip, port);
            dataManSystem.OnConnected += (message) =>
            {
                addLog("DataMan client connected: " + message, PluginLogger.logType.Info);
                CSU.Call(this, OnConnected);
            };
            dataManSystem.OnDisconnected += (message) =>
            {
                addLog("DataMan client disconnected: " + message, PluginLogger.logType.Info);
                CSU.Call(this, OnDisconnected);
            };
            dataManSystem.OnPosError += (sender, args) =>
            {
                CSU.Call(this, OnPosError, args);
            };
            dataManSystem.OnDataReady += (sender, args) =>
            {
                if (OnDataReady != null)
                    CSU.Call(this, OnDataReady, args);
            };
            dataManSystem.OnSaveImage += (data, imageId) =>
            {
                var image = ImageArrivedEventArgs.GetImageFromImageBytes(data);
                // The file name comes from the client's image id, e.g. id 42 gives
                // BAD_READ_42.jpeg in the configured folder.
                var filepath = Path.Combine(_settings.SaveImagePathOnBadResults, string.Format("BAD_READ_{0}.jpeg", imageId));

                try
                {
                    image.Save(filepath, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
                catch (Exception ex)
                {
                    CSU.Call(this, OnPosError, new PosErrorEventArgs(ex));
                }
                finally
                {
                    // Runs whether or not the save succeeded, so a failed write still releases the
                    // decoded image.
                    image.Dispose();
                }
            };
            dataManSystem.OnLog += (message) =>
            {
                addLog(message, PluginLogger.logType.Info);
            };
            dataManSystem.Connect();

            // Reached only if Connect returns; a client whose Connect throws is never tracked.
            m_dataManClients.Add(dataManSystem);
        }

        public void Stop()
        {
        }


        public string GetPluginType()
        {
            return "DataManPlugin";
        }

        public string GetFullDescription()
        {
            return "DataManPlugin";
        }

        /// <summary>
        /// The discoverer is released first and then cleared, so a repeated call skips it.
        /// </summary>
        public void Dispose()
        {
            if (m_ethSystemDiscoverer != null)
            {
                m_ethSystemDiscoverer.Dispose();
                m_ethSystemDiscoverer = null;
            }

            m_dataManClients.ForEach(o => o.Dispose());

            if (null != _logger)
                _logger.Dispose();
        }

        /// <summary>
        /// The message goes to the private logger, when one exists, whatever its type; Error
        /// messages also raise OnPosError.
        /// </summary>
        private void addLog(string message, PluginLogger.logType type)
        {
            if (null != _logger)
                _logger.Log(message);

            if (type == PluginLogger.logType.Error)
                CSU.Call(this, OnPosError, new PosErrorEventArgs(new Exception(message)));
        }


    }
}
