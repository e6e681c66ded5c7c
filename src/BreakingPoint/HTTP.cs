/*
 * Runs a file updater on a BackgroundWorker. Start stores the options and launches worker_DoWork.
 * In performance-update mode that method downloads a fixed list of game files and stops. Otherwise
 * it loads a hash XML, compares each listed file's MD5 with the local copy, and queues mismatches
 * inside the mod folder. For each queued file it tries a delta patch before falling back to a full
 * or .7z download. A single Status object is mutated and pushed through ReportProgress. Download
 * blocks by polling fileDownloader until fileDownloader_DownloadComplete sets it to null, so those
 * two methods share fileDownloader and gotEntireFile.
 */
#region

using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Xml;
using IrcDotNet;
using System.Collections.Generic;
using Microsoft.Win32;
using Newtonsoft.Json.Bson;
using XmlSettings;
using Steamworks;
using MessageBox = System.Windows.Forms.MessageBox;
using Timer = System.Timers.Timer;

#endregion

namespace BreakingPoint
{
    public class HTTP
    {

#region HTTP Class

        /// <summary>
        /// Forwarded from the worker with this object as sender; the event args' UserState is the
        /// shared Status instance.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged;
        public event RunWorkerCompletedEventHandler RunWorkerCompleted;

        /// <summary>
        /// True while worker_DoWork is running; Start throws while this holds.
        /// </summary>
        public bool IsBusy()
        {
            return worker.IsBusy;
        }

        /// <summary>
        /// Non-null only while a download is in flight; the wait loop in Download ends when the
        /// completion handler or Dispose clears it.
        /// </summary>
        private FileDownloader fileDownloader;
        /// <summary>
        /// Set by the completion handler and read by Download after its wait loop; false makes
        /// Download throw a WebException.
        /// </summary>
        private bool gotEntireFile;
        private WebClient DownloadWebClient = new WebClient();
        /// <summary>
        /// One instance is reused for every report, so listeners always get the same reference and
        /// see later changes to it.
        /// </summary>
        private Status currentStatus = new Status();
        private readonly BackgroundWorker worker = new BackgroundWorker();
        /// <summary>
        /// Filled during the checking pass with files whose hash differs; cleared at the start of
        /// each run.
        /// </summary>
        private List<UpdateFile> DownloadList = new List<UpdateFile>();
        private XmlDocument XmlDoc = new XmlDocument();
        private XmlUrlResolver XmlResolver = new XmlUrlResolver();
        private Options options;

        /// <summary>
        /// Stage markers kept in Status.Task; HASHING, DOWNLOADED, VALID, INVALID and DELTA_APPLY
        /// have no case in GetStatusMessage, so they yield an empty message.
        /// </summary>
        public enum Task
        {
            INIT,
            LOADING,
            CHECKING,
            HASHING,
            STARTING,
            DOWNLOADING,
            DECOMPRESSING,
            NOTICE,
            DOWNLOADED,
            VALID,
            INVALID,

            // DELTA PATCH CONSTANTS
            DELTA_CHECK,
            DELTA_REQUEST,
            DELTA_REQUEST_UPLOAD,
            DELTA_REQUEST_WAIT,
            DELTA_REQUEST_SUCCESS,
            DELTA_DOWNLOAD,
            DELTA_APPLY,
            DELTA_INVALID,
            DELTA_VALID,
            
        }

        /// <summary>
        /// Result of DeltaPatching; worker_DoWork falls back to a full download for every value
        /// except DELTA_SUCCESS.
        /// </summary>
        public enum DeltaPatchResult
        {
            DELTA_SUCCESS,
            DELTA_FAILURE,
            DELTA_EXCEPTION,
            DELTA_SKIPPED
        }

        /// <summary>
        /// With a synchronization context present, the worker raises ProgressChanged and
        /// RunWorkerCompleted on the thread that called RunWorkerAsync, so the relayed events
        /// arrive there too.
        /// </summary>
        public HTTP()
        {
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += worker_DoWork;
            worker.ProgressChanged += worker_ProgressChanged;
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
        }

        /// <summary>
        /// Stops any active download through Dispose when the object is finalized.
        /// </summary>
        ~HTTP()
        {
            Dispose();
        }

