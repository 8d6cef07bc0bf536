using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using ForwardContracts;
using DRAREREX.Misc;
using DRAREREX.Serialization;
using JSON.Namespace;
using OFDPlatformPlugin.OFDData.KKTResponse;
using OFDPlatformPlugin.OFDData.ReceiptsResponse;
using PluginLogger;

namespace OFDPlatformPlugin
{
    /// <summary>
    /// Методы плагина
    /// </summary>
    class OFDPlugin : IAutonomousPosPlugin
    {
        private const string TRANSACTION_BLOCK = "TransactionBlock";
        private const string FUNCTION_NUMBER = "FunctionNumber";

        private const string FUNCTION_OPEN_CHECK = "1";
        private const string FUNCTION_ADD_VALUE_CHECK = "2";
        private const string FUNCTION_CLOSE_CHECK = "3";

        /// <summary>
        /// Http клиент для обмена данными с сервером
        /// </summary>
        private OFDHttpClient m_ofdClient;
        /// <summary>
        /// Настройки плагина
        /// </summary>
        private OFDSettings m_settings;
        /// <summary>
        /// Данные о организации
        /// </summary>
        private KKTSData m_kktsData;
        /// <summary>
        /// Таймер для получений пользовательских данных
        /// </summary>
        private Timer m_timer;
        /// <summary>
        /// Текущее состояние
        /// </summary>
        private Boolean m_connected;
        /// <summary>
        /// Set by Stop, so a poll still running does not arm the timer again
        /// </summary>
        private Boolean m_stopped;
        /// <summary>
        /// Логгер
        /// </summary>
        private PLogger m_logger;

        private EventHandler m_OnConnected;
        private EventHandler m_OnDisconnected;
        private EventHandler<DataReadyEventArgs> m_OnDataReady;
        private EventHandler<PosErrorEventArgs> m_OnPosError;

        /// <summary>
        /// Событие, сигнализирующее, что подключение к плагину произошло успешно
        /// </summary>
        public event EventHandler OnConnected
        {
            add { m_OnConnected += value; }
            remove { m_OnConnected -= value; }
        }
        
        /// <summary>
        /// Событие, сигнализирующее, что произошел сбой на стороне плагина
        /// </summary>
        public event EventHandler OnDisconnected
        {
            add { m_OnDisconnected += value; }
            remove { m_OnDisconnected -= value; }
        }
        
        /// <summary>
        /// Событие отправки данных приложению
        /// </summary>
        public event EventHandler<DataReadyEventArgs> OnDataReady
        {
            add { m_OnDataReady += value; }
            remove { m_OnDataReady -= value; }
        }
        
        /// <summary>
        /// Событие вызывается при возникновении ошибки в плагине
        /// </summary>
        public event EventHandler<PosErrorEventArgs> OnPosError
        {
            add { this.m_OnPosError += value; }
            remove { this.m_OnPosError -= value; }
        }

        #region implementation of IAutonomousPosPlugin
        public OFDPlugin() { }

        /// <summary>
        /// Returns false with errorMessage set when the settings XML does not deserialize; the
        /// client and timer are created only on success.
        /// </summary>
        public bool Setup(string settings, bool privateLog, ref string errorMessage)
        {
            m_settings = new XmlStringSerializer<OFDSettings>(settings).Deserialize();


            if (m_settings != null)
            {
                m_ofdClient = new OFDHttpClient(m_settings.BaseUrl, m_settings.Token);
                m_ofdClient.onEventLog += addLog;
                m_timer = new Timer(onCheckReceipts);
            }
            else
            {
                errorMessage = "Invalid settings: " + settings;
                return false;
            }

            if (privateLog)
            {
                // The plugin type name becomes the log sub-folder name.
                m_logger = new PLogger(GetPluginType());
            }
            
            return true;
        }

        public bool Start()
        {
            // Stops any running cycle and raises OnDisconnected when connected, so a restart
            // always connects again.
            Stop();
            m_stopped = false;

            // The period of -1 makes the timer fire once; onCheckReceipts re-arms it after each
            // run, so runs never overlap.
            m_timer.Change(m_settings.RequestInterval, -1);
            return true;
        }

