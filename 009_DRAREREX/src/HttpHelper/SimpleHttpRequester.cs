/*
 * Sends one HTTP request relative to a base URL and returns the response body as text.
 * HttpBaseParams supplies the base URL, timeout and extra headers once, at construction.
 * RequestParams supplies the method, content type and payload for each call. SendRequest builds
 * the request, writes a POST body, reads the whole reply and reports each step through onEventLog.
 * On any failure it logs the message and returns an empty string, so callers cannot tell an error
 * from an empty reply.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;

namespace HttpHelper
{
    public class HttpBaseParams
    {
        public string baseUrl { get; set; }
        public int timeout { get; set; }
        public Dictionary<string, string> additionalHeaders { get; set; }
    }

    public class RequestParams
    {
        public string method { get; set; }
        public string contentType { get; set; }
        public string parameters { get; set; }
    }


    /// <summary>
    /// Простой обработчик Http запросов.
    /// </summary>
    public class SimpleHttpRequester
    {
        /// <summary>
        /// Built once in the constructor and reused for every request. It stays null when no extra
        /// headers were given.
        /// </summary>
        private WebHeaderCollection m_headers;
        private HttpBaseParams m_params;

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="_params">Базовые параметры соединения.</param>
        public SimpleHttpRequester(HttpBaseParams _params)
        {
            m_params = _params;

            // Parameters without a headers dictionary send no additional headers.
            if(m_params != null && _params.additionalHeaders != null && _params.additionalHeaders.Count > 0)
            {
                m_headers = new WebHeaderCollection();
                foreach (KeyValuePair<string, string> header in _params.additionalHeaders)
                    m_headers.Add(header.Key, header.Value);
            }
        }

        /// <summary>
        /// Отправляет запрос.
        /// </summary>
        /// <param name="urlMethod">Команда к API.</param>
        /// <param name="_params">Параметры запроса.</param>
        /// <returns>Ответ запроса.</returns>
        public string SendRequest(string urlMethod, RequestParams _params)
        {
            try
            {
                // For GET the payload goes into the query string: urlMethod "get-purchases" with
                // parameters "a=1" gives "get-purchases?a=1". Other methods keep the bare path.
                // The result is joined to baseUrl by plain concatenation, so baseUrl must carry
                // its own trailing separator.
                var url = (_params.method == "GET") ? urlMethod + "?" + _params.parameters : urlMethod;

                HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(m_params.baseUrl + url);
                httpRequest.Method = _params.method;
                if (m_headers != null)
                    httpRequest.Headers = m_headers;
                // A timeout of zero means 10000 ms. Any other value is used as milliseconds,
                // unchanged.
                httpRequest.Timeout = (m_params.timeout == 0) ? 10000 : m_params.timeout;

                // Only POST writes a body. The payload is UTF-8 encoded, and ContentLength is set
                // from the byte count before the request stream is opened.
                if (_params.method == "POST")
                {
                    Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(_params.parameters);
                    httpRequest.ContentType = _params.contentType;
                    httpRequest.ContentLength = bytes.Length;

                    using (Stream os = httpRequest.GetRequestStream())
                    {
                        os.Write(bytes, 0, bytes.Length);
                        os.Close();
                    }
                }

                onEventLog(string.Format("Http request: url={0}, param={1}", httpRequest.RequestUri.ToString(), _params.parameters));

                string result = string.Empty;
                using (var httpResponse = (HttpWebResponse)httpRequest.GetResponse())
                {
                    using (Stream responseStream = httpResponse.GetResponseStream())
                    {
                        using (var streamReader = new StreamReader(responseStream))
                        {
                            result = streamReader.ReadToEnd();
                        }
                    }
                }
                onEventLog("Http response: " + result);
                return result;
            }
            catch (Exception ex)
            {
                onEventLog("Error HttpRequest: " + ex.Message);
            }

            return string.Empty;
        }

        public delegate void OnMessageLog(string logStr);
        /// <summary>
        /// Starts as an empty delegate, so SendRequest can raise it without a null check even when
        /// nobody has subscribed.
        /// </summary>
        public event OnMessageLog onEventLog = delegate { };
    }
}
