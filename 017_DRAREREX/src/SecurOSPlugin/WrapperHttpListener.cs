/*
 * Runs a local HTTP server that receives event posts and hands each body to subscribers as a
 * string. StartListen registers the URL prefix, starts the HttpListener and launches a background
 * thread running the receive loop. Every request gets an empty 200 reply before its body is passed
 * to onEventData, and log lines go out through onMessageLog. StopListen stops and closes the
 * listener, which ends the pending wait and with it the loop.
 */
using System;
using System.Text;
using System.Net;
using System.Threading;


using PluginLogger;
using System.IO;

namespace SecurOSPlugin
{
    class WrapperHttpListener
    {
        public delegate void OnEvent(string msg);
        public delegate void OnMessageLog(string logStr, logType type);
        public event OnEvent onEventData;
        public event OnMessageLog onMessageLog;

        string _url;
        /// <summary>
        /// Set when listening starts; the receive loop, running on other threads, checks it before
        /// each wait.
        /// </summary>
        volatile bool isListening;
        Thread bgListenerThread;

        HttpListener _listener;
        /// <summary>
        /// Hold only the current request; each pass of the loop overwrites them.
        /// </summary>
        HttpListenerContext context;
        HttpListenerRequest request;
        HttpListenerResponse response;

        public WrapperHttpListener(string url)
        {
            _url = url;
            _listener = new HttpListener();
        }


        /// <summary>
        /// An invalid prefix or a failure to start is logged as an error, and no receive thread is
        /// started.
        /// </summary>
        public void StartListen()
        {
            try
            {
                _listener.Prefixes.Add(_url);
                _listener.Start();

                isListening = true;
                onLog("Start listener server ...", logType.Info);

                bgListenerThread = new Thread(new ThreadStart(Start));
                bgListenerThread.IsBackground = true;
                bgListenerThread.Start();
            }
            catch (Exception ex)
            {
                onLog("failed to create Listener Server " + ex.Message, logType.Error);
            }
        }

        /// <summary>
        /// Because this method is async void, the background thread returns at the first await and
        /// the loop continues on thread-pool continuations.
        /// </summary>
        public async void Start()
        {

            try
            {
                while (isListening)
                {
                    context = await _listener.GetContextAsync();
                    // A request that fails, or finds no subscriber, is logged and the next one is served.
                    try
                    {
                        request = context.Request;
                        response = context.Response;

                        // A request without a body only raises a warning; it is still read and
                        // forwarded as an empty string.
                        if (!request.HasEntityBody)
                        {
                            onLog("Request has not entity body", logType.Warning);
                        }

                        System.IO.Stream body = request.InputStream;
                        System.Text.Encoding encoding = request.ContentEncoding;

                        System.IO.StreamReader reader = new System.IO.StreamReader(body, encoding);
                        // The body is read in full, using the request's declared encoding, before
                        // the reply is sent.
                        string content = reader.ReadToEnd();

                        response.Headers.Clear();
                        response.SendChunked = false;
                        response.StatusCode = (int)HttpStatusCode.OK;
                        response.Headers.Add("Server", string.Empty);
                        response.Headers.Add("Date", string.Empty);

                        // Closing the response sends the 200 before the event is processed, so a
                        // slow or failing handler neither delays nor changes the reply.
                        response.Close();

                        onEventData(content);
                    }
                    catch (Exception ex)
                    {
                        onLog("Request processing failed " + ex.Message, logType.Error);
                    }
                }

            }
            catch (Exception ex)
            {
                // Reached when the wait for a request throws, as when StopListen closes the
                // listener; the loop then ends.
                onLog("Listener undefined behavior " + ex.Message, logType.Error);
            }

        }

        /// <summary>
        /// Drops the message when nothing is subscribed to onMessageLog.
        /// </summary>
        public void onLog(string message, logType type)
        {
            if (onMessageLog != null)
            {
                onMessageLog(message, type);
            }
        }

        /// <summary>
        /// Stop and Close release the prefix and end the pending wait; Join waits at most one
        /// second for the thread.
        /// </summary>
        public void StopListen()
        {
            onLog("Stop listener server ...", logType.Info);
            if (bgListenerThread != null && _listener != null)
            {
                _listener.Stop();
                _listener.Close();

                bgListenerThread.Join(1000);
            }
        }

    }
}