        public void Stop()
        {
            lock (m_timer)
            {
                m_stopped = true;
                m_timer.Change(-1, -1);
            }
            disconnected();
        }

        public string GetPluginType()
        {
            return "OFDPlatform";
        }

        public string GetFullDescription()
        {
            return "Implementation of the OFD protocol for REST";
        }
        #endregion

        #region implementation of IDisposable
        /// <summary>
        /// The timer is not disposed here, so callbacks may still fire after Dispose unless Stop
        /// was called first.
        /// </summary>
        public void Dispose()
        {
            if (m_logger != null)
            {
                m_logger.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// Получить данные о юр лице с которым работает плагин
        /// </summary>
        /// <returns></returns>
        private Boolean isClientKKTS()
        {
            // The organisation's registers are fetched once per connection; a later change to them
            // is seen only after Stop and Start.
            if (m_connected)
            {
                return true;
            }

            if (m_ofdClient != null)
            {
                try
                {
                    String kktsJson = m_ofdClient.GetKKTS();
                    m_kktsData = kktsJson.FromJson<KKTSData>();

                    // Any null level in the response throws here and is reported through
                    // OnPosError; zero branches simply leaves the plugin disconnected.
                    if (m_kktsData.kktList.orgBranches.Length > 0)
                    {
                        connected();
                        addLog("List kkts organization: " + kktsJson);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    onError(new Exception("Incorrect organization kkts obtaining process: " + ex.Message));
                }
            }
            return false;
        }

        /// <summary>
        /// Получение пользовательских данных
        /// </summary>
        /// <param name="state"></param>
        private void onCheckReceipts(object state)
        {
            try
            {
                if (isClientKKTS())
                {
                    // Flattens registers held directly on each top-level branch and on its direct
                    // sub-branches; deeper nesting is not visited.
                    var allKKTs = m_kktsData.kktList.orgBranches.SelectMany(fLevel => fLevel.branches.SelectMany(branch => branch.kkts).Concat(fLevel.kkts));

                    foreach (var curKkt in allKKTs)
                    {
                        // Each register is handled on a thread-pool task, so the timer is re-armed
                        // before receipts are processed and blocks from different registers can
                        // interleave.
                        process(curKkt);
                    }
                }
            }
            catch (Exception ex)
            {
                onError(ex);
            }

            // Runs after errors too, so polling continues after a failed cycle, until Stop.
            lock (m_timer)
            {
                if (!m_stopped)
                    m_timer.Change(m_settings.RequestInterval, -1);
            }
        }

        /// <summary>
        /// Получить данные о чеках для кктс
        /// </summary>
        /// <param name="kkt"></param>
        private void process(Kkt kkt)
        {
            Task.Run(() => getReceiptsOfKKT(kkt));
        }

        /// <summary>
        /// Производит обработку одного ккт
        /// </summary>
        /// <param name="curKkt">Данные о чеках по кктс</param>
        private void getReceiptsOfKKT(Kkt curKkt)
        {
            try
            {
                // Requests receipts for the current UTC moment on every poll.
                String receiptsJson = m_ofdClient.GetReceipts(curKkt.kktRegNumber, DateTime.UtcNow);
                var receiptData = receiptsJson.FromJson<ReceiptData>();

                // For each receipt the order open, items, close is sent, and the host relies on it
                // to build one check.
                foreach (var receipt in receiptData.receipts)
                {
                    sendEvent(receipt, FUNCTION_OPEN_CHECK, receipt.kktRegId);
                    foreach (var item in receipt.items)
                    {
                        sendEvent(item, FUNCTION_ADD_VALUE_CHECK, receipt.kktRegId);
                    }
                    sendEndReceiptEvent(receipt.rqId.ToString(), receipt.kktRegId);
                }
            }
            catch (Exception ex)
            {
                onError(new Exception("Error processing receipts: " + ex.Message));
            }
        }

        /// <summary>
        /// Отправка данных в приложение
        /// </summary>
        /// <param name="obj">Отправляемый объект</param>
        /// <param name="funcNumber">Тип объекта</param>        
        /// <param name="kktId">Ккт id</param>
        private void sendEvent(Object obj, String funcNumber, String kktId)
        {
            XmlDocument xml = new XmlDocument();
            dataToXml(xml, obj);
            addAdditionalElement(xml, FUNCTION_NUMBER, funcNumber);

            // Throws when no handler is attached to OnDataReady; the exception ends processing of
            // this register.
            m_OnDataReady(this, new DataReadyEventArgs(kktId.ToString(), xml, null));
        }

        /// <summary>
        /// Преобразование объекта в XML строку
        /// </summary>
        /// <param name="document">XML документ</param>
        /// <param name="obj">Объект</param>
        private void dataToXml(XmlDocument document, object obj)
        {
            try
            {
                // The writer must be disposed before DocumentElement is read, or the appended
                // nodes are not yet in the document.
                using (var writer = document.CreateNavigator().AppendChild())
                {
                    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                    // The empty prefix mapping stops the xsi and xsd namespace declarations from
                    // appearing on the root.
                    ns.Add("", "");

                    XmlSerializer serializer = new XmlSerializer(obj.GetType());
                    serializer.Serialize(writer, obj, ns);
                }
            }
            catch (Exception ex)
            {
                onError(new Exception("Error serialize object" + ex.Message));
            }
        }

        /// <summary>
        /// Добавить дополнительную ноду
        /// </summary>
        /// <param name="xml">Xml документ</param>
        /// <param name="nameElement">Имя ноды</param>
        /// <param name="valueElement">Значение ноды</param>
        private void addAdditionalElement(XmlDocument xml, String nameElement, String valueElement)
        {
            XmlElement element = xml.CreateElement(nameElement);
            element.InnerText = valueElement;

            // Relies on dataToXml having produced a root element; after a serialization error
            // DocumentElement is null and this throws.
            xml.DocumentElement.AppendChild(element);
        }

        /// <summary>
        /// Отправка сообщения о закрытии чека
        /// </summary>
        /// <param name="rqId">Id чека, который закрывается</param>
        /// <param name="kktId">Ккт id</param>
        private void sendEndReceiptEvent(string rqId, String kktId)
        {
            XmlDocument xml = new XmlDocument();
            // Same root name as the XmlRoot of Receipt and Item, so the host sees one block format
            // for every step.
            xml.AppendChild(xml.CreateElement(TRANSACTION_BLOCK));
            addAdditionalElement(xml, FUNCTION_NUMBER, FUNCTION_CLOSE_CHECK);
            addAdditionalElement(xml, "rqId", rqId);
            addAdditionalElement(xml, "kktRegId", kktId);

            m_OnDataReady(this, new DataReadyEventArgs(kktId, xml, null));
        }

        /// <summary>
        /// Обработка состояния подключения для клиента
        /// </summary>
        private void connected()
        {
            // Raises the event only on a state change, so repeated calls raise it once.
            if (!m_connected)
            {
                m_connected = true;
                CSU.Call(this, m_OnConnected);
            }
        }
        
        /// <summary>
        /// Обработка состояния отключения для клиента
        /// </summary>
        private void disconnected()
        {
            if (m_connected)
            {
                m_connected = false;
                CSU.Call(this, m_OnDisconnected);
            }
        }
        
        /// <summary>
        /// Обработка событий ошибки для клиента
        /// </summary>
        /// <param name="ex">Ошибка</param>
        private void onError(Exception ex)
        {
            // PosErrorEventArgs is created even with no handler; errors are not written to the
            // private log.
            CSU.Call(this, m_OnPosError, new PosErrorEventArgs(ex));
        }

        /// <summary>
        /// Добавить сообщение в логгер
        /// </summary>
        /// <param name="message">Сообщение</param>
        private void addLog(String message)
        {
            if (m_logger != null)
            {
                m_logger.Log(message);
            }
        }
    }
}
