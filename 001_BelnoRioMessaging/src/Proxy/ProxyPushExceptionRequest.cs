/*
 * Reads an error pushed by the proxy and wraps it for callers. Unmarshal checks the flag version,
 * reads a TransportError, then builds a MessageException around the error's inner exception, so
 * both the raw error and the wrapped exception are available afterwards.
 */
using System;
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{
	sealed class ProxyPushExceptionRequest : IMarshalReadable
	{
		const int EXTVERSION = 1;

		MarshalBitMask versionFlags;

		TransportError error;
		MessageException exception;

		public MessageException Exception
		{
			get
			{
				return exception;
			}
		}

		public TransportError Error
		{
			get
			{
				return error;
			}
		}

        #region IMarshalReadable Members

        public int GetMarshalTypeCode()
        {
            return 44;
        }

        public void Unmarshal(IMarshalReader mr)
        {
            versionFlags = new MarshalBitMask();
            versionFlags.Unmarshal(mr);

            if (versionFlags.Version != EXTVERSION)
                throw new IllegalStateException("Version is incompabible");

            error = new TransportError();
            error.Unmarshal(mr);
            // The message text is fixed; the details travel as the inner exception.
            exception = new MessageException("Exception received from proxy",
                error.Exception);
        }

        #endregion

    }
}
