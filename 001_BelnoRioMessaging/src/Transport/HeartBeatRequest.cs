/*
 * Carries one heartbeat counter under type code 20003: Marshal writes the bytes 1 and 0 and then
 * the sent index, and Unmarshal stores the peer's value as ReceivedHBIdx.
 */
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Transport

{
	internal class HeartBeatRequest : IMarshalWritable, IMarshalReadable{
		int sentIdx;
		int recvIdx;

		internal int SentHBIdx{
			get{
				return sentIdx;
			}
			
				set{
					sentIdx = value;
				}
		}

		internal int ReceivedHBIdx{
			get{
				return recvIdx;
			}
		}

		public HeartBeatRequest( int sentIdx)
		{
			this.sentIdx = sentIdx;
		}

		public HeartBeatRequest()
		{
		}

		public void Unmarshal( IMarshalReader mr)
		{
			lock(this) {
				mr.Read();
				while(( mr.ReadByte() & 0x01)!=0){};
				recvIdx = mr.ReadInt();
			}
		}

		public int GetMarshalTypeCode()
		{
			return 20003;
		}

		public void Marshal( IMarshalWriter mw)
		{
			lock(this){
				mw.WriteUnsignedByte( 1);
				mw.WriteUnsignedByte( 0);
				mw.WriteInt( sentIdx);
			}
		}
	}
}
