// Stand-in for IrcDotNet (not served here): the event arguments of the small IRC client.
using System;

namespace IrcDotNet
{
    public class IrcChannelEventArgs : EventArgs
    {
        public IrcChannelEventArgs(IrcChannel channel)
        {
            Channel = channel;
        }

        public IrcChannel Channel { get; private set; }
    }

    public class IrcMessageEventArgs : EventArgs
    {
        public IrcMessageEventArgs(IIrcMessageSource source, string text)
        {
            Source = source;
            Text = text;
        }

        /// <summary>
        /// This stub keeps only Source and Text, while IrcDotNet's message arguments also carry the
        /// message's targets.
        /// </summary>
        public IIrcMessageSource Source { get; private set; }
        public string Text { get; private set; }
    }

    // Arguments of events whose handlers in the launcher read nothing of them.
    public class IrcErrorEventArgs : EventArgs { }
    public class IrcErrorMessageEventArgs : EventArgs { }
    public class IrcProtocolErrorEventArgs : EventArgs { }
    public class IrcCommentEventArgs : EventArgs { }
    public class IrcServerVersionInfoEventArgs : EventArgs { }
    public class IrcServerTimeEventArgs : EventArgs { }
    public class IrcServerLinksListReceivedEventArgs : EventArgs { }
    public class IrcServerStatsReceivedEventArgs : EventArgs { }
    public class IrcNameEventArgs : EventArgs { }
    public class IrcUserEventArgs : EventArgs { }
    public class IrcChannelListReceivedEventArgs : EventArgs { }
    public class IrcChannelUserEventArgs : EventArgs { }
}
