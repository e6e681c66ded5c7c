/*
 * Main launcher window. InitPostLogin sets it up with an account, and InitPostFailsafe sets it up
 * without one. InitLauncher builds the BPSteamLink that every version label, Play and update
 * action reads; when the updater versions differ, it starts ApplyUpdate.exe and shuts down
 * instead. The update button chains runs of one HTTP worker: first Arma when its versions differ,
 * then the mod. The workshop button either makes the Steam link or runs a SteamWorkshop worker,
 * and both workers report into the same status controls. With an account it also joins IRC chat,
 * marshalling its events onto the UI thread, and loads the player's stats asynchronously.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Awesomium.Core;
using MahApps.Metro.Controls;
using Newtonsoft.Json;

namespace BreakingPoint
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// StartUpdate appends delta/, download/ and download/hash.xml to this base, so it must end
        /// with a slash.
        /// </summary>
        private const string UpdateURL = "https://updates.example/";

        /// <summary>
        /// Set only by InitPostLogin, so account and legions stay null in failsafe mode;
        /// ConnectChat and LoadStats read account.name and account.player_id.
        /// </summary>
        public Account account;
        public Legions legions;
        /// <summary>
        /// InitLauncher builds it and each workshop run rebuilds it; the labels, Play and the
        /// update options read whichever instance is current.
        /// </summary>
        public BPSteamLink steamLink;

        private HTTP http;
        private SteamWorkshop workshop;
        /// <summary>
        /// Created only by ConnectChat, so it is null in failsafe mode, which is why
        /// MetroWindow_Closed checks it.
        /// </summary>
        private IRC chat;
        /// <summary>
        /// Set while the Arma 3 executables update, which comes before the mod's update.
        /// </summary>
        private bool armaUpdateRunning;

        /// <summary>
        /// One of InitPostLogin or InitPostFailsafe must run before any handler that reads
        /// steamLink.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }

        public void InitPostLogin(Account a_account)
        {
            account = a_account;
            legions = new Legions(account);
            // Refresh posts to the forum API synchronously, so legions.legion is known before the
            // legion button is enabled.
            legions.Refresh();
            Button_Legion.IsEnabled = true;
            InitLauncher();
            ConnectChat();
            LoadStats();
        }

        /// <summary>
        /// Shift held at the login: no account, so chat, legion and stats stay off.
        /// </summary>
        public void InitPostFailsafe()
        {
            InitLauncher();
        }

        /// <summary>
        /// BPSteamLink's exceptions reach App's handler, which shows SteamNotRunning or the report.
        /// </summary>
        private void InitLauncher()
        {
            steamLink = new BPSteamLink();
            // Any difference, older or newer, counts as out of date; the return keeps the rest of
            // setup from running in a launcher that is shutting down.
            if (steamLink.RemoteUpdaterVersion != steamLink.LocalUpdaterVersion)
            {
                // The updater replaces the launcher's files and starts it again
                Process.Start(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ApplyUpdate.exe"));
                Application.Current.Shutdown();
                return;
            }

            ShowVersions();
            // Items are IPEndPoint objects, which Button_Play_Click casts the selection back to.
            foreach (IPEndPoint server in steamLink.ServerList)
                ServerList.Items.Add(server);

            // Installed before the news feed's Source is set, so the interceptor is in place for
            // the requests that page load makes.
            WebCore.ResourceInterceptor = new ResourceInterceptor();
            NewsFeed.Source = new Uri("http://launcher.example/download/news.html");
        }

        private void ShowVersions()
        {
            Label_LocalVersion.Content = "Local Version: " + steamLink.LocalBreakingPointVersion;
            Label_RemoteVersion.Content = "Remote Version: " + steamLink.RemoteBreakingPointVersion;
            // ShowVersions runs again after each update, link creation and workshop run, so this
            // status is asked for anew each time.
            Label_WorkshopStatus.Content = steamLink.GetUpdateStatus().needsUpdate ? "Workshop: Update Pending" : "Workshop: Up To Date";
        }

        private void Button_Play_Click(object sender, RoutedEventArgs e)
        {
            // Example: with a server on port 2302 selected the arguments become
            // "-mod=@BreakingPoint -connect=<address> -port=2302"; with nothing selected only the
            // mod is loaded.
            string arguments = "-mod=@BreakingPoint";
            IPEndPoint server = ServerList.SelectedItem as IPEndPoint;
            if (server != null)
                arguments += " -connect=" + server.Address + " -port=" + server.Port;
            Process.Start(new ProcessStartInfo(Path.Combine(steamLink.ArmaFolder, "arma3.exe"), arguments) { WorkingDirectory = steamLink.ArmaFolder });
        }

        #region Updates
        private void Button_Update_Click(object sender, RoutedEventArgs e)
        {
            // A click while the previous worker is busy is ignored; otherwise each click gets a
            // fresh HTTP worker with both handlers attached.
            if (http != null && http.IsBusy())
                return;
            http = new HTTP();
            http.ProgressChanged += Update_ProgressChanged;
            http.RunWorkerCompleted += http_RunWorkerCompleted;
            // Decided once per click: true when the installed Arma version differs from the remote
            // one, which makes the first run the Arma update.
            armaUpdateRunning = steamLink.LocalArmaVersion != steamLink.RemoteArmaVersion;
            StartUpdate();
        }

        /// <summary>
        /// Options are rebuilt on every call, so the second run of a chain uses the versions
        /// RefreshAPILight has just read.
        /// </summary>
        private void StartUpdate()
        {
            Uri deltaURL = new Uri(UpdateURL + "delta/");
            HTTP.Options options = new HTTP.Options()
            {
                LocalVersion = steamLink.LocalBreakingPointVersion,
                ServerVersion = steamLink.RemoteBreakingPointVersion,
                // Login sets it to the launcher's folder, which is the game's
                CurrentDirectory = Directory.GetCurrentDirectory(),
                SourceURL = UpdateURL + "download/",
                HashURL = UpdateURL + "download/hash.xml",
                DeltaUrl = deltaURL.ToString(),
                DeltaMaster = Dns.GetHostAddresses(deltaURL.Host).First(address => address.AddressFamily == AddressFamily.InterNetwork).ToString(),
                ChecksumUpdating = true,
                DeltaPatching = true,
                DeltaDynamic = true,
                Arma3PerfUpdate = armaUpdateRunning
            };
            http.Start(options);
        }

        /// <summary>
        /// Trace: with differing Arma versions, run one has Arma3PerfUpdate true; if it ends
        /// without error the flag is cleared and run two updates the mod with it false. An error
        /// ends the chain and leaves its message in UpdateStatus.
        /// </summary>
        private void http_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                UpdateStatus.Content = e.Error.Message;
            // Versions are reread before the labels and before any second run, so both see what
            // the finished run installed.
            steamLink.RefreshAPILight();
            ShowVersions();
            if (armaUpdateRunning && e.Error == null)
            {
                armaUpdateRunning = false;
                StartUpdate();
            }
        }

        /// <summary>
        /// Both workers share this handler; the sender decides whether the http or the workshop
        /// field supplies the status message.
        /// </summary>
        private void Update_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            UpdateStatus.Content = sender is HTTP ? http.GetStatusMessage() : workshop.GetStatusMessage();
            UpdateProgress.Value = e.ProgressPercentage;
        }

        private void Button_Workshop_Click(object sender, RoutedEventArgs e)
        {
            // Making the link needs an elevated launcher
            if (!UacHelper.IsProcessElevated)
            {
                new RunAsAdmin().Show();
                return;
            }

            // When the workshop folder exists but has no link, this click only makes the link and
            // refreshes the labels; the worker is not started.
            if (Directory.Exists(steamLink.WorkshopFolder) && !steamLink.HasSteamLink)
            {
                steamLink.CreateSteamLink();
                steamLink.RefreshAPILight();
                ShowVersions();
                return;
            }

            // Same busy guard as the update button; each run gets a new SteamWorkshop.
            if (workshop != null && workshop.IsBusy())
                return;
            workshop = new SteamWorkshop();
            workshop.ProgressChanged += Update_ProgressChanged;
            workshop.RunWorkerCompleted += workshop_RunWorkerCompleted;
            workshop.Start(new SteamWorkshop.Options());
        }

        private void workshop_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                UpdateStatus.Content = e.Error.Message;
            // The run shuts the Steam API down
            steamLink = new BPSteamLink();
            ShowVersions();
        }
        #endregion

        private void Button_Verify_Click(object sender, RoutedEventArgs e)
        {
            VerifyResults verifyResults = new VerifyResults();
            verifyResults.mainWnd = this;
            verifyResults.Show();
        }

        private void Button_Legion_Click(object sender, RoutedEventArgs e)
        {
            // Chooses by the state Refresh last stored: a legion opens LegionMember and none opens
            // LegionWelcome; LeaveLegion and AbandonLegion clear that state.
            if (legions.legion != null)
                new LegionMember(this).Show();
            else
                new LegionWelcome(this).Show();
        }

        private void Button_News_Click(object sender, RoutedEventArgs e)
        {
            new Notice().Show();
        }

        private void Button_SteamGroup_Click(object sender, RoutedEventArgs e)
        {
            // GetDetails downloads the group XML synchronously, so the notice opens only after
            // that request finishes.
            new SteamGroupNotice(SteamGroup.GetDetails()).Show();
        }

        #region Chat
        private void ConnectChat()
        {
            // Handlers are attached before Start and Connect, so no message, topic or user list
            // from the connection arrives unhandled.
            chat = new IRC();
            chat.onChatMessage += chat_onChatMessage;
            chat.onChatChannelTopicChanged += chat_onChatChannelTopicChanged;
            chat.onChatUserListRecieved += chat_onChatUserListRecieved;
            chat.Start(new IRC.Options()
            {
                Server = "irc.example",
                DefaultChannel = "#BreakingPoint",
                ShowMOTD = true,
                User = new IRC.Account() { Username = account.name, Nickname = account.name, Realname = account.name }
            });
            ChatTopic.Text = chat.GetCurrentChannelTopic();
            chat.Connect();
        }

        // The chat's events come from its connection's thread
        private void chat_onChatMessage(IRC.ChatEventArgs e)
        {
            // Invoke blocks the connection thread until the UI thread has appended the line.
            Dispatcher.Invoke(() => ChatLog.AppendText(e.User + ": " + e.Message + Environment.NewLine));
        }

        private void chat_onChatChannelTopicChanged(EventArgs e)
        {
            Dispatcher.Invoke(() => ChatTopic.Text = chat.GetCurrentChannelTopic());
        }

        private void chat_onChatUserListRecieved(IRC.UserListEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                // Each received list replaces the shown one entirely.
                ChatUsers.Items.Clear();
                foreach (string user in e.Users)
                    ChatUsers.Items.Add(user);
                // The list comes once the channel is joined, and SendMessage needs a joined channel
                ChatInput.IsEnabled = true;
            });
        }

        private void ChatInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter with non-empty text sends; the box is cleared afterwards.
            if (e.Key == Key.Return && ChatInput.Text != "")
            {
                chat.SendMessage(ChatInput.Text);
                ChatInput.Text = "";
            }
        }

        private void MetroWindow_Closed(object sender, EventArgs e)
        {
            if (chat != null)
                chat.Disconnect();
        }
        #endregion

        private void LoadStats()
        {
            // Started from the UI thread, WebClient raises DownloadStringCompleted on that
            // thread's context, so the handler can set Stats_Text directly.
            WebClient client = new WebClient();
            client.DownloadStringCompleted += (sender, e) =>
            {
                // A failed request leaves the stats text as it was.
                if (e.Error != null)
                    return;
                Stats stats = JsonConvert.DeserializeObject<Stats>(e.Result);
                Stats_Text.Text = "Deaths: " + stats.deaths + "\nPlayer Kills: " + stats.player_kills + "\nZombie Kills: " + stats.zombie_kills
                    + "\nRanger: " + stats.ranger + "\nOutlaw: " + stats.outlaw + "\nHunter: " + stats.hunter + "\nNomad: " + stats.nomad
                    + "\nSurvivalist: " + stats.survivalist + "\nEngineer: " + stats.engineer + "\nUndead: " + stats.undead;
            };
            client.DownloadStringAsync(new Uri("http://www.gameforum.example/api/stats.php?player_id=" + account.player_id));
        }
    }
}
