/*
 * Reads a binary container file made of three parts: a fixed header whose multi-byte fields are
 * stored in reversed byte order, a directory block of XOR-masked text, and named blobs that the
 * directory locates. Open reads the header into the shared FileHeader. It then decodes the
 * directory into a map from name to (offset, size), and also fills image width, height and level
 * count from the info block. GetBlob seeks and reads a blob by that map, so it only returns data
 * after a successful Open. Close empties both the header and the map, so the same instance can be
 * reopened.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Microsoft.UltraCam.Dfi.Managed {
    public class DfiFile {
        private const uint DFI_SIGNATURE1 = 0x53444243;
        private const uint DFI_SIGNATURE2 = 0x32696473;

        private const string CRYPT_KEY = "0alleng1";

        public DfiFileHeader            FileHeader;
        private BinaryReader            m_Reader;

        private string                  m_FileName;
        private FileStream              m_FileStream;
        /// <summary>
        /// Maps a blob name to a pair whose Key is the absolute byte offset and whose Value is the
        /// byte length. The name "info" holds the image info block; other names come from the
        /// directory's section lists.
        /// </summary>
        private Dictionary<string, KeyValuePair<UInt64, UInt64>>
                                        m_BlobInfo;

        /// <summary>
        /// Decides whether Close closes m_FileStream. Opening by path sets it to true; the stream
        /// overload lets the caller choose.
        /// </summary>
        private bool                    m_ManageStream;


        /// <summary>
        /// Reverses the array in place and returns that same array, so {1,2,3,4} becomes {4,3,2,1}.
        /// BinaryReader reads little-endian, so on a little-endian host this reversal makes each
        /// header field read as big-endian.
        /// </summary>
        static byte[] ReverseBytes(byte[] inArray) {
            byte temp;
            int highCtr = inArray.Length - 1;

            for (int i = 0; i < inArray.Length / 2; i += 1) {
                temp = inArray[i];
                inArray[i] = inArray[highCtr];
                inArray[highCtr] = temp;
                highCtr -= 1;
            }
            return inArray;
        }
        public DfiFile() {
            m_FileStream = null;

            FileHeader  = new DfiFileHeader();
            m_BlobInfo  = new Dictionary<string, KeyValuePair<UInt64, UInt64>>();

            m_ManageStream = true;
        }

        /// <summary>
        /// Close runs first, so fields and entries from an earlier file are dropped; without it,
        /// Dictionary.Add in ReadBlobInfo would throw on names that are already present. A
        /// signature mismatch closes the file and returns false. Any exception while parsing also
        /// closes the file and is rethrown.
        /// </summary>
        public bool Open(string fileName) {
            m_FileName = fileName;
            Close();

            m_ManageStream = true;
            try {
                m_FileStream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception e) { throw new Exception("Cannot find file " + fileName + ": " + e.Message); }

            m_Reader = new BinaryReader(m_FileStream, Encoding.Default);
            try {
                if (!this.ReadDfiHeader()) {
                    Close();
                    return false;
                }
                return this.ReadBlobInfo();
            }
            catch (Exception e) {
                Close(); throw e;
            }
        }


        /// <summary>
        /// The header is read from the stream's current position, not from offset 0. Unlike the
        /// path overload, exceptions here propagate without calling Close.
        /// </summary>
        public bool Open(FileStream stream, bool manageStream) {
            Close();
            m_ManageStream  = manageStream;
            m_FileStream    = stream;
            m_Reader        = new BinaryReader(m_FileStream, Encoding.Default);

            return ReadDfiHeader() && ReadBlobInfo();
        }


        private bool ReadBlobInfo() {
            ulong streamLength = (ulong)m_Reader.BaseStream.Length;
            // Checking the offset first keeps the unsigned subtraction from wrapping. For example,
            // with length 1000, offset 900 and size 200, the size exceeds the 100 bytes left and
            // the method returns false. The int.MaxValue limit guards the cast passed to
            // ReadBytes.
            if (FileHeader.DirectoryOffset > streamLength ||
                FileHeader.DirectorySize > streamLength - FileHeader.DirectoryOffset ||
                FileHeader.DirectorySize > int.MaxValue)  return false;

            m_Reader.BaseStream.Position = (long)FileHeader.DirectoryOffset;
            byte[] directoryData = m_Reader.ReadBytes((int)FileHeader.DirectorySize);
            // Each byte is XORed with the first three key characters in turn (index i % 3), so
            // applying the same step again restores the original bytes.
            for (int i = 0; i < directoryData.Length; i++) {
                directoryData[i] = (byte)(directoryData[i] ^ CRYPT_KEY[i % 3]);
            }

            StreamReader dirReader = new StreamReader(new MemoryStream(directoryData));

            while (!dirReader.EndOfStream) {
                string entry = dirReader.ReadLine();

                // In a directory line, comma field 4 is the size and field 5 is the offset; the
                // pair stores them as (offset, size).
                if (entry.StartsWith("info.bin")) {
                    string[] fields = entry.Split(",".ToCharArray());
                    try {
                        m_BlobInfo.Add("info", new KeyValuePair<ulong, ulong>(Convert.ToUInt64(fields[5]), Convert.ToUInt64(fields[4])));
                        m_Reader.BaseStream.Position = (long)Convert.ToUInt64(fields[5]);
                        // Inside the info block, three 32-bit values are skipped before width, and
                        // one 16-bit value is skipped before the level count. These reads are not
                        // byte-reversed, unlike the header reads.
                        m_Reader.ReadUInt32(); m_Reader.ReadUInt32(); m_Reader.ReadUInt32();
                        FileHeader.ImageWidth = m_Reader.ReadUInt32();
                        FileHeader.ImageHeight = m_Reader.ReadUInt32();
                        m_Reader.ReadUInt16();
                        FileHeader.NumLevels = m_Reader.ReadUInt16();
                    }
                    catch { throw new Exception("Cannot find image info block"); }
                }
                else if (entry.StartsWith("/userdata") || entry.StartsWith("/vrlib")) {
                    // Every line after a "/userdata" or "/vrlib" marker, up to a line of "..", is
                    // one blob entry keyed by its first field.
                    string sectionEntry = dirReader.ReadLine();
                    while (sectionEntry != "..") {
                        string[] fields = sectionEntry.Split(",".ToCharArray());
                        try {
                            // A duplicate name makes Add throw, and so does a line with fewer than
                            // six fields; both are reported as the same info-block exception.
                            // Lines outside these sections that do not start with "info.bin" are
                            // ignored.
                            m_BlobInfo.Add(fields[0], new KeyValuePair<ulong, ulong>(Convert.ToUInt64(fields[5]), Convert.ToUInt64(fields[4])));
                        }
                        catch { throw new Exception("Cannot find image info block"); }
                        sectionEntry = dirReader.ReadLine();
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false with blobData null for an unknown name or for an entry that runs past the
        /// end of the stream; the bounds check matches the one in ReadBlobInfo.
        /// </summary>
        public bool GetBlob(string blobIdentifier, out byte[] blobData) {
            blobData = null;
            if (!m_BlobInfo.ContainsKey(blobIdentifier))  return false;

            KeyValuePair<UInt64, UInt64> blobInfo = m_BlobInfo[blobIdentifier];
            ulong streamLength = (ulong)m_Reader.BaseStream.Length;
            if (blobInfo.Key > streamLength ||
                blobInfo.Value > streamLength - blobInfo.Key ||
                blobInfo.Value > int.MaxValue)  return false;

            m_Reader.BaseStream.Position = (long)(blobInfo.Key);
            blobData = m_Reader.ReadBytes((int)blobInfo.Value);
            return true;
        }

        /// <summary>
        /// The header layout is 56 bytes in this order: signature 4, version 4, skipped 4,
        /// directory offset 8, directory size 4, skipped 8, bit depth 1, channel count 1, image
        /// type 2, UTC 8, skipped 8, compression ratio 4. A stream shorter than that throws
        /// EndOfStreamException.
        /// </summary>
        private bool ReadDfiHeader() {
            FileHeader.FileSignature = BitConverter.ToUInt32(ReverseBytes(BitConverter.GetBytes(m_Reader.ReadUInt32())), 0);
            FileHeader.FormatVersion = BitConverter.ToUInt32(ReverseBytes(BitConverter.GetBytes(m_Reader.ReadUInt32())), 0);
            m_Reader.ReadUInt32();

            FileHeader.DirectoryOffset      = BitConverter.ToUInt64(ReverseBytes(BitConverter.GetBytes(m_Reader.ReadUInt64())), 0);
            FileHeader.DirectorySize        = BitConverter.ToUInt32(ReverseBytes(BitConverter.GetBytes(m_Reader.ReadUInt32())), 0);
            m_Reader.ReadUInt64();

            FileHeader.BitDepth             = m_Reader.ReadByte();
            FileHeader.NumChannels          = m_Reader.ReadByte();
            FileHeader.ImageType            = BitConverter.ToUInt16(ReverseBytes(BitConverter.GetBytes(m_Reader.ReadUInt16())), 0);
            FileHeader.Utc                  = BitConverter.ToUInt64(ReverseBytes(BitConverter.GetBytes(m_Reader.ReadUInt64())), 0);
            m_Reader.ReadUInt64();
            FileHeader.CompressionRatio     = BitConverter.ToUInt32(ReverseBytes(BitConverter.GetBytes(m_Reader.ReadUInt32())), 0);

            // All fields are filled before this test, so on a mismatch FileHeader still holds the
            // values that were read.
            if (DFI_SIGNATURE1 != FileHeader.FileSignature)  return false;
            return true;
        }

        /// <summary>
        /// The header and map are cleared even when the stream is not managed, leaving the stream
        /// open for its owner.
        /// </summary>
        public void Close() {
            if (m_FileStream != null) {
                if (m_ManageStream)  m_FileStream.Close();
            }

            FileHeader.Clear();
            m_BlobInfo.Clear();
        }
    }

    public class DfiFileHeader {

        public uint         FileSignature;
        public uint         FormatVersion;
        public ulong        DirectoryOffset;
        public uint         DirectorySize;
        public byte         BitDepth;
        public byte         NumChannels;
        public ushort       ImageType;
        public ulong        Utc;
        public uint         CompressionRatio;
        /// <summary>
        /// ImageWidth, ImageHeight and NumLevels come from the info blob in ReadBlobInfo, not from
        /// the fixed header; they stay 0 if the directory has no info.bin entry.
        /// </summary>
        public uint         ImageWidth;
        public uint         ImageHeight;
        public ushort       NumLevels;

        public DfiFileHeader() {
            this.Clear();
        }

        public void Clear() {
            this.FileSignature      = 0;
            this.FormatVersion      = 0;
            this.DirectoryOffset    = 0;
            this.DirectorySize      = 0;
            this.BitDepth           = 0;
            this.NumChannels        = 0;
            this.ImageType          = 0;
            this.Utc                = 0;
            this.CompressionRatio   = 0;
            this.ImageWidth         = 0;
            this.ImageHeight        = 0;
            this.NumLevels          = 0;
        }

        public override string ToString() {
            string dumpString;

            dumpString = "";
            dumpString += 
                "---------------------------------------------------------------\n" +
                "DFI File Header\n" +
                "---------------------------------------------------------------\n";
            dumpString += "File signature       | 0x" + this.FileSignature.ToString("X8") + "\n";
            dumpString += "File version         | " + this.FormatVersion + "\n";
            dumpString += "Bit depth            | " + this.BitDepth + "\n";
            dumpString += "Num channels         | " + this.NumChannels + "\n";
            dumpString += "Image type           | " + this.ImageType + "\n";
            // Utc is read as a Windows file time (100-nanosecond ticks). After the cast to long, a
            // value above long.MaxValue turns negative, and FromFileTimeUtc then throws
            // ArgumentOutOfRangeException.
            dumpString += "Creation time        | " + DateTime.FromFileTimeUtc((long)this.Utc).ToShortDateString() + " " + DateTime.FromFileTimeUtc((long)this.Utc).ToShortTimeString() + "\n";
            dumpString +=
                "---------------------------------------------------------------\n";
            dumpString += "Image width          | " + this.ImageWidth + "\n";
            dumpString += "Image height         | " + this.ImageHeight + "\n";
            dumpString += "Pyramid levels       | " + NumLevels + "\n";
            dumpString +=
                "---------------------------------------------------------------\n";

            return dumpString;
        }
    }
}
