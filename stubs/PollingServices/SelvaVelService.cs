// Stand-in for SelvaVel's purchase service, polled by the SelvaVel plugin (009). Its data file is
// a JSON array of purchases (purchase_id, external_purchase_id, payment_amount, purchase_datetime
// "yyyy-MM-dd HH:mm:ss", sale_point_id, sale_point_name). POST get-purchases with the window
// {"date_from", "date_to"} in its body answers {"success":true,"list":[...]} with the purchases
// of that window.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;

namespace PollingServices
{
    static class SelvaVelService
    {
        public static object Answer(HttpListenerRequest request, object data)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream))
                body = reader.ReadToEnd();
            var window = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
            var list = ((object[])data).Cast<Dictionary<string, object>>()
                .Where(p => Program.InWindow(p["purchase_datetime"], (string)window["date_from"], (string)window["date_to"]));
            return new Dictionary<string, object> { { "success", true }, { "list", list.ToArray() } };
        }
    }
}
