using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace SharpRSync
{
    /// <summary>
    /// Reads a librsync MD4 signature back and finds the blocks a window of data matches
    /// </summary>
    public class ChecksumFileReader
    {
        private Dictionary<uint, List<int>> weakSums = new Dictionary<uint, List<int>>();
        private List<byte[]> strongSums = new List<byte[]>();
        private HashAlgorithm md4 = MD4Helper.Create();

        public int BlockLength { get; private set; }
        public int StrongLength { get; private set; }

        /// <param name="signature">The signature stream, read to its end</param>
        public ChecksumFileReader(Stream signature)
        {
            if (Utility.ReadNumber(signature, 4) != ChecksumFileWriter.SignatureMagic)
                throw new InvalidDataException("Not a librsync MD4 signature");
            BlockLength = (int)Utility.ReadNumber(signature, 4);
            StrongLength = (int)Utility.ReadNumber(signature, 4);

            byte[] entry = new byte[4 + StrongLength];
            while (Utility.ReadFull(signature, entry, 0, entry.Length) == entry.Length)
            {
                uint weak = (uint)(entry[0] << 24 | entry[1] << 16 | entry[2] << 8 | entry[3]);
                List<int> blocks;
                if (!weakSums.TryGetValue(weak, out blocks))
                    weakSums[weak] = blocks = new List<int>();
                blocks.Add(strongSums.Count);
                strongSums.Add(entry.Skip(4).ToArray());
            }
        }

        /// <summary>
        /// Returns the index of the block whose checksums the data has, or -1
        /// </summary>
        /// <param name="weak">The rolling checksum of the data</param>
        public int FindBlock(uint weak, byte[] data, int offset, int count)
        {
            List<int> blocks;
            if (!weakSums.TryGetValue(weak, out blocks))
                return -1;
            byte[] strong = md4.ComputeHash(data, offset, count);
            foreach (int block in blocks)
            {
                if (strongSums[block].SequenceEqual(strong.Take(StrongLength)))
                    return block;
            }
            return -1;
        }
    }
}
