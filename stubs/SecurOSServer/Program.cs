// Stand-in for the SecurOS server's REST API, which cannot be had here. It answers the calls the
// SecurOS plugin (017) makes at its BaseApiURL, with Basic auth of the given login and password:
//   POST   <base>events/subscriptions       {callback, filter: {type, id, action}} -> 201 {status, data: {id, callback, filter}}
//   DELETE <base>events/subscriptions/<id>  -> 200 with the same answer, 404 for an unknown id
// Each line read from standard input names a JSON file that holds an array of events; the events
// that match a subscription's filter (an empty field matches all) are posted to its callback.
// Usage: mono SecurOSServer.exe http://127.0.0.1:8888/api/v1/ <login> <password>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SecurOSServer
{
    static class Program
    {
        const string SUBSCRIPTIONS = "events/subscriptions";

        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly Dictionary<string, Dictionary<string, object>> Subscriptions = new Dictionary<string, Dictionary<string, object>>();
        static int _lastId;
        static string _basePath;
        static string _authorization;

        static void Main(string[] args)
        {
            _basePath = new Uri(args[0]).AbsolutePath;
            _authorization = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(args[1] + ":" + args[2]));
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            new Thread(() => { while (true) answer(listener.GetContext()); }) { IsBackground = true }.Start();
            Console.WriteLine("SecurOS stand-in at " + args[0]);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                    post(line.Trim());
            }
            // Without standard input it goes on answering until it is stopped.
            Thread.Sleep(Timeout.Infinite);
        }

        static void answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.Substring(_basePath.Length);
            Dictionary<string, object> subscription = null;
            int status = 404;
            lock (Subscriptions)
            {
                if (request.Headers["Authorization"] != _authorization)
                {
                    status = 401;
                }
                else if (request.HttpMethod == "POST" && path == SUBSCRIPTIONS)
                {
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        subscription = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    subscription["id"] = (++_lastId).ToString();
                    Subscriptions[(string)subscription["id"]] = subscription;
                    status = 201;
                    Console.WriteLine("subscribed {0}: {1} {2}", subscription["id"], subscription["callback"], Json.Serialize(subscription["filter"]));
                }
                else if (request.HttpMethod == "DELETE" && path.StartsWith(SUBSCRIPTIONS + "/")
                    && Subscriptions.TryGetValue(path.Substring(SUBSCRIPTIONS.Length + 1), out subscription))
                {
                    Subscriptions.Remove((string)subscription["id"]);
                    status = 200;
                    Console.WriteLine("unsubscribed {0}", subscription["id"]);
                }
            }

            context.Response.StatusCode = status;
            if (subscription != null)
            {
                var body = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { { "status", "success" }, { "data", subscription } }));
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            context.Response.Close();
        }

        static void post(string file)
        {
            try
            {
                var events = Json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(file));
                List<Dictionary<string, object>> subscriptions;
                lock (Subscriptions)
                    subscriptions = Subscriptions.Values.ToList();
                foreach (var subscription in subscriptions)
                {
                    var filter = (Dictionary<string, object>)subscription["filter"];
                    var matched = events.Where(e => new[] { "type", "id", "action" }.All(key => matches(filter, e, key))).ToList();
                    if (matched.Count == 0)
                        continue;
                    using (var client = new WebClient { Encoding = Encoding.UTF8 })
                    {
                        client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                        client.UploadString((string)subscription["callback"], Json.Serialize(matched));
                    }
                    Console.WriteLine("posted {0} event(s) of {1} to subscription {2}", matched.Count, file, subscription["id"]);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("cannot post {0}: {1}", file, ex.Message);
            }
        }

        static bool matches(Dictionary<string, object> filter, Dictionary<string, object> e, string key)
        {
            object wanted, value;
            filter.TryGetValue(key, out wanted);
            e.TryGetValue(key, out value);
            return string.IsNullOrEmpty(wanted as string) || Equals(wanted, value);
        }
    }
}
