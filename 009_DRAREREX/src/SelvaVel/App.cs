/*
 * Polls a purchases endpoint on a timer and turns each purchase in the reply into an XML
 * transaction raised through OnDataReady. Setup reads the XML settings and builds the HTTP client.
 * Start arms a one-shot timer whose callback posts a JSON date window, parses the reply and
 * re-arms the timer. m_timer also serves as the lock that keeps m_stopped and the re-arming
 * consistent with Stop. Setup must succeed before Start, because both Start and the callback read
 * m_settings and m_HttpClient.
 */
using ForwardContracts;
using DRAREREX.Serialization;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.Xml.Xsl;

using PluginLogger;
using HttpHelper;
using PluginPathHelper;
using JSON.Namespace;

namespace SelvaVel
{
    static class GALLEDEXUrlApi
    {
        static public string GetUrlPurchases()
        {
            return "get-purchases";
        }

        static public string GetParamPurchases(string dateFrom, string dateTo)
        {
             return string.Format("data_from={0}&date_to={1}", "2021-06-09 00:00:00", "2021-06-09 12:00:00");
        }
    }

    /// <summary>
    /// Настройки.
    /// </summary>
    public class SelvaVelSettings
    {
        public string BaseUrl;
        public string Token;
        public int RequestInterval;

        public bool UseTimeInReceipt;
    }

    public class ListReceipt
    {
        public string purchase_id { get; set; }
        public string external_purchase_id { get; set; }
        public double payment_amount { get; set; }
        public string purchase_datetime { get; set; }
        public string sale_point_id { get; set; }
        public string sale_point_name { get; set; }
    }

    public class GalledexResponseStruct
    {
        public bool success { get; set; }
        public ListReceipt [] list { get; set; }
        public string  logger { get; set; }
    }

    /// <summary>
    /// Плагин.
    /// </summary>
    public class SelvaVelClass : IAutonomousPosPlugin, IDisposable
    {
        const string TIME_ISO = "yyyy'-'MM'-'dd' 'HH':'mm':'ss";

        public class PostParam
        {                       
            public string date_from { get; set; }
            public string date_to { get; set; }
            public bool with_noauth_purchase { get; set; }
        }

        /// <summary>
        /// The timer is created with no due time, so no poll runs until Start arms it.
        /// </summary>
        public SelvaVelClass()
        {
            m_timer = new Timer(sendRequestGetPurchases);
        }

        public event EventHandler<DataReadyEventArgs> OnDataReady;
        public event EventHandler<ResponseEventArgs> OnResponse;
        public event EventHandler<PosErrorEventArgs> OnPosError;
        public event EventHandler OnConnected;
        public event EventHandler OnDisconnected;


        public string GetPluginType()
        {
            return "SelvaVel";
        }

        public string GetFullDescription()
        {
            return "SelvaVel";
        }

        /// <summary>
        /// Returns false, with the raw settings text in errorMessage, when the XML yields no
        /// settings object. Deserialization errors go to the serializer's OnError, which nothing
        /// here subscribes to, so this method sees only the null result.
        /// </summary>
        public bool Setup(string settings, bool privateLog, ref string errorMessage)
        {
            //deserialize plugin settings from xml
            m_settings = new XmlStringSerializer<SelvaVelSettings>(settings).Deserialize();
            if (m_settings != null)
            {
                // The timeout is fixed at 5000 ms, so SimpleHttpRequester's 10000 ms default never
                // applies here. Token is sent unchanged as the Authorization header.
                m_HttpClient = new SimpleHttpRequester(new HttpBaseParams()
                {
                    baseUrl = m_settings.BaseUrl,
                    timeout = 5000,
                    additionalHeaders = new Dictionary<string, string>()
                    {
                        { "Authorization", m_settings.Token }
                    },
                });

                // addLog drops these log lines unless privateLog created a logger below.
                m_HttpClient.onEventLog += addLog;
            }
            else
            {
                errorMessage = "Invalid settings: " + settings;
                return false;
            }

            if (privateLog)
                m_logger = new PLogger(GetPluginType());
            return true;
        }

        public bool Start()
        {
            // Stopping first cancels any pending poll and raises OnDisconnected if the plugin was
            // connected, so a second Start restarts the schedule with a fresh interval.
            Stop();
            m_stopped = false;
            // One-shot timer: the period is Infinite and each callback re-arms it, so polls never
            // overlap.
            m_timer.Change(m_settings.RequestInterval, Timeout.Infinite);
            return true;
        }

