// Stand-in for IrcDotNet (not served here): the users and the channel of the small IRC client.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace IrcDotNet
{
    public interface IIrcMessageSource
    {
        string Name { get; }
    }

    public class IrcUser : IIrcMessageSource
    {
        public IrcUser(string nickName)
        {
            NickName = nickName;
        }

        public string NickName { get; private set; }

        string IIrcMessageSource.Name
        {
            get { return NickName; }
        }
    }

    public class IrcLocalUser : IrcUser
    {
        private StandardIrcClient client;

        internal IrcLocalUser(StandardIrcClient client, string nickName) : base(nickName)
        {
            this.client = client;
        }

#pragma warning disable 0067 // raised by the real library only
        public event EventHandler<EventArgs> NickNameChanged;
        public event EventHandler<EventArgs> IsAwayChanged;
#pragma warning restore 0067
        public event EventHandler<IrcChannelEventArgs> JoinedChannel;
        public event EventHandler<IrcChannelEventArgs> LeftChannel;
        public event EventHandler<IrcMessageEventArgs> MessageSent;
        public event EventHandler<IrcMessageEventArgs> MessageReceived;
        public event EventHandler<IrcMessageEventArgs> NoticeReceived;

        public void SendMessage(IrcChannel target, string text)
        {
            client.SendRawMessage("PRIVMSG " + target.Name + " :" + text);
            if (MessageSent != null)
                MessageSent(this, new IrcMessageEventArgs(this, text));
        }

        internal void OnJoinedChannel(IrcChannel channel)
        {
            if (JoinedChannel != null)
                JoinedChannel(this, new IrcChannelEventArgs(channel));
        }

        internal void OnLeftChannel(IrcChannel channel)
        {
            if (LeftChannel != null)
                LeftChannel(this, new IrcChannelEventArgs(channel));
        }

        internal void OnMessageReceived(IrcMessageEventArgs e)
        {
            if (MessageReceived != null)
                MessageReceived(this, e);
        }

        internal void OnNoticeReceived(IrcMessageEventArgs e)
        {
            if (NoticeReceived != null)
                NoticeReceived(this, e);
        }
    }

    public class IrcChannelUser
    {
        internal IrcChannelUser(IrcUser user)
        {
            User = user;
        }

        public IrcUser User { get; private set; }
    }

    public class IrcChannelUserCollection : ReadOnlyCollection<IrcChannelUser>
    {
        internal IrcChannelUserCollection(IList<IrcChannelUser> users) : base(users)
        {
        }
    }

    public class IrcChannel
    {
        private StandardIrcClient client;
        private List<IrcChannelUser> namesReply = new List<IrcChannelUser>();

        internal IrcChannel(StandardIrcClient client, string name)
        {
            this.client = client;
            Name = name;
            Users = new IrcChannelUserCollection(new List<IrcChannelUser>());
        }

        public string Name { get; private set; }
        public string Topic { get; private set; }

        /// <summary>
        /// The users of the last complete NAMES reply.
        /// </summary>
        public IrcChannelUserCollection Users { get; private set; }

        public event EventHandler<IrcMessageEventArgs> MessageReceived;
        public event EventHandler<EventArgs> UsersListReceived;
        public event EventHandler<EventArgs> TopicChanged;

        public void GetTopic()
        {
            client.SendRawMessage("TOPIC " + Name);
        }

        public void GetModes()
        {
            client.SendRawMessage("MODE " + Name);
        }

        public override string ToString()
        {
            return Name;
        }

        internal void OnMessageReceived(IrcMessageEventArgs e)
        {
            if (MessageReceived != null)
                MessageReceived(this, e);
        }

        internal void OnTopicChanged(string topic)
        {
            Topic = topic;
            if (TopicChanged != null)
                TopicChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Names come space-separated, with the channel modes' prefixes (@ op, + voice and others).
        /// </summary>
        internal void AddUsers(string names)
        {
            // The mode prefixes are stripped and thrown away here, so a channel user keeps no
            // record of being op or voiced; IrcDotNet keeps those modes on each channel user.
            foreach (string name in names.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                namesReply.Add(new IrcChannelUser(new IrcUser(name.TrimStart('@', '+', '%', '&', '~'))));
        }

        internal void OnUsersListReceived()
        {
            // Users changes only when a NAMES reply ends. Other users joining, leaving, being
            // kicked or quitting never update it in this stub, unlike IrcDotNet, which keeps the
            // list current.
            Users = new IrcChannelUserCollection(namesReply);
            namesReply = new List<IrcChannelUser>();
            if (UsersListReceived != null)
                UsersListReceived(this, EventArgs.Empty);
        }
    }
}
