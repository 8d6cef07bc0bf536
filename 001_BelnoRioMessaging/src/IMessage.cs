/*
 * Declares the message contract. IMessage carries header fields, typed properties, acknowledgement
 * and body clearing. Five derived interfaces add a body as text, an object, a byte sequence, a
 * typed stream or a named map. A session hands these out through its Create methods. Receive
 * returns plain IMessage, so callers cast to the derived interface that matches the body. The
 * interfaces hold no state; how values are stored and converted rests with the implementing
 * classes.
 */
using System.Collections;

namespace BelnoRio.Messaging
{
    /// <summary>
    /// A message: header fields, typed properties and a body whose kind the derived interfaces
    /// give.
    /// </summary>
    public interface IMessage
    {
        /// <summary>
        /// JMSMessageID and JMSTimestamp have getters only, so a sender cannot set them through
        /// this interface.
        /// </summary>
        string JMSMessageID { get; }

        long JMSTimestamp { get; }

        byte[] JMSCorrelationIDAsBytes { get; set; }

        string JMSCorrelationID { get; set; }

        IDestination JMSReplyTo { get; set; }

        IDestination JMSDestination { get; set; }

        Constants.DeliveryMode JMSDeliveryMode { get; set; }

        bool JMSRedelivered { get; set; }

        string JMSType { get; set; }

        long JMSExpiration { get; set; }

        int JMSPriority { get; set; }

        void ClearProperties();

        bool PropertyExists(string name);

        bool GetBooleanProperty(string name);

        /// <summary>
        /// Byte properties are sbyte, so they range from -128 to 127; a value of 200 has to be cast
        /// and comes back as -56.
        /// </summary>
        sbyte GetByteProperty(string name);

        short GetShortProperty(string name);

        int GetIntProperty(string name);

        long GetLongProperty(string name);

        float GetFloatProperty(string name);

        double GetDoubleProperty(string name);

        string GetStringProperty(string name);

        object GetObjectProperty(string name);

        /// <summary>
        /// The non-generic IEnumerator yields each name typed as object, so callers cast it.
        /// </summary>
        IEnumerator GetPropertyNames();

        void SetBooleanProperty(string name, bool value);

        void SetByteProperty(string name, sbyte value);

        void SetShortProperty(string name, short value);

        void SetIntProperty(string name, int value);

        void SetLongProperty(string name, long value);

        void SetFloatProperty(string name, float value);

        void SetDoubleProperty(string name, double value);

        void SetStringProperty(string name, string value);

        void SetObjectProperty(string name, object value);

        void Acknowledge();

        void ClearBody();
    }

    public interface ITextMessage : IMessage
    {
        string Text { get; set; }
    }

    public interface IObjectMessage : IMessage
    {
        object Object { get; set; }
    }

    public interface IBytesMessage : IMessage
    {
        long BodyLength { get; }

        bool ReadBoolean();

        /// <summary>
        /// ReadByte gives a signed value from -128 to 127, and ReadUnsignedByte gives 0 to 255;
        /// ReadShort and ReadUnsignedShort (0 to 65535) pair the same way. The write side only
        /// takes the signed types.
        /// </summary>
        sbyte ReadByte();

        byte ReadUnsignedByte();

        short ReadShort();

        ushort ReadUnsignedShort();

        char ReadChar();

        int ReadInt();

        long ReadLong();

        float ReadFloat();

        double ReadDouble();

        /// <summary>
        /// Strings in a bytes body go through ReadUTF and WriteUTF, while IStreamMessage uses
        /// ReadString and WriteString.
        /// </summary>
        string ReadUTF();

        int ReadBytes(byte[] value);

        int ReadBytes(byte[] value, int length);

        void WriteBoolean(bool value);

        void WriteByte(sbyte value);

        void WriteShort(short value);

        void WriteChar(char value);

        void WriteInt(int value);

        void WriteLong(long value);

        void WriteFloat(float value);

        void WriteDouble(double value);

        void WriteUTF(string value);

        void WriteBytes(byte[] value);

        void WriteBytes(byte[] value, int offset, int length);

        /// <summary>
        /// A bytes body can take an object through WriteObject but has no ReadObject;
        /// IStreamMessage has both.
        /// </summary>
        void WriteObject(object value);

        void Reset();
    }

    /// <summary>
    /// Overlaps IBytesMessage, but has no BodyLength and no unsigned reads.
    /// </summary>
    public interface IStreamMessage : IMessage
    {
        bool ReadBoolean();

        sbyte ReadByte();

        short ReadShort();

        char ReadChar();

        int ReadInt();

        long ReadLong();

        float ReadFloat();

        double ReadDouble();

        string ReadString();

        int ReadBytes(byte[] value);

        object ReadObject();

        void WriteBoolean(bool value);

        void WriteByte(sbyte value);

        void WriteShort(short value);

        void WriteChar(char value);

        void WriteInt(int value);

        void WriteLong(long value);

        void WriteFloat(float value);

        void WriteDouble(double value);

        void WriteString(string value);

        void WriteBytes(byte[] value);

        void WriteBytes(byte[] value, int offset, int length);

        void WriteObject(object value);

        void Reset();
    }

    /// <summary>
    /// Unlike IMessage properties, map entries can hold chars and byte arrays; ItemExists tests a
    /// name before a Get.
    /// </summary>
    public interface IMapMessage : IMessage
    {
        bool GetBoolean(string name);

        sbyte GetByte(string name);

        short GetShort(string name);

        char GetChar(string name);

        int GetInt(string name);

        long GetLong(string name);

        float GetFloat(string name);

        double GetDouble(string name);

        string GetString(string name);

        byte[] GetBytes(string name);

        object GetObject(string name);

        IEnumerator GetMapNames();

        void SetBoolean(string name, bool value);

        void SetByte(string name, sbyte value);

        void SetShort(string name, short value);

        void SetChar(string name, char value);

        void SetInt(string name, int value);

        void SetLong(string name, long value);

        void SetFloat(string name, float value);

        void SetDouble(string name, double value);

        void SetString(string name, string value);

        void SetBytes(string name, byte[] value);

        /// <summary>
        /// Offset and length pick part of the array: offset 2 and length 3 on a 10-byte array name
        /// elements 2, 3 and 4.
        /// </summary>
        void SetBytes(string name, byte[] value, int offset, int length);

        void SetObject(string name, object value);

        bool ItemExists(string name);
    }
}
