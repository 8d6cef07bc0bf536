/*
 * Reads one message pushed by the proxy to a consumer. Unmarshal checks the flag version and reads
 * the remote consumer id. It then reads a type byte that selects which ProxyMessage subclass to
 * create, and that message unmarshals its own body. The window-turn suggestion comes only from a
 * flag bit. Next links requests into a ProxyPushMessageListRequest chain.
 */
using System;
using BelnoRio.Messaging.Transport;


namespace BelnoRio.Messaging.Proxy
{
	sealed class ProxyPushMessageRequest : IMarshalReadable
	{
		const int EXTVERSION = 1;
		const int SUGGEST_WINDOW_TURN = 1;
		MarshalBitMask versionFlags;

		ProxyMessage message;
		public ProxyMessage Message
		{
			get
			{
				return message;
			}
		}

		bool suggestWindowTurn;
		public bool SuggestWindowTurn
		{
			get
			{
				return suggestWindowTurn;
			}
		}

		long remoteConsumerId;
		public long RemoteConsumerId
		{
			get
			{
				return remoteConsumerId;
			}
		}
		
		ProxyPushMessageRequest next;
		internal ProxyPushMessageRequest Next
		{
			get
			{
				return next;
			}
			set
			{
				next = value;
			}
		}

        #region IMarshalReadable Members

        public int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_PUSH_MESSAGE_REQUEST;
        }

        public void Unmarshal(IMarshalReader mr)
        {
            versionFlags = new MarshalBitMask();
            versionFlags.Unmarshal(mr);

            if (versionFlags.Version != EXTVERSION)
                throw new IllegalStateException("Version is incompabible");

            remoteConsumerId = mr.ReadLong();
            // The type byte must be read before the body, since CreateMessage picks the class that
            // knows the body layout.
            sbyte msgType = mr.ReadByte();
            message = ProxyMessage.CreateMessage(msgType);
            message.Unmarshal(mr);

            suggestWindowTurn = versionFlags.IsSet(SUGGEST_WINDOW_TURN);
        }

        #endregion

    }
}
