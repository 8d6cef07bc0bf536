/*
 * Wire form of a message that has headers only: marshalling, unmarshalling and copying add nothing
 * to the ProxyMessage base, and NullBody has no body to clear.
 */
using System;
using IMarshalReader = BelnoRio.Messaging.Transport.IMarshalReader;
using IMarshalWriter = BelnoRio.Messaging.Transport.IMarshalWriter;

using Logger = BelnoRio.Messaging.Util.Logger;

namespace BelnoRio.Messaging.Proxy
{
	/// <summary>Wire message for header only, no body</summary>
	sealed class ProxyHdrMessage : ProxyMessage
	{
		public override sbyte Type
		{
			get { return ProxyMessage.HDRMESSAGEIMPL; }
		}

		#region public methods

		public ProxyHdrMessage()
		{
		}

		public ProxyHdrMessage(HeaderMessage message)
			: base(message)
		{
		}

		public override void Marshal(IMarshalWriter mw)
		{
			base.Marshal(mw);
		}

		public override void NullBody()
		{
		}

		/// <summary>
		/// The base Copy overload fills the new instance's header fields from this one.
		/// </summary>
		public override ProxyMessage Copy()
		{
			ProxyHdrMessage message = new ProxyHdrMessage();
			Copy(message);
			return message;
		}

		#endregion
		#region wlmsgio.MarshalTypeCode

		public override int GetMarshalTypeCode()
		{
			return MarshalReadableFactory.PROXY_HDR_MESSAGE_IMPL;
		}

		#endregion
		#region wlmsgio.IMarshalReadable

		public override void Unmarshal(IMarshalReader mr)
		{
			base.Unmarshal(mr);
		}

		#endregion
	}
}
