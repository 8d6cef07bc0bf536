/*
 * Holds a batch of pushed messages as a singly linked queue, threaded through each request's Next
 * field, with a count. Unmarshal reads the flag version, the pipeline size and a message count,
 * then reads that many push requests and appends them in order. Every member locks on the
 * instance, so RemoveFirst and Add can be called from different threads.
 */
using System;
using BelnoRio.Messaging.Transport;


namespace BelnoRio.Messaging.Proxy
{
	sealed class ProxyPushMessageListRequest : IMarshalReadable
	{
		const int EXTVERSION = 1;

		MarshalBitMask versionFlags;

		ProxyPushMessageRequest first;
		ProxyPushMessageRequest last;
		int size;

		int pipelineSize;
		public int Size
		{
			get
			{
				lock(this)
				{
					return size;
				}
			}
		}

		public int PipelineSize
		{
			get
			{
				lock(this)
				{
					return pipelineSize;
				}
			}
		}

		/// <summary>
		/// Returns null when empty. Removing the last node also clears last, so the next Add starts
		/// a fresh chain.
		/// </summary>
		public ProxyPushMessageRequest RemoveFirst()
		{
			lock(this)
			{
				if (first == null)
				{
					return null;
				}

				size --;

				ProxyPushMessageRequest temp = first;
				this.first = first.Next;

				if (this.first == null)
					this.last = null;

				return temp;
			}
		}

		/// <summary>
		/// Detaches the whole chain and returns its head; the nodes stay linked through Next.
		/// </summary>
		internal ProxyPushMessageRequest RemoveAll()
		{
			lock(this)
			{
				ProxyPushMessageRequest temp = first;
				this.size = 0;
				this.first = null;
				this.last = null;
				return temp;
			}
		}

		public void Add(ProxyPushMessageRequest push)
		{
			lock(this)
			{
				size ++;

				// Clearing Next keeps an old link from an earlier chain from trailing after last.
				push.Next = null;

				if (last == null)
				{
					first = push;
					last = push;
				}
				else
				{
					last.Next = push;
					last = push;
				}
			}
		}

		/// <summary>
		/// Splices the other list's chain onto the end in one step and empties that list. For
		/// example, sizes 2 and 3 give 5 here and 0 there.
		/// </summary>
		public void Add(ProxyPushMessageListRequest listReq)
		{
			lock(this)
			{
				if (listReq.size == 0)
				{
					return;
				}

				size += listReq.size;

				// last is captured here because RemoveAll clears it.
				ProxyPushMessageRequest temp = listReq.last;

				if (last == null)
				{
					first = listReq.RemoveAll();
					last = temp;
				}
				else
				{
					last.Next = listReq.RemoveAll();
					last = temp;
				}
			}
		}

        #region IMarshalReadable Members

        public int GetMarshalTypeCode()
        {
            return MarshalReadableFactory.PROXY_PUSH_MESSAGE_LIST_REQUEST;
        }

        public void Unmarshal(IMarshalReader mr)
        {
            lock(this)
            {
                versionFlags = new MarshalBitMask();
                versionFlags.Unmarshal(mr);

                if (versionFlags.Version != EXTVERSION)
                    throw new IllegalStateException("Version is incompatible");

                pipelineSize = mr.ReadInt();

                int numMessages = mr.ReadInt();

                while (numMessages-- > 0)
                {
                    ProxyPushMessageRequest w = new ProxyPushMessageRequest();
                    w.Unmarshal(mr);

                    Add(w);
                }
            }
        }

        #endregion

    }
}
