/*
 * Fetches a Steam group's members-list XML over the network on every call and copies four values
 * from its groupDetails element into a plain data object. Nothing is cached, so each GetDetails
 * call is one blocking download.
 */
using System;
using System.Xml;

namespace BreakingPoint
{
    /// <summary>
    /// Reads the Breaking Point Steam group's details from its members-list XML on Steam Community.
    /// </summary>
    public class SteamGroup
    {
        public class SteamGroupDetails
        {
            public string avatarURL;
            public int memberCount;
            public int membersOnline;
            public int membersInGame;
        }

        private const string MembersListURL = "https://steamcommunity.com/gid/103582791435411351/memberslistxml/?xml=1";

        public static SteamGroupDetails GetDetails()
        {
            XmlDocument doc = new XmlDocument();
            // Load fetches and parses the URL synchronously; network and XML errors propagate to
            // the caller.
            doc.Load(MembersListURL);
            // The // path finds groupDetails at any depth, and the first match is used.
            XmlNode group = doc.SelectSingleNode("//groupDetails");
            return new SteamGroupDetails()
            {
                avatarURL = group.SelectSingleNode("avatarFull").InnerText,
                memberCount = Convert.ToInt32(group.SelectSingleNode("memberCount").InnerText),
                membersOnline = Convert.ToInt32(group.SelectSingleNode("membersOnline").InnerText),
                membersInGame = Convert.ToInt32(group.SelectSingleNode("membersInGame").InnerText)
            };
        }
    }
}
