using System.Linq;
using System.Security.Cryptography;

namespace SharpRSync
{
    /// <summary>
    /// This class allows you to roll a checksum by adding and removing bytes
    /// from the beginning and end of the data string.
    /// </summary>
    public class Adler32Checksum
    {
        /// <summary>
        /// Added to every byte so that runs of zero bytes still change both sums.
        /// </summary>
        const ushort CHAR_OFFSET = 31;

        /// <summary>
        /// Calculates the Adler32 checksum of the byte array.
        /// </summary>
        /// <param name="data">The byte array</param>
        /// <param name="offset">The offset from which to start calculating</param>
        /// <param name="count">The number of bytes to include in the calculation</param>
        /// <returns>The checksum</returns>
        public static uint Calculate(byte[] data, int offset, int count)
        {
            // We want to process 4 bytes at a time, so calculate how many remain afterwards
            int blockmodulus = count % 4;
            long blockEnd = count - blockmodulus;

            ushort low = 0;
            ushort high = 0;

            // Speed optimization
            for (int i = 0; i < blockEnd; i += 4)
            {
                // Unrolls four single-byte steps. With c = CHAR_OFFSET, high gains 4*low + 4*b0 +
                // 3*b1 + 2*b2 + b3 + (4+3+2+1)*c. The (ushort) casts wrap every sum modulo 65536.
                high += (ushort)(4 * (low + data[offset]) + 3 * data[offset + 1] + 2 * data[offset + 2] + data[offset + 3] + 10 * CHAR_OFFSET);
                low += (ushort)(data[offset] + data[offset + 1] + data[offset + 2] + data[offset + 3] + 4 * CHAR_OFFSET);
                offset += 4;
            }

            // Handles the 0 to 3 bytes left over. When count is 0 the result is 0. offset + count
            // must not exceed data.Length.
            for (int i = 0; i < blockmodulus; i++)
            {
                low += (ushort)(data[offset + i] + CHAR_OFFSET);
                high += low;
            }

            // low fills bits 0 to 15 and high fills bits 16 to 31.
            return (uint)(low & 0xFFFF) + ((uint)high << 16);
        }

        /// <summary>
        /// Rotate the checksum. This equates to removing a character at the front
        /// and adding a character to the end.
        /// </summary>
        /// <param name="out_byte">The byte to remove</param>
        /// <param name="in_byte">The byte to add</param>
        /// <param name="checksum">The current checksum</param>
        /// <param name="bytecount">The length of the string in bytes</param>
        /// <returns>The updated checksum</returns>
        public static uint Roll(byte out_byte, byte in_byte, uint checksum, long bytecount)
        {
            ushort low = (ushort)(checksum & 0xFFFF);
            ushort high = (ushort)(checksum >> 16);

            // A negative difference wraps. For example, in 1 and out 3 gives -2, and low drops by
            // 2 modulo 65536.
            low += (ushort)(in_byte - out_byte);
            // The removed byte was counted in all bytecount partial sums, so high loses
            // bytecount*(out+c). bytecount must equal the window length used in Calculate.
            high += (ushort)((ushort)low - bytecount * (out_byte + CHAR_OFFSET));

            return ((uint)(low & 0xFFFF) + ((uint)high << 16));
        }
    }
}
