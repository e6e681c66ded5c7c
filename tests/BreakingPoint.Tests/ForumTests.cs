/*
 * Drives the legion and Steam group clients against the local web server. The constructor's
 * handler acts as the forum's legion endpoint: it checks each POST, records its form in posts, and
 * keeps the legion reply in a captured string. CreateLegion sets that string and any unlisted
 * action clears it, so later Refresh calls see the change. Each test gets a fresh server, handler
 * and Legions, and Dispose shuts the server down.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Xunit;

namespace BreakingPoint.Tests
{
    public class ForumTests : IDisposable
    {
        /// <summary>
        /// The Refresh reply once a legion exists; owner_id equals the account's member_id, and the
        /// second member's player_id is the only one KickMember accepts.
        /// </summary>
        private const string LegionJson = "{\"id\":\"7\",\"name\":\"Rangers\",\"tag\":\"RNG\",\"description\":\"We hold the north.\",\"owner_id\":\"42\","
            + "\"members\":[{\"name\":\"Ann\",\"player_id\":\"76561198000000001\"},{\"name\":\"Bob\",\"player_id\":\"76561198000000002\"}]}";

        private readonly WebServer server = new WebServer();
        private readonly List<Dictionary<string, string>> posts = new List<Dictionary<string, string>>();
        /// <summary>
        /// The account's member_id of 42 is what the handler requires in every posted form.
        /// </summary>
        private readonly Legions legions = new Legions(new Account() { name = "Ann", member_id = "42", player_id = "76561198000000001" });

        public ForumTests()
        {
            // Raw JSON text returned for Refresh; the literal null means no legion.
            string legion = "null";
            server.Handler = (request, form) =>
            {
                Assert.Equal("POST www.gameforum.example/api/legion.php", request);
                Assert.Equal("42", form["member_id"]);
                posts.Add(form);
                switch (form["action"])
                {
                    case "Refresh":
                        return legion;
                    case "CreateLegion":
                        legion = LegionJson;
                        // The legion reply is set before the tag check, so a refused create still
                        // changes what a later Refresh would return. Example: tag RNG of 3
                        // characters gives true, TOOLONG of 7 gives false.
                        return form["tag"].Length <= 5 ? "true" : "false";
                    case "SearchForumMembers":
                        // Echoes the search term with a suffix, so a parsed name of Bobette shows
                        // the term Bob reached the server.
                        return "[{\"member_id\":\"43\",\"name\":\"" + form["search"] + "ette\"}]";
                    case "InviteMember":
                        return form["invite_member_id"] == "43" ? "true" : "false";
                    case "KickMember":
                        return form["player_id"] == "76561198000000002" ? "true" : "false";
                    default:
                        // LeaveLegion and any other unlisted action land here and drop the legion.
                        legion = "null";
                        return "true";
                }
            };
        }

        public void Dispose()
        {
            server.Dispose();
        }

        [Fact]
        public void Legions_CreateSearchInviteKickLeave()
        {
            // First post; the reply is null, so legion stays null.
            legions.Refresh();
            Assert.Null(legions.legion);

            Assert.True(legions.CreateLegion("Rangers", "RNG", "We hold the north.", "https://rangers.example"));
            // posts[1] is the CreateLegion form, since posts[0] was the Refresh above.
            Assert.Equal("https://rangers.example", posts[1]["website"]);
            // The create reply is only true, so these fields can only come from a Refresh the
            // client posts after a successful create.
            Assert.Equal("Rangers", legions.legion.name);
            Assert.Equal("42", legions.legion.owner_id);
            Assert.Equal("76561198000000002", legions.legion.members[1].player_id);

            Legions.ForumMember found = Assert.Single(legions.SearchForumMembers("Bob"));
            Assert.Equal("43", found.member_id);
            Assert.Equal("Bobette", found.name);
            Assert.True(legions.InviteMember(found.member_id));
            Assert.False(legions.InviteMember("44"));
            Assert.True(legions.KickMember("76561198000000002"));

            legions.LeaveLegion();
            Assert.Null(legions.legion);
            Assert.Equal("LeaveLegion", posts[posts.Count - 1]["action"]);
        }

        [Fact]
        public void Legions_FailedCreateLoadsNoLegion()
        {
            Assert.False(legions.CreateLegion("Rangers", "TOOLONG", "", ""));
            Assert.Null(legions.legion);
            // A refused create posts nothing more, so no Refresh loads the legion the handler set
            // anyway.
            Assert.Single(posts);
        }

        private class SteamCommunityOverHttp : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                // Keeps the host, path and query and changes only the scheme.
                return WebRequest.Create("http://" + uri.Host + uri.PathAndQuery);
            }
        }

        [Fact]
        public void SteamGroup_ReadsGroupDetails()
        {
            // The test server speaks plain HTTP, so the group's https address is sent to it as http
            WebRequest.RegisterPrefix("https://steamcommunity.com/", new SteamCommunityOverHttp());
            // Drops the legion handler, whose asserts accept nothing but legion POSTs.
            server.Handler = null;
            server.Files["steamcommunity.com/gid/103582791435411351/memberslistxml/"] = Encoding.UTF8.GetBytes(
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><memberList><groupID64>103582791435411351</groupID64><groupDetails>"
                + "<groupName><![CDATA[Breaking Point]]></groupName><avatarFull><![CDATA[https://avatars.example/bp_full.jpg]]></avatarFull>"
                + "<memberCount>51234</memberCount><membersInChat>12</membersInChat><membersInGame>345</membersInGame><membersOnline>6789</membersOnline>"
                + "</groupDetails><memberCount>51234</memberCount></memberList>");

            // The served groupDetails give 51234 members, 6789 online and 345 in game; the avatar
            // URL comes from avatarFull.
            SteamGroup.SteamGroupDetails details = SteamGroup.GetDetails();

            Assert.Equal("https://avatars.example/bp_full.jpg", details.avatarURL);
            Assert.Equal(51234, details.memberCount);
            Assert.Equal(6789, details.membersOnline);
            Assert.Equal(345, details.membersInGame);
        }
    }
}
