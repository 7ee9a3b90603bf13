/*
 * Loads a firmware image from a binary file into an ordered list of code blocks. LoadMspTxt checks
 * the header, stores the version and creation date in the public fields, decrypts the remaining
 * bytes with XTEA and splits them into address-tagged blocks. On any header or size error it shows
 * a message box, empties the list and returns false.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace BrakeCheckConnected.EvsarenCommon
{
	/// <summary>
	/// Strongly typed list of CodeSpaceBlock items, and the public fields describe the image those
	/// blocks came from.
	/// </summary>
	public class CodeSpaceBlockCollection : System.Collections.CollectionBase
	{
        public string ProductName;
        public byte SwMajor;
        public byte SwMinor;
        public byte SwBuild;
        public byte CreationDay;
        public byte CreationMonth;
        public ushort CreationYear;

        public CodeSpaceBlock this[int index]
		{
			get
			{
				return (CodeSpaceBlock)List[index];
			}
			set
			{
				List[index] = value;
			}
		}

		public int Add(CodeSpaceBlock value)
		{
		    return List.Add(value);
		}
        
        /// <summary>
        /// The reader must sit at the start of the file, and its stream must be seekable. The
        /// method returns true even when no block was found.
        /// </summary>
        public Boolean LoadMspTxt(BinaryReader inf, string productIdentifier, UInt32[] firmwareTeaKey)
        {
            if (inf.ReadString() != "CLF")
            {
                MessageBox.Show("The file is not a firmware file or it has errors", "Error loading firmware file");
                List.Clear();
                return false;
            }
                
            // The byte after the header string is the format version, and only 1 is accepted.
            if (inf.ReadByte() != 1)
            {
                MessageBox.Show("This version of CLF file is not supported", "Error loading firmware file");
                List.Clear();
                return false;
            }

            if (inf.ReadString() != productIdentifier)
            {
                MessageBox.Show("This is not the correct CLF file for this product.", "Error while loading CLF file");
                List.Clear();
                return false;
            }

            this.CreationDay = inf.ReadByte();
            this.CreationMonth = inf.ReadByte();
            this.CreationYear = inf.ReadUInt16();
            // Set from the argument, which has just matched the string read from the file.
            this.ProductName = productIdentifier;

            this.SwMajor = inf.ReadByte();
            this.SwMinor = inf.ReadByte();
            this.SwBuild = inf.ReadByte();

            // Measures the remaining payload by seeking to the end and back, so reading resumes
            // right after the version bytes.
            Int64 cpos = inf.BaseStream.Seek(0, SeekOrigin.Current);
            Int64 bytesLeft = inf.BaseStream.Seek(0, SeekOrigin.End) - cpos;
            inf.BaseStream.Seek(cpos, SeekOrigin.Begin);
            // XTEA works on 8-byte blocks, so the payload must be a whole number of them.
            if (bytesLeft % 8 > 0)
            {
                MessageBox.Show("This file has an invalid number of bytes.  May be damaged.", "Error while loading CLF file");
                Clear();
                return false;
            }
            
            Byte[] array = inf.ReadBytes((Int32)bytesLeft);
            UInt32[] values = new UInt32[bytesLeft / 4];
            for (Int32 i = 0; i < values.Length; i++)
            {
                // Packs each four bytes big-endian, so 12 34 56 78 becomes 0x12345678.
                values[i] = ((UInt32)array[i * 4]) << 24;
                values[i] += ((UInt32)array[i * 4 + 1]) << 16;
                values[i] += ((UInt32)array[i * 4 + 2]) << 8;
                values[i] += ((UInt32)array[i * 4 + 3]);
            }

            TinyEncryptionAlgorithm TEA = new TinyEncryptionAlgorithm();

            TEA.DecryptArrayXTEA(values, firmwareTeaKey);

            // Writes the decrypted words back into the same byte array in the same big-endian
            // order.
            for (Int32 i = 0; i < values.Length; i++)
            {
                array[i * 4] = (byte)(values[i] >> 24);
                array[i * 4 + 1] = (byte)(values[i] >> 16);
                array[i * 4 + 2] = (byte)(values[i] >> 8);
                array[i * 4 + 3] = (byte)(values[i]);
            }

            // Each record is a 2-byte big-endian address, a 2-byte big-endian length, then that
            // many code bytes. They replace the blocks of an earlier load.
            List.Clear();
            Int32 nextIndex = 0;
            while(nextIndex < bytesLeft)
            {
                // Fewer than five bytes cannot hold a record header and at least one code byte, so
                // these trailing bytes are ignored.
                if ((bytesLeft - nextIndex) < 5)
                    break;

                CodeSpaceBlock block = new CodeSpaceBlock();
                // For example, 00 10 00 03 AA BB CC gives Addr 0x0010 and a three-byte Code of AA
                // BB CC.
                block.Addr = (UInt16)(array[nextIndex++] << 8);
                block.Addr += array[nextIndex++];

                Int32 length = (array[nextIndex++] << 8);
                length += array[nextIndex++];
                // A zero address with a zero length ends the list, and any later bytes are
                // skipped.
                if (block.Addr == 0 && length == 0)
                    break;
                // A record that runs past the data comes from a damaged or wrongly keyed file.
                if (nextIndex + length > bytesLeft)
                {
                    MessageBox.Show("The file is not a firmware file or it has errors", "Error while loading CLF file");
                    Clear();
                    return false;
                }
                block.Code = new Byte[length];

                Array.Copy(array, nextIndex, block.Code, 0, length);
                nextIndex += length;

                this.Add(block);
            }

            return true;
        }
    }
}
