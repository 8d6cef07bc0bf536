/*
 * Bridges a SecurOS HTTP event API to the POS plugin host. Setup parses XML settings and prepares
 * an HttpClient with Basic authentication; Start posts one subscription per configured object and
 * opens a local HTTP listener on the callback URL. Each posted batch of events is matched against
 * the stored subscription filters, turned into a TransactionBlock keyed by a function number, and
 * raised through OnDataReady with a camera or terminal id. Stop closes the listener, deletes the
 * subscriptions and raises OnDisconnected; Setup must run before Start, and Start before Stop.
 */
namespace SecurOSPlugin
{
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System;
    using System.Threading.Tasks;
    using System.Xml;
    using ForwardContracts;
    using DRAREREX.Serialization;
    using DRAREREX.Misc;
    using JSON.Namespace;
    using PluginLogger;
    using System.Text;
    using System.Xml.Serialization;

    class Plugin : IAutonomousPosPlugin
    {
        /// <summary>
        /// Value of the status field that ValidAndSuccessResponse treats as success; any other
        /// status is logged as an error.
        /// </summary>
        const string STATUS_OK = "success";

        string _debugLogPath;

        SecurOSSettings _settings;

        HttpClient _httpClient;
        PLogger _logger;
        WrapperHttpListener _httpListener;

        private bool _connected;

        /// <summary>
        /// ASCII bytes of "Login:Password", Base64-encoded into the Basic Authorization header by
        /// SetupClientHttp.
        /// </summary>
        private byte[] _authData;

        /// <summary>
        /// Maps each server-side subscription to the per-action filters that incoming events are
        /// matched against; filled only for subscriptions the server created and confirmed.
        /// </summary>
        Dictionary<SubscribeInfo, List<Filter>> _subscribes;

        /// <summary>
        /// Function number for each "type.action" pair; an event whose pair is missing throws
        /// KeyNotFoundException in EventReceiver, where it is caught and logged.
        /// </summary>
        private readonly Dictionary<string, int> FUNC_NUMBERS = new Dictionary<string, int>()
        {
            {"FACE_X_SERVER.DETECTION",1 },
            {"FACE_X_SERVER.MATCH",2 },
            {"CAM.VCA_EVENT",3 }
        };

        public event EventHandler OnConnected;

        public event EventHandler OnDisconnected;

        public event EventHandler<DataReadyEventArgs> OnDataReady;

        public event EventHandler<PosErrorEventArgs> OnPosError;


        public Plugin()
        {
        }

        #region IBasePosPlugin Members

        /// <summary>
        /// Returns false, with the raw settings text in errorMessage, when deserialization yields
        /// null. Otherwise it resets the subscription map, builds the credentials, creates a
        /// private logger only when privateLog is true, and configures the HTTP client. Without a
        /// private logger, addLog writes nothing but still raises errors.
        /// </summary>
        public bool Setup(string settings, bool privateLog, ref string errorMessage)
        {
            _settings = new XmlStringSerializer<SecurOSSettings>(settings).Deserialize();
                
            if (_settings == null)
            {
                errorMessage = "Invalid settings: " + settings;
                return false;
            }

            _subscribes = new Dictionary<SubscribeInfo, List<Filter>>();

            string argEncode = string.Format("{0}:{1}", _settings.Login, _settings.Password);
            _authData = Encoding.ASCII.GetBytes(argEncode);

            if (privateLog)
            {
                _logger = new PLogger(this.GetPluginType());
            }

            SetupClientHttp();
            return true;
        }

        /// <summary>
        /// BaseApiURL becomes the base for the relative URLs from SecurOSUrl; every request carries
        /// Basic credentials and asks for JSON.
        /// </summary>
        private void SetupClientHttp()
        {
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.Authorization
                = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(_authData));
            _httpClient.BaseAddress = new Uri(_settings.BaseApiURL);
            _httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        }

