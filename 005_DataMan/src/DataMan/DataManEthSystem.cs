/*
 * Connects to a Cognex DataMan reader over Ethernet, keeps the connection alive and turns the
 * reader's results into events. Connect builds the connector, the system and a ResultCollector,
 * wires their events, then starts a background loop that keeps calling Connect until the state is
 * Ready or Connected. A disconnect raises OnDisconnected and starts that loop again. Each
 * completed result is processed on a thread-pool task. Its XML parts are parsed and raised through
 * OnDataReady, and the image ids of non-good reads are queued so that the matching image part is
 * passed to OnSaveImage once. Exceptions from parsing and processing are reported through
 * OnPosError.
 */
using Cognex.DataMan.SDK;
using Cognex.DataMan.SDK.Utils;
using ForwardContracts;
using System;
using System.Net;
using System.Xml;
using System.Collections.Generic;

namespace DataMan
{
    internal class DataManEthSystem : IDisposable
    {
        public delegate void DataManEventHandler(string message);
        public delegate void DataManEventSaveImage(byte[] data, string imageId);

        #region public events
        public event DataManEventHandler OnConnected;
        public event DataManEventHandler OnDisconnected;
        public event DataManEventHandler OnLog;
        /// <summary>
        /// This is a plain delegate field, not an event, so outside code can assign or invoke it
        /// directly. processImage calls it with the image bytes and the id.
        /// </summary>
        public DataManEventSaveImage OnSaveImage;
        #endregion

        private IPAddress _ip { get; set; }
        private int _port { get; set; }
        private readonly string ETH_LOGIN_DEFAULT = "admin";
        /// <summary>
        /// The status element text must equal this exactly. Any other status is treated as a bad
        /// read.
        /// </summary>
        private readonly string GOOD_STATUS = "GOOD READ";
        /// <summary>
        /// These two types match the two cases that processResult handles. They are also re-applied
        /// after every successful Connect.
        /// </summary>
        private ResultTypes REQUESTED_RESULT_TYPES = ResultTypes.ReadXml | ResultTypes.Image;

        private DataManSystem _system = null;
        private EthSystemConnector _conn = null;
        private ResultCollector _results = null;
        /// <summary>
        /// Holds the image ids of non-good reads that are waiting for their image part. It is
        /// touched from concurrent thread-pool tasks, so every access locks on the list itself.
        /// </summary>
        private List<string> _badReadIdsForSaveImage = new List<string>();
        #region events
        public event EventHandler<DataReadyEventArgs> OnDataReady;
        public event EventHandler<PosErrorEventArgs> OnPosError;
        #endregion


        public DataManEthSystem(IPAddress ip, int port)
        {
            _ip = ip;
            _port = port;
        }

        #region public methods
        /// <summary>
        /// Establishes a connection with a reader
        /// </summary>
        public void Connect()
        {
            createEthSystemConnector();
        }
        #endregion

        #region private methods
        private void createEthSystemConnector()
        {
            _conn = new EthSystemConnector(_ip, _port);
            _conn.UserName = ETH_LOGIN_DEFAULT;
            _conn.Password = string.Empty;

            _system = new DataManSystem(_conn);
            _system.DefaultTimeout = 5000; // 5 [Sec]

            _system.SystemConnected += OnSystemConnected;
            _system.SystemDisconnected += OnSystemDisconnected;
            //---
            string log = string.Format("Trying to connect to a device(ethernet): {0}:{1}", _ip, _port);
            OnLog(log);

            // The collector is created and subscribed before systemConnect starts, so it is in
            // place when the first results arrive.
            _results = new ResultCollector(_system, REQUESTED_RESULT_TYPES);
            _results.ComplexResultCompleted += Results_ComplexResultCompleted;
            _results.SimpleResultDropped += Results_SimpleResultDropped;

            _system.SetKeepAliveOptions(true, 3000, 1000);

            //Первое подключение
            systemConnect();
        }

        /// <summary>
        /// Parts of any other type are ignored. An exception in one part stops the remaining parts
        /// of that result and is reported through OnPosError.
        /// </summary>
        private void processResult(ComplexResult complexResult)
        {
            try
            {
                foreach (SimpleResult result in complexResult.SimpleResults)
                {
                    switch (result.Id.Type)
                    {
                        case ResultTypes.ReadXml:
                            processXml(result);
                            break;
                        case ResultTypes.Image:
                            processImage(result);
                            break;
                    }
                }
            }
            catch(Exception e) { OnPosError(this, new PosErrorEventArgs(e)); };
        }

        private void processXml(SimpleResult result)
        {
            DataManResponse data = GetReadStringFromResultXml(result.GetDataAsString());
            if (data.ValidData())
            {
                // The id is queued before the image part is looked up. Because parts are handled
                // in order, an image is saved only if its XML part was processed earlier.
                if (!data.goodStatus)
                {
                    lock (_badReadIdsForSaveImage)
                    {
                        _badReadIdsForSaveImage.Add(data.ImageId);
                    }
                }

                OnDataReady(this, new DataReadyEventArgs(data.generatorId, data.text));
            }
        }

        private void processImage(SimpleResult result)
        {
            int itemIndex;

            lock (_badReadIdsForSaveImage)
            {
                // The string form of the image part's id must equal the image_id attribute text
                // taken from the XML.
                itemIndex = _badReadIdsForSaveImage.FindIndex(item => item == result.Id.Id.ToString());
                if (itemIndex >= 0)
                {
                    OnSaveImage(result.Data, result.Id.Id.ToString());
                    // Removing the id limits each queued id to one OnSaveImage call. An id whose
                    // image never arrives stays in the list.
                    _badReadIdsForSaveImage.RemoveAt(itemIndex);
                }
            }
        }

