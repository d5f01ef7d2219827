using System;
using System.Text;
using System.IO;

namespace IxmeZo.Mseries.QtCreator
{
	public abstract class BaseAtom
	{

        #region TheFile
        public static System.IO.FileStream fileHandle;
        public static byte[] outputBuffer;
        public static Int64 outputBufferLength;

        #endregion

        // Lengths and level are hard set when we create the atoms (atoms are static in
        // their structure)
        public Int64 baseLength;
        public int baseLevel;

      #region Data

		protected String name = "BADD";			// MAKE SURE WE FOUND A NAME FOR OUR ATOM WHEN WE MAKE IT!

        #endregion

        //-----//
        public abstract Int64 DoOutputBasicFixedPart(Int64 location);

		protected Int64 ByteSwap(Int64 value)
		{
			Int64 tmp;

			// Reverses only the low four bytes; anything above bit 31 is dropped.
			tmp = ((value & 0xff000000) >> 24) & 0xff;
			tmp |= ((value & 0x00ff0000) >> 8) & 0xff00;
			tmp |= ((value & 0x0000ff00) << 8) & 0xff0000;
			tmp |= ((value & 0x000000ff) << 24) & 0xff000000;

			return tmp;
		}

		protected Int64 ShortSwap(Int64 value)
		{
			Int64 tmp;

			// Swaps the two 16-bit halves of the low 32 bits; upper bits are dropped.
			tmp = ((value & 0xffff0000) >> 16) & 0xffff;
			tmp |= ((value & 0x0000ffff) << 16) & 0xffff0000;

			return tmp;
		}

		protected Int64 Shift(Int64 value, Int32 nbits)
		{
			Int64 tmp;
			tmp = value << nbits;		// this is always value first, in all programming languages...

			return tmp;
		}

		public String GetAtomName()
		{
			return name;
		}


        /// <summary>
        /// Converts the supplied string to it's UTF-8 representation
        /// </summary>
        /// <param name="str"></param>
        protected byte[] Utf8String(string str)
        {
            System.Text.Encoding utf8    = System.Text.Encoding.UTF8;
            System.Text.Encoding unicode = System.Text.Encoding.Unicode;
            byte[]               v;
            byte[]               u;

            // Goes through UTF-16 and converts to UTF-8; the result length in bytes can exceed the
            // character count.
            v = unicode.GetBytes(str);
            u = System.Text.Encoding.Convert(unicode, utf8, v);

            return (u);
        }

        //-----// 
        protected void OutputAtomName(Int64 location)
        {
            // Bytes 4 to 7 after the size field hold the four-character name; names shorter than
            // four characters throw.
            outputBuffer[location + 4] = Convert.ToByte(name[0]);
            outputBuffer[location + 5] = Convert.ToByte(name[1]);
            outputBuffer[location + 6] = Convert.ToByte(name[2]);
            outputBuffer[location + 7] = Convert.ToByte(name[3]);
        }

        //-----// 
        protected void OutputLongLong(Int64 location, Int64 value)
        {
            OutputBytes(location, value, 8);
        }

        protected void OutputLong(Int64 location, Int64 value)
        {
            OutputBytes(location, value, 4);
        }

        protected void OutputThree(Int64 location, Int64 value)
        {
            OutputBytes(location, value, 3);
        }

        protected void OutputTwo(Int64 location, Int64 value)
        {
            OutputBytes(location, value, 2);
        }

        protected void OutputOne(Int64 location, Int64 value)
        {
            OutputBytes(location, value, 1);
        }

        /// <summary>
        /// Writes big-endian: the last byte takes the lowest eight bits, as QuickTime expects.
        /// </summary>
        private void OutputBytes(Int64 location, Int64 value, Int32 length)
        {
            //---// 
            if (length > 8)
                throw new OverflowException("OutputBytes will only handle up to 8 bytes");

            //---// 
            for (Int32 i = (length - 1); i >= 0; i--)
            {
                outputBuffer[location + i] = (byte)(value & 0xff);
                value >>= 8;
            }
        }

        //-----// 
        protected void OutputByteArray(Int64 location, byte[] value)
        {
            Int32 length;

            //---// 
            length = value.Length;
            for (Int32 i = 0; i < length; i++)
            {
                OutputOne(location + i, value[i]);
            }
        }

