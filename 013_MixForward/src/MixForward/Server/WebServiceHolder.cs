/*
 * Hosts a WCF web endpoint on localhost at the given port and turns posted bodies into
 * OnDataReceived events. The constructor publishes itself through WebServiceServer.Server, whose
 * per-request instances call ProcessData or ProcessRawData. Exceptions thrown there reach the
 * caller as error responses. ProcessData checks XML or JSON payloads for terminal, function number
 * and timestamp, then forwards the unchanged body as UTF-8 bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Text;
using System.Xml.Linq;
using ForwardContracts;
using DRAREREX.Misc;
using JSON.Namespace;

namespace MixForward.Server
{
	internal class WebServiceHolder : IServer
	{
		private const string NAME = "Webservice server holder";

		private static WebServiceHost _webServiceHost;

		private readonly int _webServicePort;

		private readonly Uri _uri;

		private const string TRANSACTION_BLOCK = "TransactionBlock";
		private const string FUNCTION_NUMBER = "FunctionNumber";
		private const string TIMESTAMP = "TransactionTimestamp";
		private const string TERMINAL = "Terminal";

		public string Name { get { return NAME; } }

		object _lock = new object();
		/// <summary>
		/// Anchored only at the start, so text after the milliseconds, such as a zone offset, still
		/// matches.
		/// </summary>
		System.Text.RegularExpressions.Regex _regex = new System.Text.RegularExpressions.Regex(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}\.[0-9]{3}");

		public WebServiceHolder(int port)
		{
			// The host creates the service instances, so they reach this holder only through this
			// static property; the most recently constructed holder wins.
			WebServiceServer.Server = this;
			_webServicePort = port;
			_uri = new Uri(string.Format("http://localhost:{0}", _webServicePort));
		}

		public override string ToString()
		{
			return string.Format("{0} - {1}", NAME, _uri.ToString());
		}

		public bool Start()
		{
			try
			{
				_webServiceHost = new WebServiceHost(typeof(WebServiceServer), _uri);
				var httpBinding = new WebHttpBinding()
				{
					MaxBufferSize = int.MaxValue,
					MaxReceivedMessageSize = int.MaxValue
				};

				// The empty relative address places the contract at the base URI itself.
				_webServiceHost.AddServiceEndpoint(typeof(IWebServiceServer), httpBinding, "");
				ServiceDebugBehavior debugBehavior = _webServiceHost.Description.Behaviors.Find<ServiceDebugBehavior>();
				debugBehavior.HttpHelpPageEnabled = false;
				_webServiceHost.Open();

				return true;
			}
			catch (Exception ex)
			{
				OnError.Call(this, ex);
			}

			return false;
		}

		public void ProcessData(string values, bool jsonFormat)
		{
			// Serializes requests so that events are raised one at a time.
			lock (_lock)
			{
				string terminal;
				string functionNumber;
				string timestamp;

				if (!jsonFormat)
				{
					XDocument doc = XDocument.Parse(values);

					if (doc.Root.Name.LocalName == TRANSACTION_BLOCK)
					{
						functionNumber = getParam(FUNCTION_NUMBER, doc);
						timestamp = getParam(TIMESTAMP, doc);
						terminal = getParam(TERMINAL, doc);
					}
					else
					{
						throw new Exception("Invalid xml data");
					}
				}
				else
				{
					// A null result becomes an empty dictionary, so missing keys fail the
					// mandatory check below.
					var dict = JSONHelper.FromJson<Dictionary<string, string>>(values) ?? new Dictionary<string, string>();
					terminal = getParam(TERMINAL, dict);
					functionNumber = getParam(FUNCTION_NUMBER, dict);
					timestamp = getParam(TIMESTAMP, dict);
				}

				if (string.IsNullOrEmpty(terminal) || string.IsNullOrEmpty(functionNumber) || string.IsNullOrEmpty(timestamp))
				{
					string errorString = String.Format("Mandatory parameters {0}, {1}, {2}", TERMINAL, FUNCTION_NUMBER, TIMESTAMP);
					throw new Exception(errorString);
				}

				if (!_regex.IsMatch(timestamp))
				{
					string errorString = string.Format("Parameter '{0}' must be in a format yyyy-MM-ddTHH:mm:ss.fff", TIMESTAMP);
					throw new Exception(errorString);
				}

				OnDataReceived.Call(this, new ServerDataEventArgs(terminal, NAME, Encoding.UTF8.GetBytes(values), new PluginAdditionalInfo{ Terminal = terminal }));
			}
		}

		public void ProcessRawData(string values)
		{
			lock (_lock)
			{
				OnDataReceived.Call(this, new ServerDataEventArgs(NAME, NAME, Encoding.UTF8.GetBytes(values), new PluginAdditionalInfo()));
			}
		}

		private string getParam(string paramName, XDocument doc)
		{
			try
			{
				// A missing element makes FirstOrDefault return null, and the resulting exception
				// is rewrapped as an error naming that element.
				return doc.Root.Elements(paramName).FirstOrDefault().Value;
			}
			catch (Exception)
			{
				string errorString = string.Format("Invalid param {0}", paramName);
				throw new Exception(errorString);
			}
		}

		private string getParam(string paramName, Dictionary<string, string> values)
		{
			string value;
			values.TryGetValue(paramName, out value);
			return value;
		}

		public event EventHandler<ServerEventArgs> OnClientConnected;
		public event EventHandler<ServerEventArgs> OnClientDisconnected;
		public event EventHandler<ServerDataEventArgs> OnDataReceived;
		public event ContainingEventHandler<Exception> OnError;

		public void Stop()
		{
			try
			{
				if (_webServiceHost != null)
				{
					_webServiceHost.Close();
					// Cleared so that a second Stop does nothing.
					_webServiceHost = null;
				}
			}
			catch (Exception ex)
			{
				OnError.Call(this, ex);
			}
		}

		public bool Send(string clientId, byte[] data)
		{
			return false;
		}

		public void Dispose()
		{
		}
	}
}
