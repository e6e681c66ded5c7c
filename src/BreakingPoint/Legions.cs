using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using Newtonsoft.Json;

namespace BreakingPoint
{
    /// <summary>
    /// Forum API client for the account's legion. Every call posts a form with the action, named as the
    /// method, the account's member_id and the method's arguments under their names, and reads a JSON
    /// answer: the legion or null, a list of forum members, or true or false.
    /// </summary>
    public class Legions
    {
        public class Legion
        {
            public string id;
            public string name;
            public string tag;
            public string description;
            public string owner_id;
            public List<Member> members;
        }

        public class Member
        {
            public string name;
            public string player_id;
        }

        public class ForumMember
        {
            public string member_id;
            public string name;
        }

        private const string ApiURL = "http://www.gameforum.example/api/legion.php";

        private Account account;
        private WebClientEx client = new WebClientEx(new CookieContainer());

        /// <summary>
        /// Null while the account is in no legion.
        /// </summary>
        public Legion legion;

        public Legions(Account account)
        {
            this.account = account;
        }

        public void Refresh()
        {
            legion = Request<Legion>("Refresh", new NameValueCollection());
        }

        public bool CreateLegion(string name, string tag, string description, string website)
        {
            bool created = Request<bool>("CreateLegion", new NameValueCollection() { { "name", name }, { "tag", tag }, { "description", description }, { "website", website } });
            if (created)
                Refresh();
            return created;
        }

        public List<ForumMember> SearchForumMembers(string search)
        {
            return Request<List<ForumMember>>("SearchForumMembers", new NameValueCollection() { { "search", search } });
        }

        public bool InviteMember(string invite_member_id)
        {
            return Request<bool>("InviteMember", new NameValueCollection() { { "invite_member_id", invite_member_id } });
        }

        public bool KickMember(string player_id)
        {
            return Request<bool>("KickMember", new NameValueCollection() { { "player_id", player_id } });
        }

        public void LeaveLegion()
        {
            Request<bool>("LeaveLegion", new NameValueCollection());
            legion = null;
        }

        public void AbandonLegion()
        {
            Request<bool>("AbandonLegion", new NameValueCollection());
            legion = null;
        }

        private T Request<T>(string action, NameValueCollection fields)
        {
            fields.Add("action", action);
            fields.Add("member_id", account.member_id);
            return JsonConvert.DeserializeObject<T>(TextUtil.ByteToString(client.UploadValues(ApiURL, "POST", fields)));
        }
    }
}