        /// <summary>
        /// The same CallbackUrl is sent to the server in each subscription and used as the listener
        /// prefix, so it has to be a valid HttpListener prefix ending in a slash.
        /// </summary>
        private void StartListener()
        {
            _httpListener = new WrapperHttpListener(_settings.Subscribtions.CallbackUrl);
            _httpListener.onEventData += new WrapperHttpListener.OnEvent(EventReceiver);
            _httpListener.onMessageLog += new WrapperHttpListener.OnMessageLog(EventOnLog);
            _httpListener.StartListen();
        }

        /// <summary>
        /// Being async void, this is not awaited by Start, so the listener starts while
        /// subscriptions may still be pending. Failures surface only through onError and the log.
        /// </summary>
        async void SubscribeOnEvents()
        {
            foreach (var objInfo in _settings.Subscribtions.ObjectInfo)
            {
                var request = new SecurOSRequest();
                request.callback = _settings.Subscribtions.CallbackUrl;
                // The server-side filter has an empty action, so it covers every action of the
                // object; actions are narrowed locally by the filters stored below. An empty or
                // missing Id is sent as an empty string.
                request.filter = new Filter()
                {
                    action = "",
                    id = isValidField(objInfo.Id) ? objInfo.Id : "",
                    type = objInfo.Type
                };

                try
                {
                    using (HttpResponseMessage response = await SendRequest(SecurOSUrl.SubscriptionsEventUrl(), "POST", JSONHelper.ToJson(request)))
                    {
                        // Only 201 Created with a success status in the body records the
                        // subscription; other codes are logged as errors and the object is
                        // skipped.
                        if (response.StatusCode == HttpStatusCode.Created)
                        {
                            using (var content = response.Content)
                            {
                                var contents = await content.ReadAsStringAsync();
                                var rootObject = JSONHelper.FromJson<SecurOSResponse>(contents);
                                if(ValidAndSuccessResponse(rootObject,"Subscribes" ))
                                {
                                    SubscribeInfo subscrInfo = new SubscribeInfo();
                                    subscrInfo.id_subscribe = rootObject.data.id;
                                    subscrInfo.id_terminal = objInfo.idTerminal;
                                    List<Filter> filtersList = new List<Filter>();
                                    // Example: an object with SubscribeEvent names DETECTION and
                                    // MATCH yields two filters sharing the object's id and type.
                                    foreach (var item in objInfo.SubscribeEvent)
                                    {
                                        var flt = new Filter() { action = item.Name, id = request.filter.id, type = request.filter.type };
                                        filtersList.Add(flt);
                                    }

                                    _subscribes.Add(subscrInfo, filtersList);
                                }
                            }
                        }
                        else
                        {
                            string msgLog = string.Format("Not created subscription: url={0} requestParam={1} statusCode={2}", SecurOSUrl.SubscriptionsEventUrl(), request.ToString(), response.StatusCode.ToString());
                            addLog(msgLog, logType.Error);
                        }
                    }
                }
                catch(Exception ex)
                {
                    onError(ex);
                }
            }
        }

        /// <summary>
        /// Only POST and DELETE are sent; the Subscribe or Unsubscribe label in the log depends
        /// only on whether a body is given.
        /// </summary>
        private Task<HttpResponseMessage> SendRequest(string url, string method, string param = "")
        {
            string txtParam =  string.IsNullOrEmpty(param) ? "Unsubsribe":"Subscribe";
            string message = string.Format("[Request][{0}] to event: url={1}{2}  method={3}  param={4}", txtParam, _httpClient.BaseAddress, url, method, param);
            addLog(message, logType.Info);

            switch (method)
            {
                case "POST": return _httpClient.PostAsync(url, new StringContent(param, Encoding.UTF8, "application/json"));
                case "DELETE": return _httpClient.DeleteAsync(url);
            }

            return new Task<HttpResponseMessage>(() => { return new HttpResponseMessage(HttpStatusCode.MethodNotAllowed); });
        }

        /// <summary>
        /// Logs the filter echoed in the response at Info or Error level depending on the status,
        /// and returns whether the status equals STATUS_OK.
        /// </summary>
        bool ValidAndSuccessResponse(SecurOSResponse resp,string operation)
        {
            bool validSuccess = resp.status == STATUS_OK;
            logType type = validSuccess ? logType.Info : logType.Error;
            string message = string.Format("[Response][{0}] to event: Action={1}  Id={2}  Type={3}  Status={4}", operation, resp.data.filter.action, resp.data.filter.id, resp.data.filter.type, resp.status);
            addLog(message, type);
            return validSuccess;
        }

