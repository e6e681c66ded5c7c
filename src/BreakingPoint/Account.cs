namespace BreakingPoint
{
    /// <summary>
    /// The login server's JSON answer. A failed login leaves name null.
    /// </summary>
    public class Account
    {
        public string name;
        public string member_id;
        public string player_id;
        public string guid;
        public int group_id;
        public int banned;
        public string ban_reason;
        public string ban_timestamp;
    }
}
