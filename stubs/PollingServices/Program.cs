// Stand-in: the loopback HTTP listener shared by the stand-ins for the two outside services that
// MixForward's autonomous plugins poll, SelvaVel's purchase service (SelvaVelService.cs) and the
// OFD platform (OfdService.cs). It reads the user's data file again on every request, so data can
// be added while it runs, and answers 401 when the request lacks the token.
//   mono PollingServices.exe selvavel|ofd http://127.0.0.1:PORT/ TOKEN DATA.json
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace PollingServices
{
    static class Program
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        static void Main(string[] args)
        {
            bool selvaVel = args[0] == "selvavel";
            var listener = new HttpListener();
            listener.Prefixes.Add(args[1]);
            listener.Start();
            Console.WriteLine("Listening on " + args[1]);
            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                object answer = null;
                if (request.Headers[selvaVel ? "Authorization" : "TOKEN"] == args[2])
                {
                    var data = Json.DeserializeObject(File.ReadAllText(args[3]));
                    answer = selvaVel ? SelvaVelService.Answer(request, data) : OfdService.Answer(request, data);
                }
                context.Response.StatusCode = answer == null ? (int)HttpStatusCode.Unauthorized : 200;
                Console.WriteLine("{0} {1}: {2}", request.HttpMethod, request.Url, context.Response.StatusCode);
                var body = Encoding.UTF8.GetBytes(answer == null ? "" : Json.Serialize(answer));
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>True when the item's time falls in [from, to).</summary>
        public static bool InWindow(object time, string from, string to)
        {
            var t = DateTime.Parse((string)time, CultureInfo.InvariantCulture);
            return DateTime.Parse(from, CultureInfo.InvariantCulture) <= t && t < DateTime.Parse(to, CultureInfo.InvariantCulture);
        }
    }
}