        /// <summary>
        /// Called by the listener for each posted body. The first call marks the plugin connected;
        /// events are parsed only when OnDataReady has subscribers.
        /// </summary>
        public void EventReceiver(string response)
        {
            connected();
            if (OnDataReady != null)
            {
                try
                {

                    // One exception, such as a malformed body or an unknown type.action, ends
                    // processing of the remaining events in this batch and is logged as an error.
                    var root = JSONHelper.FromJson<List<EventSecurOS.IncomingEvent>>(response);


                    foreach (var item in root)
                    {
                        
                        SubscribeInfo subscr = this.GetSubscribeInfo(item);
                        if (subscr != null)
                        {
                            // Example: type FACE_X_SERVER with action MATCH gives
                            // "FACE_X_SERVER.MATCH" and function number 2.
                            string typeAction = item.type + "." + item.action;
                            int funcVal = FUNC_NUMBERS[typeAction];
                            var block = new TransactionBlock(funcVal, typeAction);
                            block.AddValue("action", item.action);
                            block.AddValue("type", item.type);
                            block.AddValue("type_id", item.id);
                            block.AddValue("timestamp", item.time);
                            // params.comment is parsed for every matched event, before the type is
                            // checked.
                            var objCommentSec = JSONHelper.FromJson<RootCommentData>(item.@params.comment);
                            var camId = string.Empty;

                            if (item.type == "FACE_X_SERVER")
                            {
                                block.AddValue("cam_id", objCommentSec.cam_id);
                                camId = objCommentSec.cam_id;

                                if (item.action == "MATCH")
                                {
                                    block.AddValue("similarity", objCommentSec.similarity.ToString());
                                    block.AddValue("person", objCommentSec.person.first_name + " " + objCommentSec.person.middle_name + " " + objCommentSec.person.last_name);
                                }
                            }

                            // For camera analytics events the object's own id serves as the camera
                            // id.
                            if (item.action == "VCA_EVENT")
                            {
                                camId = item.id;
                                block.AddValue("description", item.@params.description);
                                block.AddValue("commentText", item.@params.commentText);
                            }

                            // When the subscription names a terminal, an empty camera id becomes
                            // "*" and any other camera id is replaced by the terminal id; for
                            // example camId "7" with idTerminal "T1" gives "T1".
                            if (!string.IsNullOrEmpty(subscr.id_terminal))
                            {
                                camId = string.IsNullOrEmpty(camId)? "*":subscr.id_terminal;
                            }

                            OnDataReady(this, new DataReadyEventArgs(camId, block.Xml, null));
                        }
                        else
                        {
                            string msgLog = string.Format("Not subscribe this event: type[{0}] action[{1}] id[{2}]", item.type,item.action, item.id);
                            addLog(msgLog, logType.Warning);
                        }

                    }


                }
                catch (Exception ex)
                {
                    addLog("Error Receive Event" + ex.Message, logType.Error);
                }
            }
        }

        public void EventOnLog(string message,logType type)
        {
            addLog(message, type);
        }


        /// <summary>
        /// Same lookup as in EventReceiver; throws KeyNotFoundException for a pair not in
        /// FUNC_NUMBERS.
        /// </summary>
        int getFuncNumber(string type, string action)
        {
            string typeAction = type + "." + action; 
            return FUNC_NUMBERS[typeAction];
        }

        /// <summary>
        /// Returns the first subscription with a filter whose action and type equal the event's, or
        /// null when nothing matches. A filter with an empty id matches any object id; otherwise
        /// the ids must be equal. Example: filter CAM/VCA_EVENT/"" matches event id "5", while a
        /// filter with id "3" does not.
        /// </summary>
        SubscribeInfo GetSubscribeInfo(EventSecurOS.IncomingEvent inEvent)
        {
            foreach (KeyValuePair<SubscribeInfo, List<Filter>> entry in _subscribes)
            {
                foreach (Filter item in entry.Value)
                {
                    var id = isValidField(item.id) ? item.id : inEvent.id;

                    if (inEvent.action == item.action && inEvent.type == item.type && inEvent.id == id)
                    {
                        return entry.Key;
                    }
                }
            }

            return null;
        }

