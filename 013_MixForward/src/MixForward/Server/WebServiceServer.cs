/*
 * Implements the web contract. Each endpoint reads the whole request body as text and hands it to
 * the holder in Server, returning status "ok" with an empty description on success, or "error"
 * with the exception message.
 */
using System;
using System.IO;
using System.ServiceModel;

namespace MixForward.Server
{
	public class Responce
	{
		public Responce()
		{
		}

		public string Status { get; set; }
		public string Description { get; set; }
	}


	internal class WebServiceServer : IWebServiceServer
	{
		/// <summary>
		/// Set by the WebServiceHolder constructor. A request arriving before that fails inside the
		/// try and returns an error response.
		/// </summary>
		public static WebServiceHolder Server { get; set; }

		public Responce PosEventDefault(Stream stream)
		{
			// Requests without a format-specific route are treated as JSON.
			return PosEventJson(stream);
		}

		public Responce PosEventJson(Stream stream)
		{
			return createAnswer(true, stream);
		}

		public Responce PosEventXml(Stream stream)
		{
			return createAnswer(false, stream);
		}

		Responce createAnswer(bool jsonFormat, Stream stream)
		{
			try
			{
				using (StreamReader reader = new StreamReader(stream))
				{
					var result = reader.ReadToEnd();

					Server.ProcessData(result, jsonFormat);

					return responce("ok", string.Empty);
				}
			}
			catch (Exception e)
			{
				return responce("error", e.Message);
			}
		}

		Responce responce(string resultStatus, string resultDescription)
		{
			return new Responce()
			{
				Status = resultStatus,
				Description = resultDescription
			};
		}

		public Responce RawEventXml(Stream stream)
		{
			try
			{
				using (StreamReader reader = new StreamReader(stream))
				{
					var result = reader.ReadToEnd();

					Server.ProcessRawData(result);

					return responce("ok", string.Empty);
				}
			}
			catch (Exception e)
			{
				return responce("error", e.Message);
			}
		}

		public Responce RawEventJson(Stream stream)
		{
			// Raw bodies are not parsed, so the JSON route shares the XML handler.
			return RawEventXml(stream);
		}
	}
}
