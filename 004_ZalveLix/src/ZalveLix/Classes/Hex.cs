/*
 * Reads an Intel HEX file line by line for the bootloader and computes the checksum the device
 * should report after programming. LoadHexFile opens the file, counts its lines and rewinds.
 * GetNextHexRecord then returns each ':' line decoded to raw bytes and advances CurrentLineNo for
 * progress against TotalLines. VerifyFlash rewinds the same reader and replays every record into
 * an image pre-filled with 0xFF. It then returns the 4-byte-aligned address range written below
 * the boot sector, with its CRC. All reads share one StreamReader, so VerifyFlash leaves it at end
 * of file and streaming again needs a reload.
 */
using System;
using System.Linq;
using System.IO;

using IntelHexNS;

namespace ZalveLix.Classes
{
    public class Hex
    {
        // Constants:
        internal const UInt32 KB = 1024;
        /// <summary>
        /// 1 048 576 bytes; VirtualFlash is sized as five of these.
        /// </summary>
        internal const UInt32 MB = (KB * KB);

        /// <summary>
        /// Data records whose kernel address is at or above this value are left out of VirtualFlash
        /// and out of the verified range.
        /// </summary>
        internal const UInt32 BOOT_SECTOR_BEGIN = 0x9FC00000;
        
        // Addresses of reset vector
        internal const UInt32 APPLICATION_START = 0x9D000000;

        // Hex character identifiers:
        internal const byte DATA_RECORD = 0;
        /// <summary>
        /// Record types that VerifyFlash's switch does not match, END_OF_FILE_RECORD among them,
        /// only clear the extended base addresses.
        /// </summary>
        internal const byte END_OF_FILE_RECORD = 1;
        internal const byte EXT_SEG_ADRS_RECORD = 2;
        internal const byte EXT_LIN_ADRS_RECORD = 4;

        //Fields:
        private string mHEXFilePath;
        /// <summary>
        /// One reader is shared by line counting, record streaming and VerifyFlash, and each of
        /// them moves its position.
        /// </summary>
        private StreamReader mHexFile;
        private IntelHex mIntelHexFile;
        private UInt32 mHexTotalLines;
        /// <summary>
        /// Counts only lines that started with ':' and were returned by GetNextHexRecord; Close
        /// resets it to 0.
        /// </summary>
        private UInt32 mHexCurrLineNo;
        private bool mFileIsOpen;
        
        public UInt32 TotalLines
        {
            get
            {
                return mHexTotalLines;
            }
        }

        public UInt32 CurrentLineNo
        {
            get
            {
                return mHexCurrLineNo;
            }
            set
            {
                mHexCurrLineNo = value;
            }
        }

        public bool IsOpen
        {
            get
            {
                return mFileIsOpen;
            }
        }

        // nibble lookup table for the CRC-16 (CCITT) calculation
        private ushort[] crc_table = new ushort[16] 
	        { 
                0x00, 0x1021, 0x2042, 0x3063,
                0x4084, 0x50A5, 0x60C6, 0x70E7,
                0x8108, 0x9129, 0xA14A, 0xB16B,
		        0xC18C, 0xD1AD, 0xE1CE, 0xF1EF 
            };

        // Constructors:
        public Hex()
        {

        }

        //Functions:

        public void LoadHexFile(string path)
        {
            try
            {
                mHexFile = new StreamReader(path);
                mHEXFilePath = path;
                mHexTotalLines = 0;

                mFileIsOpen = true;
                //Determine Total lines in the file

                while (!mHexFile.EndOfStream)
                {
                    // Every line is counted, blank or not, so TotalLines can exceed the number of
                    // records CurrentLineNo reaches.
                    mHexFile.ReadLine();
                    mHexTotalLines++;
                }
                // The reader has already buffered data while counting, and without discarding that
                // buffer the next ReadLine would continue from it instead of from the rewound
                // start.
                mHexFile.DiscardBufferedData();
                mHexFile.BaseStream.Seek(0, SeekOrigin.Begin);
            }
            catch(Exception ex)
            {
                throw new Exception("Error loading selected HEX file.", ex);
            }
        }

