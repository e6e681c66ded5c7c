/*
 * Runs the update pass behind a progress window. On load it sets up one shared WebClient, ends any
 * running launcher process and starts a background worker. The worker reads an XML manifest, keeps
 * each listed file name that resolves inside the current directory, downloads those files one
 * after another and then deletes a fixed set of files. Before each download an existing file is
 * renamed to a .dat backup, and that backup is put back if the download fails. Download
 * percentages pass from the WebClient event through a shared field to the worker's progress
 * reports. When the worker finishes, the launcher is started again with /installed and the app
 * shuts down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Net;
using System.IO;
using System.Xml;

using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;

namespace BreakingPoint
{
    public class UpdateStatus
    {
        public string name;
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class Updates : MahApps.Metro.Controls.MetroWindow
    {

        /// <summary>
        /// Started from the Loaded handler on the UI thread, so its ProgressChanged and
        /// RunWorkerCompleted handlers run on the UI thread and may touch controls.
        /// </summary>
        private readonly BackgroundWorker UpdateThread = new BackgroundWorker();
        /// <summary>
        /// One client serves every download, and the polling loop in DownloadFile waits on its
        /// IsBusy, so files are fetched strictly one at a time.
        /// </summary>
        private WebClient DownloadWebClient = new WebClient();
        private List<string> DownloadList = new List<string>();
        private List<string> DeleteList = new List<string>();
        /// <summary>
        /// Written by the WebClient progress event and read by the polling loop, which passes it on
        /// through ReportProgress.
        /// </summary>
        private int downloadProgress = 0;

        public Updates()
        {
            InitializeComponent();
        }


        /// <summary>
        /// GetProcessesByName matches names without an extension, hence the stripping of ".exe";
        /// every matching process is killed.
        /// </summary>
        private void KillLauncher()
        {
            string exefile = "BreakingPoint.exe";
            Process[] BPLauncher = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exefile));
            if(BPLauncher.Length > 0)
            {
                foreach (Process pro in BPLauncher)
                {
                    pro.Kill();
                }
            }
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {

           
            // Disable Proxy
            DownloadWebClient.Proxy = null;

            // Set headers just in case
            DownloadWebClient.Headers[HttpRequestHeader.UserAgent] = "Breaking Point Launcher";
            DownloadWebClient.Headers[HttpRequestHeader.CacheControl] = "no-cache";

            // Download Progress Handler
            DownloadWebClient.DownloadProgressChanged += DownloadWebClient_DownloadProgressChanged;

            // Runs before the worker starts, so the launcher has been ended before any file is
            // moved or overwritten.
            KillLauncher();

            // Update Thread
            UpdateThread.WorkerReportsProgress = true;
            UpdateThread.WorkerSupportsCancellation = false;
            UpdateThread.DoWork += UpdateThread_DoWork;
            UpdateThread.ProgressChanged += UpdateThread_ProgressChanged;
            UpdateThread.RunWorkerCompleted += UpdateThread_RunWorkerCompleted;
            UpdateThread.RunWorkerAsync(); // Start Thread
            
        }

        private void DownloadWebClient_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
               downloadProgress = e.ProgressPercentage;
        }

        private void UpdateThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            UpdateStatus status = (UpdateStatus)e.UserState;
            // e.ProgressPercentage is the downloadProgress value sampled in DownloadFile, and
            // UserState carries the file name being fetched.
            UpdateStatus.Content = string.Format("Downloading {0} @ {1}%", status.name, e.ProgressPercentage);
            UpdateProgress.Value = e.ProgressPercentage;
        }

        private void UpdateThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // This also runs when DoWork threw, because e.Error is not inspected here.
            var startinfo = new ProcessStartInfo("BreakingPoint.exe");
            startinfo.Arguments = "/installed";
            Process BPLauncher = new Process { StartInfo = startinfo };
            BPLauncher.Start();

            Application.Current.Shutdown();
        }
 
        /// <summary>
        /// Sends a HEAD request and returns -1 when Content-Length is missing, is not a number or
        /// is larger than int allows; a failed request throws instead.
        /// </summary>
        private int GetContentLength(string url)
        {
            var request = System.Net.WebRequest.Create(url);
            request.Timeout = 15000;
            request.Method = "HEAD";
            using (var response = request.GetResponse())
            {
                int length;
                if (Int32.TryParse(response.Headers.Get("Content-Length"), out length))
                {
                    return length;
                }
            }
            return -1;
        }

        private void DeleteFileIfExists(string path)
        {
            // Any exception is swallowed, so a locked file simply stays in place.
            try
            {
                if(File.Exists(path))
                    File.Delete(path);
            }
            catch(Exception)
            { 
            }
        }

        private void ReplaceFile(string sourcePath, string destinationPath)
        {
            // File.Move throws when the destination exists, so the old backup is removed first.
            DeleteFileIfExists(destinationPath); // replacing destroys
            File.Move(sourcePath, destinationPath); // Replace with Temporary file
        }

        private void DownloadFile(Uri URL, string fileName)
        {
            // A name such as "data\x.pbo" gets the backup "data\x.dat".
            string filedatName = Path.ChangeExtension(fileName, ".dat");
            try
            {
                FileInfo info = new FileInfo(fileName);
                if (info.Exists)
                {
                    int fileSize = GetContentLength(URL.ToString());
                    // Example: a local file of 1024 bytes with a server length of 1024 is skipped,
                    // while 1000 against 1024 is backed up and fetched again. BreakingPoint.exe is
                    // fetched again even when the sizes match.
                    if (info.Length == fileSize)
                    {
                        if (fileName != "BreakingPoint.exe")
                        {
                            return;
                        }
                    }
                    ReplaceFile(fileName, filedatName);
                }
                
               
                Task download = DownloadWebClient.DownloadFileTaskAsync(URL, fileName);
                
                // Samples progress every 250 ms until the client is idle.
                while (DownloadWebClient.IsBusy)
                {
                    Thread.Sleep(250);
                    UpdateThread.ReportProgress(downloadProgress, new UpdateStatus { name = fileName });
                }
                // A failed download throws here, so the catch below puts the old file back
                download.GetAwaiter().GetResult();

                // Reached only on success, so the backup is no longer needed.
                DeleteFileIfExists(filedatName);
               
            }
            catch (Exception Error)
            {
                MessageBox.Show(Error.Message);
                // The partial download is removed before the backup is moved back into its place.
                if (File.Exists(fileName)) File.Delete(fileName);
                if (File.Exists(filedatName)) ReplaceFile(filedatName, fileName); // Restore File
                MessageBoxResult result = MessageBox.Show("Failed to Downloading File " + fileName + " this may be due to a failed connection, recent update or an anti-virus conflict. Would you like to try again?", "Breaking Point", MessageBoxButton.YesNo, MessageBoxImage.Hand);
                switch (result)
                {
                    case MessageBoxResult.Yes:
                        // Yes retries recursively. With No the old file stays restored, or absent
                        // if there was none, and UpdateFiles goes on to the next name.
                        DownloadFile(URL, fileName); // Try again
                        break;
                    case MessageBoxResult.No:
                        break;
                }
            }
        }

        private void UpdateFiles() 
        {

            foreach ( string file in DownloadList)
            {
                // Manifest names are used both as the remote path and as the local relative path.
                DownloadFile(new Uri("https://updates.example/download/" + file), file);
            }
        }

        /// <summary>
        /// Example: "..\x.dll" or an absolute path such as "C:\other\x.dll" resolves outside the
        /// base and yields false. The trailing separator keeps "C:\Game2" from matching the base
        /// "C:\Game". Invalid path characters throw and also yield false.
        /// </summary>
        private static bool IsInsideWorkingFolder(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
                return false;
            try
            {
                string baseDir = Path.GetFullPath(Environment.CurrentDirectory);
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    baseDir += Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(Path.Combine(baseDir, relativePath));
                return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void DeleteOldFiles()
        {
            foreach (string file in DeleteList)
            {
                DeleteFileIfExists(file);
            }

        }

        private void UpdateThread_DoWork(object sender, DoWorkEventArgs e)
        {

            XmlDocument doc = new XmlDocument();
            XmlUrlResolver resolver = new XmlUrlResolver();
            System.Net.Cache.HttpRequestCachePolicy noCachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
            resolver.CachePolicy = noCachePolicy;
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = resolver };
            // The random query value varies the URL on each run, and the resolver's no-cache
            // policy keeps cached copies from being used.
            using (XmlReader reader = XmlReader.Create("https://updates.example/download/updater.xml?cache=" + new Random().Next(0, 99999999), settings))
            {
                doc.Load(reader);
            }

            // Update Files
            XmlNodeList Files = doc.SelectNodes("//root//Launcher//Files//File");
            // The // steps match File elements at any depth below root, Launcher and Files.
            foreach (XmlElement f in Files)
            {
                string name = f.GetAttribute("name");
                if (IsInsideWorkingFolder(name))
                {
                    DownloadList.Add(name);
                }
            }

            // These deletions run only after every download attempt has finished.
            DeleteList.Add("BreakingPoint.dll");

            DeleteList.Add("Sync.db");
            DeleteList.Add("BTSync.exe");
            UpdateFiles();
            DeleteOldFiles();

        }


   
    }
}