        //-----// 
        protected void OutputString(Int64 location, String value)
        {
            Int32 length;

            //---// 
            length = value.Length;
            for (Int32 i = 0; i < length; i++)
            {
                // Keeps only the low byte of each character, so non-Latin-1 text is cut.
                outputBuffer[location + i] = (byte)value[i];
            }
        }

        //-----// 
        protected void OutputUnicodeString(Int64 location, String value)
        {
            Int32 length;

            //---// 
            length = value.Length;
            for (Int32 i = 0; i < length; i++)
            {
                this.OutputTwo(location + i * 2, value[i]);
            }
        }

        //-----// 
        protected void OutputLenString(Int64 location, String value)
        {
            uint length;

            //---// 
            length = (uint)value.Length;
            // A one-byte length prefix; strings longer than 255 wrap. The count is in characters,
            // not bytes.
            OutputOne(location, length);
            OutputString(location + 1, value);
        }

        //-----// 
        protected void OutputLenUnicodeString(Int64 location, String value)
        {
            uint length;

            //---// 
            length = (uint)value.Length;
            OutputOne(location, length);
            OutputUnicodeString(location + 1, value);
        }

        //-----// 
        protected void OutputLenByteArray(Int64 location, byte[] value)
        {
            uint length;

            //---// 
            length = (uint)value.Length;
            OutputOne(location, length);
            OutputByteArray(location + 1, value);
        }

        //-----// 
        protected void OutputShortString(Int64 location, String value)
        {
            uint length;

            //---// 
            length = (uint)value.Length;
            OutputTwo(location, length);
            OutputString(location + 2, value);
        }

        //-----// 
        protected void OutputShortUnicodeString(Int64 location, String value)
        {
            uint length;

            //---// 
            length = (uint)value.Length;
            OutputTwo(location, length);
            OutputUnicodeString(location + 2, value);
        }

        //-----// 
        protected void OutputShortByteArray(Int64 location, byte[] value)
        {
            uint length;

            //---// 
            length = (uint)value.Length;
            OutputTwo(location, length);
            OutputByteArray(location + 2, value);
        }

        //-----// 
        protected uint ConvertStringToUint32(string v)
        {
            uint result = 0;
            int length = v.Length;

            //---// 
            if (length > 4)
                length = 4;

            //---// 
            for (int i = 0; i < length; i++)
            {
                // Packs up to four characters big-endian, so the first letter lands in the high
                // byte.
                result = (result << 8) | v[i];
            }

            //---// 
            if (length < 4)
            {
                // Shorter strings are left-aligned by shifting, so "ab" fills the two high bytes
                // and zeros the rest.
                for (int i = length; i < 4; i++)
                {
                    result <<= 8;
                }
            }

            //---// 
            return (result);
        }

        //-----// 
        public virtual Int64 DoOutputHeader(Int64 location)
        {
            OutputAtomName(location);
            return (0x08);
        }

        //-----// 
        public virtual Int64 DoOutputFinal(Int64 location)
        {
            return (0);
        }

        //-----// 
        public virtual void UpdateMdatOffsets(Int64 mdataStart)
        {
            // noop on base class
        }

        //-----// 
        public virtual Int64 DoOutput(Int64 location)
        {
            Int64 outLength = 0;
            Int64 thisOutput;
            Int64 addForLongLen = 0;

            //---// 
            Int64 sizeLocation = location;
            bool is64bit = false;

            //---// 
            if (this.baseLength >= 0xfffffff8)
            {
                is64bit = true;

                // If the atom is longer then 2^32 then we need to set the 8 byte
                // length parameters.
                OutputLong(location, 0x01);
                sizeLocation = location + 8;

                addForLongLen += 8;         // on the small chance that we output no data we still
                                            // need to know that we need to add on a few extra
                                            // bytes!
            }

            // basic atom header stuff always gets to go first
            thisOutput = DoOutputHeader(location);
            // Skips past the name and, for large atoms, the extra 8 bytes for the long size.
            location += thisOutput + addForLongLen;
            outLength += (uint)thisOutput + addForLongLen;

            // 
            thisOutput = DoOutputBasicFixedPart(location);
            location += thisOutput;
            outLength += thisOutput;

            // 
            thisOutput = DoOutputFinal(location);
            outLength += thisOutput;

            // The size is written last, once every sub-part has reported how many bytes it
            // produced.
            if (is64bit == true)
            {
                Int64 upper32bits;
                Int64 lower32bits;

                //---// 
                upper32bits = (uint)((outLength >> 32) & 0xffffffff);
                lower32bits = (uint)(outLength & 0xffffffff);

                OutputLong(sizeLocation, upper32bits);
                OutputLong(sizeLocation + 4, lower32bits);
            }
            else
            {
                // set 4byte size parameter in this location
                OutputLong(sizeLocation, (uint)outLength);
            }

            return outLength;
        }