        public void Stop()
        {
            // Disarms the timer; a callback already running still finishes but does not re-arm it.
            lock (m_timer)
            {
                m_stopped = true;
                m_timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            disconnected();
        }

        private void sendRequestGetPurchases(object state)
        {
            // Captured before the request is sent, so the next window starts at this instant.
            DateTime dateTo = DateTime.UtcNow;


            // Both ends of the window are UTC instants formatted in local time with TIME_ISO.
            string response = m_HttpClient.SendRequest(GALLEDEXUrlApi.GetUrlPurchases(), new RequestParams()
            {
                method = "POST",
                contentType = "application/json",
                parameters = (new PostParam()
                {
                     date_from = m_dateFrom.ToLocalTime().ToString(TIME_ISO),
                     date_to = dateTo.ToLocalTime().ToString(TIME_ISO),
                     with_noauth_purchase = true
                }).ToJson()
            });



            // The window moves forward only when the request got a reply, so a failed poll's
            // interval is requested again with the next one.
            if (!string.IsNullOrEmpty(response))
                m_dateFrom = dateTo;
            // Runs after every poll, whatever the reply was. The m_connected guard makes
            // OnConnected fire only on the first poll since the last disconnect.
            connected();
            processResponse(response);
            lock (m_timer)
            {
                // Re-arming under the same lock that Stop takes means a Stop arriving during the
                // request wins: m_stopped is seen as set and the timer stays off.
                if (!m_stopped)
                    m_timer.Change(m_settings.RequestInterval, Timeout.Infinite);
            }
        }

        const string XSLT = "SelvaVel.xslt";
        const string TIMESTAMP = "TransactionTimestamp";
        const string TIME_FORMAT = "yyyy-MM-ddTHH:mm:ss.fff";
        readonly int FUNCTION_NUMBER = 1;
        readonly string FUNCTION_NAME = "Purchase";

        XslCompiledTransform m_transform = new XslCompiledTransform();

        private void processResponse(string response)
        {
            try
            {
                //Deserialize content
                GalledexResponseStruct _result = JSONHelper.FromJson<GalledexResponseStruct>(response);

                //Create transaction block
                foreach (var item in _result.list)
                {
                    var transaction = new TransactionBlock(FUNCTION_NUMBER, FUNCTION_NAME);

                    transaction.AddValue("purchase_id", item.purchase_id);
                    transaction.AddValue("external_purchase_id", item.external_purchase_id);
                    // double.ToString() uses the current culture, so the decimal separator follows
                    // the machine's settings.
                    transaction.AddValue("payment_amount", item.payment_amount.ToString());
                    transaction.AddValue("purchase_datetime", item.purchase_datetime);
                    transaction.AddValue("sale_point_id", item.sale_point_id);
                    transaction.AddValue("sale_point_name", item.sale_point_name);



                    // Defaults to the current local time. With UseTimeInReceipt the value is
                    // parsed from purchase_datetime instead, and a string that cannot be parsed
                    // ends the remaining items through the catch below.
                    var time = DateTime.Now.ToString(TIME_FORMAT);
                    if (m_settings.UseTimeInReceipt)
                    {
                        time = DateTime.Parse(item.purchase_datetime).ToString(TIME_FORMAT);
                    }

                    transaction.AddValue(TIMESTAMP, time);
                    // Each block is raised as soon as it is built, so subscribers still receive
                    // earlier purchases when a later one fails.
                    OnDataReady(this, new DataReadyEventArgs("*", transaction.Xml, null));
                }
            }
            catch (Exception ex)
            {
                // Any failure, from JSON parsing to a throwing subscriber, stops processing of
                // this reply and is reported as a single OnPosError.
                onError(new Exception("Error parsing xml response: " + ex.Message));
            }
        }

        private void addLog(string message)
        {
            if (m_logger != null)
                m_logger.Log(message);
        }

        /// <summary>
        /// Releases only the logger. The timer keeps its schedule until Stop is called.
        /// </summary>
        public void Dispose()
        {
            if (m_logger != null)
                m_logger.Dispose();
        }

        private void connected()
        {
            if (!m_connected)
            {
                m_connected = true;
                DRAREREX.Misc.CSU.Call(this, OnConnected);
            }
        }

        private void disconnected()
        {
            if (m_connected)
            {
                m_connected = false;
                DRAREREX.Misc.CSU.Call(this, OnDisconnected);
            }
        }

        private void onError(Exception ex)
        {
            DRAREREX.Misc.CSU.Call(this, OnPosError, new PosErrorEventArgs(ex));
        }

        #region .Private members.

        /// <summary>
        /// Set when the object is created, so the first poll covers the span from creation up to
        /// that poll.
        /// </summary>
        private DateTime m_dateFrom = DateTime.UtcNow;

        private SelvaVelSettings m_settings;

        private SimpleHttpRequester m_HttpClient;
        private Timer m_timer;
        private PLogger m_logger;
        private bool m_connected;
        private bool m_stopped;

        #endregion
    }
}
