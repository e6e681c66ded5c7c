/*
 * Compares MD5 hashes of local game files with those listed in a remote XML manifest and shows one
 * colored row per file. When the window loads, hashThread downloads the manifest and hashes each
 * listed file under mainWnd.steamLink.BreakingPointFolder with ClientMD5. It passes each result as
 * the progress user state, and the UI-thread handler turns that into a HashRow, shortens the
 * display name and advances the progress bar. md5Thread hashes a single file in 4096-byte blocks
 * with percentage progress and stores the hex text in lastFileHash. A hashing error becomes a text
 * label in place of the hash, shown after a message box whose Cancel shuts the application down.
 */
using Microsoft.Win32;
using MahApps.Metro.Controls;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using System.ComponentModel;
using System.Net.Cache;

namespace BreakingPoint
{
    /// <summary>
    /// One list row: the file's name, both hashes and whether they match, side by side.
    /// </summary>
    public class HashRow : StackPanel
    {
        /// <summary>
        /// The new keyword hides StackPanel's string Name with this TextBlock. Code holding the row
        /// as a FrameworkElement still sees the inherited string.
        /// </summary>
        public new TextBlock Name = new TextBlock() { Width = 160 };
        /// <summary>
        /// The fixed widths (160, 240, 240 and 40) line the columns up, because every row uses the
        /// same values.
        /// </summary>
        public TextBlock ClientHash = new TextBlock() { Width = 240 };
        public TextBlock ServerHash = new TextBlock() { Width = 240 };
        public TextBlock Valid = new TextBlock() { Width = 40 };

        public HashRow()
        {
            // Cells run left to right in the order they are added: name, client hash, server hash,
            // match.
            Orientation = Orientation.Horizontal;
            Children.Add(Name);
            Children.Add(ClientHash);
            Children.Add(ServerHash);
            Children.Add(Valid);
        }
    }

    /// <summary>
    /// Interaction logic for VerifyResults.xaml
    /// </summary>
    public partial class VerifyResults : MetroWindow
    {
        /// <summary>
        /// Per-file result carried from the worker to the UI thread as ReportProgress user state.
        /// hashClient holds either lowercase hex or an error label from ClientMD5.
        /// </summary>
        private class HashFile
        {
            public string name { get; set; }
            public string hashClient { get; set; }
            public string hashServer { get; set; }
            public int size { get; set; }
            public bool valid { get; set; }
        }

        /// <summary>
        /// Must be set before the window loads, because both hashing paths read the game folder
        /// through it. If it is null, each file falls into the generic error prompt.
        /// </summary>
        public MainWindow mainWnd;
        public int BuildID;
        /// <summary>
        /// Runs the manifest check off the UI thread, so the window stays responsive while large
        /// files are hashed.
        /// </summary>
        private readonly BackgroundWorker hashThread = new BackgroundWorker();
        private readonly BackgroundWorker md5Thread = new BackgroundWorker();
        /// <summary>
        /// Written by md5Thread_RunWorkerCompleted on the UI thread. It holds a hex hash or an
        /// error label such as "File Not Found".
        /// </summary>
        private string lastFileHash;

        public VerifyResults()
        {
            this.InitializeComponent();
            hashThread.WorkerReportsProgress = true;
            hashThread.WorkerSupportsCancellation = true;
            // ProgressChanged and RunWorkerCompleted run on the thread that called RunWorkerAsync,
            // which is the UI thread when started from MetroWindow_Loaded.
            hashThread.DoWork += hashThread_DoWork;
            hashThread.ProgressChanged += hashThread_ProgressChanged;
            hashThread.RunWorkerCompleted += hashThread_RunWorkerCompleted;

            md5Thread.WorkerReportsProgress = true;
            md5Thread.WorkerSupportsCancellation = true;
            md5Thread.DoWork += md5Thread_DoWork;
            md5Thread.ProgressChanged += md5Thread_ProgressChanged;
            md5Thread.RunWorkerCompleted += md5Thread_RunWorkerCompleted;
        }

