/*
 * WCF REST contract for receiving POS events over HTTP POST. Each operation reads the request body
 * as a raw stream and returns a Responce, serialized as JSON or XML. The content query value
 * selects the format: JSON or XML for POS events, and likewise for raw events.
 */
using ForwardContracts;
using DRAREREX.Misc;
using DRAREREX.Serialization;
using log4net.Core;
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace MixForward.Server
{
	[ServiceContract]
	public interface IWebServiceServer
	{
		/// <summary>
		/// The path without a content query uses JSON in both directions.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare,
				RequestFormat = WebMessageFormat.Json,
				ResponseFormat = WebMessageFormat.Json,
				UriTemplate = "/PosEvent")]
		Responce PosEventDefault(Stream stream);

		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare,
				RequestFormat = WebMessageFormat.Json,
				ResponseFormat = WebMessageFormat.Json,
				UriTemplate = "/PosEvent?content=json")]
		Responce PosEventJson(Stream stream);

		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare,
				RequestFormat = WebMessageFormat.Xml,
				ResponseFormat = WebMessageFormat.Xml,
				UriTemplate = "/PosEvent?content=xml")]
		Responce PosEventXml(Stream stream);

		/// <summary>
		/// Raw events have only explicit json and xml variants.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare,
				RequestFormat = WebMessageFormat.Xml,
				ResponseFormat = WebMessageFormat.Xml,
				UriTemplate = "/RawEvent?content=xml")]
		Responce RawEventXml(Stream stream);

		[OperationContract]
		[WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare,
				RequestFormat = WebMessageFormat.Json,
				ResponseFormat = WebMessageFormat.Json,
				UriTemplate = "/RawEvent?content=json")]
		Responce RawEventJson(Stream stream);
	}
}
