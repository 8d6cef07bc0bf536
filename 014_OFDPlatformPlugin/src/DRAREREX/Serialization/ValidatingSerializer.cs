/*
 * Wraps XmlSerializer for a class type T and reports caught failures through the OnError event
 * instead of throwing, so Serialize returns false and Deserialize returns null. When a schema name
 * is given, Deserialize validates the input against it and raises OnError for each validation
 * message. XmlStringSerializer keeps the last XML text, so Serialize(value) fills XML and
 * Deserialize() reads it back.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using DRAREREX.Misc;

namespace DRAREREX.Serialization
{
	#region XmlValidatingSerializer

	public class XmlValidatingSerializer<T> : IErrorReporter
		where T : class, new()
	{
		public XmlValidatingSerializer( string schemaName )
		{
			_schemaName = schemaName;
		}

		public bool Serialize( TextWriter w, T value )
		{
			try
			{
				serializer.Serialize( w, value );

				return true;
			}
			catch( Exception ex )
			{
				Error( ex );
			}

			return false;
		}

		public T Deserialize( TextReader r )
		{
			try
			{
				XmlReaderSettings settings = null;

				// Null settings make XmlReader.Create read without validation. With a schema set,
				// validation problems go to OnError through the handler and do not stop
				// deserialization.
				if( !String.IsNullOrEmpty( _schemaName ) )
				{
					settings = new XmlReaderSettings();
					settings.ValidationEventHandler += validationEvent;
					settings.ValidationType = ValidationType.Schema;
					// Passing null takes the target namespace from the schema itself, and
					// _schemaName is used as the schema's location.
					settings.Schemas.Add( null, _schemaName );
				}

				using( XmlReader xml = XmlReader.Create( r, settings ) )
				{
					return serializer.Deserialize( xml ) as T;
				}
			}
			catch( Exception ex )
			{
				Error( ex );
			}

			return null;
		}

		public event ContainingEventHandler<Exception> OnError
		{
			add { m_OnError += value; }
			remove { m_OnError -= value; }
		}

		protected void Error( Exception ex )
		{
			CSU.Call( this, m_OnError, ex );	
		}

		private void validationEvent( object sender, ValidationEventArgs e )
		{
			Error( new Exception( getErrorMessage( e ) ) );
		}

		private string getErrorMessage( ValidationEventArgs e )
		{
			if( e == null )
			{
				return string.Empty;
			}

			// Placeholder 0 is the newline, so the message comes first and File, Line and Column
			// follow on separate lines.
			return string.Format
				(
					"{1}{0}File: {2}{0}Line: {3}{0}Column: {4}",
					Environment.NewLine,
					e.Message,
					e.Exception.SourceUri,
					e.Exception.LineNumber,
					e.Exception.LinePosition
				);
		}
		
		private XmlSerializer serializer
		{
			get
			{
				// One XmlSerializer per closed type T is created on first use and kept in a static
				// field shared by all instances.
				if( XmlValidatingSerializer<T>._serializer == null )
				{
					XmlValidatingSerializer<T>._serializer = new XmlSerializer( typeof( T ) );
				}

				return XmlValidatingSerializer<T>._serializer;
			}
		}

		private string _schemaName;

		private static XmlSerializer _serializer;

		private ContainingEventHandler<Exception> m_OnError;
	}
	#endregion

	#region XmlStringSerializer<T>

	public class XmlStringSerializer<T> : XmlValidatingSerializer<T>, ISerializer<T>
		where T : class, new()
	{
		public XmlStringSerializer()
			: this( null, null )
		{			
		}

		public XmlStringSerializer( string xml )
			: this( xml, null )
		{
		}

		public XmlStringSerializer( string xml, string schemaName )
			: base( schemaName )
		{
			_xml = xml;
		}

		public string XML
		{
			get
			{
				return _xml;
			}
		}

		public static string ToXML( T value )
		{
			XmlStringSerializer<T> serializer = new XmlStringSerializer<T>();
			serializer.Serialize( value );

			return serializer.XML;
		}

		public bool Serialize( T value )
		{
			// _xml is cleared first, so after a failed Serialize the XML property is null rather
			// than stale.
			_xml = null;

			using( StringWriter w = new StringWriter() )
			{
				if( Serialize( w, value ) )
				{
					_xml = w.ToString();
					return true;
				}

				return false;
			}
		}

		public T Deserialize()
		{
			// Null or empty stored XML returns null without raising OnError.
			if( !String.IsNullOrEmpty( _xml ) )
			{
				try
				{
					using( StringReader r = new StringReader( _xml ) )
					{
						return Deserialize( r );
					}
				}
				catch( Exception ex )
				{
					Error( ex );
				}
			}

			return null;
		}

		private string _xml;
	}
	#endregion
}