        public void Close()
        {
            // Requires an earlier LoadHexFile; both counters are reset so progress starts over.
            mHexFile.Close();
            mHexCurrLineNo = 0;
            mHexTotalLines = 0;
            mFileIsOpen = false;
        }

        public int GetFileProgress()
        {
            if (mHexFile == null)
            {
                return 0;
            }
            else
            {
                // Bytes not yet consumed from the underlying stream, Length minus Position;
                // StreamReader reads ahead in blocks, so Position can run ahead of the line
                // actually returned.
                return (int)(mHexFile.BaseStream.Length - mHexFile.BaseStream.Position);
            }
        }

        public int GetFileSize()
        {
            if (mHexFile == null)
            {
                return 0;
            }
            else
            {
                return (int)(mHexFile.BaseStream.Length);
            }
        }

        public int GetFilePosition()
        {
            if (mHexFile == null)
            {
                return 0;
            }
            else
            {
                return (int)(mHexFile.BaseStream.Position);
            }
        }

        public byte[] GetNextHexRecord()
        {
            byte[] retBuffer = null;
            string temp = "";

            // Returns null at end of file and also for a line without a leading ':', so a null
            // alone does not mean the file is finished.
            if (!mHexFile.EndOfStream)
            {
                temp = mHexFile.ReadLine();
                if (temp.StartsWith(":"))
                {
                    // The decoded array holds, in file order, the byte count, two address bytes,
                    // the record type, the data and the checksum.
                    retBuffer = ConvertAsciiToHex(temp);
                    mHexCurrLineNo++;
                }
            }
            return retBuffer;
        }

        /// <summary>
        /// Writes the decoded bytes of up to numberOfRecords ':' lines one after another into
        /// buffer from startIndex, and returns the total byte count. Lines without ':' are skipped
        /// without counting toward numberOfRecords, and buffer must be large enough.
        /// </summary>
        public int GetNextHexRecords(ref byte[] buffer, int startIndex, int numberOfRecords)
        {
            string temp;
            byte[] b;
            int bufferPosition = 0;
            int recordsConverted = 0;

            while (numberOfRecords > 0)
            {
                if (mHexFile.EndOfStream)
                {
                    break;//out of while
                }

                temp = mHexFile.ReadLine();

                if (temp.StartsWith(":"))
                {
                    // Dropping the ':' leaves an even number of hex digits for a well-formed line;
                    // for example ':00000001FF' gives 5 bytes.
                    temp = temp.Substring(1);
                    b = new byte[temp.Length / 2];
                    for (int i = 0; i < temp.Length; i += 2)
                    {
                        buffer[bufferPosition + startIndex] = byte.Parse(temp.Substring(i, 2), System.Globalization.NumberStyles.AllowHexSpecifier);

                        bufferPosition += 1;
                    }
                    recordsConverted += b.Length;
                    numberOfRecords--;
                }
            }
            return recordsConverted;
        }

        // define a Hex record structure
        struct T_HEX_RECORD
        {
            /// <summary>
            /// Holds one record's fields plus the running base addresses and min/max range;
            /// VerifyFlash keeps one instance for the whole pass, so the extended addresses carry
            /// over from record to record.
            /// </summary>
            private byte recDataLen;
            private UInt32 address;
            private UInt32 maxAddress;
            private UInt32 minAddress;
            private byte recType;
            private byte[] data;
            private byte checksum;
            private UInt32 extSegAddress;
            private UInt32 extLinAddress;

            public byte RecDataLen
            {
                get
                {
                    return recDataLen;
                }
                set
                {
                    recDataLen = value;
                }
            }

            public UInt32 Address
            {
                get
                {
                    return address;
                }
                set
                {
                    address = value;
                }
            }

            public UInt32 MaxAddress
            {
                get
                {
                    return maxAddress;
                }
                set
                {
                    maxAddress = value;
                }
            }

            public UInt32 MinAddress
            {
                get
                {
                    return minAddress;
                }
                set
                {
                    minAddress = value;
                }
            }

