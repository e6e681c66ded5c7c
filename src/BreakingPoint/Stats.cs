/*
 * Player statistics read from JSON by Newtonsoft.Json. Each JsonProperty name equals its C#
 * property, so the attributes keep the mapping fixed even if a property is renamed.
 */
using System.Xml.Serialization;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Cache;

namespace BreakingPoint
{
    /// <summary>
    /// A count absent from the JSON is never set and stays at zero, the int default.
    /// </summary>
    public class Stats
    {
        [JsonProperty("deaths")]
        public int deaths { get; set; }
        [JsonProperty("player_kills")]
        public int player_kills { get; set; }
        [JsonProperty("zombie_kills")]
        public int zombie_kills { get; set; }
        [JsonProperty("ranger")]
        public int ranger { get; set; }
        [JsonProperty("outlaw")]
        public int outlaw { get; set; }
        [JsonProperty("hunter")]
        public int hunter { get; set; }
        [JsonProperty("nomad")]
        public int nomad { get; set; }
        [JsonProperty("survivalist")]
        public int survivalist { get; set; }
        [JsonProperty("engineer")]
        public int engineer { get; set; }
        [JsonProperty("undead")]
        public int undead { get; set; }
    }
}
