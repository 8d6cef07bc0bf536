using System;
using System.Collections.Concurrent;
using System.Net;
using System.IO;

namespace OFDPlatformPlugin
{
	internal class OFDHttpClient
	{
		public delegate void OnMessageLog(string logStr);

		/// <summary>
		/// Spaces are pre-encoded as %20 because the value is placed straight into the query
		/// string.
		/// </summary>
		const string TIME_ISO = "yyyy'-'MM'-'dd'%20'HH':'mm':'ss";

		string m_token;
		string m_baseUrl;
		public event OnMessageLog onEventLog;
		/// <summary>
		/// Where each register's next window starts; its first query covers only the span from client
		/// creation to the given dateTo.
		/// </summary>
		DateTime m_created = DateTime.UtcNow;
		ConcurrentDictionary<string, DateTime> m_dateFrom = new ConcurrentDictionary<string, DateTime>();

		public OFDHttpClient(string baseUrl, string token)
		{			
			m_token=token;
			m_baseUrl=baseUrl;
		}

		public string GetKKTS()
		{
			return sendRequest("kkts");
		}

		public string GetReceipts(string kktRegNumber, DateTime dateTo)
		{
			string request = string.Format("{0}/receipts?dateFrom={1}&dateTo={2}&dataType=1", kktRegNumber,
				m_dateFrom.GetOrAdd(kktRegNumber, m_created).ToLocalTime().ToString(TIME_ISO, System.Globalization.CultureInfo.InvariantCulture),
				dateTo.ToLocalTime().ToString(TIME_ISO, System.Globalization.CultureInfo.InvariantCulture));
			// Each call starts where the same register's previous one ended, so its receipt windows
			// never overlap; a request that throws leaves the window where it was, for the next call.
			string response = sendRequest(request);
			m_dateFrom[kktRegNumber] = dateTo;
			return response;
		}

		string sendRequest(string requestUri)
		{
			// Base URL must end with a slash, e.g. ".../api/" + "kkts".
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(m_baseUrl + requestUri);
			request.ContentType = "application/x-www-form-urlencoded";
			request.Headers.Add("TOKEN", m_token);
			// Timeout in milliseconds, i.e. 20 seconds.
			request.Timeout = 20000;

			// No listener check: calling without a subscribed onEventLog throws
			// NullReferenceException.
			onEventLog("Http request: " + request.RequestUri.ToString());
			string responseFromServer = string.Empty;
			using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
			{
				using (Stream dataStream = response.GetResponseStream())
				{
					using (StreamReader reader = new StreamReader(dataStream))
					{
						// Read the content.
						responseFromServer = reader.ReadToEnd();
					}
				}
			}

			onEventLog("Http response: " + responseFromServer);

			return responseFromServer;
		}
	}
}
