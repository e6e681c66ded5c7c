using System.IO;
using System.Security.Cryptography;

namespace SharpRSync
{
    /// <summary>
    /// Writes a librsync MD4 signature: the header, then for every block its rolling checksum and its
    /// MD4 sum cut to the strong sum length
    /// </summary>
    public class ChecksumFileWriter
    {
        public const uint SignatureMagic = 0x72730136;
        public const int DefaultBlockLength = 2048;
        public const int DefaultStrongLength = 8;

        private Stream output;
        private HashAlgorithm md4 = MD4Helper.Create();

        /// <summary>
        /// Writes the header at once
        /// </summary>
        /// <param name="output">The output stream for the signature</param>
        public ChecksumFileWriter(Stream output)
        {
            this.output = output;
            Utility.WriteNumber(output, SignatureMagic, 4);
            Utility.WriteNumber(output, DefaultBlockLength, 4);
            Utility.WriteNumber(output, DefaultStrongLength, 4);
        }

        /// <summary>
        /// Adds the checksums of every block of the input; the last block may be short
        /// </summary>
        /// <param name="input">The input ("old") stream</param>
        public void AddStream(Stream input)
        {
            byte[] block = new byte[DefaultBlockLength];
            int read;
            while ((read = Utility.ReadFull(input, block, 0, block.Length)) > 0)
            {
                Utility.WriteNumber(output, Adler32Checksum.Calculate(block, 0, read), 4);
                output.Write(md4.ComputeHash(block, 0, read), 0, DefaultStrongLength);
            }
        }
    }
}