            public byte RecType
            {
                get
                {
                    return recType;
                }
                set
                {
                    recType = value;
                }
            }

            public byte[] Data
            {
                get
                {
                    return data;
                }
                set
                {
                    data = value;
                }
            }

            public byte Checksum
            {
                get
                {
                    return checksum;
                }
                set
                {
                    checksum = value;
                }
            }

            public UInt32 ExtSegAddress
            {
                get
                {
                    return extSegAddress;
                }
                set
                {
                    extSegAddress = value;
                }
            }

            public UInt32 ExtLinAddress
            {
                get
                {
                    return extLinAddress;
                }
                set
                {
                    extLinAddress = value;
                }
            }
        };
        /// <summary>
        /// Static, so every Hex instance shares this image and each VerifyFlash call overwrites it;
        /// 5 MB is 5 242 880 bytes.
        /// </summary>
        private static byte[] VirtualFlash = new byte[5 * MB];

        // Checksums the programmed HEX file, need to calculate the checksum for the number of expected bytes to program
        internal void VerifyFlash(out UInt32 startAddress, out UInt32 programLength, out UInt32 crc)
        {
            T_HEX_RECORD r;
            byte[] rcvBuffer = new byte[255];
            r = new T_HEX_RECORD();
            UInt32 progAddress;
            UInt32 progFlashIndex;

            //fill the virtual flash with 0xffs
            for (int i = 0; i < VirtualFlash.Length; i++)
            {
                // Bytes no record writes stay 0xFF, so gaps inside the range enter the CRC as
                // 0xFF.
                VirtualFlash[i] = 0xff;
            }

            r.MaxAddress = 0;
            // These start values make the first stored data record set both bounds.
            r.MinAddress = 0xffffffff;
            mHexFile.DiscardBufferedData();
            // Rewinding here means VerifyFlash always replays the whole file, wherever record
            // streaming had stopped.
            mHexFile.BaseStream.Seek(0, SeekOrigin.Begin);

            // search all the HEX records for a Max Address in the flash
            while (!mHexFile.EndOfStream)
            {
                //1. Read the record from the file.
                rcvBuffer = GetNextHexRecord();
                // A blank or non-record line gives no record and is skipped.
                if (rcvBuffer == null)
                    continue;
                //2. parse the record
                r.RecDataLen = rcvBuffer[0];
                // Byte 0 is the data length, bytes 1 and 2 the 16-bit offset, byte 3 the type, and
                // the data starts at byte 4.
                r.RecType = rcvBuffer[3];
                r.Data = new byte[r.RecDataLen];
                for (int i = 0; i < r.RecDataLen; i++)
                {
                    r.Data[i] = rcvBuffer[i + 4];
                }
                switch (r.RecType)
                {
                    // data record
                    case DATA_RECORD:
                        // Example: bytes 1 and 2 of 0x01, 0x20 give offset 0x0120.
                        r.Address = (((UInt32)rcvBuffer[1] << 8) & 0xff00) | ((UInt32)rcvBuffer[2] & 0xff) & 0xFFFF;
                        // Add Base address to record
                        r.Address = r.Address + r.ExtLinAddress + r.ExtSegAddress;//only 32 bits

                        // Example: with a linear base of 0x1D000000, offset 0x0120 gives
                        // 0x1D000120, and setting bit 31 gives 0x9D000120.
                        progAddress = PA_TO_KV0(r.Address);
                        if (progAddress < BOOT_SECTOR_BEGIN)
                        {
                            //Use this for each 8-bit read
                            if (r.MaxAddress < (progAddress + r.RecDataLen))
                            {
                                // MaxAddress is one past the last byte written: 0x9D000120 with 16
                                // data bytes gives 0x9D000130.
                                r.MaxAddress = (progAddress + r.RecDataLen);
                            }

                            if (r.MinAddress > (progAddress))
                            {
                                r.MinAddress = (progAddress);
                            }

                            // Index relative to APPLICATION_START, so 0x9D000120 maps to 0x120;
                            // the index lies inside VirtualFlash only for addresses within 5 MB
                            // above APPLICATION_START.
                            progFlashIndex = PA_TO_VFA(progAddress);

                            for (int j = 0; j < r.RecDataLen; j++)
                            {
                                VirtualFlash[j + progFlashIndex] = r.Data[j];

                            }
                        }
                        break;

                    // extended segment address
                    case EXT_SEG_ADRS_RECORD: 
                        // The segment value times 16: data 0x12, 0x34 gives 0x12340. Only one base
                        // is active at a time, so the linear base is cleared.
                        r.ExtSegAddress = (((UInt32)r.Data[0] << 12) & 0xff000) | (((UInt32)r.Data[1] << 4) & 0xff0);
                        r.ExtLinAddress = 0;
                        break;

                    // linear address record
                    case EXT_LIN_ADRS_RECORD: 
                        // The upper 16 bits of the address: data 0x1D, 0x00 gives 0x1D000000.
                        r.ExtLinAddress = (((UInt32)r.Data[0] << 24) & 0xff000000) | (((UInt32)r.Data[1] << 16) & 0xff0000);
                        r.ExtSegAddress = 0;
                        break;

                    default:
                        // Any other type, end of file included, clears both bases.
                        r.ExtSegAddress = 0;
                        r.ExtLinAddress = 0;
                        break;
                }
            }
            //align the addresses with the flash writes
            r.MinAddress -= r.MinAddress % 4;
            // Rounds the range outward to 4-byte boundaries: min 0x9D000002 becomes 0x9D000000,
            // max 0x9D000105 becomes 0x9D000108, which gives a length of 0x108.
            r.MaxAddress += (4 - r.MaxAddress % 4) % 4;
            // set the address ranges out
            programLength = r.MaxAddress - r.MinAddress;
            startAddress = r.MinAddress;
            // set the flash index for the crc calculation
            progFlashIndex = PA_TO_VFA(r.MinAddress);
            // The CRC covers the aligned range of the image, so alignment padding and gaps count
            // as 0xFF bytes.
            crc = CalculateCrc(VirtualFlash, progFlashIndex, programLength);
        }

