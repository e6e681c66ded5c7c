/*
 * Plays an IRC server by hand over a loopback TCP connection to check the chat client's protocol
 * flow. The test reads each line the client sends and writes scripted replies: registration, PING,
 * MOTD, the join echo, topic, a names list and a channel message. Client events are gathered by
 * handlers into a blocking queue and wait handles. After the socket closes, the queued messages
 * are compared with the expected sequence, which ends with the disconnect notice.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace BreakingPoint.Tests
{
    public class IrcTests
    {
        /// <summary>
        /// A scripted server on this machine's loopback, on IRC's port 6667 that the chat uses.
        /// </summary>
        [Fact]
        public void Chat_RegistersJoinsAfterMotd_RelaysMessagesTopicAndUsers()
        {
            // Listening starts before Connect so the client's connection attempt has a socket to
            // reach.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 6667);
            listener.Start();
            try
            {
                IRC chat = new IRC();
                BlockingCollection<string> lines = new BlockingCollection<string>();
                ManualResetEvent topic = new ManualResetEvent(false), users = new ManualResetEvent(false);
                chat.onChatMessage += e => lines.Add(e.User + ": " + e.Message);
                chat.onChatChannelTopicChanged += e => topic.Set();
                List<string> userList = null;
                chat.onChatUserListRecieved += e => { userList = e.Users; users.Set(); };
                chat.Start(new IRC.Options()
                {
                    Server = "127.0.0.1",
                    DefaultChannel = "#BreakingPoint",
                    ShowMOTD = true,
                    User = new IRC.Account() { Username = "ann", Password = "secret", Nickname = "Ann", Realname = "Ann A" }
                });
                // Before any server reply, the topic is the client's built-in default.
                Assert.Equal("Breaking Point: IRC Chat", chat.GetCurrentChannelTopic());
                chat.Connect();

                using (TcpClient client = listener.AcceptTcpClient())
                {
                    // A ReadLine waiting for a line the client never sends fails after 15 seconds
                    // instead of hanging the test.
                    client.ReceiveTimeout = 15000;
                    StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                    // No byte order mark, since three extra bytes would spoil the first line the
                    // client parses; lines end in CRLF and AutoFlush sends each one at once.
                    StreamWriter writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
                    // Registration order is PASS, then NICK, then USER with the account's username
                    // and real name.
                    Assert.Equal("PASS secret", reader.ReadLine());
                    Assert.Equal("NICK Ann", reader.ReadLine());
                    Assert.Equal("USER ann 0 * :Ann A", reader.ReadLine());
                    writer.WriteLine("PING :irc.example");
                    // The client answers PING with the same token.
                    Assert.Equal("PONG :irc.example", reader.ReadLine());

                    writer.WriteLine(":irc.example 001 Ann :Welcome");
                    writer.WriteLine(":irc.example 375 Ann :- irc.example Message of the day -");
                    writer.WriteLine(":irc.example 372 Ann :- Play fair.");
                    writer.WriteLine(":irc.example 376 Ann :End of MOTD");
                    // JOIN for the default channel comes only after 376 ends the MOTD.
                    Assert.Equal("JOIN #BreakingPoint", reader.ReadLine());

                    writer.WriteLine(":Ann!ann@host JOIN :#BreakingPoint");
                    // Once the server echoes its own join, the client asks for the channel's topic
                    // and modes.
                    Assert.Equal("TOPIC #BreakingPoint", reader.ReadLine());
                    Assert.Equal("MODE #BreakingPoint", reader.ReadLine());
                    writer.WriteLine(":irc.example 332 Ann #BreakingPoint :Wipe on Friday");
                    // The @ and + mode prefixes are stripped, giving plain nicks in the user list.
                    writer.WriteLine(":irc.example 353 Ann = #BreakingPoint :@Ann +Bob");
                    writer.WriteLine(":Bob!bob@host PRIVMSG #BreakingPoint :hi all");
                    // 366 ends the names list, and only then is the user list event expected; the
                    // PRIVMSG in between is relayed as a normal message.
                    writer.WriteLine(":irc.example 366 Ann #BreakingPoint :End of NAMES");

                    Assert.True(topic.WaitOne(10000));
                    Assert.Equal("Wipe on Friday", chat.GetCurrentChannelTopic());
                    Assert.True(users.WaitOne(10000));
                    Assert.Equal(new[] { "Ann", "Bob" }, chat.GetUsers().Select(user => user.User.NickName));
                    Assert.Equal(new[] { "Ann", "Bob" }, userList);

                    chat.SendMessage("hello");
                    // A sent message goes out as a PRIVMSG to the current channel and is echoed
                    // locally as __LOCAL__.
                    Assert.Equal("PRIVMSG #BreakingPoint :hello", reader.ReadLine());
                }

                List<string> received = new List<string>();
                string line;
                // Drains until the disconnect error line, or stops if no event arrives within 10
                // seconds.
                while (lines.TryTake(out line, 10000))
                {
                    // TrimEnd drops any trailing whitespace or line ending left on relayed text.
                    received.Add(line.TrimEnd());
                    if (line.StartsWith("__ERROR__"))
                        break;
                }
                Assert.Equal(new[]
                {
                    "__SERVER__: Connected to server 127.0.0.1:6667",
                    "__SERVER__: - Play fair.",
                    "__SERVER__: Ann has joined channel #BreakingPoint",
                    "Bob: hi all",
                    "__LOCAL__: hello",
                    "__ERROR__: Disconnected from server 127.0.0.1:6667"
                }, received);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
