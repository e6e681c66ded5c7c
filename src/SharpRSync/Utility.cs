using System.IO;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;

namespace SharpRSync
{
    /// <summary>
    /// Archive extraction and the big-endian numbers that librsync's formats are written in
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Extracts every file of a 7z archive into the archive's own folder, overwriting what is there
        /// </summary>
        /// <param name="archive">The 7z archive</param>
        public static void Decompress7zip(FileInfo archive)
        {
            using (SevenZipArchive sevenZip = SevenZipArchive.Open(archive.FullName))
            {
                foreach (SevenZipArchiveEntry entry in sevenZip.Entries)
                {
                    if (!entry.IsDirectory)
                        entry.WriteToDirectory(archive.DirectoryName, new ExtractionOptions() { ExtractFullPath = true, Overwrite = true });
                }
            }
        }

        /// <summary>
        /// Reads until the buffer is full or the stream ends, and returns the number of bytes read
        /// </summary>
        internal static int ReadFull(Stream input, byte[] buffer, int offset, int count)
        {
            int total = 0;
            int read;
            while (total < count && (read = input.Read(buffer, offset + total, count - total)) > 0)
                total += read;
            return total;
        }

        /// <summary>
        /// Reads an unsigned big-endian number of 1, 2, 4 or 8 bytes
        /// </summary>
        internal static long ReadNumber(Stream input, int size)
        {
            byte[] data = new byte[size];
            if (ReadFull(input, data, 0, size) != size)
                throw new EndOfStreamException();
            long value = 0;
            foreach (byte b in data)
                value = (value << 8) | b;
            return value;
        }

        internal static void WriteNumber(Stream output, long value, int size)
        {
            for (int i = size - 1; i >= 0; i--)
                output.WriteByte((byte)(value >> (8 * i)));
        }

        /// <summary>
        /// Copies count bytes, throwing when the input ends first
        /// </summary>
        internal static void CopyBytes(Stream input, Stream output, long count)
        {
            byte[] buffer = new byte[65536];
            while (count > 0)
            {
                int read = input.Read(buffer, 0, (int)System.Math.Min(buffer.Length, count));
                if (read == 0)
                    throw new EndOfStreamException();
                output.Write(buffer, 0, read);
                count -= read;
            }
        }
    }
}