        private void md5Thread_DoWork(object sender, DoWorkEventArgs e)
        {
            // A path relative to the game folder, for example "Addons/core.pbo".
            string fileName = (string)e.Argument;
            byte[] data;
            long bytesProcessed = 0;
            int bytesRead;

            try
            {
                string filePath = System.IO.Path.Combine(mainWnd.steamLink.BreakingPointFolder, fileName);
                using (Stream inputStream = File.OpenRead(filePath))
                {
                    long totalBytes = inputStream.Length;
                    using (HashAlgorithm hasher = MD5.Create())
                    {
                        // The do-while also reports after the final zero-byte read. For a
                        // 10,000-byte file, progress goes 40, 81, 100 and then 100 again before
                        // the loop ends.
                        do
                        {
                            data = new byte[4096];
                            bytesRead = inputStream.Read(data, 0, data.Length);
                            bytesProcessed += bytesRead;
                            // Only the bytesRead valid bytes are hashed, so the stale tail of a
                            // short last buffer never enters the digest.
                            hasher.TransformBlock(data, 0, bytesRead, null, 0);
                            md5Thread.ReportProgress((int)(((double)bytesProcessed / totalBytes) * 100.0));
                        }
                        while (bytesRead != 0);

                        // An empty final block closes the digest, and Hash can only be read after
                        // this call.
                        hasher.TransformFinalBlock(data, 0, 0);

                        var hexBuilder = new StringBuilder(32);
                        foreach (var b in hasher.Hash)
                        {
                            // Each byte becomes two lowercase hex digits, giving 32 characters for
                            // the 16-byte MD5.
                            hexBuilder.Append(b.ToString("X2").ToLower());
                        }
                        e.Result = hexBuilder.ToString();
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // A missing file gives no prompt, only this label as the result.
                e.Result = "File Not Found";
            }
            catch (DirectoryNotFoundException)
            {
                MessageBoxResult result = MessageBox.Show("Error: Unable To Hash File " + fileName + " Directory Not Found. Would you like to create it and continue?", "Breaking Point",
                    MessageBoxButton.OKCancel, MessageBoxImage.Error);
                // Cancel shuts the application down. OK creates the missing folder and stores this
                // text in place of a hash.
                if (result == System.Windows.MessageBoxResult.Cancel) { Dispatcher.Invoke(() => Application.Current.Shutdown()); }
                // GetDirectoryName strips the file part, so for "Addons/core.pbo" only the Addons
                // folder under the game folder is created.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.Combine(mainWnd.steamLink.BreakingPointFolder, fileName)));
                e.Result = "Directory Not Found";
            }
            catch (AccessViolationException)
            {
                MessageBoxResult result = MessageBox.Show("Error: Unable To Hash File " + fileName + " Access Violation.", "Breaking Point",
                    MessageBoxButton.OKCancel, MessageBoxImage.Error);
                // Same OK/Cancel choice as above; the result is a short label naming the error.
                if (result == MessageBoxResult.Cancel) { Dispatcher.Invoke(() => Application.Current.Shutdown()); }
                e.Result = "Access Violation";
            }
            catch (UnauthorizedAccessException)
            {
                MessageBoxResult result = MessageBox.Show("Error: Unable To Hash File " + fileName + " Unauthorized Access.", "Breaking Point",
                    MessageBoxButton.OKCancel, MessageBoxImage.Error);
                if (result == System.Windows.MessageBoxResult.Cancel) { Dispatcher.Invoke(() => Application.Current.Shutdown()); }
                e.Result = "Unauthorized Access";
            }
            catch (Exception ex)
            {
                MessageBoxResult result = MessageBox.Show("Error: Unable To Hash File " + fileName + " Unhandled Exception: " + ex.Message, "Breaking Point",
                    MessageBoxButton.OKCancel, MessageBoxImage.Error);
                if (result == System.Windows.MessageBoxResult.Cancel) { Dispatcher.Invoke(() => Application.Current.Shutdown()); }
                // ex.ToString() includes the exception type, message and stack trace, so this
                // result can be long.
                e.Result = ex.ToString();
            }
        }

        private void md5Thread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // do nothing
        }

        private void md5Thread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Reading e.Result rethrows if DoWork ended with an uncaught exception. Otherwise it
            // is the hex hash or an error label.
            lastFileHash = (string)e.Result;
        }

        private void hashThread_DoWork(object sender, DoWorkEventArgs e)
        {
            XmlDocument doc = new XmlDocument();
            XmlUrlResolver resolver = new XmlUrlResolver();
            // NoCacheNoStore fetches the manifest fresh on every run, so a cached copy cannot
            // stand in for a newer hash list.
            HttpRequestCachePolicy policy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            resolver.CachePolicy = policy;
            XmlReaderSettings settings = new XmlReaderSettings();
            // A manifest containing a DOCTYPE makes Load throw instead of processing it.
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = resolver;
            // Load failures, such as a network error, escape DoWork and arrive in
            // hashThread_RunWorkerCompleted as e.Error.
            using (XmlReader reader = XmlReader.Create("http://updates.example/download/hash.xml", settings))
            {
                doc.Load(reader);
            }
            // Matches File elements at any depth below Files, which is below root, for example
            // <root><Files><File name="Addons/core.pbo" md5="..."/></Files></root>.
            XmlNodeList nodes = doc.SelectNodes("//root//Files//File");
            int i = 0;
            foreach (XmlElement node in nodes)
            {
                HashFile file = new HashFile();
                file.name = node.GetAttribute("name");
                // GetAttribute returns an empty string for a missing attribute, and empty text
                // never equals a 32-digit hash.
                file.hashServer = node.GetAttribute("md5");
                file.hashClient = ClientMD5(file.name);
                // Upper-casing both sides makes the comparison case-insensitive, so a capitalised
                // server hash still matches ClientMD5's lowercase output. An error label does not
                // match a hex hash.
                if (file.hashServer.ToUpper() == file.hashClient.ToUpper()) { file.valid = true; }
                else { file.valid = false; }
                i++;
                // Progress is the share of entries checked so far. The 3rd of 8 files reports
                // (int)37.5 = 37.
                hashThread.ReportProgress((int)(((double)i / nodes.Count) * 100), file);
            }
        }

