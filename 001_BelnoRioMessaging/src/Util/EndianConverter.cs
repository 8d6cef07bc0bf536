/*
 * Reverses the byte order of integer, character, floating-point and byte-array values, converting
 * between little- and big-endian layouts. The integer overloads pick out each byte with a byte
 * cast and shift it to the mirrored position. The floating-point overloads write the value with
 * BinaryWriter, which is little-endian, reverse the bytes, and read the result back with
 * BinaryReader.
 */
using System;
using System.IO;

namespace BelnoRio.Messaging.Util
{
    public static class EndianConverter
    {

        public static Char SwitchEndian(Char x)
        {
            // Swaps the two bytes, so 0x1234 becomes 0x3412.
            return (Char)(((byte)x << 8) | ((byte)(x >> 8)));
        }

        public static Int16 SwitchEndian(Int16 x)
        {
            return (Int16)(((byte)x << 8) | ((byte)(x >> 8)));
        }

        public static Int32 SwitchEndian(Int32 x)
        {
            // Byte k moves to byte 3-k: 0x11223344 becomes 0x44332211, and 0x000000FF becomes
            // 0xFF000000, which is negative as Int32.
            return ((((byte)x) << 24) |
                    ((((byte)(x >> 8)))  << 16) |
                    ((((byte)(x >> 16))) << 8) |
                       ((byte)(x >> 24)));
        }

        public static Int64 SwitchEndian(Int64 x)
        {
            // Each byte is widened to long before shifting. A shift of an int by 56 would only
            // shift by 56 mod 32, that is 24.
            return (((long)((byte)x) << 56) |
                     ((long)(byte)(x >> 8) << 48) |
                     ((long)(byte)(x >> 16) << 40) |
                     ((long)(byte)(x >> 24) << 32) |
                     ((long)(byte)(x >> 32) << 24) |
                     ((long)(byte)(x >> 40) << 16) |
                     ((long)(byte)(x >> 48) << 8) |
                      ((byte)(x >> 56)));
        }

        public static UInt16 SwitchEndian(UInt16 x)
        {
            return (UInt16)(((byte)x << 8) | ((byte)(x >> 8)));
        }

        public static UInt32 SwitchEndian(UInt32 x)
        {
            return (((uint)(byte)(x)) << 24) | ((uint)((byte)(x >> 8))  << 16) |
                    ((uint)((byte)(x >> 16)) << 8)  | (uint)((byte)(x >> 24));
        }

        public static UInt64 SwitchEndian(UInt64 x)
        {
            return ((((ulong)(byte)x) << 56) | ((ulong)(byte)(x >> 8) << 48) | ((ulong)(byte)(x >> 16) << 40) | ((ulong)(byte)(x >> 24) << 32) |
                                     (ulong)(byte)(x >> 32) << 24 | ((ulong)(byte)(x >> 40) << 16) | ((ulong)(byte)(x >> 48) << 8) | (byte)(x >> 56));
        }

        public static Double SwitchEndian(Double x)
        {
            // The result is the double whose eight bytes are the bytes of x in reverse order.
            MemoryStream mStream = new MemoryStream();
            BinaryWriter writer  = new BinaryWriter(mStream);
            writer.Write(x);
            writer.Flush();
            mStream = new MemoryStream(SwitchEndian(mStream.ToArray()));
            BinaryReader reader = new BinaryReader(mStream);
            return reader.ReadDouble();
        }

        public static Single SwitchEndian(Single x)
        {
            MemoryStream mStream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(mStream);
            writer.Write(x);
            writer.Flush();
            mStream = new MemoryStream(SwitchEndian(mStream.ToArray()));
            BinaryReader reader = new BinaryReader(mStream);
            return reader.ReadSingle();
        }

        public static byte[]  SwitchEndian(byte[] x) 
        {
            // Builds a new reversed copy and leaves x untouched; an empty array gives an empty
            // array.
            byte[] tempByte = new byte[x.Length];
            int count = x.Length - 1; 
            for(int loop = 0;loop < x.Length;loop++){
                tempByte[loop] = x[count];
                count--;
            }
            return tempByte;
        }
    }



}
