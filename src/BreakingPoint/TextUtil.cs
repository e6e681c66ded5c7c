/*
 * Turns a byte array into text, either whole or split into lines, by reading it through a
 * StreamReader over a MemoryStream.
 */
using System.IO;
using System.Collections.Generic;

namespace BreakingPoint
{
    public static class TextUtil
    {
        public static string ByteToString(byte[] p_bteText)
        {
            string strText;
            using (MemoryStream stmMemoryStream = new MemoryStream(p_bteText))
            {
                // The true flag makes StreamReader pick UTF-8, UTF-16 or UTF-32 from a leading
                // byte order mark and drop the mark; without one it reads UTF-8.
                using (StreamReader stmReader = new StreamReader(stmMemoryStream, true))
                {
                    strText = stmReader.ReadToEnd();
                    stmReader.Close();
                }
                stmMemoryStream.Close();
            }
            return strText;
        }

        public static string[] ByteToStringLines(byte[] p_bteText)
        {
            List<string> strTextLines = new List<string>();
            using (MemoryStream stmMemoryStream = new MemoryStream(p_bteText))
            {
                using (StreamReader stmReader = new StreamReader(stmMemoryStream, true))
                {
                    string strTextLine = null;
                    // ReadLine splits on \n, \r or \r\n and drops the terminators, so a trailing
                    // newline adds no empty last line and empty input gives an empty array.
                    while ((strTextLine = stmReader.ReadLine()) != null) { strTextLines.Add(strTextLine); }
                    stmReader.Close();
                }
                stmMemoryStream.Close();
            }
            return strTextLines.ToArray();
        }
    }
}
