/*
 * Reads the proxy's reply to a session recover request. After the version check, a pipeline
 * generation is read only if its bit is set; otherwise PipelineGeneration stays 0.
 */
using System;


using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Proxy
{
	internal sealed class ProxySessionRecoverResponse : IMarshalReadable
	{
		const int EXTVERSION = 1;
		const int _HAS_GENERATION = 1;

		int pipelineGeneration;
		public int PipelineGeneration
		{
			get
			{
				return pipelineGeneration;
			}
		}

        #region IMarshalReadable Members

        public int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_SESSION_RECOVER_RESPONSE;
        }

        public void Unmarshal(IMarshalReader mr)
        {
            MarshalBitMask versionFlags = new MarshalBitMask();
            versionFlags.Unmarshal(mr);

            // Any version other than EXTVERSION aborts before the body is touched, leaving the
            // rest of the stream unread.
            if (versionFlags.Version != EXTVERSION)
            {
                throw new IllegalStateException(
                        "Version is incompatible");
            }

            if (versionFlags.IsSet(_HAS_GENERATION))
            {
                pipelineGeneration = mr.ReadInt();
            }
        }

        #endregion

    }
}
