// Stand-in for IrcDotNet (not served here): a small IRC client (RFC 1459 over TCP, port 6667) with the
// members that the launcher's chat calls. It registers, answers PING, keeps the MOTD, the joined channels,
// their topics and user lists, and paces what it sends through its flood preventer.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace IrcDotNet
{
    public class IrcUserRegistrationInfo
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string NickName { get; set; }
        public string RealName { get; set; }
        public ICollection<char> UserModes { get; set; }
    }

    public class StandardIrcClient
    {
        private const int DefaultPort = 6667;

        private TcpClient client;
        private BlockingCollection<string> sendQueue;
        private Dictionary<string, IrcChannel> channels = new Dictionary<string, IrcChannel>(StringComparer.OrdinalIgnoreCase);
        private StringBuilder motd = new StringBuilder();

        public IrcStandardFloodPreventer FloodPreventer { get; set; }
        public IrcLocalUser LocalUser { get; private set; }
        public string MessageOfTheDay { get; private set; }

        public event EventHandler<EventArgs> Connected;
        public event EventHandler<IrcErrorEventArgs> ConnectFailed;
        public event EventHandler<EventArgs> Disconnected;
        public event EventHandler<EventArgs> Registered;
        public event EventHandler<EventArgs> MotdReceived;
        public event EventHandler<IrcChannelListReceivedEventArgs> ChannelListReceived;
#pragma warning disable 0067 // raised by the real library only
        public event EventHandler<IrcErrorEventArgs> Error;
        public event EventHandler<IrcErrorMessageEventArgs> ErrorMessageReceived;
        public event EventHandler<IrcProtocolErrorEventArgs> ProtocolError;
        public event EventHandler<IrcCommentEventArgs> NetworkInformationReceived;
        public event EventHandler<IrcServerVersionInfoEventArgs> ServerVersionInfoReceived;
        public event EventHandler<IrcServerTimeEventArgs> ServerTimeReceived;
        public event EventHandler<IrcServerLinksListReceivedEventArgs> ServerLinksListReceived;
        public event EventHandler<IrcServerStatsReceivedEventArgs> ServerStatsReceived;
        public event EventHandler<IrcNameEventArgs> WhoReplyReceived;
        public event EventHandler<IrcUserEventArgs> WhoIsReplyReceived;
        public event EventHandler<IrcUserEventArgs> WhoWasReplyReceived;
#pragma warning restore 0067

        /// <summary>
        /// Connects and registers in the background; Connected or ConnectFailed tells how it went.
        /// </summary>
        public void Connect(string hostName, bool useSsl, IrcUserRegistrationInfo registrationInfo)
        {
            // The useSsl argument is ignored in this stub, which always connects over plain TCP on
            // port 6667; IrcDotNet instead connects over TLS when useSsl is true.
            new Thread(() => Run(hostName, registrationInfo)) { IsBackground = true }.Start();
        }

        public void Disconnect()
        {
            client.Close();
        }

        /// <summary>
        /// Queues one line; the sending thread waits as the flood preventer says.
        /// </summary>
        public void SendRawMessage(string rawMessage)
        {
            sendQueue.Add(rawMessage);
        }

        private void Run(string hostName, IrcUserRegistrationInfo info)
        {
            TcpClient tcp = new TcpClient();
            try
            {
                tcp.Connect(hostName, DefaultPort);
            }
            catch (Exception)
            {
                Raise(ConnectFailed, new IrcErrorEventArgs());
                return;
            }
            client = tcp;
            NetworkStream stream = tcp.GetStream();
            sendQueue = new BlockingCollection<string>();
            StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
            BlockingCollection<string> queue = sendQueue;
            new Thread(() => SendLines(queue, writer)) { IsBackground = true }.Start();
            Raise(Connected, EventArgs.Empty);

            if (!string.IsNullOrEmpty(info.Password))
                SendRawMessage("PASS " + info.Password);
            SendRawMessage("NICK " + info.NickName);
            SendRawMessage("USER " + info.UserName + " 0 * :" + info.RealName);

            try
            {
                StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                    HandleLine(line);
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            queue.CompleteAdding();
            tcp.Close();
            Raise(Disconnected, EventArgs.Empty);
        }

        private void SendLines(BlockingCollection<string> queue, StreamWriter writer)
        {
            try
            {
                foreach (string line in queue.GetConsumingEnumerable())
                {
                    if (FloodPreventer != null)
                    {
                        long delay;
                        while ((delay = FloodPreventer.GetSendDelay()) > 0)
                            Thread.Sleep((int)delay);
                        FloodPreventer.HandleMessageSent();
                    }
                    writer.WriteLine(line);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Splits "[:prefix] COMMAND params [:trailing]" and acts on the commands the chat needs.
        /// </summary>
        private void HandleLine(string line)
        {
            string source = null;
            if (line.StartsWith(":"))
            {
                int space = line.IndexOf(' ');
                if (space < 0)
                    return;
                source = line.Substring(1, space - 1).Split('!')[0];
                line = line.Substring(space + 1);
            }
            string trailing = null;
            int colon = line.IndexOf(" :");
            if (colon >= 0)
            {
                trailing = line.Substring(colon + 2);
                line = line.Substring(0, colon);
            }
            List<string> parameters = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (trailing != null)
                parameters.Add(trailing);
            if (parameters.Count == 0)
                return;
            string command = parameters[0].ToUpperInvariant();
            parameters.RemoveAt(0);

            IrcChannel channel;
            switch (command)
            {
                case "PING":
                    SendRawMessage("PONG :" + parameters.FirstOrDefault());
                    break;
                case "001":
                    LocalUser = new IrcLocalUser(this, parameters[0]);
                    Raise(Registered, EventArgs.Empty);
                    break;
                case "375":
                    motd.Clear();
                    break;
                case "372":
                    motd.AppendLine(parameters[1]);
                    break;
                case "376":
                case "422":
                    MessageOfTheDay = motd.ToString();
                    Raise(MotdReceived, EventArgs.Empty);
                    break;
                case "JOIN":
                    if (LocalUser != null && source == LocalUser.NickName)
                    {
                        channel = new IrcChannel(this, parameters[0]);
                        channels[channel.Name] = channel;
                        LocalUser.OnJoinedChannel(channel);
                    }
                    break;
                case "PART":
                    if (LocalUser != null && source == LocalUser.NickName && channels.TryGetValue(parameters[0], out channel))
                    {
                        channels.Remove(channel.Name);
                        LocalUser.OnLeftChannel(channel);
                    }
                    break;
                case "PRIVMSG":
                    if (channels.TryGetValue(parameters[0], out channel))
                        channel.OnMessageReceived(new IrcMessageEventArgs(new IrcUser(source), parameters[1]));
                    else if (LocalUser != null)
                        LocalUser.OnMessageReceived(new IrcMessageEventArgs(new IrcUser(source), parameters[1]));
                    break;
                case "NOTICE":
                    if (LocalUser != null && !channels.ContainsKey(parameters[0]))
                        LocalUser.OnNoticeReceived(new IrcMessageEventArgs(new IrcUser(source), parameters[1]));
                    break;
                case "332":
                    if (channels.TryGetValue(parameters[1], out channel))
                        channel.OnTopicChanged(parameters[2]);
                    break;
                case "TOPIC":
                    if (channels.TryGetValue(parameters[0], out channel))
                        channel.OnTopicChanged(parameters[1]);
                    break;
                case "353":
                    if (channels.TryGetValue(parameters[2], out channel))
                        channel.AddUsers(parameters[3]);
                    break;
                case "366":
                    if (channels.TryGetValue(parameters[1], out channel))
                        channel.OnUsersListReceived();
                    break;
                case "323":
                    // The 322 replies that come before this one are never collected in this stub,
                    // so the event reports no channels; IrcDotNet passes the channels the server
                    // listed.
                    Raise(ChannelListReceived, new IrcChannelListReceivedEventArgs());
                    break;
            }
        }

        private void Raise<T>(EventHandler<T> handler, T e) where T : EventArgs
        {
            if (handler != null)
                handler(this, e);
        }
    }

    /// <summary>
    /// Lets up to maxMessageBurst lines go at once, then one more for each counterPeriod milliseconds.
    /// </summary>
    public class IrcStandardFloodPreventer
    {
        private int maxMessageBurst;
        private long counterPeriod;
        private long messageCounter;
        private Stopwatch clock = Stopwatch.StartNew();
        private long lastDecrement;

        public IrcStandardFloodPreventer(int maxMessageBurst, long counterPeriod)
        {
            this.maxMessageBurst = maxMessageBurst;
            this.counterPeriod = counterPeriod;
        }

        /// <summary>
        /// Milliseconds to wait before the next line may go.
        /// </summary>
        public long GetSendDelay()
        {
            UpdateCounter();
            return messageCounter < maxMessageBurst ? 0 : counterPeriod - (clock.ElapsedMilliseconds - lastDecrement);
        }

        public void HandleMessageSent()
        {
            UpdateCounter();
            messageCounter++;
        }

        private void UpdateCounter()
        {
            long periods = (clock.ElapsedMilliseconds - lastDecrement) / counterPeriod;
            if (periods > 0)
            {
                messageCounter = Math.Max(0, messageCounter - periods);
                lastDecrement += periods * counterPeriod;
            }
        }
    }
}