        /// <summary>
        /// Processes each byte as two 4-bit halves, high half first. The top 4 bits of the running
        /// value are XORed with the half, the result selects a crc_table entry, and that entry is
        /// XORed with the value shifted left by 4 and cut to 16 bits. Starts from 0, returns 0 when
        /// len is 0, and reads data[startAddress] through data[startAddress + len - 1].
        /// </summary>
        public UInt16 CalculateCrc(byte[] data, UInt32 startAddress, UInt32 len)
        {
            UInt32 temp;
            UInt32 index = startAddress;
            UInt16 crc = 0;

            while (len > 0)
            {
                len--;
                temp = (UInt32)((crc >> 12) ^ (data[index] >> 4));
                crc = (UInt16)(crc_table[(temp & 0x0f)] ^ (crc << 4));
                // No shift is applied to the data byte here; the & 0x0f below keeps only its low
                // half, combined with the top bits of crc.
                temp = (UInt32)((crc >> 12) ^ (data[index]));
                crc = (UInt16)(crc_table[(temp & 0x0f)] ^ (crc << 4));
                index++;
            }

            return (UInt16)(crc & 0xffff);
        }

        private byte[] ConvertAsciiToHex(string ascii)
        {
            // Index 0 holds ':' and is skipped, so a line of 2n+1 characters yields n bytes.
            byte[] b = new byte[ascii.Length / 2];
            int j = 0;

            for (int i = 1; i < ascii.Length; i += 2)
            {
                b[j] = byte.Parse(ascii.Substring(i, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                j++;
            }
            return b;
        }

        private UInt32 PA_TO_VFA(UInt32 x)
        {
            // Offset into VirtualFlash; expects an address at or above APPLICATION_START.
            return (x - APPLICATION_START);
        }

        // Physical address to kernal virtual address 0
        private UInt32 PA_TO_KV0(UInt32 x)
        {
            return (x | 0x80000000);
        }
    }
}
