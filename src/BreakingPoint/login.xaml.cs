/*
 * Runs the launcher's sign-in window: it checks the typed credentials, posts them to a remote
 * login endpoint on a BackgroundWorker, then reads the JSON reply into an Account and sends the
 * user to one of several follow-up windows or to the main window. The worker thread only fills the
 * shared Auth string or sets LoginFailed, and RunWorkerCompleted reads those fields back once the
 * request has finished. Options are read from an INI file under the user's application data folder
 * at startup. They are saved only after a login passes every account check, with the remembered
 * password protected for the current Windows user. Holding Shift at launch skips login entirely.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MahApps.Metro.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using XmlSettings;

namespace BreakingPoint
{
    /// <summary>
    /// Interaction logic for login.xaml
    /// </summary>
    public partial class Login : MetroWindow
    {
        /// <summary>
        /// Holds the main window opened either after a successful login or on the Shift path.
        /// </summary>
        MainWindow MainWnd;
        /// <summary>
        /// Each of these holds a follow-up window that RunWorkerCompleted shows when the account
        /// reply fails one of its checks; this window closes right after showing it.
        /// </summary>
        SteamID steamID;
        Account account;
        AccountValidation accountValidation;
        EmailValidation emailValidation;
        /// <summary>
        /// Copied from the controls by TryLogin before the worker starts, so the worker thread
        /// reads these fields instead of touching the UI.
        /// </summary>
        string Username;
        string Password;
        /// <summary>
        /// Raw response body written by RequestLogin on the worker thread and parsed in
        /// RunWorkerCompleted.
        /// </summary>
        string Auth;

        private delegate void ObjectDelegate(object obj);

        /// <summary>
        /// Set by RequestLogin whenever it catches an exception; RunWorkerCompleted checks it
        /// before parsing, and ResetLogin clears it so the next attempt starts clean.
        /// </summary>
        bool LoginFailed = false;
        private readonly BackgroundWorker LoginThread = new BackgroundWorker();

        /// <summary>
        /// Backs LoadOptions and SaveOptions; ResetOptions deletes the same file by rebuilding this
        /// path.
        /// </summary>
        public XmlSettings.Settings LoginSettings = new XmlSettings.Settings(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BreakingPoint_Login.ini"));

        public Login()
        {
            InitializeComponent();

            // Counts processes named after this executable; the current process is one of them, so
            // a count above 1 means another copy is already running and this one shuts down.
            if(Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Count() > 1)
            {
                MessageBox.Show("A instance of the updater is already running.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Information);
                Application.Current.Shutdown();
                return;
            }

            // With Shift held while the window is built, the main window opens through
            // InitPostFailsafe with no login or account checks, and this window closes.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) > 0)
            {
                MainWnd = new MainWindow();
                MainWnd.Show();
                MainWnd.InitPostFailsafe();
                Close();

                return;
            }

            // The worker handlers are attached only here, after the single-instance and Shift
            // exits, so those paths never wire them up.
            LoginThread.WorkerSupportsCancellation = true;
            LoginThread.DoWork += LoginThread_DoWork;
            LoginThread.RunWorkerCompleted += LoginThread_RunWorkerCompleted;

            // A leftover ApplyUpdate.dat in the current directory is removed on every normal
            // start.
            if (File.Exists("ApplyUpdate.dat"))
                File.Delete("ApplyUpdate.dat");

            // Options must load before the auto-login check below, because LoadOptions sets
            // Login_AutoLogin and fills the username and password that TryLogin reads.
            LoadOptions();

            if (Login_AutoLogin.IsChecked == true)
                TryLogin();
        }

        /// <summary>
        /// Puts the window back into a state where a new attempt can start: visible, button
        /// enabled, failure flag cleared.
        /// </summary>
        private void ResetLogin()
        {
            Show();
            Button_Login.IsEnabled = true;
            LoginFailed = false;
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins: cancelled or failed request,
        /// empty reply, bad JSON, no name, banned, group_id 1, malformed player_id, missing guid,
        /// group_id 25 with a known ban_reason, then a set ban_timestamp. Only an account that
        /// passes all of them has its options saved and reaches the main window. For example, a
        /// reply with banned 0, group_id 25 and ban_reason "sharedban" opens SharedBanlist and
        /// never reaches the timed-ban test.
        /// </summary>
        private void LoginThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                ResetLogin();
                return;
            }

            if (LoginFailed)
            {
                ResetLogin();
                return;
            }

            // An empty body gets its own message, separate from a body that fails to parse.
            if(Auth == "")
            {
                MessageBox.Show("Error: Blank Result Recieved From Login Server.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);
                ResetLogin();
                return;
            }

            try
            {
                // Only JsonException is caught here; it means the body could not be read as an
                // Account.
                account = JsonConvert.DeserializeObject<Account>(Auth);
            }
            catch (JsonException)
            {
                MessageBox.Show("Error: Invalid Result Recieved From Login Server.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);
                ResetLogin();
                return;
            }

            // A reply that parses but has no name is treated as wrong credentials, and this window
            // stays open for another try.
            if(account.name == null)
            {
                InvalidLogin invalidLogin = new InvalidLogin();
                invalidLogin.ShowDialog();

                ResetLogin();
                return;
            }

            // banned is compared with 1 exactly, so any other value passes this check.
            if(account.banned == 1)
            {
                ResetLogin();

                var banned = new Banned(account.ban_reason);
                banned.Show();

                Close();
                return;
            }

            if (account.group_id == 1)
            {
                emailValidation = new EmailValidation();
                emailValidation.Show();

                Close();
                return;
            }

            // player_id must be exactly 17 characters; the null test comes first so Length is
            // never read on null. For instance, a 16-character value, an empty string or null all
            // open SteamID.
            if (account.player_id == null || account.player_id == "" || account.player_id.Length != 17)
            {
                steamID = new SteamID();
                steamID.Show();

                Close();
                return;
            }

            if (account.guid == null || account.guid == "")
            {
                accountValidation = new AccountValidation();
                accountValidation.Show();

                Close();
                return;
            }

            // group_id 25 diverts only for the two ban_reason values below; with any other reason
            // the flow falls through to the timestamp check.
            if(account.group_id == 25)
            {
                if (account.ban_reason == "sharedban")
                {
                    var sharedban = new SharedBanlist();
                    sharedban.Show();

                    Close();
                    return;
                }
                else if (account.ban_reason == "dupeplayerid")
                {
                    var dupePlayerid = new DuplicatePlayerID();
                    dupePlayerid.Show();

                    Close();
                    return;
                }
            }

            // A ban_timestamp of "" or "0" means no timed ban; any other string is passed unparsed
            // to TempBanned.
            if(account.ban_timestamp != "" && account.ban_timestamp != "0")
            {
                ResetLogin();

                TempBanned TempBan = new TempBanned(account.ban_reason, account.ban_timestamp);
                TempBan.Show();

                Close();
                return;
            }

            // Options are saved only here, so a failed or diverted login never overwrites the
            // stored username, password or checkbox states.
            SaveOptions();

            // The working directory moves to the assembly's folder, so the relative awesomium.dll
            // check below looks beside the executable rather than wherever the launcher was
            // started from.
            string workDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Directory.SetCurrentDirectory(workDir);

            // If awesomium.dll is missing, ApplyUpdate.exe from the same folder is started through
            // the shell with /auto, and the application exits instead of opening the main window.
            if (!File.Exists("awesomium.dll"))
            {
                string updaterLocation = Path.Combine(workDir, "ApplyUpdate.exe");

                var proc = new Process { StartInfo = new ProcessStartInfo { FileName = updaterLocation, UseShellExecute = true, Arguments = "/auto" } };
                proc.Start();

                Application.Current.Shutdown();
                return;
            }

            // InitPostLogin receives the parsed account after the window is shown, and this login
            // window closes last.
            MainWnd = new MainWindow();
            MainWnd.Show();
            MainWnd.InitPostLogin(account);

            Close();
        }

        /// <summary>
        /// Runs on a thread-pool thread and passes along the fields that TryLogin copied, not the
        /// controls themselves.
        /// </summary>
        private void LoginThread_DoWork(object sender, DoWorkEventArgs e)
        {
            RequestLogin(Username, Password);
        }

        /// <summary>
        /// Posts the credentials as a URL-encoded form and stores the whole response body in Auth.
        /// Every exception is caught here, shown in a message box and turned into LoginFailed =
        /// true, so DoWork never throws and e.Error stays unset.
        /// </summary>
        private void RequestLogin(string MyUsername, string MyPassword)
        {
            try
            {
                // A random number from 0 to 99,999,998 is added to the query so successive
                // requests use different URLs; the timeout is 6.5 seconds.
                WebRequest reqLogin = WebRequest.Create(@"https://www.gameforum.example/api/login.php?cache=" + new Random().Next(0, 99999999));
                reqLogin.Timeout = 6500;

                // Both values are URL-encoded, so the ASCII conversion below sees only ASCII
                // characters and loses nothing.
                string reqLoginStr = "ips_username=" + WebUtility.UrlEncode(MyUsername) + "&ips_password=" + WebUtility.UrlEncode(MyPassword);

                byte[] reqLoginByte = Encoding.ASCII.GetBytes(reqLoginStr);

                reqLogin.Credentials = CredentialCache.DefaultCredentials;

                ((HttpWebRequest)reqLogin).UserAgent = "Breaking Point Launcher";
                reqLogin.Method = "POST";
                // ContentLength must equal the number of bytes written to the request stream.
                reqLogin.ContentLength = reqLoginByte.Length;
                reqLogin.ContentType = "application/x-www-form-urlencoded";

                Stream reqLoginStream = reqLogin.GetRequestStream();
                reqLoginStream.Write(reqLoginByte, 0, reqLoginByte.Length);
                reqLoginStream.Close();

                // GetResponse throws WebException for HTTP error statuses, which lands in the
                // ProtocolError branch below.
                WebResponse respLogin = reqLogin.GetResponse();

                StreamReader respLoginStream = new StreamReader(respLogin.GetResponseStream());

                Auth = respLoginStream.ReadToEnd();
                respLoginStream.Dispose();
            }
            catch (WebException ex)
            {
                // Each WebException status has its own message; a status not listed here shows
                // nothing but still sets LoginFailed.
                if (ex.Status == WebExceptionStatus.ConnectionClosed)
                    MessageBox.Show("Login Failed: Connection was closed unexpectedly.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);

                if (ex.Status == WebExceptionStatus.ConnectFailure)
                    MessageBox.Show("Login Failed: The remote service could not be contacted.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);

                if (ex.Status == WebExceptionStatus.NameResolutionFailure)
                    MessageBox.Show("Login Failed: Failed To Resolve Hostname.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);

                if (ex.Status == WebExceptionStatus.PipelineFailure)
                    MessageBox.Show("Login Failed: Connection was closed before the responce was recieved.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);

                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    // Within ProtocolError only four HTTP codes get a message; a 403, for example,
                    // shows no dialog.
                    if(((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.ServiceUnavailable)
                        MessageBox.Show("Login Failed: The login server is currently unavailable. Please try again later.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);

                    if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.InternalServerError)
                        MessageBox.Show("Login Failed: Internal Server Error. Please try again later.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);

                    if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
                        MessageBox.Show("Login Failed: Server Login Auth not found. Please try again later.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);

                    if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.RequestTimeout)
                        MessageBox.Show("Login Failed: Login server timeout. Please try again in a few minutes.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                if (ex.Status == WebExceptionStatus.ProxyNameResolutionFailure)
                    MessageBox.Show("Login Failed: Failed to resolve Proxy Hostname.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);

                if (ex.Status == WebExceptionStatus.Timeout)
                    MessageBox.Show("Login Failed: The request timed out. Please try again in a few minutes.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);

                if (ex.Status == WebExceptionStatus.UnknownError)
                    MessageBox.Show("Login Failed: Critical Unknown Error Occured. Please make a support ticket.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);

                if (ex.Status == WebExceptionStatus.ServerProtocolViolation)
                    MessageBox.Show("Login Failed: Invalid Server responce recieved.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);

                if (ex.Status == WebExceptionStatus.ReceiveFailure)
                    MessageBox.Show("Login Failed: A complete responce was not recieved from the server. Please make a support ticket.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);

                if (ex.Status == WebExceptionStatus.KeepAliveFailure)
                    MessageBox.Show("Login Failed: Failed to keep the connection alive. Please try again in a few minutes.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);

                if (ex.Status == WebExceptionStatus.RequestProhibitedByProxy)
                    MessageBox.Show("Login Failed: The request was blocked by your network's proxy server.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);

                if (ex.Status == WebExceptionStatus.TrustFailure)
                    MessageBox.Show("Login Failed: The server's certificate is invalid. Please make a support ticket.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);

                if (ex.Status == WebExceptionStatus.RequestCanceled)
                    MessageBox.Show("Login Failed: The request was canceled. Please check your firewall otherwise make a support ticket.", "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);

                LoginFailed = true;

                return;
            }
            catch (Exception ex)
            {
                // Any other exception shows only its raw message.
                MessageBox.Show(ex.Message);
                LoginFailed = true;
            }
        }

        /// <summary>
        /// Validates the input in order (empty username, empty password, '@' in the username, then
        /// any of | - &amp; * in either field) and stops at the first failure. Only input that
        /// passes every check starts the worker, and the button then stays disabled until
        /// ResetLogin runs.
        /// </summary>
        private void TryLogin()
        {
            Username = Login_Username.Text;
            Password = Login_Password.Password;

            if (Username.Length < 1)
            {
                MessageBox.Show("Please enter your username.", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                ResetLogin();

                return;
            }

            if (Password.Length < 1)
            {
                MessageBox.Show("Please enter your password.", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                ResetLogin();

                return;
            }

            if (Username.Contains('@'))
            {
                MessageBox.Show("Please enter your username, not your email address.", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                ResetLogin();

                return;
            }

            if (Username.Contains('|') || Username.Contains('-') || Username.Contains('&') || Username.Contains('*'))
            {
                MessageBox.Show("Invalid Characters in your username.", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                ResetLogin();

                return;
            }

            if (Password.Contains('|') || Password.Contains('-') || Password.Contains('&') || Password.Contains('*'))
            {
                MessageBox.Show("Invalid Characters in your password. Please change it via the forums.", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                // A rejected password also opens the forum's account page in the default browser.
                Process.Start("http://www.gameforum.example/index.php?app=core&module=usercp&tab=core&area=email");
                ResetLogin();

                return;
            }

            // IsBusy guards against a second RunWorkerAsync, which would throw while the worker is
            // still running.
            if (!LoginThread.IsBusy)
            {
                LoginThread.RunWorkerAsync();
                Button_Login.IsEnabled = false;
            }
            else
            {
                MessageBox.Show("A Login is already in progress. Please try again in a few minutes when the process has completed.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Button_Login_Click(object sender, RoutedEventArgs e)
        {
            TryLogin();
        }

        private void Button_NewAcc_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("http://www.gameforum.example/index.php?app=core&module=global&section=register");
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Writes the checkbox states every time. When Remember Me is checked it also stores the
        /// username and the password, encrypted with ProtectedData for the current Windows user and
        /// stored as Base64; otherwise both are blanked. Any exception is swallowed, so a settings
        /// failure never blocks the login.
        /// </summary>
        void SaveOptions()
        {
            try
            {
                LoginSettings.SetValue("Main", "Init", "1");
                LoginSettings.SetValue("Main", "RememberMe", Convert.ToString(Login_RememberMe.IsChecked));
                LoginSettings.SetValue("Main", "AutoLogin", Convert.ToString(Login_AutoLogin.IsChecked));

                if (Login_RememberMe.IsChecked == true)
                {
                    LoginSettings.SetValue("Main", "Init", "1");
                    LoginSettings.SetValue("Main", "Username", Username);
                    LoginSettings.SetValue("Main", "Password", Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Password), null, DataProtectionScope.CurrentUser)));
                }
                else
                {
                    LoginSettings.SetValue("Main", "Init", "1");
                    LoginSettings.SetValue("Main", "Username", "");
                    LoginSettings.SetValue("Main", "Password", "");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes the settings file outright, using the same path as LoginSettings.
        /// </summary>
        void ResetOptions()
        {
            string iniPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BreakingPoint_Login.ini");

            if (File.Exists(iniPath))
                File.Delete(iniPath);
        }

        /// <summary>
        /// Restores fields only when Init holds something other than null, "null" or empty. Any
        /// failure, such as a password that no longer decrypts for this user or a checkbox value
        /// that is not a boolean, deletes the whole settings file.
        /// </summary>
        void LoadOptions()
        {
            try
            {
                string init = LoginSettings.GetValue("Main", "Init");

                // The non-short-circuit & evaluates all three comparisons, but each one only
                // compares the string and none dereferences it, so a null init is handled.
                if (init != null & init != "null" & init != "")
                {
                    Login_Username.Text = LoginSettings.GetValue("Main", "Username");
                    string password = LoginSettings.GetValue("Main", "Password");
                    // An empty stored password stays empty; otherwise it is Base64-decoded,
                    // unprotected for the current user and read as UTF-8, which reverses
                    // SaveOptions.
                    Login_Password.Password = password == "" ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(password), null, DataProtectionScope.CurrentUser));
                    Login_RememberMe.IsChecked = Convert.ToBoolean(LoginSettings.GetValue("Main", "RememberMe"));
                    Login_AutoLogin.IsChecked = Convert.ToBoolean(LoginSettings.GetValue("Main", "AutoLogin"));
                }
            }
            catch (Exception)
            {
                ResetOptions();
            }

            // Focus goes to the first box that still needs input.
            if (Login_Username.Text == "")
                Login_Username.Focus();
            else
                Login_Password.Focus();
        }

        private void Login_Username_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Tab)
                Login_Password.Focus();
        }

        /// <summary>
        /// Return or Tab in the password box submits, but only while the button is enabled, and it
        /// stays disabled while a login is running.
        /// </summary>
        private void Login_Password_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                if (Button_Login.IsEnabled)
                {
                    TryLogin();
                    return;
                }
            }
        }
    }
}