        /// <summary>
        /// Options must be supplied here because worker_DoWork, Download, GetContentLength and
        /// DeltaPatching all read them.
        /// </summary>
        public void Start(Options initalOptions)
        {
            this.options = initalOptions;
            if (!worker.IsBusy)
                worker.RunWorkerAsync();
            else
                throw new Exception();
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {

            #region Initialization

            // Add initalization values to status
            currentStatus.Task = Task.INIT;
            currentStatus.Progress = 0;
            currentStatus.File = null;
            worker.ReportProgress(Convert.ToInt32(currentStatus.Progress), currentStatus);
            // checkProgress counts processed XML entries and drives the checking percentage.
            int checkProgress = 0, totalChecks = 0;
            DownloadList.Clear();
            currentStatus.Task = Task.LOADING;
            worker.ReportProgress(Convert.ToInt32(currentStatus.Progress), currentStatus);


#endregion

#region Updating Arma 3 Executable

            // Performance-update mode downloads these files into the game root and returns early,
            // skipping the hash check, delta patching and the version.dat write.
            if (options.Arma3PerfUpdate)
            {
                List<string> files = new List<string>();
                files.Add("arma3.exe");
                files.Add("arma3server.exe");
                files.Add("physx3_x86.dll");
                files.Add("physx3common_x86.dll");
                files.Add("physx3cooking_x86.dll");
                files.Add("physx3gpu_x86.dll");
                int i = 1;
                foreach (string file in files)
                {
                    UpdateFile f = new UpdateFile();
                    f.Name = file;
                    f.ContentLength = 0;
                    f.ServerHash = "";
                    f.ClientHash = "";
                    f.Valid = false;
                    currentStatus.File = f;
                    // A 1-based index, so the first of the six files reports as 1 of 6.
                    currentStatus.FilesDownloaded = i;
                    currentStatus.FilesTotal = files.Count;

                    string downloadURL = options.SourceURL + file;
                    string savePath = Path.Combine(options.CurrentDirectory, file);
                    // The random query value makes each request URL distinct (for example
                    // ...arma3.exe?cache=4821), so a cached response is not reused.
                    System.Uri download = new Uri(downloadURL + "?cache=" + (new Random().Next(0, 99999999)));
                    // No UpdateFile is passed, so no content-length check is made; the call still
                    // blocks until the download completes.
                    Download(download, savePath);

                    i++;
                }
                return;
            }
#endregion

#region Part 2: Verifying Files

            // Load Hash XML
            XmlDoc.XmlResolver = null;
            // Resolving is disabled above, so external resources referenced inside the document
            // are not fetched while parsing; the cache value keeps each fetch distinct.
            XmlDoc.Load(options.HashURL + "?cache=" + (new Random().Next(0, 99999999)));
            currentStatus.Task = Task.CHECKING;
            worker.ReportProgress(Convert.ToInt32(currentStatus.Progress), currentStatus);

            // Only checksum mode is handled; otherwise the NotSupportedException ends the run and
            // reaches RunWorkerCompleted as its Error.
            if (options.ChecksumUpdating)
            {
                // Each File element supplies name, content and md5, and optionally name-7z, md5-7z
                // and content-7z for a compressed copy.
                XmlNodeList xd = XmlDoc.SelectNodes("//root//Files//File");
                checkProgress = 0;
                foreach (XmlElement file in xd)
                {
                    totalChecks++;
                    UpdateFile f = new UpdateFile();

                    // Assign our update values
                    f.Name = file.GetAttribute("name");
                    // A missing or non-numeric content attribute makes Convert.ToInt32 throw,
                    // which aborts the whole run.
                    f.ContentLength = Convert.ToInt32(file.GetAttribute("content"));
                    f.ServerHash = file.GetAttribute("md5");
                    // ClientMD5 returns one-character codes for missing or unreadable files; these
                    // never equal a full server hash, so such files count as mismatched.
                    f.ClientHash = ClientMD5(f.Name, true);

                    if (file.HasAttribute("name-7z"))
                    {
                        CompressedUpdateFile cf = new CompressedUpdateFile();
                        cf.Name = file.GetAttribute("name-7z");
                        cf.ServerHash = file.GetAttribute("md5-7z");
                        cf.ContentLength = Convert.ToInt32(file.GetAttribute("content-7z"));
                        f.Compression = cf;
                    }

                    // Check if the file hash matches, then invalidate it
                    if (f.ClientHash.ToUpper() != f.ServerHash.ToUpper())
                    {
                        f.Valid = false;
                        // Only names that resolve inside the mod folder are queued; an entry such
                        // as "..\\arma3.exe" resolves outside, so it is marked invalid but not
                        // downloaded.
                        if (IsWithinFolder(Path.Combine(options.CurrentDirectory, "@BreakingPoint\\\\"), f.Name))
                            DownloadList.Add(f);
                    }
                    else
                    {
                        f.Valid = true;
                    }

                    checkProgress++;
                    // Example: with 40 entries, after the 10th the progress is 10 / 40 * 100 = 25.
                    currentStatus.Progress = ((decimal)checkProgress / xd.Count) * 100;
                    worker.ReportProgress(Convert.ToInt32(currentStatus.Progress), currentStatus);
                }
                // Re-reports the final value, which is 100 whenever the list was non-empty.
                currentStatus.Progress = (((decimal)checkProgress / xd.Count)) * 100;
                worker.ReportProgress(Convert.ToInt32(currentStatus.Progress), currentStatus);
            }
            else
            {
                throw new NotSupportedException();
            }

#endregion

#region Part 3: Downloading Files

            // A 1-based counter of queued files, shown as "n Of total" in the status text.
            int i2 = 0;
            foreach (UpdateFile file in DownloadList)
            {
                i2++;
                this.currentStatus.Task = Task.STARTING;
                this.currentStatus.File = file;
                this.currentStatus.FilesDownloaded = i2;
                this.currentStatus.FilesTotal = DownloadList.Count;
                worker.ReportProgress(0, this.currentStatus);

                // Generate Signature File (if it exists)
                string dynamicMD5 = "";
                // Only names containing "pbo" and not "bisign" get an rsync signature written
                // beside the local file. Its MD5 becomes dynamicMD5, which names the delta on the
                // server and is sent with a patch request. Other files keep an empty dynamicMD5.
                if (file.Name.Contains("pbo") && !file.Name.Contains("bisign"))
                {
                    string fullPath = Path.Combine(options.CurrentDirectory, "@BreakingPoint\\\\", file.Name);
                    if (File.Exists(fullPath))
                    {
                        //Dynamically generatersync signature and md5 checksum for that file
                        string sigSave = Path.ChangeExtension(fullPath, ".sig");
                        SharpRSync.Interface.GenerateSignature(fullPath, sigSave);
                        // sigSave is absolute, so Path.Combine inside ClientMD5 returns it
                        // unchanged despite relative being false.
                        dynamicMD5 = ClientMD5(sigSave, false);
                    }
                }


                string downloadURL;
                string savePath;
                // Compressed entries are fetched as "<name>.7z"; the completion handler extracts
                // the archive and deletes it.
                if (file.Compression == null)
                {
                    downloadURL = options.SourceURL + file.Name;
                    savePath = Path.Combine(options.CurrentDirectory, "@BreakingPoint\\\\", file.Name);
                }
                else
                {
                    downloadURL = options.SourceURL + file.Name + ".7z";
                    savePath = Path.Combine(options.CurrentDirectory, "@BreakingPoint\\\\", file.Name + ".7z");
                }

                Uri download = new Uri(downloadURL + "?cache=" + (new Random().Next(0, 99999999)));
                // The first attempt passes requested and dynamic as false; DeltaPatching calls
                // itself with requested true only after a successful patch request.
                var deltaResult = DeltaPatching(file, savePath, false, false, dynamicMD5);
                // Success skips the full download. Failure and exception pause (2 s and 5 s) so
                // the failure message stays visible, then download in full. Skipped goes straight
                // to the download.
                switch (deltaResult)
                {
                    case DeltaPatchResult.DELTA_SUCCESS:
                        UpdateStatus(Task.DELTA_VALID);
                        Thread.Sleep(2000);
                        break;
                    case DeltaPatchResult.DELTA_FAILURE:
                        UpdateStatus(Task.DELTA_INVALID);
                        Thread.Sleep(2000);
                        currentStatus.Task = Task.DOWNLOADING;
                        // Passing the file enables the content-length check against the XML, using
                        // the .7z length when a compressed copy exists.
                        Download(download, savePath, false, file);
                        break;
                    case DeltaPatchResult.DELTA_SKIPPED:
                        currentStatus.Task = Task.DOWNLOADING;
                        Download(download, savePath, false, file);
                        break;
                    case DeltaPatchResult.DELTA_EXCEPTION:
                        UpdateStatus(Task.DELTA_INVALID);
                        Thread.Sleep(5000);
                        currentStatus.Task = Task.DOWNLOADING;
                        Download(download, savePath, false, file);
                        break;
                }

                // Resets the percentage so the next file starts at 0.
                currentStatus.Progress = 0;
                worker.ReportProgress(Convert.ToInt32(currentStatus.Progress), currentStatus);
            }

            // Reached only if every queued file finished without an exception, so a failed run
            // leaves the previous version.dat in place.
            using (var versionWrite = new StreamWriter(Path.Combine(options.CurrentDirectory, "@BreakingPoint\\Addons\\version.dat")))
            {
                versionWrite.Write(options.ServerVersion);
            }
#endregion
        }

        /// <summary>
        /// Reports the stage with 0 progress; the message text comes later from GetStatusMessage.
        /// </summary>
        private void UpdateStatus(Task task)
        {
            currentStatus.Task = task;
            worker.ReportProgress(0, currentStatus);
        }

        /// <summary>
        /// Resolves both paths and appends a separator to the root, so "C:\\mod" does not match
        /// "C:\\mod2\\x". The comparison ignores case. Any exception from path resolution, such as
        /// invalid characters, yields false, so the file is not queued.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string relativePath)
        {
            try
            {
                string root = Path.GetFullPath(baseFolder);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    root += Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(Path.Combine(baseFolder, relativePath));
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first dotted-quad found in the fetched page; any failure, including a page
        /// with no match (indexing an empty match collection throws), returns null.
        /// </summary>
        private string GetExternalIPAddress()
        {
            try
            {
                string externalIP = new WebClient().DownloadString("http://checkip.dyndns.org/");
                externalIP = new Regex("\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}").Matches(externalIP)[0].ToString();
                return externalIP;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Marker exception types; Download throws InvalidContentLengthException when a server
        /// length check fails.
        /// </summary>
        public class Exceptions
        {
            public class NoContentLengthException : Exception
            {
                public NoContentLengthException()
                {
                }
            }

            public class InvalidContentLengthException : Exception
            {
                public InvalidContentLengthException()
                {
                }
            }

            public class UpdateInProgressException : Exception
            {
                public UpdateInProgressException()
                {
                }
            }

            public class NoDiskSpaceException : Exception
            {
                public NoDiskSpaceException()
                {
                }
            }

            public class MissingDeltaFiles : Exception
            {
                public MissingDeltaFiles()
                {
                    
                }
            }
        }

        /// <summary>
        /// One row of the hash XML plus its local state. A non-null Compression switches the
        /// download to the .7z copy and the length check to the compressed length.
        /// </summary>
        public class UpdateFile
        {
            public CompressedUpdateFile Compression;
            public string Name { get; set; }
            public string ClientHash { get; set; }
            public string ServerHash { get; set; }
            public int ContentLength { get; set; }
            public int Progress { get; set; }
            public bool Valid { get; set; }
        }

        public class CompressedUpdateFile
        {
            public string Name { get; set; }
            public string ServerHash { get; set; }
            public int ContentLength { get; set; }
        }

        public class Auth
        {
            public string Username;
            public string Password;
        }

        /// <summary>
        /// SourceURL and DeltaUrl are prefixes joined to names by plain concatenation, so they need
        /// a trailing separator. DeltaMaster must be an IP literal because it is passed to
        /// IPAddress.Parse.
        /// </summary>
        public class Options
        {
            public string LocalVersion { get; set; }
            public string ServerVersion { get; set; }
            public string SourceURL { get; set; }
            public string DeltaMaster { get; set; }
            public string DeltaUrl { get; set; }
            public string HashURL { get; set; }
            public string CurrentDirectory { get; set; }
            public string UpdaterDirectory { get; set; }
            public bool DeltaPatching { get; set; }
            public bool DeltaRequests { get; set; }
            public bool DeltaDynamic { get; set; }
            public bool ChecksumUpdating { get; set; }
            public bool UpdateDelay { get; set; }
            public bool SkipInvalidLength { get; set; }
            public bool CheckDownloadServer { get; set; }
            public string Arma3ExeName { get; set; }
            public bool Arma3PerfUpdate { get; set; }

            /// <summary>
            /// GetContentLength attaches these credentials to its HEAD request when Username is not
            /// the empty string.
            /// </summary>
            public Auth Authentication = new Auth();
        }

        /// <summary>
        /// Mutable snapshot shared between the worker and any reader of GetStatus or
        /// GetStatusMessage.
        /// </summary>
        public class Status
        {
            public decimal Progress { get; set; }
            public UpdateFile File { get; set; }
            public Task Task { get; set; }
            public string Message { get; set; }
            public Int32 FilesDownloaded { get; set; }
            public Int32 FilesTotal { get; set; }
        }

        /// <summary>
        /// Takes the first non-loopback IPv4 address of the local host entry, or null when there is
        /// none.
        /// </summary>
        public static IPAddress GetLocalIPAddress()
        {
            IPAddress ipAddress = null;
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            var addresses = Array.FindAll<IPAddress>(host.AddressList, add => add.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(add));
            if (addresses.Length > 0)
                ipAddress = addresses[0];
            return ipAddress;
        }

        /// <summary>
        /// Tries to update an outdated local file from a server-made delta instead of a full
        /// download. If no delta exists and dynamic requests are enabled, it uploads the local
        /// signature so the server can build one, then calls itself once to wait for and apply it.
        /// </summary>
        public DeltaPatchResult DeltaPatching(UpdateFile file, string savePath, bool requested = false, bool dynamic = false, string dynamicMD5 = "")
        {
            // Uses only the file-name part under Addons; for example "Addons\\foo.pbo" maps to
            // <CurrentDirectory>\\@BreakingPoint\\Addons\\foo.pbo.
            string localFile = Path.Combine(options.CurrentDirectory, "@BreakingPoint\\Addons\\", Path.GetFileName(file.Name));
            #region Additional Checks
            // Skip rules: delta patching disabled, signature files, no local copy, matching
            // versions, a LocalVersion of "false" or empty, or a server file under 3,000,000
            // bytes.
            if (!options.DeltaPatching)
                return DeltaPatchResult.DELTA_SKIPPED;
            if (localFile.Contains(".bisign"))
                return DeltaPatchResult.DELTA_SKIPPED;
            if (!File.Exists(localFile))
                return DeltaPatchResult.DELTA_SKIPPED;
            if (options.LocalVersion == options.ServerVersion)
                return DeltaPatchResult.DELTA_SKIPPED;
            if (options.LocalVersion == "false")
                return DeltaPatchResult.DELTA_SKIPPED;
            if (options.LocalVersion == "")
                return DeltaPatchResult.DELTA_SKIPPED;
            if (file.ContentLength < 3000000)
                return DeltaPatchResult.DELTA_SKIPPED;
            FileInfo localFileInfo = new FileInfo(localFile);
            // A local file under a third of the server size is skipped; for example, a
            // 9,000,000-byte server file needs at least 3,000,000 bytes locally.
            if (localFileInfo.Length < (file.ContentLength / 3))
                return DeltaPatchResult.DELTA_SKIPPED;
            #endregion

#region Variables
            UpdateStatus(Task.DELTA_CHECK);
            // For foo.pbo this gives foo.delta.7z as the local delta name and foo.sig as the
            // signature. The URL is DeltaUrl + "user/" + dynamicMD5 + ".delta.7z"; with an empty
            // dynamicMD5 the last segment is just ".delta.7z".
            string fileNameUncompressed = Path.GetFileNameWithoutExtension(localFile);
            string fileFolderPath = Path.GetDirectoryName(localFile) + "\\";
            string deltaFile = fileNameUncompressed + ".delta.7z";
            string saveDeltaTo = fileFolderPath + deltaFile;
            string deltaHash = dynamicMD5 + ".delta.7z";
            string saveDeltaToHashed = fileFolderPath + deltaHash;
            string deltaPatchURL = options.DeltaUrl + "user/" + deltaHash;
            string saveSigTo = fileFolderPath + fileNameUncompressed + ".sig";

            // Check to see if delta patch exists
#endregion

            bool found = DeltaPatchExists(deltaPatchURL);
            // A delta counts as existing when HEAD returns a positive length. On the follow-up
            // call the check is polled up to 10 times, 15 s apart, for about 150 s at most.
            if (!found)
            {
                if (requested || dynamic)
                {
                    int i = 0;
                    int c = 10;
                    while (i < c && !found)
                    {
                        UpdateStatus(Task.DELTA_REQUEST_WAIT);
                        Thread.Sleep(15000);
                        i++;
                        found = DeltaPatchExists(deltaPatchURL);
                    }
                }
            }
            if (found)
            {
                // Download and extract delta patch
                if (File.Exists(saveSigTo))
                    File.Delete(saveSigTo);
                // The signature is removed once a delta is available.
                UpdateStatus(Task.DELTA_DOWNLOAD);
                this.currentStatus.Task = Task.DELTA_DOWNLOAD;
                try
                {
                    // With delta set, the completion handler leaves the archive unextracted. The
                    // Move renames the hashed download to "<name>.delta.7z", which ApplyDeltaPatch
                    // expects. Any failure here, including an incomplete download or an existing
                    // target file, returns DELTA_EXCEPTION.
                    Download(new Uri(deltaPatchURL), saveDeltaTo, true, null, true);
                    File.Move(saveDeltaToHashed, saveDeltaTo);
                }
                catch (Exception)
                {
                    return DeltaPatchResult.DELTA_EXCEPTION;
                }
                UpdateStatus(Task.DELTA_APPLY);
                // ApplyDeltaPatch restores the original on failure, so a false result still leaves
                // the old file in place for the full download.
                if (!ApplyDeltaPatch(localFile))
                    return DeltaPatchResult.DELTA_FAILURE;
                else
                {
                    UpdateStatus(Task.DELTA_CHECK);
                    // Re-hashes under the process working directory; a mismatch with the server
                    // hash falls through to DELTA_FAILURE.
                    file.ClientHash = ClientMD5(file.Name);
                    if (file.ClientHash.ToUpper() == file.ServerHash.ToUpper())
                        return DeltaPatchResult.DELTA_SUCCESS;
                }
                return DeltaPatchResult.DELTA_FAILURE;
            }
            
            // Request a new patch if current patch doesn't exist
            if (requested || dynamic)
                return DeltaPatchResult.DELTA_FAILURE;

            UpdateStatus(Task.DELTA_REQUEST);
                
            bool requestSuccess = false;

            if (!options.DeltaDynamic)
                return DeltaPatchResult.DELTA_FAILURE;

            string fileNameOnly = Path.GetFileName(file.Name);
            // Send signature repo file through raw socket

            try
            {
                FileInfo sigFile = new FileInfo(saveSigTo);
                // Protocol: connect to DeltaMaster on port 4545 and send
                // "upload:<name>:<sigLength>:<md5>". A Boolean reply such as "True" or "False"
                // comes back in up to 256 bytes. If the server is ready, the signature bytes are
                // sent, a second Boolean is read, and "EXIT" is sent before disconnecting.
                IPEndPoint DeltaEndPoint = new IPEndPoint(IPAddress.Parse(options.DeltaMaster), 4545);
                Socket serverTransfer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                serverTransfer.Connect(DeltaEndPoint);
                UpdateStatus(Task.DELTA_REQUEST_UPLOAD);
                serverTransfer.Send(Encoding.UTF8.GetBytes("upload:" + fileNameOnly + ":" + sigFile.Length + ":" + dynamicMD5), SocketFlags.None);

                bool transferReady = false;
                byte[] dataTransferResponse = new byte[256];
                int dataTransferResponseSize = serverTransfer.Receive(dataTransferResponse);
                if (dataTransferResponseSize > 0)
                {
                    // Strips the NUL padding left in the fixed 256-byte buffer; text that is not a
                    // Boolean makes Convert.ToBoolean throw.
                    string dataTransferResponseString = Encoding.UTF8.GetString(dataTransferResponse).Replace("\0", "");
                    transferReady = Convert.ToBoolean(dataTransferResponseString);
                }

                if (!transferReady)
                {
                    serverTransfer.Send(Encoding.UTF8.GetBytes("EXIT"), SocketFlags.None);
                    serverTransfer.Disconnect(false);
                    serverTransfer.Dispose();
                    return DeltaPatchResult.DELTA_FAILURE;
                }

                serverTransfer.SendFile(saveSigTo, null, null, TransmitFileOptions.UseDefaultWorkerThread);

                byte[] serverResponse = new byte[256];
                serverTransfer.Receive(serverResponse);
                // Any exception in this block is swallowed and leaves requestSuccess false, so the
                // signature is still deleted and DELTA_FAILURE is returned.
                requestSuccess = Convert.ToBoolean(Encoding.UTF8.GetString(serverResponse).Replace("\0", ""));
                serverTransfer.Send(Encoding.UTF8.GetBytes("EXIT"), SocketFlags.None);
                serverTransfer.Disconnect(false);
                serverTransfer.Dispose();

            }
            catch (Exception)
            {
                
            }
            
            // Cleanup
            if (File.Exists(saveSigTo))
                File.Delete(saveSigTo);
            
            // Delta patch isnt created, no nee to wait
            if (!requestSuccess)
                return DeltaPatchResult.DELTA_FAILURE;
            
            // Two 5 s pauses, each with a status update, before retrying.
            UpdateStatus(Task.DELTA_REQUEST_SUCCESS);
            Thread.Sleep(5000);

            UpdateStatus(Task.DELTA_REQUEST_WAIT);
            Thread.Sleep(5000);
            // Passes requested and dynamic as true, so the retry polls for the new delta and
            // cannot issue another request.
            return DeltaPatching(file, savePath, true, requestSuccess, dynamicMD5);
        }

        private static string ClientMD5(string fileName, bool relative = true)
        {
            try
            {
                string localFileName;
                if (relative)
                {
                    localFileName = Path.Combine(Directory.GetCurrentDirectory(), "@BreakingPoint\\" + fileName);
                }
                else
                {
                    localFileName = Path.Combine(Directory.GetCurrentDirectory(), fileName);
                }
                FileInfo fileInfo = new FileInfo(localFileName);
                if (!fileInfo.Exists)
                    return "0";
                if (fileInfo.IsReadOnly)
                    return "1";
                var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                // Reads through a 1,200,000-byte buffer; each of the 16 hash bytes becomes two hex
                // characters.
                using (var stream = new BufferedStream(File.OpenRead(localFileName), 1200000))
                {
                    var md5Hash = md5.ComputeHash(stream);
                    var sb = new StringBuilder();
                    for (int i = 0; i < md5Hash.Length; i++)
                        sb.Append(md5Hash[i].ToString("x2"));
                    return sb.ToString();
                }

            }
            catch (FileNotFoundException)
            {
                return "2";
            }
            catch (DirectoryNotFoundException)
            {
                Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "@BreakingPoint\\"));
                return "3";
            }
            catch (AccessViolationException)
            {
                return "4";
            }
            catch (UnauthorizedAccessException)
            {
                return "5";
            }
            catch (Exception)
            {
                return "6";
            }
        }
        
        /// <summary>
        /// Records whether the download completed. Whole non-delta .7z files are extracted and the
        /// archive deleted. The leftover signature is found by stripping two extensions:
        /// ".../foo.pbo.7z" becomes ".../foo", giving ".../foo.sig", the name worker_DoWork
        /// created.
        /// </summary>
        private void fileDownloader_DownloadComplete(object sender, CompletedDownloadEventArgs e)
        {
            gotEntireFile = e.GotEntireFile;
            if (e.GotEntireFile && !e.SavedFileName.Contains("delta"))
            {
                if (e.SavedFileName.Contains(".7z"))
                {
                    this.UpdateStatus(Task.DECOMPRESSING);
                    SharpRSync.Utility.Decompress7zip(new FileInfo(e.SavedFileName));
                    File.Delete(e.SavedFileName);
                    // Delete Delta Signature File
                    string baseName = Path.ChangeExtension(Path.ChangeExtension(e.SavedFileName, null), null);
                    string signatureFile = baseName + ".sig";
                    if (File.Exists(signatureFile))
                        File.Delete(signatureFile);
                }
            }
            // Clearing the field releases the wait loop in Download; it runs even when the
            // download failed.
            fileDownloader.Cleanup();
            fileDownloader = null;
        }

        /// <summary>
        /// Downloads a remote file
        /// </summary>
        /// <param name="downloadUri">The remote source URL of the file</param>
        /// <param name="savePath">The destination of the file</param>
        /// <param name="file">File is required, as it contains the hash that should match the client hash</param>
        /// <param name="delta">Is it a delta patch we are dealing with?</param>
        private void Download(Uri downloadUri, string savePath, bool async = true, UpdateFile file = null, bool delta = false)
        {
            // If theres a file argument, check content length
            if (file != null)
            {
                // A length below 1, which includes GetContentLength's -1 on any failure, fails the
                // check, as does a mismatch with the expected length. For example, XML 5,000,000
                // against a server 4,999,000 fails.
                bool determine = true;
                int serverContentLength = GetContentLength(downloadUri.ToString());
                if (serverContentLength < 1)
                {
                    determine = false;
                }
                if (file.Compression != null)
                {
                    if (file.Compression.ContentLength != serverContentLength)
                    {
                        determine = false;
                    }
                }
                else
                {
                    if (file.ContentLength != serverContentLength)
                    {
                        determine = false;
                    }
                }
                if (!determine)
                {
                    this.currentStatus.Task = Task.NOTICE;
                    this.currentStatus.Message = "Failure: File " + file.Name + " has a Invalid Content Length.";
                    worker.ReportProgress(0, currentStatus);
                    Thread.Sleep(1000);
                    // A modal message box on the worker thread blocks until dismissed; the
                    // exception then ends the run and reaches RunWorkerCompleted as its Error.
                    MessageBox.Show("Error: Content Length Check Failed for this server on file " + file.Name + ". Correct Length: " + file.ContentLength + " Found Length: " + serverContentLength + " SourceURL: " + options.SourceURL, "Breaking Point: HTTP Update", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    throw new Exceptions.InvalidContentLengthException();
                }
            }
            // Only the folder of savePath is given to the downloader, not its file name.
            fileDownloader = new
                FileDownloader(downloadUri, null, Path.GetDirectoryName(savePath), true, 4, 512000);
            fileDownloader.DownloadComplete += fileDownloader_DownloadComplete;
            fileDownloader.StartDownload();
            // Block thread while we are downloading
            while (fileDownloader != null)
            {
                // Polls every 50 ms, re-reporting the current percentage; that value is refreshed
                // only when GetStatusMessage reads the downloader.
                Thread.Sleep(50);
                this.currentStatus.Task = delta ? Task.DELTA_DOWNLOAD : Task.DOWNLOADING;
                worker.ReportProgress(Convert.ToInt32(currentStatus.Progress), currentStatus);
            }
            // gotEntireFile holds the result last set by the completion handler.
            if (!gotEntireFile)
                throw new WebException("Failed To Download " + downloadUri);
        }

        /// <summary>
        /// Relays the worker's event with this object as the sender.
        /// </summary>
        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (ProgressChanged != null)
                ProgressChanged(this, e);
        }

        /// <summary>
        /// Relays completion, including any exception from worker_DoWork in e.Error.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (RunWorkerCompleted != null)
                RunWorkerCompleted(this, e);
        }

        /// <summary>
        /// Sends a HEAD request with a 15 s timeout. It returns the parsed Content-Length, or -1
        /// when the header is missing or unparsable or the request throws (for example a 404 or a
        /// timeout).
        /// </summary>
        private int GetContentLength(string url)
        {
            try
            {
                WebRequest webRequest;
                webRequest = WebRequest.Create(url);

                if (options.Authentication.Username != "")
                {
                    webRequest.UseDefaultCredentials = false;
                    webRequest.Credentials = new NetworkCredential(options.Authentication.Username, options.Authentication.Password);
                }
                webRequest.Timeout = 15000;
                webRequest.Method = "HEAD";
                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    int contentLength;
                    if (int.TryParse(webResponse.Headers.Get("Content-Length"), out contentLength))
                    {
                        return contentLength;
                    }
                }
            }
            catch
            { }

            return -1;
        }

        // Applies a delta patch and removes the .delta.7z so it wont reapply
        private bool ApplyDeltaPatch(string fileName)
        {
            // fileName is already absolute, so Path.Combine returns it unchanged. For foo.pbo the
            // derived names are foo.old, foo.delta and foo.delta.7z.
            string path = Path.Combine(options.CurrentDirectory, "@BreakingPoint\\\\", fileName);
            string oldPath = Path.ChangeExtension(path, ".old");
            string deltaPath = Path.ChangeExtension(path, ".delta");
            string deltaPath7z = Path.ChangeExtension(path, ".delta.7z");

            if (!File.Exists(path))
                return false;
            if (File.Exists(oldPath))
                File.Delete(oldPath);

            // The current file is moved aside so the patch can rebuild it at the original path
            // from .old plus .delta.
            File.Move(path, oldPath);

            bool patched = true;
            try
            {
                // Extracting the archive is expected to produce foo.delta next to it, which
                // PatchFile reads.
                SharpRSync.Utility.Decompress7zip(new FileInfo(deltaPath7z));

                SharpRSync.Interface.PatchFile(oldPath, deltaPath, path);
            }
            catch (Exception)
            {
                // The original goes back in place for the full download
                File.Copy(oldPath, path, true);
                // On any exception the original is copied back over whatever partial output
                // exists.
                patched = false;
            }

            // The leftover .old, .delta and .delta.7z files are removed whether or not patching
            // succeeded, so a stale delta is never reapplied.
            if (File.Exists(oldPath))
                File.Delete(oldPath);

            if (File.Exists(deltaPath))
                File.Delete(deltaPath);

            if (File.Exists(deltaPath7z))
                File.Delete(deltaPath7z);

            return patched;
        }

        // Check to see if the content lenght of a file exists, if not it doesnt
        private bool DeltaPatchExists(string url)
        {
            // Any positive length means present; a zero-length response counts as absent.
            int contentLength = this.GetContentLength(url);
            if (contentLength > 0)
                return true;
            return false;
        }

        /// <summary>
        /// Builds the human-readable status and, during a download, writes the computed percentage
        /// into currentStatus.Progress, the value that Download's loop reports.
        /// </summary>
        public string GetStatusMessage()
        {
            var status = "";
            var speed = "";
            var time = "";

            long fileSizeKB = 0, downloadedKB = 0;
            double progress = 0;
            int threadsRunning = 0;

            try
            {
                if (fileDownloader != null)
                {

                    fileSizeKB = fileDownloader.FileSize / 1024;
                    downloadedKB = fileDownloader.DownloadedByteCount / 1024;
                    // Example: a 10,485,760-byte file is 10,240 KB; with 5,120 KB done, progress
                    // is 50. With a size under 1 KB the division gives infinity or NaN,
                    // Convert.ToDecimal throws, and the empty catch leaves speed and time blank.
                    progress = ((double)downloadedKB / fileSizeKB) * 100;
                    currentStatus.Progress = Convert.ToDecimal(progress);

                    threadsRunning = fileDownloader.NumberOfActiveDownloaders;
                    double speedCheck = 0;
                    if (fileDownloader.DownloadSpeed > 0)
                        speedCheck = fileDownloader.DownloadSpeed / 1024.0;
                    // Below 1024 KB/s the speed shows in KB/s; for example, 3,145,728 B/s is 3,072
                    // KB/s, shown as 3 MB/s.
                    if (speedCheck < 1024)
                    {
                        speedCheck = Math.Round(speedCheck);
                        speed = speedCheck + " KB/s";
                    }
                    else
                    {
                        speedCheck = Math.Round(speedCheck / 1024);
                        speed = speedCheck + " MB/s";
                    }
                    time = "Time Remaining: " + fileDownloader.TimeRemaining;
                }
            }
            catch (Exception)
            {
            }


            // Tasks without a case return the empty string.
            switch (currentStatus.Task)
            {
                case Task.DELTA_CHECK:
                    status = "Checking Delta Patch For File " + currentStatus.File.Name + "...";
                    break;
                case Task.DELTA_REQUEST:
                    status = "Requesting New Delta Patch For File " + currentStatus.File.Name + "...";
                    break;
                case Task.DELTA_REQUEST_SUCCESS:
                    status = "Successfully Requested New Delta Patch For File " + currentStatus.File.Name + "...";
                    break;
                case Task.DELTA_REQUEST_WAIT:
                    status = "Waiting for Server to Generate New Delta Patch For File " + currentStatus.File.Name + "...";
                    break;
                case Task.DELTA_REQUEST_UPLOAD:
                    status = "Uploading Signature to Server For File " + currentStatus.File.Name + "...";
                    break;
                case Task.DELTA_DOWNLOAD:
                    status = "Downloading Delta Patch For File " + currentStatus.File.Name + "...";
                    break;
                case Task.DELTA_VALID:
                    status = "Delta Patch Success For File " + currentStatus.File.Name + "...";
                    break;
                case Task.DELTA_INVALID:
                    status = "Delta Patch Failure For File " + currentStatus.File.Name + "...";
                    break;
                case Task.DECOMPRESSING:
                    status = "Uncompressing File " + currentStatus.File.Name + "...";
                    break;
                case Task.INIT:
                    status = "Initializing..";
                    break;
                case Task.LOADING:
                    status = "Loading...";
                    break;
                case Task.CHECKING:
                    status = "Checking...";
                    break;
                case Task.DOWNLOADING:
                    try
                    {
                        // The thread count and time remaining are shown only once the file size
                        // and total are known; any exception here leaves the status empty.
                        if (fileDownloader.FileSize > 0 && currentStatus.FilesTotal > 0)
                            status = "Downloading " + currentStatus.FilesDownloaded + " Of " + currentStatus.FilesTotal + " " + currentStatus.File.Name + " @ " + speed + " Threads: " + threadsRunning + " " + time;
                        else
                            status = "Downloading " + currentStatus.FilesDownloaded + " Of " + currentStatus.FilesTotal + " " + currentStatus.File.Name + " @ " + speed;
                    }
                    catch (Exception)
                    {
                        
                    }
                    break;
                case Task.NOTICE:
                    status = currentStatus.Message;
                    break;
                case Task.STARTING:
                    status = "Starting Download Of " + currentStatus.File.Name;
                    break;
            }

            return status;
        }

        /// <summary>
        /// Returns the live shared object, so its fields keep changing as the worker runs.
        /// </summary>
        public Status GetStatus()
        {
            return currentStatus;
        }

        /// <summary>
        /// Stops and releases the downloader and swallows any error; clearing the field also ends a
        /// wait loop in Download.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (fileDownloader != null)
                {
                    fileDownloader.Stop();
                    fileDownloader.Cleanup();
                    fileDownloader = null;
                }
                
            }
            catch (Exception)
            {
                
            }
        }
#endregion

    }
}
