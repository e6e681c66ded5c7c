/*
 * Plain property holders for a numbered file path, and for a named, numbered channel nested inside
 * XML_IRC.
 */
namespace BreakingPoint
{
    public class DeleteFile
    {
        public int id { get; set; }
        public string path { get; set; }
    }

    public class XML_IRC
    {
        private string server;

        public class Channel
        {
            public int id { get; set; }
            public string name { get; set; }
        }
    }
}
