namespace BelnoRio.Messaging.Transport
{
    /// <summary>An object read from the wire; its type code picks the class to create.</summary>
    public interface IMarshalReadable
    {
        int GetMarshalTypeCode();

        void Unmarshal(IMarshalReader mr);
    }

    public interface IMarshalWritable
    {
        int GetMarshalTypeCode();

        void Marshal(IMarshalWriter mw);
    }

    public interface IMarshalReadableFactory
    {
        /// <summary>Returns null for a type code this factory does not know.</summary>
        IMarshalReadable CreateMarshalReadable(int marshalTypeCode);
    }

    /// <summary>Big-endian reader of primitives, strings and marshalled objects.</summary>
    public interface IMarshalReader
    {
        IMarshalReadable ReadMarshalable();

        int Read();

        int Read(byte[] b, int off, int len);

        sbyte ReadByte();

        bool ReadBoolean();

        short ReadShort();

        char ReadChar();

        int ReadInt();

        long ReadLong();

        float ReadFloat();

        double ReadDouble();

        string ReadString();

        byte[] ReadStringAsBytes();

        void InternalClose();
    }

    /// <summary>Big-endian writer of primitives, strings and marshalled objects.</summary>
    public interface IMarshalWriter
    {
        void WriteMarshalable(IMarshalWritable mw);

        void WriteByte(sbyte b);

        void WriteUnsignedByte(byte b);

        void Write(byte[] b, int off, int len);

        void WriteBoolean(bool data);

        void WriteShort(short data);

        void WriteChar(char data);

        void WriteInt(int data);

        void WriteLong(long data);

        void WriteFloat(float data);

        void WriteDouble(double data);

        void WriteString(string str);
    }
}
