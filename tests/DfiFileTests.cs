/*
 * Exercises DfiFile against small DFI files built in a temp file. Write lays out a header, an info
 * block, blob bytes and an XOR-encoded directory at fixed offsets. Each test opens the result by
 * path or stream, then checks the header, GetBlob results, Close behaviour or a failure. xUnit
 * builds a fresh instance per test, so each test gets its own temp path and DfiFile, and Dispose
 * closes the reader before deleting the file. Bytes rebuilds expected blob contents from the same
 * rising byte pattern that Write emits.
 */
using System;
using System.IO;
using System.Text;
using Xunit;
using Microsoft.UltraCam.Dfi.Managed;

namespace Dfi.Tests {
    public class DfiFileTests : IDisposable {
        /// <summary>
        /// Each entry holds a name, three x fields, a size and an offset; a slash line opens a
        /// section and .. closes it. The numbers match Write: info.bin is 24 bytes at 56, meta.xml
        /// is 18 at 80 and level0 is 50 at 98.
        /// </summary>
        private const string DIRECTORY =
            "info.bin,x,x,x,24,56\n/userdata\nmeta.xml,x,x,x,18,80\n..\n/vrlib\nlevel0,x,x,x,50,98\n..\n";
        /// <summary>
        /// A fixed instant as a Windows file time, written big-endian into the header and compared
        /// back in OpenByPathReadsHeaderAndInfoBlock.
        /// </summary>
        private static readonly ulong UTC = (ulong)new DateTime(2020, 1, 2, 3, 4, 0, DateTimeKind.Utc).ToFileTimeUtc();

        private readonly string m_Path = Path.GetTempFileName();
        private readonly DfiFile m_Dfi = new DfiFile();

        public void Dispose() {
            m_Dfi.Close();
            File.Delete(m_Path);
        }

        /// <summary>
        /// Writes a DFI file laid out as DfiFile reads it: the header, the info block
        /// at 56, blobs of bytes 24, 25, ... at 80 (18 bytes) and 98 (50 bytes), then the
        /// directory, XORed as the format encodes it, at 148.
        /// </summary>
        private string Write(uint signature = 0x53444243, string directory = DIRECTORY, uint extraDirectorySize = 0) {
            MemoryStream data = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(data);
            // GetBytes yields host byte order; on a little-endian host the reversal turns it into
            // big-endian order.
            Action<byte[]> bigEndian = bytes => { Array.Reverse(bytes); writer.Write(bytes); };
            byte[] dir = Encoding.ASCII.GetBytes(directory);
            // The key index is i % 3, so only the first three characters of the key string take
            // part.
            for (int i = 0; i < dir.Length; i++)  dir[i] ^= (byte)"0alleng1"[i % 3];

            // Header offsets: signature 0, version 4, zero word 8, directory offset 12, directory
            // size 20, zero 24, bit depth 32, channels 33, image type 34, UTC 36, zero 44,
            // compression ratio 52, so the info block starts at 56.
            bigEndian(BitConverter.GetBytes(signature));
            bigEndian(BitConverter.GetBytes(7u));
            writer.Write(0u);
            bigEndian(BitConverter.GetBytes(148UL));
            // extraDirectorySize lets a test claim a directory longer than the bytes actually
            // written.
            bigEndian(BitConverter.GetBytes((uint)dir.Length + extraDirectorySize));
            writer.Write(0UL);
            writer.Write((byte)16);
            writer.Write((byte)4);
            bigEndian(BitConverter.GetBytes((ushort)3));
            bigEndian(BitConverter.GetBytes(UTC));
            writer.Write(0UL);
            bigEndian(BitConverter.GetBytes(12u));
            // Six little-endian words fill 56..79; 640 and 480 are width and height, and the last
            // word holds 5 in its upper 16 bits, which the tests read back as five levels.
            foreach (uint value in new uint[] { 0, 0, 0, 640, 480, 5 << 16 })  writer.Write(value);
            // Bytes 24 through 91 fill offsets 80..147: meta.xml gets 24..41 and level0 gets
            // 42..91, ending where the directory begins at 148.
            for (int i = 0; i < 68; i++)  writer.Write((byte)(24 + i));
            writer.Write(dir);
            File.WriteAllBytes(m_Path, data.ToArray());
            return m_Path;
        }

        /// <summary>
        /// The byte cast wraps values past 255; Bytes(42, 50), for example, is the level0 blob.
        /// </summary>
        private static byte[] Bytes(int first, int count) {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)  bytes[i] = (byte)(first + i);
            return bytes;
        }

