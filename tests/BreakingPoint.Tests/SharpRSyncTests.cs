/*
 * Checks the rsync library and its helpers on in-memory and on-disk data. A delta built from an
 * old file's signature must patch the old file into the new one, and deltas and signatures must
 * work with the rdiff tool in both directions. A hand-built delta exercises each width of literal
 * and copy command. The MD4 hash and rolling Adler-32 checksum that signatures rest on are checked
 * separately, as is 7z extraction.
 */
using System.IO;
using System.Linq;
using System.Text;
using Mono.Security.Cryptography;
using SharpRSync;
using Xunit;

namespace BreakingPoint.Tests
{
    public class SharpRSyncTests
    {
        private static byte[] Changed(byte[] old)
        {
            // A block inserted, one removed and one changed in place
            byte[] inserted = TestFiles.RandomBytes(3000, 7);
            // With old of 150001 bytes: 40000 kept, 3000 inserted, old[40000..70000) kept,
            // old[70000..75000) dropped and the 75001-byte tail kept, 148001 bytes in all.
            byte[] changed = old.Take(40000).Concat(inserted).Concat(old.Skip(40000).Take(30000)).Concat(old.Skip(75000)).ToArray();
            // Index 90000 lies in the kept tail, which starts at 73000 in the new data, so it
            // flips old byte 92000.
            changed[90000] ^= 0xFF;
            return changed;
        }

        private static byte[] Signature(byte[] old)
        {
            MemoryStream signature = new MemoryStream();
            Interface.GenerateSignature(new MemoryStream(old), signature);
            return signature.ToArray();
        }

        private static byte[] Patch(byte[] old, byte[] delta)
        {
            MemoryStream patched = new MemoryStream();
            Interface.PatchFile(new MemoryStream(old), new MemoryStream(delta), patched);
            return patched.ToArray();
        }

        [Fact]
        public void DeltaOfChangedFile_PatchesOldFileIntoNew()
        {
            // An odd length leaves a short last block.
            byte[] old = TestFiles.RandomBytes(150001, 1);
            byte[] changed = Changed(old);
            MemoryStream delta = new MemoryStream();
            Interface.GenerateDelta(new MemoryStream(Signature(old)), new MemoryStream(changed), delta);

            Assert.Equal(changed, Patch(old, delta.ToArray()));
            // The unchanged blocks, the short last one too, travel as copies
            Assert.True(delta.Length < 12000, "delta of " + delta.Length + " bytes");
        }

        [Fact]
        public void RdiffAndSharpRSync_ReadEachOthersFormats()
        {
            string folder = TestFiles.NewFolder();
            byte[] old = TestFiles.RandomBytes(150001, 2);
            byte[] changed = Changed(old);
            File.WriteAllBytes(Path.Combine(folder, "old"), old);
            File.WriteAllBytes(Path.Combine(folder, "new"), changed);
            Interface.GenerateSignature(Path.Combine(folder, "old"), Path.Combine(folder, "old.sig"));

            TestFiles.Run("rdiff", "delta old.sig new rdiff.delta", folder);
            // rdiff's delta, built from this library's signature, must patch correctly with
            // PatchFile.
            Assert.Equal(changed, Patch(old, File.ReadAllBytes(Path.Combine(folder, "rdiff.delta"))));

            Interface.GenerateDelta(Path.Combine(folder, "old.sig"), Path.Combine(folder, "new"), Path.Combine(folder, "our.delta"));
            // rdiff in turn must apply a delta made by GenerateDelta.
            TestFiles.Run("rdiff", "patch old our.delta rdiff.new", folder);
            Assert.Equal(changed, File.ReadAllBytes(Path.Combine(folder, "rdiff.new")));
        }

        private static void WriteNumber(Stream stream, long value, int width)
        {
            // Big-endian, most significant byte first. Example: value 60000 with width 2 writes
            // 0xEA then 0x60.
            for (int i = width - 1; i >= 0; i--)
                stream.WriteByte((byte)(value >> (8 * i)));
        }

