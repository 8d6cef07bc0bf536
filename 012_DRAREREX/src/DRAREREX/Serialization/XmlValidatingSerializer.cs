/*
 * Wraps XmlSerializer for type T and can validate input against a schema. Every failure becomes an
 * OnError event with a false or null result instead of an exception.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using DRAREREX.Misc;

namespace DRAREREX.Serialization {
	public class XmlValidatingSerializer<T> : IErrorReporter where T : class, new() {

		string _schemaName;

		#region Error handling

		public event ContainingEventHandler<Exception> OnError;

		protected void Error(Exception e) {
			CSU.Call<Exception>(this, OnError, e);
		}

		#endregion 

		public XmlValidatingSerializer(string schemaName) {
			_schemaName = schemaName;
		}

		#region ISerializer implementation

		public bool Serialize(TextWriter w, T value) {
			try {
				serializer.Serialize(w, value);
				return true;
			} catch(Exception e) {
				Error(e);
			}
			return false;
		}

		public T Deserialize(TextReader r) {
			try {
				XmlReaderSettings settings = null;
				// Schema validation applies only when a schema name was given; Schemas.Add loads
				// the schema from that location.
				if(!string.IsNullOrEmpty(_schemaName)) {
					settings = new XmlReaderSettings();
					// With a handler attached, validation errors are reported through OnError and
					// reading goes on instead of throwing.
					settings.ValidationEventHandler += validationEvent;
					settings.ValidationType = ValidationType.Schema;
					settings.Schemas.Add(null, _schemaName);
				}
				using(XmlReader xr = XmlReader.Create(r, settings)) {
					return serializer.Deserialize(xr) as T;
				}
			} catch(Exception e) {
				Error(e);
			}
			return null;
		}
		#endregion

		#region Validation handler

		void validationEvent(object sender, ValidationEventArgs e) {
			Error(new Exception(getErrorMessage(e)));
		}

		string getErrorMessage(ValidationEventArgs e) {
			if(e == null) {
				return string.Empty;
			} else {
				// Produces the message, then File, Line and Column, each on its own line.
				return string.Format("{1}{0}File: {2}{0}Line: {3}{0}Column: {4}", Environment.NewLine, e.Message, e.Exception.SourceUri, e.Exception.LineNumber, e.Exception.LinePosition);
			}
		}
		#endregion

		/// <summary>
		/// Static per closed type T, so every serializer of the same T shares one lazily built
		/// XmlSerializer.
		/// </summary>
		static XmlSerializer _serializer;

		XmlSerializer serializer {
			get {
				if(_serializer == null) {
					_serializer = new XmlSerializer(typeof(T));
				}
				return _serializer;
			}
		}
	}
}