        [Fact]
        public void OpenByPathReadsHeaderAndInfoBlock() {
            Assert.True(m_Dfi.Open(Write()));
            DfiFileHeader header = m_Dfi.FileHeader;
            Assert.Equal(0x53444243u, header.FileSignature);
            Assert.Equal(7u, header.FormatVersion);
            Assert.Equal(16, header.BitDepth);
            Assert.Equal(4, header.NumChannels);
            Assert.Equal(3, header.ImageType);
            Assert.Equal(UTC, header.Utc);
            Assert.Equal(12u, header.CompressionRatio);
            Assert.Equal(640u, header.ImageWidth);
            Assert.Equal(480u, header.ImageHeight);
            Assert.Equal(5, header.NumLevels);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CloseClosesCallersStreamOnlyWhenManaged(bool manageStream) {
            using (FileStream stream = File.OpenRead(Write())) {
                Assert.True(m_Dfi.Open(stream, manageStream));
                m_Dfi.Close();
                // Close shuts a managed stream, so CanRead turns false, while an unmanaged stream
                // stays readable.
                Assert.Equal(!manageStream, stream.CanRead);
            }
        }

        [Fact]
        public void GetBlobReturnsInfoAndSectionEntries() {
            m_Dfi.Open(Write());
            byte[] blob;
            Assert.True(m_Dfi.GetBlob("meta.xml", out blob));
            Assert.Equal(Bytes(24, 18), blob);
            Assert.True(m_Dfi.GetBlob("level0", out blob));
            Assert.Equal(Bytes(42, 50), blob);
            // The name info finds the info.bin block; byte 12 is its fourth word, the width 640.
            Assert.True(m_Dfi.GetBlob("info", out blob));
            Assert.Equal(24, blob.Length);
            Assert.Equal(640u, BitConverter.ToUInt32(blob, 12));
        }

        [Fact]
        public void HeaderDumpShowsImageSize() {
            m_Dfi.Open(Write());
            string dump = m_Dfi.FileHeader.ToString();
            Assert.Contains("Image width          | 640\n", dump);
            Assert.Contains("Image height         | 480\n", dump);
            Assert.Contains("Pyramid levels       | 5\n", dump);
        }

        [Fact]
        public void CloseClearsHeaderAndBlobs() {
            m_Dfi.Open(Write());
            m_Dfi.Close();
            // Comparing against a fresh header's dump checks that Close resets every printed
            // field.
            Assert.Equal(new DfiFileHeader().ToString(), m_Dfi.FileHeader.ToString());
            Assert.Equal(0UL, m_Dfi.FileHeader.DirectoryOffset);
            Assert.Equal(0u, m_Dfi.FileHeader.CompressionRatio);
            byte[] blob;
            Assert.False(m_Dfi.GetBlob("info", out blob));
        }

        [Fact]
        public void OpenRejectsWrongSignatureAndMissingFile() {
            // This signature differs from the valid one only in its lowest byte, and the failed
            // open leaves the header zeroed.
            Assert.False(m_Dfi.Open(Write(signature: 0x53444244)));
            Assert.Equal(0u, m_Dfi.FileHeader.FileSignature);
            Assert.Equal(0u, m_Dfi.FileHeader.FormatVersion);

            Exception e = Assert.Throws<Exception>(() => m_Dfi.Open(m_Path + ".missing"));
            Assert.StartsWith("Cannot find file " + m_Path + ".missing", e.Message);

            // A file shorter than the header throws, and leaves the file closed.
            File.WriteAllBytes(m_Path, new byte[10]);
            Assert.Throws<EndOfStreamException>(() => m_Dfi.Open(m_Path));
            // An exclusive open fails against a handle still held, so this checks that the failed
            // Open released the file.
            File.Open(m_Path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
        }

        [Fact]
        public void OpenReturnsFalseWhenDirectoryRunsPastEnd() {
            // The header claims one directory byte more than the file holds after offset 148.
            Assert.False(m_Dfi.Open(Write(extraDirectorySize: 1)));
        }

        [Theory]
        [InlineData("info.bin,x,x,x,24,5x6\n")]
        [InlineData("/userdata\nmeta.xml,x,x,x,1x8,80\n..\n")]
        public void BadDirectoryEntryThrows(string directory) {
            // One case has a malformed offset on info.bin, the other has no info.bin line and a
            // malformed size; both surface as the same message.
            Exception e = Assert.Throws<Exception>(() => m_Dfi.Open(Write(directory: directory)));
            Assert.Equal("Cannot find image info block", e.Message);
        }

        [Fact]
        public void GetBlobRejectsUnknownNameAndBlobPastEnd() {
            m_Dfi.Open(Write(directory: "/vrlib\nlevel0,x,x,x,500,98\n..\n"));
            byte[] blob;
            // level1 is absent from the directory, and level0 claims 500 bytes at 98, past the
            // file's end; both return false with a null blob.
            Assert.False(m_Dfi.GetBlob("level1", out blob));
            Assert.Null(blob);
            Assert.False(m_Dfi.GetBlob("level0", out blob));
            Assert.Null(blob);
        }
    }
}