        [Fact]
        public void PatchFile_ReadsEveryCommandForm()
        {
            // Bytes i*7 mod 256 make the copied ranges checkable against their offsets.
            byte[] old = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
            MemoryStream delta = new MemoryStream();
            MemoryStream expected = new MemoryStream();
            // The four-byte header value the delta must start with.
            WriteNumber(delta, 0x72730236, 4);

            // A small command byte is itself the literal length: 0x02 is followed by two literal
            // bytes.
            delta.Write(new byte[] { 0x02, 0xAA, 0xBB }, 0, 3);
            expected.Write(new byte[] { 0xAA, 0xBB }, 0, 2);
            // Literals with a 1, 2, 4 and 8 byte length
            for (int size = 0; size < 4; size++)
            {
                // Commands 0x41 to 0x44 take a length field of 1, 2, 4 or 8 bytes; each here holds
                // 1, and one literal byte follows.
                delta.WriteByte((byte)(0x41 + size));
                WriteNumber(delta, 1, 1 << size);
                delta.WriteByte(0xCC);
                expected.WriteByte(0xCC);
            }
            // Copies with every width of offset and length
            for (int command = 0x45; command <= 0x54; command++)
            {
                // Sixteen copy commands: (command - 0x45) / 4 picks the offset width and % 4 the
                // length width. Example: 0x4A is 5 past 0x45, giving a 2-byte offset and a 2-byte
                // length.
                int offsetWidth = 1 << ((command - 0x45) / 4);
                // 60000 needs at least two bytes, so one-byte offsets use 200 instead.
                int offset = offsetWidth == 1 ? 200 : 60000;
                delta.WriteByte((byte)command);
                WriteNumber(delta, offset, offsetWidth);
                WriteNumber(delta, 3, 1 << ((command - 0x45) % 4));
                expected.Write(old, offset, 3);
            }
            // A zero command ends the delta.
            delta.WriteByte(0);

            Assert.Equal(expected.ToArray(), Patch(old, delta.ToArray()));
        }

        [Theory]
        [InlineData("", "31d6cfe0d16ae931b73c59d7e0c089c0")]
        [InlineData("a", "bde52cb31de33e46245e05fbdbd6fb24")]
        [InlineData("abc", "a448017aaf21d8525fc10ae87aa6729d")]
        [InlineData("message digest", "d9130a8164549fe818874806e1c7014b")]
        [InlineData("abcdefghijklmnopqrstuvwxyz", "d79e1c308aa5bbcdeea8ed63df412da9")]
        [InlineData("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", "042c175293d6ff2f1b2c052d63859387")]
        [InlineData("12345678901234567890123456789012345678901234567890123456789012345678901234567890", "e33b4ddc9c38f2199c3e7b164fcc0536")]
        public void MD4Managed_MatchesRfc1320TestSuite(string message, string digest)
        {
            byte[] hash = new MD4Managed().ComputeHash(Encoding.ASCII.GetBytes(message));
            // Lowercase hex, two digits per byte.
            Assert.Equal(digest, string.Concat(hash.Select(b => b.ToString("x2"))));
        }

        [Fact]
        public void Roll_EqualsCalculateOfMovedWindow()
        {
            byte[] data = TestFiles.RandomBytes(20000, 3);
            const int window = 2048;
            uint checksum = Adler32Checksum.Calculate(data, 0, window);
            for (int start = 1; start + window <= data.Length; start++)
            {
                // Rolls one byte: data[start - 1] leaves the window and data[start - 1 + window]
                // enters it, which must equal a fresh sum over data[start..start+2048).
                checksum = Adler32Checksum.Roll(data[start - 1], data[start - 1 + window], checksum, window);
                Assert.Equal(Adler32Checksum.Calculate(data, start, window), checksum);
            }
        }

        [Fact]
        public void Decompress7zip_ExtractsIntoArchivesFolder()
        {
            string folder = TestFiles.NewFolder();
            byte[] content = TestFiles.RandomBytes(5000, 4);
            File.WriteAllBytes(Path.Combine(folder, "x.pbo"), content);
            TestFiles.SevenZip(folder, "x.pbo.7z", "x.pbo");
            // The source is deleted, so the file read afterwards can only come from the archive.
            File.Delete(Path.Combine(folder, "x.pbo"));

            // Extraction lands next to the archive, in its own folder.
            Utility.Decompress7zip(new FileInfo(Path.Combine(folder, "x.pbo.7z")));

            Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, "x.pbo")));
        }
    }
}
