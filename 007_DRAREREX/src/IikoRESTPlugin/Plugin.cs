/*
 * Polls a POS REST server and turns its events into one XML document per terminal for the host.
 * Setup reads the settings XML, loads the XSLT and opens a web channel. Start arms a one-shot
 * timer. Each tick runs under a lock on the timer, which Stop also takes. It logs in when there is
 * no token, fetches events from the current revision, and transforms them. Each block for a known
 * terminal gets extra fields and normalized numbers before OnDataReady is raised. Errors go to
 * OnPosError, and a failed tick clears the token so the next tick logs in again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Xml.Xsl;

using DRAREREX.Misc;
using DRAREREX.Serialization;
using ForwardContracts;
using PluginPathHelper;
using System.Security.Cryptography;
using System.Globalization;

namespace IikoRESTPlugin
{
    class Plugin : IAutonomousPosPlugin
    {
        /// <summary>
        /// File name of the stylesheet, looked up in the Transformations folder.
        /// </summary>
        private const string XSLT = "IikoEvents.xslt";
        /// <summary>
        /// File name under which the raw metadata reply is stored in the Temp folder.
        /// </summary>
        private const string METADATA = "IicoMetadata.xml";
        /// <summary>
        /// The quoted separators stay literal whatever the culture. The result has milliseconds and
        /// no time-zone offset.
        /// </summary>
        private const string TIME_ISO = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff";
        /// <summary>
        /// Matches the first revision element anywhere in the events reply.
        /// </summary>
        private const string REVISION_NODE = "//revision";
        private const string TERMINAL_NODE = "terminal";

        private const char NUMBER_SEPARATOR = '.';
        private static readonly CultureInfo NUMBER_CULTURE = CultureInfo.GetCultureInfo("ru-RU");
        /// <summary>
        /// Largest reply, in bytes, that the binding accepts. A larger reply fails the call.
        /// </summary>
        private const long  MAX_MESSAGE_SIZE = 10485760;
        /// <summary>
        /// Twenty seconds, used for the open, close, send and receive timeouts.
        /// </summary>
        private static readonly TimeSpan TIMEOUT = new TimeSpan(0, 0, 20);

        private IIKOSettings _settings;
        private IIikoService _service;
        /// <summary>
        /// Used one-shot and re-armed at the end of each tick, so ticks never overlap. It is also
        /// the lock object shared by Stop and onTimer.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Null or empty means logged out, and checkConnection then logs in.
        /// </summary>
        private string _token;
        private bool _connected;
        /// <summary>
        /// Set by Stop under the lock. A tick that sees it returns without re-arming the timer.
        /// </summary>
        private bool _stopped;
        //Позиция обработки, пока не храню в настройках
        private int _revision;
        private XslCompiledTransform _transform = new XslCompiledTransform();
        /// <summary>
        /// Set when the plugin is created. Every events request sends it as from_time.
        /// </summary>
        private DateTime _receiveTime = DateTime.Now;
        /// <summary>
        /// Ids of terminals that have groupInfo. Blocks for any other terminal are dropped.
        /// </summary>
        private List<string> _terminals = new List<string>();
        /// <summary>
        /// Maps employee id to name. Filled at login, read for userName, and cleared on disconnect.
        /// </summary>
        private readonly Dictionary<string, string> USERS = new Dictionary<string, string>();

        //Список полей, в т.ч. download.xml, у которых необходимо изменить формат с числа с плавающей запятой на целое
        private readonly List<string> CHANGE_FIELD = new List<string> { "orderSumAfterDiscount", "sum", "orderNum", "numGuests", "isBanquet", "session" , "rowCount"
                                                                        ,"success", "receiptsSum"};

        public event EventHandler OnConnected;
        public event EventHandler OnDisconnected;
        public event EventHandler<DataReadyEventArgs> OnDataReady;
        public event EventHandler<PosErrorEventArgs> OnPosError;

        public Plugin()
        {
            // Only registers the callback. Nothing fires until Start calls Change.
            _timer = new Timer(onTimer);
        }

        public bool Setup(string settings, bool privateLog, ref string errorMessage)
        {
            // The settings string is the XML of IIKOSettings. The serializer reports errors only
            // through OnError, which nothing subscribes to here, so null is the only sign of
            // failure.
            _settings = new XmlStringSerializer<IIKOSettings>(settings).Deserialize();
            if(_settings == null)
            {
                errorMessage = "Invalid settings: " + settings;
                return false;
            }

            try
            {
                _transform.Load(Path.Combine(PathHelper.folderTransformations(), XSLT));
            }
            catch(Exception)
            {
                errorMessage = "Cannot load " + XSLT;
                return false;
            }

            // BaseURL must be an absolute URI. It is the base that the contract's UriTemplates are
            // appended to.
            var uri = new Uri(_settings.BaseURL);
            var binding = new WebHttpBinding();
            binding.MaxReceivedMessageSize = MAX_MESSAGE_SIZE;
            binding.OpenTimeout = binding.CloseTimeout = binding.SendTimeout = binding.ReceiveTimeout = TIMEOUT;

            // Turns on transport security only for https, so a plain http BaseURL is used without
            // it.
            if(uri.Scheme == "https")
                binding.Security.Mode = WebHttpSecurityMode.Transport;
            // Requests go to the server directly, bypassing the system proxy.
            binding.UseDefaultWebProxy = false;

            var f = new WebChannelFactory<IIikoService>(binding, uri);
            // One channel is created here and reused by every later call.
            _service = f.CreateChannel();


            return true;
        }

        public bool Start()
        {
            // Stop runs first, so a restart logs out and resets the connection state.
            Stop();
            _stopped = false;
            // The first poll comes after RequestInterval milliseconds. A period of Infinite makes
            // the timer one-shot.
            _timer.Change(_settings.RequestInterval, Timeout.Infinite);
            return true;
        }

        public void Stop()
        {
            // Taking the lock makes Stop wait for a running tick to finish.
            lock(_timer)
            {
                _stopped = true;
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                // Logs out only when a login was marked connected.
                if(_connected)
                    _service.LogOut(_token);
                disconnected();
            }
        }

        public string GetPluginType() { return "IikoREST"; }
        public string GetFullDescription() { return "Implementation of the Iiko protocol for REST"; }
        public void Dispose() { }

        private void onTimer(object state)
        {
            // Stop waits for a running poll, and a poll that was due when Stop ran does nothing.
            lock(_timer)
            {
                if(_stopped)
                    return;
                try
                {
                    if(checkConnection())
                    {
                        // Parsed into an XPathDocument so that the revision lookup and the
                        // transform can both read it.
                        var events = new XPathDocument(_service.GetEvents(_token, _receiveTime.ToString(TIME_ISO), _revision));
                        // If the revision node is missing or not an integer, this keeps the
                        // current revision.
                        int revision = _revision;

                        try
                        {
                            // The next request starts just after the last revision seen, once these
                            // events are delivered; if parsing or delivery fails, _revision stays and
                            // the same events come again.
                            revision = events.CreateNavigator().SelectSingleNode(REVISION_NODE).ValueAsInt + 1;
                        }
                        catch(Exception e)
                        {
                            onError(e);
                        }
                        // The transform output is written into an XmlDocument whose root's
                        // children are the event blocks.
                        var blocks = new XmlDocument();
                        using(var writer = blocks.CreateNavigator().AppendChild())
                            _transform.Transform(events, null, writer);

                        foreach(XmlNode e in blocks.FirstChild.ChildNodes)
                        {
                            var t = e[TERMINAL_NODE];
                            // A block is kept only when it has a terminal child whose text is a
                            // terminal id loaded at login.
                            if(t != null && _terminals.Contains(t.InnerText))
                            {
                                // Each delivered block is copied into its own document, so
                                // handlers never see the other blocks.
                                XmlDocument from = new XmlDocument();
                                //Добавление дополнительных полей
                                addAdditionalChilds(e, blocks);
                                //Изменение формата полей с числом
                                listEditNode(e);

                                from.AppendChild(from.ImportNode(e, true));
                                OnDataReady(this, new DataReadyEventArgs(t.InnerText, from, null));
                            }
                        }
                        _revision = revision;
                    }
                }
                catch(Exception err)
                {
                    // Reports the error, then clears the token and employees, so the next tick
                    // logs in and reloads everything.
                    onError(err);
                    disconnected();
                }
                // Re-armed even after errors, so polling continues until Stop.
                _timer.Change(_settings.RequestInterval, Timeout.Infinite);
            }
        }

        //Добавление новых полей из запроса
        private void addAdditionalChilds(XmlNode node, XmlDocument xml)
        {
            try
            {
                //Добавление waiterid
                XmlElement w = node["waiter"];
                // waiterid copies the waiter element's text.
                if(w != null)
                    addElementAfterElement(xml, node, "waiterid", w.InnerText);

                //Добавление userName
                XmlElement u = node["user"];
                if(u != null)
                    addElementAfterElement(xml, node, "userName", USERS[u.InnerText]);
            }
            catch(Exception err)
            {
                onError(new Exception("Cannot add additional node" + err.Message));
            }
        }

        //Добавление нового поля после определенного
        /*
            Назначение: 
                xml - в каком документе добавляется элемент
                node; - объект типа XmlNode, который представляем собой набор узлов
                nameNewElement; - имя элемента
                valueNewElement) - значение элемента
        */
        private void addElementAfterElement(XmlDocument xml, XmlNode node, string nameNewElement, string valueNewElement)
        {
            // создаем новый элемент
            XmlElement newElement = xml.CreateElement(nameNewElement);
            // добавляем текстовкый элемент
            newElement.InnerText = valueNewElement;
            //добавление элемента в определенный узел
            node.AppendChild(newElement);

        }

        //Проверка необходимости изменения формата поля с числом
        private void listEditNode(XmlNode node)
        {
            try
            {
                // changeValueChilds handles its own parse failures, so this catch only sees other
                // errors.
                foreach(var field in CHANGE_FIELD)
                {
                    changeValueChilds(node, field);
                }
            }
            catch(Exception err)
            {
                onError(err);
            }
        }

        //Изменение формата полей, значения у которых записано в виде числа с плавающей запятой(Например, Касса присылае как на плавав на сумму)
        /*
         * Передаваемые параметры: 
         *    node - объект типа XmlNode, который переменной node
         *    nameField - имя поля для изменеия
         * Назначение:
         *    Если у поля присуствует числовое значение, то формат изменяется на формат без плавающей запятой.
         *    Иначе просто возвращается исходное значение поля без изменения.
         */
        private void changeValueChilds(XmlNode node, string nameField)
        {
            // Takes the first child element with this name. Blocks without the field are left
            // unchanged.
            XmlElement e = node[nameField];

            if(e != null)
            {
                string newValue = string.Empty;
                string strVal = e.InnerText;
                try
                {
                    // Replacing '.' with ',' needs the comma-decimal culture the server's numbers
                    // are read in, whatever the process's; "F" keeps its 2 decimals, e.g. "12.5"
                    // becomes "12,50", then "12.50".
                    newValue = decimal.Parse(strVal.Replace(NUMBER_SEPARATOR, ','), NumberStyles.Any, NUMBER_CULTURE).ToString("F", NUMBER_CULTURE);
                }
                catch(Exception)
                {
                    // Non-numeric text such as "abc" is written back unchanged and reported.
                    newValue = strVal;
#pragma warning disable 252
                    onError(new Exception(string.Format("Error: failed to drop the fractional part. field={0},value={1}", nameField, strVal)));
#pragma warning restore 252
                }
                // Turns the decimal comma back into a dot, so numbers leave with a dot and two
                // decimal places.
                node[nameField].InnerText = newValue.Replace(",", ".");
            }
        }

        private bool checkConnection()
        {
            // Logs in only when there is no token, so most ticks skip straight to the events
            // request.
            if(String.IsNullOrEmpty(_token))
            {
                string passwordHash = string.Empty;
                // The password is sent as the lowercase hex SHA-1 of its UTF-8 bytes: 40
                // characters, two per byte, with a byte of 0x0A giving "0a".
                using(var sha1 = SHA1.Create())
                {
                    foreach(byte b in sha1.ComputeHash(Encoding.UTF8.GetBytes(_settings.Password)))
                        passwordHash += b.ToString("x2");
                }

                // The whole reply body is the token. toString also disposes the reply stream.
                _token = toString(_service.Authorize(_settings.Login, passwordHash));

                if(!string.IsNullOrEmpty(_token))
                {
                    //Сохранение файла метаданных
                    //------ Save metadata -------------
                    using(var m = new MemoryStream())
                    {
                        // Copied into memory because the reply stream is read once, while the data
                        // is used three times below.
                        using(var s = _service.GetMetadata(_token))
                            s.CopyTo(m);
                        // Rewound before each read, because the previous read left the position at
                        // the end.
                        m.Seek(0, SeekOrigin.Begin);
                        // Also creates the Temp folder that the two writers below write into
                        // without checking.
                        saveMetadata(m);

                        // ------ Save function map -------------
                        m.Seek(0, SeekOrigin.Begin);
                        var fm = new XPathDocument(m);
                        saveFunctionMap(fm);
                        saveXmlTitles(fm);
                    }

                    // Both loaders report their own errors, so a failure here does not stop the
                    // login.
                    getTerminals();
                    //Сохранение списка сотрудников в словарь
                    saveEmployees();
                }
                connected();
            }

            // True only when a token is held. Otherwise the tick skips fetching events.
            return !String.IsNullOrEmpty(_token);
        }

        /// <summary>
        /// Получение списка используемых терминалов, без "Финказначейства"
        /// </summary>
        private void getTerminals()
        {
            try
            {
                // Terminals are listed as terminalDto elements inside terminalDtoes containers.
                XPathDocument doc = new XPathDocument(_service.SearchTerminals(_token));

                //Получение списка используемых терминалов, отсеивание Финказначейства, которые без "groupInfo"
                XPathNodeIterator nodesTerminals = doc.CreateNavigator().Select(@"//terminalDtoes");

                while(nodesTerminals.MoveNext())
                {
                    XPathNodeIterator nodesTerminal = nodesTerminals.Current.Select(@"terminalDto");
                    while(nodesTerminal.MoveNext())
                    {
                        // Only terminals that have a groupInfo child are kept.
                        var nodeGroupInfo = nodesTerminal.Current.SelectSingleNode("groupInfo");
                        if(nodeGroupInfo != null)
                        {
                            var nodeId = nodesTerminal.Current.SelectSingleNode("id").Value;
                            if(!string.IsNullOrEmpty(nodeId))
                                _terminals.Add(nodeId);
                        }
                    }
                }
            }
            catch(Exception err)
            {
                onError(new Exception("Cannot get a list of used terminals." + err.Message));
            }
        }

        private void saveEmployees()
        {
            try
            {
                XPathDocument doc = new XPathDocument(_service.GetEmployees(_token));
                XPathNodeIterator nodesEmployees = doc.CreateNavigator().Select("//employees");

                while(nodesEmployees.MoveNext())
                {
                    XPathNodeIterator nodesEmployee = nodesEmployees.Current.Select(@"employee");
                    while(nodesEmployee.MoveNext())
                    {
                        var nodeId = nodesEmployee.Current.SelectSingleNode("id").Value;
                        var nodeName = nodesEmployee.Current.SelectSingleNode("name").Value;

                        // Entries without an id or a name are skipped. A repeated id makes Add
                        // throw, which ends loading, and the catch reports it.
                        if(!string.IsNullOrEmpty(nodeId) && !string.IsNullOrEmpty(nodeName))
                        {
                            USERS.Add(nodeId, nodeName);
                        }
                    }
                }
            }
            catch(Exception err)
            {
                onError(new Exception("Cannot get a list of Employees." + err.Message));
            }
        }

        private void saveMetadata(Stream stream)
        {
            // Does nothing if the folder already exists.
            Directory.CreateDirectory(PathHelper.folderTemp());
            using(Stream file = File.Create(Path.Combine(PathHelper.folderTemp(), METADATA)))
                stream.CopyTo(file);
        }

        private void saveFunctionMap(XPathDocument doc)
        {
            var sb = new StringBuilder();
            genFunctions(
                doc,
                (funcNum, funcId, funcName) =>
                {
                    // One line per event type, with the type id as name, its display name as
                    // description and its number as content.
                    sb.AppendLine(string.Format("    <Function name=\"{0}\" description=\"{1}\">{2}</Function>", funcId, funcName, funcNum));
                },
                null,
                null
                );

            // Overwritten at every login.
            System.IO.File.WriteAllText(Path.Combine(PathHelper.folderTemp(), "FunctionMap.txt"), sb.ToString());
        }

        private void saveXmlTitles(XPathDocument doc)
        {
            var sb = new StringBuilder();
            var functionNames = new StringBuilder();

            // Collects a separate [FUNCTIONNAME] section, appended after all the per-function
            // blocks.
            functionNames.AppendLine("[FUNCTIONNAME]");

            genFunctions(
                doc,
                (funcNum, funcId, funcName) =>
                {
                    sb.AppendLine(string.Format("[{0}]", funcNum));
                    sb.AppendLine(funcName);
                }, (attrId, attrName) =>
                {
                    // One line per attribute, with the name first and the id in angle brackets.
                    sb.AppendLine(string.Format(" {0}: <{1}>", attrName, attrId));
                }, (funcNum, funcId, funcName) =>
                {
                    // A blank line closes the function's block, and its number and name go into
                    // the name section.
                    sb.AppendLine();
                    functionNames.AppendLine(string.Format("{0}={1}", funcNum, funcName));
                });

            sb.Append(functionNames);

            // Written with the platform's default encoding, unlike FunctionMap.txt, which
            // WriteAllText writes as UTF-8.
            System.IO.File.WriteAllText(Path.Combine(PathHelper.folderTemp(), "iiko_default_xml_titles.txt"), sb.ToString(), Encoding.Default);
        }

        /// <summary>
        /// Walks every group in document order and numbers its types as group × 1000 + position, so
        /// the third type of the second group is 2003. Each callback is optional, and attributes
        /// are visited only when onAttribute is given.
        /// </summary>
        private void genFunctions(XPathDocument doc, Action<int, string, string> onFunctionStart, Action<string, string> onAttribute, Action<int, string, string> onFunctionEnd)
        {
            int group = 0;
            var nGroups = doc.CreateNavigator().Select(@"//group");
            while(nGroups.MoveNext())
            {
                ++group;

                var nTypes = nGroups.Current.Select(@"type");

                int type = 0;
                while(nTypes.MoveNext())
                {
                    ++type;
                    var funcNum = group * 1000 + type;
                    var funcId = nTypes.Current.SelectSingleNode("id").Value;
                    var funcName = nTypes.Current.SelectSingleNode("name").Value;

                    if(onFunctionStart != null)
                        onFunctionStart(funcNum, funcId, funcName);

                    if(onAttribute != null)
                    {
                        var nAttrs = nTypes.Current.Select(@"attribute");

                        while(nAttrs.MoveNext())
                        {
                            var attrId = nAttrs.Current.SelectSingleNode("id").Value;
                            var attrName = nAttrs.Current.SelectSingleNode("name").Value;

                            onAttribute(attrId, attrName);
                        }
                    }

                    if(onFunctionEnd != null)
                        onFunctionEnd(funcNum, funcId, funcName);
                }
            }
        }

        private string toString(Stream stream)
        {
            // The service reply is disposed after being read to the end.
            using(stream)
            using(var sr = new StreamReader(stream))
                return sr.ReadToEnd();
        }

        private void connected()
        {
            // OnConnected and OnDisconnected fire only when the state actually changes, so
            // repeated calls raise nothing.
            if(!_connected)
            {
                _connected = true;
                CSU.Call(this, OnConnected);
            }
        }

        /// <summary>
        /// Clearing the token forces a fresh login; clearing USERS lets the reload avoid duplicate
        /// keys. Both are cleared also when a login failed before connected() was reached.
        /// </summary>
        private void disconnected()
        {
            _token = null;
            //Clear the dictionary
            USERS.Clear();
            if(_connected)
            {
                _connected = false;
                CSU.Call(this, OnDisconnected);
            }
        }

        private void onError(Exception ex)
        {
            // Wraps the exception for the host's OnPosError.
            CSU.Call(this, OnPosError, new PosErrorEventArgs(ex));
        }
    }

    /// <summary>
    /// Read from the settings XML by XmlSerializer, whose elements carry these field names.
    /// RequestInterval is in milliseconds, as Timer.Change takes it.
    /// </summary>
    public class IIKOSettings
    {
        public string BaseURL;
        public string Login;
        public string Password;
        public int RequestInterval;
    }
}
