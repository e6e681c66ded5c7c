/*
 * Wraps an IrcDotNet StandardIrcClient and turns its callbacks into this class's own
 * single-argument events, mostly onChatMessage, whose User field holds either a marker such as
 * "__SERVER__" or a sender's name. Start must run before anything else, because it creates the
 * client and attaches every handler. After Connect, registration attaches the local-user hooks,
 * the MOTD triggers a JOIN of the default channel, and the confirmed join stores currentChannel
 * and hooks that channel's messages, user list and topic. The shared options object is read when
 * each event fires, so UpdateOptions changes what later messages and joins use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using IrcDotNet;

namespace BreakingPoint
{
    /// <summary>
    /// The class owns one client and one current channel at a time; outside code only sees the
    /// events and the getters below.
    /// </summary>
    public class IRC
    {
        // Options
        private IRC.Options options;

        // Events
        public event ChatConnected onChatConnected;
        public event ChatDisconnected onChatDisconnected;
        /// <summary>
        /// Carries all text output: connection status, MOTD, notices, channel messages and echoes
        /// of the local user's own messages.
        /// </summary>
        public event ChatMessage onChatMessage;
        public event ChatUserJoined onChatUserJoin;
        public event ChatUserLeft onChatUserLeft;
        public event ChatUserList onChatUserListRecieved;
        public event ChatChannelTopic onChatChannelTopicChanged;

        /// <summary>
        /// Replaces the client with a new instance on every call and wires its handlers, so
        /// Connect, SendMessage and JoinChannel must not be called before this.
        /// </summary>
        public void Start(Options ircOptions)
        {
            this.options = ircOptions;
            this.chatClient = new StandardIrcClient();
            // Outgoing messages pass through IrcDotNet's standard flood preventer, which holds
            // back sends once a burst limit is reached.
            this.chatClient.FloodPreventer = new IrcStandardFloodPreventer(4, 2000);
            this.chatClient.Connected += new EventHandler<EventArgs>(this.chatClient_Connected);
            this.chatClient.ConnectFailed += new EventHandler<IrcErrorEventArgs>(this.chatClient_ConnectFailed);
            this.chatClient.Disconnected += new EventHandler<EventArgs>(this.chatClient_Disconnected);
            this.chatClient.Error += new EventHandler<IrcErrorEventArgs>(this.chatClient_Error);
            this.chatClient.ErrorMessageReceived += new EventHandler<IrcErrorMessageEventArgs>(this.chatClient_ErrorMessageReceived);
            this.chatClient.ProtocolError += new EventHandler<IrcProtocolErrorEventArgs>(this.chatClient_ProtocolError);
            // Registration is where the local-user hooks are attached, so a connection that never
            // registers never reports channel joins or sent messages.
            this.chatClient.Registered += new EventHandler<EventArgs>(this.chatClient_Registered);
            // MotdReceived drives the automatic join of the default channel.
            this.chatClient.MotdReceived += new EventHandler<EventArgs>(this.chatClient_MotdReceived);
            this.chatClient.NetworkInformationReceived += new EventHandler<IrcCommentEventArgs>(this.chatClient_NetworkInformationReceived);
            this.chatClient.ServerVersionInfoReceived += new EventHandler<IrcServerVersionInfoEventArgs>(this.chatClient_ServerVersionInfoReceived);
            this.chatClient.ServerTimeReceived += new EventHandler<IrcServerTimeEventArgs>(this.chatClient_ServerTimeReceived);
            this.chatClient.ServerLinksListReceived += new EventHandler<IrcServerLinksListReceivedEventArgs>(this.chatClient_ServerLinksListReceived);
            this.chatClient.ServerStatsReceived += new EventHandler<IrcServerStatsReceivedEventArgs>(this.chatClient_ServerStatsReceived);
            this.chatClient.WhoReplyReceived += new EventHandler<IrcNameEventArgs>(this.chatClient_WhoReplyReceived);
            this.chatClient.WhoIsReplyReceived += new EventHandler<IrcUserEventArgs>(this.chatClient_WhoIsReplyReceived);
            this.chatClient.WhoWasReplyReceived += new EventHandler<IrcUserEventArgs>(this.chatClient_WhoWasReplyReceived);
            this.chatClient.ChannelListReceived += new EventHandler<IrcChannelListReceivedEventArgs>(this.chatClient_ChannelListReceived);
        }

        #region IrcProtocol

        // Misc Chat Events
        public class ConnectedEventArgs : EventArgs {}
        public class DisconnectedEventArgs : EventArgs {}
        public class UserJoinedEventArgs : EventArgs {}
        public class UserLeftEventArgs : EventArgs {}
        /// <summary>
        /// Filled with the nicknames of the channel's users when the server's user list arrives.
        /// </summary>
        public class UserListEventArgs : EventArgs
        {
            public List<string> Users;
        }

        private void chatClient_ProtocolError(object sender, IrcProtocolErrorEventArgs e)
        {
        }

        private void chatClient_ErrorMessageReceived(object sender, IrcErrorMessageEventArgs e)
        {
        }

        private void chatClient_Error(object sender, IrcErrorEventArgs e)
        {
        }

        /// <summary>
        /// The text message is raised before onChatDisconnected, so a listener sees the notice
        /// before it reacts to the state change.
        /// </summary>
        private void chatClient_Disconnected(object sender, EventArgs e)
        {
            if (onChatMessage != null)
            {
                // Send Disconnected Message
                onChatMessage(new ChatEventArgs() { User = "__ERROR__", Message = "Disconnected from server " + options.Server + ":6667" });
            }

            if (onChatDisconnected != null)
            {
                // Send Disconnected Event
                onChatDisconnected(new DisconnectedEventArgs() { });
            }
        }

        /// <summary>
        /// Only a chat message is raised here; onChatDisconnected is not, so listeners must not
        /// wait for it after a failed connect.
        /// </summary>
        private void chatClient_ConnectFailed(object sender, IrcErrorEventArgs e)
        {
            if (onChatMessage != null)
            {
                // Send Connection Failed Message
                onChatMessage(new ChatEventArgs() { User = "__ERROR__", Message = "Connection Failed for server " + options.Server + ":6667" });
            }
        }

        /// <summary>
        /// Null until Start runs; each Start replaces it.
        /// </summary>
        private StandardIrcClient chatClient;
        /// <summary>
        /// Logs the connection and raises onChatConnected; channel joining waits for the MOTD, which
        /// arrives after registration.
        /// </summary>
        private void chatClient_Connected(object sender, EventArgs e)
        {
            if (onChatMessage != null)
            {
                // Send Connected Message
                onChatMessage(new ChatEventArgs() { User = "__SERVER__", Message = "Connected to server " + options.Server + ":6667" });
            }

            if (onChatConnected != null)
            {
                // Raised on the socket connection, before registration and before any channel is
                // joined.
                onChatConnected(new ConnectedEventArgs() { });
            }
        }

        /// <summary>
        /// Updates the chat with new options.
        /// </summary>
        public void UpdateOptions(Options newOptions)
        {
            this.options = newOptions;
        }

        /// <summary>
        /// Connects to the IRC Chat.
        /// </summary>
        public void Connect()
        {
            // The second argument turns SSL off. The registration fields are read from
            // options.User at the moment of the call, so a later UpdateOptions only affects the
            // next Connect.
            this.chatClient.Connect(this.options.Server, false, new IrcUserRegistrationInfo()
            {
                UserName = this.options.User.Username,
                Password = this.options.User.Password,
                NickName = this.options.User.Nickname,
                RealName = this.options.User.Realname,
                UserModes = this.options.User.Usermodes
            });
        }

        /// <summary>
        /// Disconnects for the IRC Chat.
        /// </summary>
        public void Disconnect()
        {
            // Any exception thrown by the client's Disconnect is discarded, so the caller gets no
            // failure signal.
            try
            {
                this.chatClient.Disconnect();
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Sends a message to a channel. Requires Connection
        /// </summary>
        public void SendMessage(string msg)
        {
            // Sends to the most recently joined channel; currentChannel is only set once a join is
            // confirmed, so this needs a channel to have been joined first.
            this.chatClient.LocalUser.SendMessage(this.currentChannel, msg);
        }

        /// <summary>
        /// Sends a RAW command message.
        /// </summary>
        public void SendRawMessage(string rawMsg)
        {
            this.chatClient.SendRawMessage(rawMsg);
        }
        #endregion

        #region Channels

        /// <summary>
        /// Joins a IRC Channel. Requires Connection.
        /// </summary>
        public void JoinChannel(string channelName)
        {
            // Sends the JOIN as raw text, so a name such as "#chat" goes out as "JOIN #chat". The
            // channel becomes current only when the server confirms the join through
            // LocalUser_JoinedChannel.
            this.chatClient.SendRawMessage("JOIN " + channelName);
        }

        public void LeaveChannel(string channelName)
        {
        }
        #endregion

        #region Channel WHO Events
        private void chatClient_ChannelListReceived(object sender, IrcChannelListReceivedEventArgs e)
        {
            if (onChatMessage != null)
            {
                // Only announces that the list arrived; its contents are not forwarded.
                onChatMessage(new ChatEventArgs() { User = "__SERVER__", Message = "Recieved Channel List." });
            }
        }

        private void chatClient_WhoWasReplyReceived(object sender, IrcUserEventArgs e)
        {
        }

        private void chatClient_WhoIsReplyReceived(object sender, IrcUserEventArgs e)
        {
        }

        private void chatClient_WhoReplyReceived(object sender, IrcNameEventArgs e)
        {
        }
        #endregion

        #region Server Events
        private void chatClient_ServerStatsReceived(object sender, IrcServerStatsReceivedEventArgs e)
        {
        }

        private void chatClient_NetworkInformationReceived(object sender, EventArgs e)
        {
        }

        private void chatClient_ServerLinksListReceived(object sender, IrcServerLinksListReceivedEventArgs e)
        {
        }

        private void chatClient_ServerTimeReceived(object sender, IrcServerTimeEventArgs e)
        {
        }

        private void chatClient_ServerVersionInfoReceived(object sender, IrcServerVersionInfoEventArgs e)
        {
        }

        private void chatClient_MotdReceived(object sender, EventArgs e)
        {
            // With ShowMOTD set, the full MOTD text is sent as one message; otherwise only a short
            // notice is sent.
            if (options.ShowMOTD)
            {
                if (onChatMessage != null)
                {
                    onChatMessage(new ChatEventArgs() { User = "__SERVER__", Message = this.chatClient.MessageOfTheDay });
                }
            }
            else
            {
                if (onChatMessage != null)
                {
                    onChatMessage(new ChatEventArgs() { User = "__SERVER__", Message = "Recieved MOTD." });
                }
            }

            // Each MOTD receipt sends another JOIN for the DefaultChannel held in options at that
            // moment.
            JoinChannel(options.DefaultChannel);
        }

        private void chatClient_Registered(object sender, EventArgs e)
        {
            // These hooks are attached on each Registered event.
            this.chatClient.LocalUser.NickNameChanged += this.LocalUser_NickNameChanged;
            this.chatClient.LocalUser.IsAwayChanged += this.LocalUser_IsAwayChanged;
            this.chatClient.LocalUser.JoinedChannel += this.LocalUser_JoinedChannel;
            this.chatClient.LocalUser.LeftChannel += this.LocalUser_LeftChannel;
            this.chatClient.LocalUser.MessageSent += this.LocalUser_MessageSent;
            this.chatClient.LocalUser.MessageReceived += this.LocalUser_MessageReceived;
            this.chatClient.LocalUser.NoticeReceived += this.LocalUser_NoticeReceived;
        }

        private void LocalUser_NoticeReceived(object sender, IrcMessageEventArgs e)
        {
            if (onChatMessage != null)
            {
                // Notices are marked "__NOTICE__" rather than carrying the sender's name.
                onChatMessage(new ChatEventArgs() { User = "__NOTICE__", Message = e.Text });
            }
        }

        private void LocalUser_NickNameChanged(object sender, EventArgs e)
        {
        }

        private void LocalUser_IsAwayChanged(object sender, EventArgs e)
        {
        } 
        #endregion

        #region Local Events
        private void LocalUser_JoinedChannel(object sender, IrcChannelEventArgs e)
        {
            if (onChatMessage != null)
            {
                onChatMessage(new ChatEventArgs() { User = "__SERVER__", Message = options.User.Nickname + " has joined channel " + e.Channel });
            }

            // Each join replaces currentChannel, so joining a second channel moves SendMessage,
            // GetUsers and the topic getter to it.
            this.currentChannel = e.Channel;
            // These calls only ask the server; the topic text arrives later and is reported
            // through Channel_TopicChanged.
            this.currentChannel.GetTopic();
            this.currentChannel.GetModes();

            // Channel hooks are attached per channel here and removed in LocalUser_LeftChannel.
            e.Channel.MessageReceived += this.Channel_MessageReceived;
            e.Channel.UsersListReceived += this.Channel_UsersListReceived;
            e.Channel.TopicChanged += this.Channel_TopicChanged;
        }

        private void Channel_TopicChanged(object sender, EventArgs e)
        {
            if (onChatChannelTopicChanged != null)
            {
                // Forwards the channel's EventArgs unchanged; listeners read the text through
                // GetCurrentChannelTopic.
                onChatChannelTopicChanged(e);
            }
        }

        private IrcChannel currentChannel;
        /// <summary>
        /// Returns the current channel's topic, or the fixed title when no channel has been joined
        /// or its topic is null or empty. Before any join the result is "Breaking Point: IRC Chat";
        /// after a join with topic "Welcome", it is "Welcome".
        /// </summary>
        public string GetCurrentChannelTopic()
        {
            string retVal = "Breaking Point: IRC Chat";
            if (this.currentChannel != null)
            {
                if (this.currentChannel.Topic != null && this.currentChannel.Topic != "")
                {
                    retVal = this.currentChannel.Topic;
                }
            }
            return retVal;
        }
        /// <summary>
        /// Returns the live user collection of the current channel, so it needs a joined channel.
        /// </summary>
        public IrcChannelUserCollection GetUsers()
        {
            return this.currentChannel.Users;
        }

        /// <summary>
        /// Only unhooks the channel's handlers; currentChannel is not changed here and still refers
        /// to the channel just left.
        /// </summary>
        private void LocalUser_LeftChannel(object sender, IrcChannelEventArgs e)
        {
            if (onChatMessage != null)
            {
                onChatMessage(new ChatEventArgs() { User = "__SERVER__", Message = options.User.Nickname + " has left channel " + e.Channel });
            }
            // Removing the same handlers that were added on join stops messages from a channel
            // that has been left from reaching onChatMessage.
            e.Channel.MessageReceived -= this.Channel_MessageReceived;
            e.Channel.UsersListReceived -= this.Channel_UsersListReceived;
            e.Channel.TopicChanged -= this.Channel_TopicChanged;
        }

        private void Channel_UserLeft(object sender, IrcChannelUserEventArgs e)
        {
            if (onChatUserLeft != null)
            {
                onChatUserLeft(new UserLeftEventArgs() { });
            }
        }

        private void Channel_UserJoined(object sender, IrcChannelUserEventArgs e)
        {
            if (onChatUserJoin != null)
            {
                onChatUserJoin(new UserJoinedEventArgs() { });
            }
        }

        private void Channel_UsersListReceived(object sender, EventArgs e)
        {
            if (onChatUserListRecieved != null)
            {
                // The sender is the channel, and its users are projected to nicknames. Users
                // "nick1" and "nick2" give the list ["nick1", "nick2"].
                onChatUserListRecieved(new UserListEventArgs() { Users = ((IrcChannel)sender).Users.Select(user => user.User.NickName).ToList() });
            }
        }

        private void Channel_MessageReceived(object sender, IrcMessageEventArgs e)
        {
            if (onChatMessage != null)
            {
                // The sender's name becomes User, so channel messages are the only ones here that
                // carry a real nickname instead of a marker.
                onChatMessage(new ChatEventArgs() { User = e.Source.Name, Message = e.Text });
            }
        }

        private void LocalUser_MessageSent(object sender, IrcMessageEventArgs e)
        {
            if (onChatMessage != null)
            {
                // Messages the local user sends raise this, so text passed to SendMessage comes
                // back through onChatMessage marked "__LOCAL__".
                onChatMessage(new ChatEventArgs() { User = "__LOCAL__", Message = e.Text });
            }
        }

        private void LocalUser_MessageReceived(object sender, IrcMessageEventArgs e)
        {
        }
        #endregion

        #region Structs
        /// <summary>
        /// Every ChatEventArgs built in this class sets only User and Message; the other properties
        /// keep their defaults.
        /// </summary>
        public class ChatEventArgs : EventArgs
        {
            public string Type { get; set; }
            public string User { get; set; }
            public string Message { get; set; }
            public string Channel { get; set; }
            public bool isOP { get; set; }
            public bool isVoice { get; set; }
        }
        /// <summary>
        /// Of these, Server, User, ShowMOTD and DefaultChannel are read by this class, each at the
        /// moment the related call or event happens.
        /// </summary>
        public class Options
        {
            public Account User { get; set; }
            public string Server { get; set; }
            public List<string> Channels { get; set; }
            public bool ShowMOTD { get; set; }
            public bool Autoscroll { get; set; }
            public string DefaultChannel { get; set; }
        }
        public class Account
        {
            public string Username { get; set; }
            public string Password { get; set; }
            public string Nickname { get; set; }
            public string Realname { get; set; }
            /// <summary>
            /// Passed as the registration's UserModes when Connect runs.
            /// </summary>
            public ICollection<char> Usermodes { get; set; }
        }
        #endregion

        #region Delegates

        /// <summary>
        /// Every delegate takes only the event arguments, with no sender, so listeners cannot tell
        /// which IRC instance raised them.
        /// </summary>
        public delegate void ChatConnected(ConnectedEventArgs e);
        public delegate void ChatDisconnected(DisconnectedEventArgs e);
        public delegate void ChatMessage(ChatEventArgs e);
        public delegate void ChatUserJoined(UserJoinedEventArgs e);
        public delegate void ChatUserLeft(UserLeftEventArgs e);
        public delegate void ChatUserList(UserListEventArgs e);
        /// <summary>
        /// Takes plain EventArgs because the channel's own TopicChanged arguments are forwarded as
        /// they are.
        /// </summary>
        public delegate void ChatChannelTopic(EventArgs e);

        #endregion
    }
}