        /// <summary>
        /// Hashes one file in a single ComputeHash call on the worker thread. Its error prompts and
        /// labels are the same as in md5Thread_DoWork.
        /// </summary>
        private string ClientMD5(string fileName)
        {
            try
            {
                string filePath = System.IO.Path.Combine(mainWnd.steamLink.BreakingPointFolder, fileName);
                FileStream file = File.OpenRead(filePath);
                System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(file);
                file.Dispose();
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    // x2 gives two lowercase hex digits per byte, the same form md5Thread_DoWork
                    // produces.
                    sb.Append(retVal[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch (FileNotFoundException)
            {
                // A missing file gets no prompt, and the row then shows it as a mismatch.
                return "File Not Found";
            }
            catch (DirectoryNotFoundException)
            {
                MessageBoxResult result = MessageBox.Show("Error: Unable To Hash File " + fileName + " Directory Not Found. Would you like to create it and continue?", "Breaking Point",
                    MessageBoxButton.OKCancel, MessageBoxImage.Error);
                if (result == System.Windows.MessageBoxResult.Cancel) { Dispatcher.Invoke(() => Application.Current.Shutdown()); }
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.Combine(mainWnd.steamLink.BreakingPointFolder, fileName)));
                return "Directory Not Found";
            }
            catch (AccessViolationException)
            {
                MessageBoxResult result = MessageBox.Show("Error: Unable To Hash File " + fileName + " Access Violation.", "Breaking Point",
                    MessageBoxButton.OKCancel, MessageBoxImage.Error);
                if (result == System.Windows.MessageBoxResult.Cancel) { Dispatcher.Invoke(() => Application.Current.Shutdown()); }
                return "Access Violation";
            }
            catch (UnauthorizedAccessException)
            {
                MessageBoxResult result = MessageBox.Show("Error: Unable To Hash File " + fileName + " Unauthorized Access.", "Breaking Point",
                    MessageBoxButton.OKCancel, MessageBoxImage.Error);
                if (result == System.Windows.MessageBoxResult.Cancel) { Dispatcher.Invoke(() => Application.Current.Shutdown()); }
                return "Unauthorized Access";
            }
            catch (Exception ex)
            {
                MessageBoxResult result = MessageBox.Show("Error: Unable To Hash File " + fileName + " Unhandled Exception: " + ex.Message, "Breaking Point",
                    MessageBoxButton.OKCancel, MessageBoxImage.Error);
                if (result == System.Windows.MessageBoxResult.Cancel) { Dispatcher.Invoke(() => Application.Current.Shutdown()); }
                // For unknown errors, the full exception text is shown in the client hash column.
                return ex.ToString();
            }
        }

        private void hashThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread, which is why the row, list and progress bar can be touched
            // here.
            HashFile file = (HashFile)e.UserState;
            HashRow row = new HashRow();
            if (file.name.Contains("Addons/"))
            {
                // Keeps only the second path segment. "Addons/core.pbo" becomes "core.pbo", while
                // "Addons/sub/x.pbo" becomes "sub".
                file.name = file.name.Split('/')[1];
            }
            // Everything after the first dot is dropped, e.g. "core.pbo.alvora.bisign" shows as
            // "core.bisign".
            if (file.name.Contains(".alvora.bisign"))
            {
                file.name = file.name.Split('.')[0];
                file.name = file.name + ".bisign";
            }
            row.Name.Text = file.name;
            row.ClientHash.Text = file.hashClient;
            row.ServerHash.Text = file.hashServer;
            // Green "Yes" or red "No" shows the match already decided on the worker thread.
            if (file.valid == true) { row.Valid.Text = "Yes"; row.Valid.Foreground = Brushes.Green; }
            else { row.Valid.Text = "No"; row.Valid.Foreground = Brushes.Red; }
            Listbox_Hashes.Items.Add(row);
            // The bar follows the worker's percentage and reaches 100 with the last row.
            hashProgressbarTotal.Value = e.ProgressPercentage;
        }

        private void hashThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only a failure that escaped DoWork, such as the manifest download, reaches here.
            // Per-file errors have already become rows.
            if (e.Error != null)
                MessageBox.Show("Error: Unable To Check Files. " + e.Error.Message, "Breaking Point", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Starting on Loaded means the list and progress bar exist before the first progress
            // report arrives.
            hashThread.RunWorkerAsync();
        }
    }
}
