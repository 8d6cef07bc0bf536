/*
 * Ping message with a text and a count; properties and marshalling lock the instance, and the type
 * code lets a factory create an empty one for Unmarshal to fill.
 */
using System;
using BelnoRio.Messaging.Transport;

namespace BelnoRio.Messaging.Transport.Experiment
{
public class PingRequest : IMarshalReadable, IMarshalWritable {

  public const int TYPE_CODE = 20002;

  public int GetMarshalTypeCode() { return TYPE_CODE; }

  private string text;
  private long count;

  public string Text {
      get { lock (this) return text; }
      set { lock (this) text = value; }
  }

  public long Count {
      get { lock (this) return count; }
      set { lock (this) count = value; }
  }

  public void Marshal(IMarshalWriter mw) {
    lock (this) {
      mw.WriteUnsignedByte(1);
      mw.WriteUnsignedByte(0);
      mw.WriteString(text);
      mw.WriteLong(count);
    }
  }

  public void Unmarshal(IMarshalReader mr) {
    lock (this) {
      // Skips the header Marshal wrote: one Read, then bytes until one has its low bit clear,
      // before reading the string and long in write order.
      mr.Read();
      do {
      } while ((mr.ReadByte() & 1) != 0);
      text  = mr.ReadString();
      count = mr.ReadLong();
    }
  }

  public override String ToString() {
    return "PingRequest<" + text + "," + count + ">"; 
  }
}
}