        bool IsSubscribes()
        {
            return _subscribes.Count > 0;
        }

        bool isValidField(string field)
        {
            return (!string.IsNullOrEmpty(field));
        }

        /// <summary>
        /// Sends DELETE for each stored subscription and blocks on each result. Bodies of 200 OK
        /// replies are checked and logged; other codes are logged as errors. An exception stops the
        /// loop, so later subscriptions are not deleted.
        /// </summary>
        void UnsubscribeEvents()
        {
            if (IsSubscribes())
            {
                try
                {
                    foreach (SubscribeInfo item in _subscribes.Keys)
                    {
                        using (HttpResponseMessage response = SendRequest(SecurOSUrl.UnSubscriptionsEventUrl(item.id_subscribe), "DELETE").Result)
                        {
                            if (response.StatusCode == HttpStatusCode.OK)
                            {
                                using (var content = response.Content)
                                {
                                    var contents = content.ReadAsStringAsync().Result;
                                    var rootObject = JSONHelper.FromJson<SecurOSResponse>(contents);
                                    ValidAndSuccessResponse(rootObject, "Unsubscribe");
                                }
                            }
                            else
                            {
                                string urlUnsubscribe = SecurOSUrl.UnSubscriptionsEventUrl(item.id_subscribe);
                                string logMsg = string.Format("Unsubscriptions problem: url = {0}",urlUnsubscribe );
                                addLog(logMsg, logType.Error);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    addLog(ex.Message, logType.Error);
                }


            }
        }


        #endregion

        #region IAutonomousPosPlugin Members

        /// <summary>
        /// Always returns true; problems while subscribing or listening are reported through
        /// OnPosError and the log instead.
        /// </summary>
        public bool Start()
        {
            SubscribeOnEvents();
            StartListener();
            return true;
        }

        /// <summary>
        /// The listener stops before the DELETE requests, so events posted during unsubscription
        /// are not received. Removing handlers with new delegate instances works because delegates
        /// compare by target and method.
        /// </summary>
        public void Stop()
        {
            _httpListener.StopListen();

            UnsubscribeEvents();

           //Unsubscribe Event
            _httpListener.onEventData -= new WrapperHttpListener.OnEvent(EventReceiver);
            _httpListener.onMessageLog -= new WrapperHttpListener.OnMessageLog(EventOnLog);

            disconnected();
        }

        public string GetPluginType()
        {
            return "SecurOS";
        }

        public string GetFullDescription()
        {
            return "SecurOS Plugin";
        }

        /// <summary>
        /// Disposes only the private logger, which exists only if Setup ran with privateLog true.
        /// </summary>
        public void Dispose()
        {
            if (_logger != null)
            {
                _logger.Dispose();
            }
        }

        #endregion

        #region log & reconnect

        /// <summary>
        /// Writes to the private logger when it exists; Error messages are also raised as
        /// OnPosError, whether or not a logger exists.
        /// </summary>
        void addLog(string message, logType type)
        {
            if (_logger != null)
            {
                _logger.Log(message);
            }

            if (type == logType.Error)
            {
                onError(new Exception(message));
            }
        }

        /// <summary>
        /// OnConnected fires once per transition: later events do nothing until disconnected,
        /// called from Stop, resets the flag.
        /// </summary>
        void connected()
        {
            if (!_connected)
            {
                _connected = true;
                CSU.Call(this, OnConnected);
            }
        }

        void disconnected()
        {
            if (_connected)
            {
                _connected = false;
                CSU.Call(this, OnDisconnected);
            }
        }

        void onError(Exception ex)
        {
            CSU.Call<PosErrorEventArgs>(this, OnPosError, new PosErrorEventArgs(ex));
        }

        #endregion
    }

}