        private void OnSystemConnected(object sender, EventArgs args)
        {
            OnConnected(clientName());
        }

        private void OnSystemDisconnected(object sender, EventArgs args)
        {
            OnDisconnected(clientName());
            OnLog(string.Format("Start recconect to device:{0}", clientName()));
            systemConnect();
        }

        /// <summary>
        /// The work moves off the SDK's event thread onto the thread pool. Several results can
        /// therefore be processed at the same time, which is why the id list is locked.
        /// </summary>
        private async void Results_ComplexResultCompleted(object sender, ComplexResult e)
        {
            await System.Threading.Tasks.Task.Factory.StartNew(() => processResult(e));
        }

        private void Results_SimpleResultDropped(object sender, SimpleResult e)
        {
            OnLog(string.Format("Dropped data:{0}", e.GetDataAsString()));
        }

        /// <summary>
        /// connect runs on a thread-pool task, so this returns to the caller at once, both at
        /// start-up and from the disconnect handler.
        /// </summary>
        private async void systemConnect()
        {
            await System.Threading.Tasks.Task.Factory.StartNew(() => connect());
        }

        /// <summary>
        /// Loops until the state is Ready or Connected. An exception from Connect, or any other
        /// state, makes the loop run again at once. A failure of SetResultTypes is reported but
        /// does not stop the loop.
        /// </summary>
        private void connect()
        {
            while (true)
            {
                try
                {
                    if (_system.State == ConnectionState.Disconnected)
                    {
                        _system.Connect();
                        try
                        {
                            _system.SetResultTypes(REQUESTED_RESULT_TYPES);
                        }
                        catch(Exception e) { OnPosError(this, new PosErrorEventArgs(e)); };
                        // The loop re-reads the state instead of assuming that Connect succeeded.
                        continue;
                    }

                    if (_system.State == ConnectionState.Ready || 
                        _system.State == ConnectionState.Connected)
                    {
                        break;
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Holds the fields parsed from one XML result. goodStatus stays false unless the status
        /// equals GOOD_STATUS.
        /// </summary>
        private class DataManResponse
        {
            public DataManResponse()
            {
                goodStatus = false;
            }

            public string text { get; set; }
            public string generatorId { get; set; }
            public bool goodStatus { get; set; }
            public string ImageId { get; set; }

            public bool ValidData()
            {
                return !string.IsNullOrEmpty(text) || !string.IsNullOrEmpty(generatorId);
            }
        }

        private DataManResponse GetReadStringFromResultXml(string resultXml)
        {
            DataManResponse result = new DataManResponse();

            try
            {
                XmlDocument xdoc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the XML are not
                // fetched.
                xdoc.XmlResolver = null;
                xdoc.LoadXml(resultXml);

                XmlNode general = xdoc.SelectSingleNode("result/general");
                if (general != null)
                {
                    XmlNode fullString = general.SelectSingleNode("full_string");
                    XmlAttribute attrib = fullString.Attributes["encoding"];

                    // Only a base64-encoded full_string is handled. Any other encoding leaves the
                    // response empty, so ValidData returns false and no event is raised.
                    if ((attrib != null) &&
                        (attrib.InnerText == "base64"))
                    {
                        string status = general.SelectSingleNode("status").InnerText;
                        if (!string.IsNullOrEmpty(status))
                        {
                            // Decoding happens for bad reads too, so invalid base64 throws and is
                            // reported even when the text is not used.
                            byte[] rawMessage = Convert.FromBase64String(fullString.InnerText);
                            bool goodRead = status == GOOD_STATUS;

                            result.ImageId = xdoc.SelectSingleNode("result").Attributes["image_id"].Value;
                            result.generatorId = general.SelectSingleNode("generator").InnerText;

                            result.goodStatus = status == GOOD_STATUS;
                            
                            // Example: status "GOOD READ" gives "barcode_GOOD:" followed by the
                            // decoded text and "\r\n". A status "NO READ" with image_id "17" gives
                            // "barcode_NO:17\r\n".
                            string data = goodRead ? System.Text.Encoding.UTF8.GetString(rawMessage)
                                : result.ImageId;
                            result.text = string.Format("barcode_{0}:{1}", displayStatus(status), data + "\r\n");
                        }
                    }
                }
            }
            catch(Exception e) { OnPosError(this, new PosErrorEventArgs(e)); }

            return result;
        }

        /// <summary>
        /// Each field is nulled after disposal, so calling Dispose again does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_system != null)
            {
                _system.Dispose();
                _system = null;
            }
            if (_results != null)
            {
                _results.Dispose();
                _results = null;
            }
            if (_conn != null)
            {
                _conn.Dispose();
                _conn = null;
            }
        }

        private string clientName()
        {
            return string.Format("{0}:{1}", _ip, _port);
        }

        /// <summary>
        /// Returns the text before the first space, so "GOOD READ" becomes "GOOD". With no space,
        /// or a space at index 0, the whole status is returned.
        /// </summary>
        private string displayStatus(string status)
        {
            try
            {
                int spaceIndex = status.IndexOf(" ");
                if (spaceIndex > 0)
                {
                    return status.Substring(0, spaceIndex);
                }
            }
            catch (Exception) { }

            return status;
        }
        #endregion
    }
}
