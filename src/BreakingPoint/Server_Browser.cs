/*
 * Property bags for update servers, patch entries, game server listings and a server detail, with
 * no logic of their own. Port, Version and Time are kept as strings, while Ping, Players and Slots
 * are integers.
 */
using System;

namespace BreakingPoint
{
    public class UpdateServer
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public bool Status { get; set; }
        public bool Enabled { get; set; }
        public bool Visible { get; set; }
    }

    /// <summary>
    /// Hash, Torrent and Sync are plain strings, and nothing here checks their format.
    /// </summary>
    public class Patch
    {
        public int ID { get; set; }
        public bool Enabled { get; set; }
        public string Version { get; set; }
        public string Build { get; set; }
        public string Source { get; set; }
        public string Hash { get; set; }
        public string Torrent { get; set; }
        public string Sync { get; set; }
    }

    /// <summary>
    /// Players and Slots are separate counts, and nothing here keeps Players within Slots.
    /// </summary>
    public class Server
    {
        public string Server_Name { get; set; }
        public string IP { get; set; }
        public string Port { get; set; }
        public int Ping { get; set; }
        public int Players { get; set; }
        public int Slots { get; set; }
        public string Version { get; set; }
        public string Difficulty { get; set; }
        public string Map { get; set; }
        public string Time { get; set; }
    }

    public class ServerDetail
    {
        public string IP { get; set; }
    }
}
