/*
 * HTTP GET contract for the POS REST server. Authorize exchanges a login and password for a token,
 * and every other call passes that token as the key query parameter. Events are requested from a
 * start time and a revision number. Every reply is returned as a raw stream for the caller to read
 * and parse.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;

namespace IikoRESTPlugin
{
    [ServiceContract]
    public interface IIikoService
    {
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "auth?login={login}&pass={password}")]
        Stream Authorize(string login, string password);

        /// <summary>
        /// revision is bound to from_rev. timeFrom is sent as preformatted text.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "events?key={token}&from_time={timeFrom}&from_rev={revision}")]
        Stream GetEvents(string token, string timeFrom, int revision);

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "events/metadata?key={token}")]
        Stream GetMetadata(string token);

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "employees?key={token}")]
        Stream GetEmployees(string token);

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "logout?key={token}")]
        Stream LogOut(string token);

        /// <summary>
        /// The template fixes anonymous=false on every terminal search.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "corporation/terminals/search?key={token}&anonymous=false")]
        Stream SearchTerminals(string token);
    }
}
