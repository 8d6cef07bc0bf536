/*
 * Holds the fixed header of a T3 message and moves it to and from chunk streams. One constructor
 * parses the fields from a ChunkInputStream, and the other constructors build them from values.
 * Write emits the same fields in the same order. Only the message length and offset are mutable:
 * they are set after construction, once the enclosing message knows its size, and reads and writes
 * of them lock on the instance.
 */
using System;

namespace BelnoRio.Messaging.Transport.T3Client
{
	public class T3Header
	{
		/// <summary>
		/// Byte count of the serialized header, four ints and three bytes (4*4 + 3 = 19), which
		/// matches what Write emits.
		/// </summary>
		internal const int SIZE = 19;
		private readonly sbyte command;
		private readonly sbyte qos;
		private readonly sbyte flags;
		private readonly int responseId;
		private readonly int invokeId;
		private int len;
		private int offset;

		/// <summary>
		/// Returns Length of complete Message, including Offset </summary>
		internal int MessageLength
		{
			get
			{
				lock (this)
				{
					return len;
				}
			}
			set
			{
				lock (this)
				{
					len = value;
				}
			}
		}

		internal int Offset
		{
			get
			{
				lock (this)
				{
					return offset;
				}
			}
			set
			{
				lock (this)
				{
					offset = value;
				}
			}
		}

		/// <summary>
		/// Returns Command </summary>
		internal sbyte Command
		{
			get
			{
				return command;
			}
		}

		/// <summary>
		/// Returns QOS </summary>
		internal sbyte QOS
		{
			get
			{
				return qos;
			}
		}

		/// <summary>
		/// Returns Flags </summary>
		internal sbyte Flags
		{
			get
			{
				return flags;
			}
		}

		/// <summary>
		/// Returns ResponseId </summary>
		internal int ResponseId
		{
			get
			{
				return responseId;
			}
		}

		/// <summary>
		/// Returns InvokeId </summary>
		internal int InvokeId
		{
			get
			{
				return invokeId;
			}
		}

		/// <summary>
		/// Reads fields in exactly the order Write writes them; changing one side without the other
		/// misaligns every later field.
		/// </summary>
		internal T3Header(ChunkInputStream mri)
		{
			len = mri.ReadInt();
			command = mri.ReadByte();
			qos = mri.ReadByte();
			flags = mri.ReadByte();
			responseId = mri.ReadInt();
			invokeId = mri.ReadInt();
			offset = mri.ReadInt();
		}

		/// <summary>
		/// MessageLength and Offset stay 0 here until the caller sets them before calling Write.
		/// </summary>
		internal T3Header(sbyte cmd, sbyte qos, sbyte flags, int responseId, int invokeId)
		{
			command = cmd;
			this.qos = qos;
			this.flags = flags;
			this.responseId = responseId;
			this.invokeId = invokeId;
		}

		/// <summary>
		/// The casts keep the bit pattern, so a byte of 0x80 is stored as sbyte -128.
		/// </summary>
		internal T3Header(byte cmd, byte qos, byte flags, int responseId, int invokeId) : this((sbyte) cmd, (sbyte) qos, (sbyte) flags, responseId, invokeId)
		{
		}

		public void Write(ChunkOutputStream mwi)
		{
			mwi.WriteInt(MessageLength);
			mwi.WriteByte(command);
			mwi.WriteByte(qos);
			mwi.WriteByte(flags);
			mwi.WriteInt(responseId);
			mwi.WriteInt(invokeId);
			mwi.WriteInt(Offset);
		}

		public override string ToString()
		{
			return "{  *****  header  *****\tlength:     " + len + "\tcommand:    " + command + "\tqos:        " + qos + "\tflags:      " + flags + "\tresponseId: " + responseId + "\tinvokeId:   " + invokeId + "\toffset:     " + offset + "}";
		}
	}
}