        //-----// 
        public virtual Int64 GetLength()
        {
            Int64 x = 0;
            Int64 y = 0;

            //---// 
            x += this.baseLength;               // my size
            x +=this.AtomHeaderSize(x);         // my prefix size
            y = x;
            return (y);
        }

        //-----// 
        public virtual Int64 AtomHeaderLength()
        {
            Int64 length;

            length = GetLength();
            if (length > 0xffffffff)
            {
                return (16);    // we need to make room to store a long length in the header...
            }
            else
            {
                return (8);
            }
        }

        //-----// 
        protected virtual Int64 AtomHeaderSize(Int64 baseLen)
        {
            Int64 addValue;
            addValue = 0;

            // Checks the base length plus the 8-byte header, not the baseLen argument, for
            // overflow past 32 bits.
            if ((0x08 + this.baseLength) > 0xffffffff)
                addValue += 0x08;

            return (addValue + 8);
        }

        //-----// 
        public virtual bool IsAtom64bit()
        {
            return (this.AtomHeaderLength() != 8);
        }

        //-----// 
        public virtual bool HasData()
        {
            // the default base case, atom has data if it has a fixed part
            return baseLength > 0;
        }

        //-----// 
        public virtual bool HasSubAtoms()
        {
            // by default we don't compute this and can't tell...
            return false;
        }

        //-----// 
        public void SetFileHandle(System.IO.FileStream fh)
        {
            BaseAtom.fileHandle = fh;
        }


		/// <summary>
		/// Create the output buffer that will get sent to the file - we just use one
		/// 'big' buffer and the code below knows how to generate the right 'file offsets'
		/// for our I/O
		/// </summary>
		/// <param name="size"></param>
		public void CreateBuffer(Int64 size)
		{
			BaseAtom.outputBuffer = new Byte[size];
			BaseAtom.outputBufferLength = size;
		}


		/// <summary>
		/// Write the buffer to the output handle - this should happen fast enough as to be forgotten about.
		/// </summary>
		public void WriteBuffer()
		{
			// The whole buffer is written from the start of the file, overwriting whatever is
			// there.
			BaseAtom.fileHandle.Seek(0, SeekOrigin.Begin);
			BaseAtom.fileHandle.Write(BaseAtom.outputBuffer, 0, (int)BaseAtom.outputBufferLength);
		}
	}


	//-====================================================================================================-//

	public class HdAtom : BaseAtom
	{
		// Defaults
		public uint version = 0;
		public uint flags = 0;

		/// <summary>
		/// Placeholder times until SetCreationTime or SetModificationTime convert a DateTime.
		/// </summary>
		public uint creationTime  = 0xc0000000;
		public uint modificationTime = 0xc0000009;
		public uint timeScale;
		public uint duration;
		public uint trackId;

		// Individual atom's imp functions
		public override Int64 DoOutputBasicFixedPart(Int64 location)
		{
			return 0x01;
		}

		// set creation time in seconds since 1904
		private uint SetTimeFromDateTime(DateTime t)
		{
			DateTime theStart;

			theStart = Convert.ToDateTime("1904-01-01");

			// Seconds since 1904 as QuickTime counts time; casting to uint wraps for dates past
			// its range.
			return (uint)(t.Subtract(theStart).TotalSeconds);
		}

		public void SetCreationTime(DateTime t)
		{
			this.creationTime = SetTimeFromDateTime(t);
		}

