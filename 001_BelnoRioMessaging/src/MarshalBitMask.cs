using System;

 using BelnoRio.Messaging.Transport;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging
{
    /// <summary>
    /// Unified Messaging
    /// 	<para>
    /// Contains all the masks which is used to marshal/unmarshal a requiest/response. 
    /// There is no need to store the 'no' i.e. 0 bits. Only the bits which have to be 
    /// true are stored as one. It also stores the version number. If there is a 
    /// requirement for more than one mask, then the mask extension bit is set in the 
    /// previous mask.
    /// 	</para>
    /// </summary>
	public sealed class MarshalBitMask
	{
		/// <summary>
		/// The low byte holds the version, and the top bit of each word flags a following word.
		/// </summary>
		private const int VERSION_MASK = 0x000000ff;
		private const int HAS_EXTENSION = unchecked((int)0x80000000);

		private int[] masks;
		private int version;

		public int Version
		{
			get
			{ 
				return version;
			}
		}

		public MarshalBitMask(int version)
		{
			this.version = version;
			masks = new int[1];
			masks[0] = version;
		}

		public MarshalBitMask()
		{
		}
		
        public void SetBit(int value)
		{
			if (value < 1)
			{
				throw new ArgumentOutOfRangeException("value", "Mask bits start at 1; bit " + value + " would fall in the version byte");
			}
			int index = GetIndex(value);

			if (index >= masks.Length)
			{
				Expand(index);
			}

			int posn = GetPosition(value, index);
			masks[index] |= (1 << posn);
		}
		
        public bool IsSet(int bit)
		{
			int index = GetIndex(bit);
			int posn = GetPosition(bit, index);

			if (index >= masks.Length)
			{
				return false;
			}

			int val = masks[index];
			return ((val & (1 << posn)) != 0);
		}
		
        /// <summary>
        /// Bits start at 1 and are shifted by 7 to skip the version byte. Each word holds 31 usable
        /// bits, the top one being the extension flag. For example, bit 25 gives index 1 and
        /// position 1.
        /// </summary>
        private int GetIndex(int bit)
		{
			return (bit + 7) / 31;
		}
		
        private int GetPosition(int bit, int index)
		{
			return bit + 7 - (index * 31);
		}
		
        /// <summary>
        /// Marks the former last word, and any words in between, with the extension bit so the
        /// reader keeps reading words.
        /// </summary>
        private void Expand(int index)
		{
			int[] newmasks = new int[index + 1];
			for (int i = 0; i < masks.Length - 1; i++)
			{
				newmasks[i] = masks[i];
			}
			newmasks[masks.Length - 1] = masks[masks.Length - 1] | HAS_EXTENSION;
			for (int i = masks.Length; i < index; i++)
			{
				newmasks[i] = HAS_EXTENSION;
			}
			masks = newmasks;
		}

		internal void Marshal(IMarshalWriter mw)
		{
            for (int i = 0; i < masks.Length; i++)
            {
			    mw.WriteInt(masks[i]);
            }
		}

        /// <summary>
        /// Reads words until one lacks the extension bit, growing the array as it goes; version
        /// comes from the first word.
        /// </summary>
        internal void Unmarshal(IMarshalReader mr)
		{
            masks = new int[1];

            int i = 0;
            while (((masks[i++] = mr.ReadInt()) & HAS_EXTENSION) != 0)
            {
                Expand(i);
            }
            version = masks[0] & VERSION_MASK;
		}
	}
}
