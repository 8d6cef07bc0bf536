/*
 * Reads the proxy's reply to a session create request. Unmarshal checks the flag version and
 * always reads the remote session id. The message maximum, redelivery delay, pipeline generation
 * and sequence number follow only when the extensions bit is set; otherwise they stay 0.
 */
using System;
using BelnoRio.Messaging.Transport;


namespace BelnoRio.Messaging.Proxy
{
	sealed class ProxySessionCreateResponse : IMarshalReadable
	{
		const int EXTVERSION = 1;

		/// <summary>
		/// This is the only bit used here; it covers all four extension fields at once.
		/// </summary>
		const int _HAS_EXTENSIONS	= 1;

		long remoteSessionId;
		public long RemoteSessionId
		{
			get
			{
				return remoteSessionId;
			}
		}

		int messagesMaximum;
        
		public int MaximumMessages
		{
			get
			{
				return messagesMaximum;
			}
		}

		long redeliveryDelay;
        
		public long RedeliveryDelay
		{
			get
			{
				return redeliveryDelay;
			}
		}

		int pipelineGeneration;
		public int PipelineGeneration
		{
			get
			{
				return pipelineGeneration;
			}
		}

		long sequenceNumber;
		public long SequenceNumber
		{
			get
			{
				return sequenceNumber;
			}
		}

		bool hasExtensions;

        #region IMarshalReadable Members

        public int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_SESSION_CREATE_RESPONSE;
        }

        public void Unmarshal(IMarshalReader mr)
        {
            MarshalBitMask versionFlags = new MarshalBitMask();
            versionFlags.Unmarshal(mr);

            if (versionFlags.Version != EXTVERSION)
            {
                throw new IllegalStateException(
                        "Version is incompabible");
            }

            if (versionFlags.IsSet(_HAS_EXTENSIONS))
                hasExtensions = true;

            remoteSessionId = mr.ReadLong();

            // The four extension fields come as one block in fixed order: int, long, int, long.
            // Reading them out of order would misread every later value.
            if (hasExtensions)
            {
                messagesMaximum = mr.ReadInt();
                redeliveryDelay = mr.ReadLong();
                pipelineGeneration = mr.ReadInt();
                sequenceNumber = mr.ReadLong();
            }
        }

        #endregion

    }
}
