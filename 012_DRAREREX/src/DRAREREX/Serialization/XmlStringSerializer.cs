/*
 * Serializes objects to an in-memory XML string and back. The last string is kept in XML, and the
 * XML work and error reporting are handed to XmlValidatingSerializer.
 */
using System;
using System.IO;
using DRAREREX.Misc;

namespace DRAREREX.Serialization {

	public interface ISerializer<T> {

		bool Serialize(T value);

		T Deserialize();
	}

	public class XmlStringSerializer<T> : XmlValidatingSerializer<T>, ISerializer<T> where T : class, new() {

		string _xml;

		public XmlStringSerializer() : this(null, null) {}

		public XmlStringSerializer(string xml) : this(xml, null) {}

		public XmlStringSerializer(string xml, string schemaName) : base(schemaName) {
			_xml = xml;
		}

		public string XML {
			get {
				return _xml;
			}
		}

		#region ISerializer implementation

		public static string ToXML(T value) {
			XmlStringSerializer<T> serializer = new XmlStringSerializer<T>();
			serializer.Serialize(value);
			// The temporary serializer has no OnError subscriber, so a failure just returns null.
			return serializer.XML;
		}

		public bool Serialize(T value) {
			// Cleared first, so a failed serialization leaves XML null rather than holding the
			// previous result.
			_xml = null;
			using(StringWriter sw = new StringWriter()) {
				if(Serialize(sw, value)) {
					_xml = sw.ToString();
					return true;
				}
				return false;
			}
		}

		public T Deserialize() {
			if(!string.IsNullOrEmpty(_xml)) {
				try {
					using(StringReader sr = new StringReader(_xml)) {
						return Deserialize(sr);
					}
				} catch(Exception e) {
					Error(e);
				}
			}
			return null;
		}
		#endregion ISerializer implementation
	}
}
