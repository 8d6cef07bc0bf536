/*
 * Runs an HTTP server that streams queued text messages to terminals as server-sent events. Start
 * registers the listener prefix and begins Listen, which accepts requests in a loop and handles
 * each one on its own task. A request to /transactions with a terminalId query value gets a fresh
 * WaitingQueueTransactions stored under that id, and createResponse then writes batches popped
 * from it until the queue's three-minute token expires or a write fails. PushMessage feeds these
 * queues from other threads. The dictionary lock guards every access to m_transactions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MixForward
{
    /// <summary>
    /// Класс для работы с HTTP Потоком
    /// </summary>
    class HttpServer : IDisposable
    {
        /// <summary>
        /// делегат события при подключении
        /// </summary>
        /// <param name="endPoint"></param>
        /// <param name="terminalId"></param>
        public delegate void OnRemoteClientConnectedHandler(IPEndPoint endPoint, string terminalId);
        /// <summary>
        /// делегат события отключения
        /// </summary>
        /// <param name="endPoint"></param>
        /// <param name="terminalId"></param>
        /// <param name="exceptionMessage"></param>
        public delegate void OnRemoteDisconnectedHandler(IPEndPoint endPoint, string terminalId, string exceptionMessage);
        /// <summary>
        /// событие при подключении
        /// </summary>
        public event OnRemoteClientConnectedHandler OnClientConnected;
        /// <summary>
        /// событие отключения
        /// </summary>
        public event OnRemoteDisconnectedHandler OnClientDisconnected;
        /// <summary>
        /// Прослушиватель порта
        /// </summary>
        readonly HttpListener m_listener = new HttpListener();
        /// <summary>
        /// Список Url потоков
        /// </summary>
        readonly Dictionary<string, Tuple<HttpListenerContext, WaitingQueueTransactions>> m_transactions = new Dictionary<string, Tuple<HttpListenerContext, WaitingQueueTransactions>>();
        /// <summary>
        /// адрес потока
        /// </summary>
        public string Url { get; private set; }
        /// <summary>
        /// Адрес HTTP
        /// </summary>
        public string Ip { get; set; }
        /// <summary>
        /// Порт HTTP
        /// </summary>
        public string Port { get; set; }
        /// <summary>
        /// конструктор класса
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        public HttpServer(string ip, string port)
        {
            Ip = ip;
            Port = port;
            Url = string.Format("{0}:{1}/transactions/", ip, port);
        }
        /// <summary>
        /// Запуск потока
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            m_listener.Prefixes.Add(Url);
            m_listener.Start();
            // Listen is not awaited; Start returns once the first accept is pending.
            Listen();
            return true;
        }

        /// <summary>
        /// Добавить сообщение в HTTP поток
        /// </summary>
        /// <param name="terminalId">Терминал, куда нужно отправить сообщение</param>
        /// <param name="messageTransaction">Сообщение упакованное в xml, для отправки</param>
        public void PushMessage(string terminalId, string messageTransaction)
        {
            Tuple<HttpListenerContext, WaitingQueueTransactions> tuple;
            lock (m_transactions)
            {
                // A known terminal gets the message in its own queue only; an unknown id
                // broadcasts it to every connected terminal.
                if (m_transactions.TryGetValue(terminalId, out tuple))
                {
                    // Push waits until the queue's previous batch is popped or its token is
                    // cancelled, and that wait happens while the dictionary lock is held.
                    tuple.Item2.Push(messageTransaction);
                }
                else
                {
                    foreach (var tp in m_transactions)
                    {
                        tp.Value.Item2.Push(messageTransaction);
                    }
                }
            }
        }

        public void Dispose()
        {
            try
            {
                // Stopping the listener makes the pending GetContextAsync throw, which ends the
                // Listen loop through its outer catch.
                if (m_listener.IsListening)
                    m_listener.Stop();
            }
            catch
            { }
        }

        async void Listen()
        {
            try
            {
                while (true)
                {
                    //Ожидание нового подключения

                    string terminalId = string.Empty;
                    HttpListenerContext context;
                    context = await m_listener.GetContextAsync();
                    IPEndPoint remoteClientEndPoint = context.Request.RemoteEndPoint;
                    // The three-minute limit runs from accept and is shared with the queue, so the
                    // stream ends by then at the latest.
                    var token = new CancellationTokenSource(new TimeSpan(0, 3, 0));
                    // Each request runs on its own task so the loop can go straight back to
                    // accepting connections.
                    Task.Factory.StartNew(() =>
                    {
                        WaitingQueueTransactions queueTransactions = null;
                        try
                        { //Обработка пришедшего запроса
                            string absolutePath = context.Request.Url.AbsolutePath.ToLower();
                            // The path is lowercased, so case doesn't matter, but "/transactions/"
                            // with a trailing slash matches nothing and is simply closed.
                            if (absolutePath == "/transactions")
                            {
                                string[] keys = context.Request.QueryString.AllKeys;
                                // The key match is case-sensitive; if the key is absent,
                                // terminalId becomes null and the disconnect event reports null.
                                terminalId = keys.Where(o => o == "terminalId").FirstOrDefault();
                                if (terminalId == null)
                                {
                                    throw new Exception("terminalId parameter cannot be empty");
                                }

                                terminalId = context.Request.QueryString[terminalId];
                                lock (m_transactions)
                                {
                                    queueTransactions = new WaitingQueueTransactions(token, 5);
                                    // A reconnecting terminal replaces its older entry; the older
                                    // request still holds its own queue until it ends.
                                    m_transactions[terminalId] = new Tuple<HttpListenerContext, WaitingQueueTransactions>(context, queueTransactions);
                                }
                                OnClientConnected(remoteClientEndPoint, terminalId);
                                createResponse(context, queueTransactions);
                                // Reached only on a clean exit from createResponse, which happens
                                // when Pop returns an empty array after the token fires.
                                closeConnection(remoteClientEndPoint, terminalId, queueTransactions, "Timeout connection");
                            }
                        }
                        catch (Exception ex)
                        {
                            // When createResponse fails, its own rethrow lands here, so the
                            // timeout close above is skipped and each request is closed once.
                            closeConnection(remoteClientEndPoint, terminalId, queueTransactions, ex.Message);
                        }
                        finally
                        {
                            // Every request ends here: its response is closed, whatever its path or end.
                            try
                            {
                                context.Response.Close();
                            }
                            catch
                            { }
                        }
                    });
                }
            }
            catch
            {
                // Any failure in accepting ends the loop and closes the listener for good.
                m_listener.Close();
            }
        }

        void closeConnection(IPEndPoint remoteEndPoint, string terminalId, WaitingQueueTransactions queue, string exMessage)
        {
            lock (m_transactions)
            {
                // A terminal that reconnected holds a newer queue under its id: only this request's own queue goes.
                Tuple<HttpListenerContext, WaitingQueueTransactions> tuple;
                // queue is null when the request failed before registration, such as a missing
                // terminalId; then only the event is raised.
                if (queue != null)
                {
                    // The entry is removed only when it still holds this request's own queue,
                    // because a newer connection may have replaced it.
                    if (terminalId != null && m_transactions.TryGetValue(terminalId, out tuple) && tuple.Item2 == queue)
                        m_transactions.Remove(terminalId);
                    queue.Dispose();
                }
                OnClientDisconnected(remoteEndPoint, terminalId, exMessage);
            }
        }
        /// <summary>
        /// Создает пакет для отправки в поток
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        static byte[] createSendMessage(string data)
        {
            // Server-sent events framing: the keep-alive's empty string becomes "data: " followed
            // by a blank line.
            return Encoding.UTF8.GetBytes("data: " + data + "\r\n\r\n");
        }
        /// <summary>
        /// Обработка очереди сообщений
        /// </summary>
        /// <param name="context"></param>
        /// <param name="queue"></param>
        void createResponse(HttpListenerContext context, WaitingQueueTransactions queue)
        {
            try
            {
                context.Response.ContentType = "text/event-stream; charset=" + Encoding.UTF8.WebName;
                while (true)
                {
                    var msg = queue.Pop();
                    // A keep-alive batch holds one empty string and so is not empty; only a
                    // cancelled token yields an empty array.
                    if (!msg.Any())
                        break;
                    foreach (var m in msg)
                    {
                        var bytesToSend = createSendMessage(m);
                        context.Response.OutputStream.Write(bytesToSend, 0, bytesToSend.Length);
                    }
                    // Flushing after each batch sends it to the client at once instead of leaving
                    // it in the response buffer.
                    context.Response.OutputStream.Flush();
                }

            }
            catch (Exception)
            {
                // After SetBlock, Push no longer waits for a Pop that will never come, so
                // PushMessage and the keep-alive timer are not held up.
                queue.SetBlock();
                // Exception is always throws 
                // if the client closes the connection 

                throw new Exception();
            }
        }
    }
}
