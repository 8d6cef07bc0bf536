// Stand-in for the OFD platform's REST service, polled by the OFDPlatform plugin (014). Its data
// file is {"kktList": {orgName, orgInn, orgBranches: [{branchId, branchName, branches, kkts:
// [{kktRegNumber, ...}]}]}, "receipts": [{kktRegId, receiptDate "yyyy-MM-dd HH:mm:ss", rqId,
// items: [{name, price, quantity, sum, ...}], ...}]}. GET kkts answers the kktList; GET
// <reg number>/receipts?dateFrom=…&dateTo=… answers {"receipts":[...]} with that register's
// receipts of the window.
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace PollingServices
{
    static class OfdService
    {
        public static object Answer(HttpListenerRequest request, object data)
        {
            var all = (Dictionary<string, object>)data;
            var path = request.Url.AbsolutePath.Split('/');
            if (path.Last() == "kkts")
                return new Dictionary<string, object> { { "kktList", all["kktList"] } };

            string register = path[path.Length - 2];
            var receipts = ((object[])all["receipts"]).Cast<Dictionary<string, object>>()
                .Where(r => (string)r["kktRegId"] == register
                    && Program.InWindow(r["receiptDate"], request.QueryString["dateFrom"], request.QueryString["dateTo"]));
            return new Dictionary<string, object> { { "receipts", receipts.ToArray() } };
        }
    }
}
