using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using BelnoRio.Messaging.Proxy;

namespace BelnoRio.Messaging
{
	//**********************************************************************************
	internal sealed class ObjectMessage : Message, IObjectMessage
	{
		private object content = null;
		/// <summary>
		/// Every instance reads bodies through ApplicationTypesBinder, so a body that names a
		/// refused type fails in the Object getter.
		/// </summary>
		private BinaryFormatter formatter = new BinaryFormatter { Binder = new ApplicationTypesBinder() };

		/// <summary>
		/// The body comes from a remote sender, so only the application's own types are made from
		/// it, with the framework's value types and generic collections: other framework types, and
		/// delegates, are refused.
		/// </summary>
		private sealed class ApplicationTypesBinder : SerializationBinder
		{
			/// <summary>
			/// A type is refused if it comes from the GAC or the core library, is not a value type,
			/// and is outside System.Collections.Generic. Any delegate is also refused. For
			/// example, Int32 and List`1 pass, and so does an application type loaded from outside
			/// the GAC. A name that cannot be resolved throws, because throwOnError is true.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName)
			{
				Type type = Type.GetType(typeName + ", " + assemblyName, true);
				Assembly assembly = type.Assembly;
				if (((assembly.GlobalAssemblyCache || assembly == typeof(object).Assembly) && !type.IsValueType && type.Namespace != "System.Collections.Generic") || typeof(Delegate).IsAssignableFrom(type))
				{
					throw new SerializationException("Type " + type + " is not accepted in an object message");
				}
				return type;
			}
		}

	internal ProxyObjectMessage Proxy
	{
		get { return (ProxyObjectMessage) proxyMsg; }
	}


		public ObjectMessage() : base (ProxyMessage.CreateMessage(ProxyMessage.OBJECTMESSAGEIMPL))
		{
		}

		internal ObjectMessage(ProxyObjectMessage proxyMessage) : base(proxyMessage)
		{
		}

		public ObjectMessage(Object objectContent) : this() 
		{ 
			Object = objectContent; 
		}

		void CheckIfSerializable(object value)
		{
			// Any serializable object is OK - including anything that implements ISerializable directly
			if (value is ISerializable) return;

			// ok, here is what we'll brag about in the exception message
			object[] parts = new object[5];
			parts[0] = "Object is not serializable. Object need to have either default serializable attribute (";
			parts[1] = typeof(System.SerializableAttribute);
			parts[2] = ") or implement ";
			parts[3] = typeof(ISerializable);
			parts[4] = " interface";

			// is there a parent class with a serializable attribute?
			Type valueType = value.GetType();
			object[] attribs = valueType.GetCustomAttributes(typeof(System.SerializableAttribute), true);
			if (attribs.Length == 1) return;

			// no hope
			throw new MessageFormatException(string.Concat(parts));
		}


		protected override void NullBody()
		{
			Proxy.NullBody();
		}

		public object Object
		{
			get
			{
				// A null result is not cached, so a body that deserializes to null is read again
				// on every get. Any failure here is rethrown as MessageFormatException.
				if(null == content)
				{
					//deserialize the "object" here
					try
					{
						MemoryStream mem = new MemoryStream(Proxy.BodyBytes);
						content = formatter.Deserialize(mem);

						// save here in case someone asks again, otherwise will throw an exception
						Proxy.BodyBytes = mem.ToArray();
					}
					catch(Exception e){
						throw new MessageFormatException("Error deserializing an object. Some typical reasons for failure:  missing application class, application class version mismatch, Java object's not supported.", e);
					}
				}
				return content;
			}
			set
			{
				// Throws MessageFormatException before any bytes are written, so the previous body
				// stays in place.
				CheckIfSerializable(value);
				MemoryStream mem = new MemoryStream();
				try
				{
					formatter.Serialize(mem, value);
					Proxy.BodyBytes = mem.ToArray();
					// Clearing the cache makes the next get deserialize the stored bytes. It
					// returns a new object graph, not the instance that was set.
					content = null;
				}
				catch(Exception e)
				{
					throw new MessageFormatException("Problem during object serialization", e);
				}
			}
		}
	}
}
