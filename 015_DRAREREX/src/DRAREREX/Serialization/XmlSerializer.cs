/*
 * XML serialization for classes with a parameterless constructor. Failures are caught and raised
 * through OnError instead of being thrown, so Serialize returns false and Deserialize returns
 * null. XmlValidatingSerializer reads and writes through readers and writers and can validate
 * input against a schema. XmlStringSerializer adds a stored XML string, which its Serialize fills
 * and its Deserialize reads, so one instance round-trips text through its XML property.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DRAREREX.Serialization
{
	public class XmlValidatingSerializer<T> : DRAREREX.Misc.IErrorReporter where T : class, new()
	{
		public XmlValidatingSerializer(string schemaName)
		{
			_schemaName = schemaName;
		}
	
		public bool Serialize(TextWriter w, T value)
		{
			try {
				serializer.Serialize(w, value);
				return true;
			} catch (Exception ex) {
				Error(ex);
			}
			return false;
		}
	
		public T Deserialize(TextReader r)
		{
			try {
				XmlReaderSettings setting = null;
				// A null or empty schema name leaves settings null. XmlReader.Create accepts that
				// as default settings, and no validation is done.
				if (!string.IsNullOrEmpty(_schemaName)) {
					setting = new XmlReaderSettings();
					// With a handler attached, schema errors go to OnError and do not stop
					// reading, so an object can still be returned from invalid input.
					setting.ValidationEventHandler += new ValidationEventHandler(validationEvent);
					setting.ValidationType = ValidationType.Schema;
					setting.Schemas.Add(null, _schemaName);
				}
				using (XmlReader reader = XmlReader.Create(r, setting)) {
					return serializer.Deserialize(reader) as T;
				}
			} catch (Exception ex) {
				Error(ex);
			}
			return null;
		}
	
		public event DRAREREX.Misc.ContainingEventHandler<Exception> OnError;
	
		protected void Error(Exception e)
		{
			DRAREREX.Misc.CSU.Call(this, OnError, e);
		}
	
		private string _schemaName;
		/// <summary>
		/// This field is static in a generic class, so one serializer is shared by all instances
		/// with the same T and built on first use by the serializer property.
		/// </summary>
		private static XmlSerializer _serializer;
	
		private void validationEvent(object sender, ValidationEventArgs e)
		{
			Error(new Exception(getErrorMessage(e)));
		}
	
		private string getErrorMessage(ValidationEventArgs e)
		{
			if (e == null) {
				return string.Empty;
			}
			// Gives the message, then File, Line and Column lines naming where in the source
			// validation failed.
			return string.Format("{1}{0}File: {2}{0}Line: {3}{0}Column: {4}", System.Environment.NewLine, e.Message, e.Exception.SourceUri, e.Exception.LineNumber, e.Exception.LinePosition);
		}
	
		private XmlSerializer serializer {
			get {
				if (_serializer == null) {
					_serializer = new XmlSerializer(typeof(T));
				}
				return _serializer;
			}
		}

	}

	public interface ISerializer<T>
	{
		bool Serialize(T value);
		T Deserialize();
	}

	public class XmlStringSerializer<T> : XmlValidatingSerializer<T>, ISerializer<T> where T : class, new()
	{
		public XmlStringSerializer()
			: this(null, null)
		{
		}
	
		public XmlStringSerializer(string xml)
			: this(xml, null)
		{
		}
	
		public XmlStringSerializer(string xml, string schemaName)
			: base(schemaName)
		{
			_xml = xml;
		}
	
		private string _xml;

		public string XML {
			get { return _xml; }
		}
	
		public static string ToXML(T value)
		{
			XmlStringSerializer<T> serializer = new XmlStringSerializer<T>();
			serializer.Serialize(value);
			return serializer.XML;
		}
	
		public bool Serialize(T value)
		{
			// Cleared first so that a failed call leaves XML null instead of an earlier result.
			_xml = null;
			using (StringWriter w = new StringWriter()) {
				if (Serialize(w, value)) {
					_xml = w.ToString();
					return true;
				} else {
					return false;
				}
			}
		}

		public T Deserialize()
		{
			// Null or empty XML returns null without raising OnError.
			if (!string.IsNullOrEmpty(_xml)) {
				try {
					using (StringReader s = new StringReader(_xml)) {
						return Deserialize(s);
					}
				} catch (Exception ex) {
					Error(ex);
				}
			}
			return null;
		}

	}
}
