using System;
using System.IO;

namespace SharpRSync
{
    /// <summary>
    /// Writes and applies librsync deltas: the magic, then literal and copy commands, then 0
    /// </summary>
    public class DeltaFile
    {
        public const uint DeltaMagic = 0x72730236;

        // Command bytes: 1 to 64 are literals of that length, 0x41 to 0x44 literals with a 1, 2, 4 or 8
        // byte length, 0x45 to 0x54 copies with a 1, 2, 4 or 8 byte offset and length each.
        private const int LiteralN1 = 0x41;
        private const int CopyN1N1 = 0x45;
        private const int LastCommand = 0x54;
        private const int MaxImmediateLiteral = 0x40;

        private ChecksumFileReader checksums;
        private Stream delta;

        private long copyOffset;
        private long copyLength;

        /// <param name="checksums">The signature of the file the delta starts from</param>
        public DeltaFile(ChecksumFileReader checksums)
        {
            this.checksums = checksums;
        }

        /// <param name="delta">The stream containing the delta patch</param>
        public DeltaFile(Stream delta)
        {
            this.delta = delta;
        }

        /// <summary>
        /// Writes the delta that turns the signed file into the input
        /// </summary>
        /// <param name="input">The input ("new") stream</param>
        /// <param name="output">The output stream for the delta</param>
        public void GenerateDeltaFile(Stream input, Stream output)
        {
            Utility.WriteNumber(output, DeltaMagic, 4);
            int blockLength = checksums.BlockLength;
            byte[] buffer = new byte[Math.Max(blockLength * 4, 1 << 20)];
            int start = 0, end = 0, literal = 0;
            bool eof = false, rolling = false;
            uint weak = 0;
            copyLength = 0;

            while (true)
            {
                if (end - start < blockLength && !eof)
                {
                    // Sends the literal so far and moves the unread window to the front before refilling
                    WriteLiteral(output, buffer, literal, start);
                    Buffer.BlockCopy(buffer, start, buffer, 0, end - start);
                    end -= start;
                    start = literal = 0;
                    int read = Utility.ReadFull(input, buffer, end, buffer.Length - end);
                    eof = read == 0;
                    end += read;
                    continue;
                }

                int window = Math.Min(blockLength, end - start);
                if (window == 0)
                    break;
                if (!rolling)
                {
                    weak = Adler32Checksum.Calculate(buffer, start, window);
                    rolling = true;
                }

                int block = checksums.FindBlock(weak, buffer, start, window);
                if (block >= 0)
                {
                    WriteLiteral(output, buffer, literal, start);
                    AddCopy(output, (long)block * blockLength, window);
                    start += window;
                    literal = start;
                    rolling = false;
                }
                else
                {
                    start++;
                    // A full window rolls on; near the end of the data it is summed again
                    if (window == blockLength && end - start >= blockLength)
                        weak = Adler32Checksum.Roll(buffer[start - 1], buffer[start - 1 + blockLength], weak, blockLength);
                    else
                        rolling = false;
                }
            }

            WriteLiteral(output, buffer, literal, end);
            FlushCopy(output);
            output.WriteByte(0);
        }

        /// <summary>
        /// Applies the delta to the base stream, which must be able to seek
        /// </summary>
        /// <param name="basestream">The stream the delta's signature was made from</param>
        /// <param name="output">The stream to output the new file</param>
        public void PatchFile(Stream basestream, Stream output)
        {
            if (Utility.ReadNumber(delta, 4) != DeltaMagic)
                throw new InvalidDataException("Not a librsync delta");

            while (true)
            {
                int command = delta.ReadByte();
                if (command == 0)
                    return;
                if (command < 0)
                    throw new EndOfStreamException();

                if (command <= MaxImmediateLiteral)
                {
                    Utility.CopyBytes(delta, output, command);
                }
                else if (command < CopyN1N1)
                {
                    Utility.CopyBytes(delta, output, Utility.ReadNumber(delta, 1 << (command - LiteralN1)));
                }
                else if (command <= LastCommand)
                {
                    int sizes = command - CopyN1N1;
                    long offset = Utility.ReadNumber(delta, 1 << (sizes / 4));
                    long length = Utility.ReadNumber(delta, 1 << (sizes % 4));
                    basestream.Seek(offset, SeekOrigin.Begin);
                    Utility.CopyBytes(basestream, output, length);
                }
                else
                {
                    throw new InvalidDataException("Unknown delta command " + command);
                }
            }
        }

        private void WriteLiteral(Stream output, byte[] buffer, int from, int to)
        {
            int length = to - from;
            if (length == 0)
                return;
            FlushCopy(output);
            if (length <= MaxImmediateLiteral)
            {
                output.WriteByte((byte)length);
            }
            else
            {
                int size = SizeCode(length);
                output.WriteByte((byte)(LiteralN1 + size));
                Utility.WriteNumber(output, length, 1 << size);
            }
            output.Write(buffer, from, length);
        }

        /// <summary>
        /// Joins copies of neighbouring blocks into one command
        /// </summary>
        private void AddCopy(Stream output, long offset, long length)
        {
            if (copyLength > 0 && copyOffset + copyLength == offset)
            {
                copyLength += length;
                return;
            }
            FlushCopy(output);
            copyOffset = offset;
            copyLength = length;
        }

        private void FlushCopy(Stream output)
        {
            if (copyLength == 0)
                return;
            int offsetSize = SizeCode(copyOffset);
            int lengthSize = SizeCode(copyLength);
            output.WriteByte((byte)(CopyN1N1 + offsetSize * 4 + lengthSize));
            Utility.WriteNumber(output, copyOffset, 1 << offsetSize);
            Utility.WriteNumber(output, copyLength, 1 << lengthSize);
            copyLength = 0;
        }

        /// <summary>
        /// 0, 1, 2 or 3 for a number that fits in 1, 2, 4 or 8 bytes
        /// </summary>
        private static int SizeCode(long value)
        {
            if (value <= byte.MaxValue)
                return 0;
            if (value <= ushort.MaxValue)
                return 1;
            if (value <= uint.MaxValue)
                return 2;
            return 3;
        }
    }
}