		public void SetModificationTime(DateTime t)
		{
			this.modificationTime = SetTimeFromDateTime(t);

		}
		public void SetTimeScale(uint v1)
		{
			timeScale = v1;
		}

		public uint GetDuration()
		{
			return this.duration;
		}

		public void SetDuration(uint v1)
		{
			duration = v1;
		}

		public void SetTrackCount(uint v1)
		{
			this.trackId = v1;
		}

    }

    //-====================================================================================================-//
	public class ContainerBaseAtom : BaseAtom
	{
		protected System.Collections.Generic.List<BaseAtom> atomList;			      // base interface to all other objects
		private BaseAtom lastAtom;					               // used as a cache for last 'current atom'

		//-----// 
		public ContainerBaseAtom()
		{
			atomList = new System.Collections.Generic.List<BaseAtom>();
		}

		//-----// 
		public virtual void AddAtom(BaseAtom b)
		{
			if (null == b)
				return;

			atomList.Add(b);
		}

		public virtual void RemoveAtom(BaseAtom b)
		{
			if (null == b)
				return;

			atomList.Remove(b);
		}

		public BaseAtom GetAtomByPosition(int i)
		{
			if (this.atomList.Count > i)
				return this.atomList[i];
			else
				return (null);

		}

		public BaseAtom GetAtomByName(String atomName)
		{
			BaseAtom curr;
			String s;

			for (int i = 0; i < this.atomList.Count; i++)
			{
				curr = this.atomList[i];
				s = curr.GetAtomName();
				if (s == atomName)
					return (curr);
			}

			return (null);
		}

		public void FindNextReset()
		{
			lastAtom = null;
		}

		/// <summary>
		/// Allows an object to find all instances of a paticular type of atom in the
		/// list of subatoms this atom has.  Once FindNext returns null you should no
		/// longer look for subatoms of the name you've already been client for
		/// </summary>
		/// <param name="atomName"></param>
		/// <returns>The next instance of atomName in the list of subatoms or 'null' if
		/// there are no more subobjects with that atomName</returns>
		public BaseAtom FindNext(String atomName)
		{
			// compute bounds for next search...
			int loc = 0;

			if( lastAtom != null)
			{
				for( ; (loc < this.atomList.Count); loc++)
				{
					BaseAtom curr = atomList[loc];
					// Matches by reference, so equal atoms in different positions are told apart.
					if( lastAtom == curr)
						break;
				}

				if( loc < this.atomList.Count)
				{
					loc++;				// next one...

					if( loc >= this.atomList.Count)
						return(null);				// no more....
				}
				else
					return(null);							// can't find that last item we did find!  Ergo bad input name!	
			}
			
			// do search from loc to first match or (atomList.Count) as loc
			for( ; (loc < this.atomList.Count); loc++)
			{
				BaseAtom curr = this.atomList[loc];
				if( curr.GetAtomName() == atomName)
				{
					lastAtom = curr;
					return(curr);
				}
			}
				
			// failed to find anything
			return(null);
		}

	//-----// 
	public override Int64 DoOutputBasicFixedPart(Int64 location)
	{
		return (0);		// no fixed part for a container base....
	}

	//-----// 
	public override Int64 DoOutputFinal(Int64 location)
	{
		Int64 x = 0;            // size
		Int64 y = 0;            // counter

		foreach (BaseAtom atom in atomList)
		{
			y = atom.DoOutput(location);
			x += y;
			location += y;
		}

		return (x);
	}

        //-----// 
        public override Int64 GetLength()
        {
            Int64 x = 0;
            Int64 y = 0;

            //---// 
            x = this.baseLength;
            foreach (BaseAtom atom in atomList)
            {
                x += atom.GetLength();
            }

            // Header size is chosen from this atom's own base length, not from the summed child
            // length.
            y = this.AtomHeaderSize(x) + x;
            return (y);
        }

        //-----// 
        public override bool HasData()			// count subatoms?
        {
            // we have somewhere to write to, but no data we can output at this level...
            if (atomList.Count > 0)
                return (true);

            return (false);

        }

        //-----// 
        public override bool HasSubAtoms()			// count subatoms?
        {
            // we have somewhere to write to, but no data we can output at this level...
            if (atomList.Count > 0)
                return (true);

            return (false);
        }


        //-----//
	} // class def
} // name space
