using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Steamworks;

namespace BreakingPoint
{
    /// <summary>
    /// Handles the updating and downloading of mods from the
    /// arma workshop.
    /// </summary>
    public class SteamWorkshop
    {
        /// <summary>
        /// Holds the application options.
        /// </summary>
        private SteamWorkshop.Options options;

        /// <summary>
        /// Whether the client has successfully subscribed to the required mod.
        /// </summary>
        private bool subscribed;

        /// <summary>
        /// Whether the worker is currently running.
        /// </summary>
        public bool IsBusy()
        {
            return worker.IsBusy;
        }

        /// <summary>
        /// Holds the current status of the worker
        /// </summary>
        private Status currentStatus = new Status();

        #region Internal
        /// <summary>
        /// Background worker for downloading/installing/updating the mod.
        /// </summary>
        private readonly BackgroundWorker worker = new BackgroundWorker();

        /// <summary>
        /// Constructor for the Updater.
        /// </summary>
        public SteamWorkshop()
        {
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += worker_DoWork;
            worker.ProgressChanged += worker_ProgressChanged;
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
        }

        /// <summary>
        /// Deconturctor for the workshop uploader.
        /// </summary>
        ~SteamWorkshop()
        {
            Dispose();
        }

        /// <summary>
        /// Initalizes the Worker.
        /// </summary>
        /// <param name="initalOptions"></param>
        public void Start(Options initalOptions)
        {
            this.options = initalOptions;

            // Only one run at a time; a second Start while busy throws a bare Exception, after
            // options has already been replaced.
            if (!(worker.IsBusy))
            {
                worker.RunWorkerAsync();
            }
            else
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// Callback for when the application subscribes to the mod.
        /// </summary>
        /// <param name="pCallback"></param>
        /// <param name="bIOFailure"></param>
        private void OnRemoteStorageSubscribePublishedFileResult(RemoteStorageSubscribePublishedFileResult_t pCallback,
            bool bIOFailure)
        {
            // Sets the flag whatever the result or bIOFailure, so a failed subscribe still ends
            // the wait loop.
            subscribed = true;
        }

        /// <summary>
        /// Callback for when the application unsubscribes to the mod.
        /// </summary>
        /// <param name="pCallback"></param>
        /// <param name="bIOFailure"></param>
        private void OnRemoteStorageUnsubscribePublishedFileResult(RemoteStorageUnsubscribePublishedFileResult_t pCallback,
            bool bIOFailure)
        {
            subscribed = false;
        }

        /// <summary>
        /// Method to execute to actually download/update the mod
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Set init progress
            currentStatus.Task = Task.INIT;
            currentStatus.Progress = 0;
            worker.ReportProgress(Convert.ToInt32(currentStatus.Progress), currentStatus);

            // Set limit progress
            currentStatus.Task = Task.LOADING;
            worker.ReportProgress(Convert.ToInt32(currentStatus.Progress), currentStatus);


            // Calculate Steam App path
            string steamAppPath = "";
            // 260 is the buffer size for the returned path. The app ID comes from the Steam
            // client, so the link below is made inside the install folder of whatever app Steam
            // reports.
            SteamApps.GetAppInstallDir(SteamUtils.GetAppID(), out steamAppPath,260);

            // Breaking Point http://steamcommunity.com/sharedfiles/filedetails/?id=426629791
            var contentID = new PublishedFileId_t()
            {
                m_PublishedFileId = 426629791
            };

            // The CallResult objects are kept in fields; if they were only locals they could be
            // collected before Steam answers, and the callback would never run.
            OnRemoteStorageSubscribePublishedFileResultCallResult = CallResult<RemoteStorageSubscribePublishedFileResult_t>.Create(OnRemoteStorageSubscribePublishedFileResult);
            OnRemoteStorageUnsubscribePublishedFileResultCallResult = CallResult<RemoteStorageUnsubscribePublishedFileResult_t>.Create(OnRemoteStorageUnsubscribePublishedFileResult);

            subscribed = false;

            SteamAPICall_t ACRE2Subscribe2Call = SteamUGC.SubscribeItem(contentID);
            OnRemoteStorageSubscribePublishedFileResultCallResult.Set(ACRE2Subscribe2Call, null);

            // Blocks the worker until the subscribe result arrives. Callbacks are pumped here
            // because nothing else in this class calls RunCallbacks.
            while (!subscribed)
            {
                Steamworks.SteamAPI.RunCallbacks();
                Thread.Sleep(250);
            }

            // Sleep to wait for download..

            Thread.Sleep(9000);

            bool installed = false, update = false;
            ulong punBytesProcessed = 0, punBytesTotal = 0;

            // Ends when all bytes have arrived, the item is not installed, or no update is
            // pending. Any exception is swallowed and the loop polls again after the same pause.
            while (true)
            {
                try
                {
                    Steamworks.SteamUGC.GetItemUpdateInfo(contentID, out installed, out update, out punBytesProcessed, out punBytesTotal);

                    if (punBytesTotal > 0 && punBytesProcessed == punBytesTotal)
                    {
                        // All bytes downloaded/updated/installed..
                        break;
                    }
                    else
                    {
                        if (!installed)
                        {
                            // NLT Workshop Warning.
                            break;
                        }

                        if (!update)
                        {
                            // No Updates Required
                            break;
                        }
                        
                        // Update Progress
                        currentStatus.Task = Task.UPDATING;
                        // Example: 3,000,000 of 12,000,000 bytes gives 25.00. A zero total, before
                        // the download has started, divides by zero, which the catch swallows.
                        decimal result = (decimal)punBytesProcessed / punBytesTotal * 100;
                        currentStatus.Progress = Math.Round(result,2);

                        // The integer sent to ReportProgress is rounded; the exact two-decimal
                        // value stays in currentStatus.
                        worker.ReportProgress(Convert.ToInt32(currentStatus.Progress), currentStatus);
                        Thread.Sleep(250);
                    }
                }
                catch (Exception)
                {
                    Thread.Sleep(250);
                }
            }

            // Copy Progress-
            currentStatus.Task = Task.COPYING;
            currentStatus.Progress = 0;
            worker.ReportProgress(Convert.ToInt32(currentStatus.Progress), currentStatus);

            /**
             * Steam Workshop directory
             */
            ulong punSizeOnDisk; string workshopPath;
            // The workshop folder reported here becomes the link target; while the item is not
            // installed, there is none and the mod folder is left as it is.
            bool itemInstalled = Steamworks.SteamUGC.GetItemInstallInfo(contentID, out punSizeOnDisk, out workshopPath, 260);

            // Shuts down the Steam API for the whole process; any later Steamworks call in this
            // process needs a new init first.
            Steamworks.SteamAPI.Shutdown();

            string path = Path.Combine(steamAppPath,@"@BreakingPoint");
            DirectoryInfo dir = new DirectoryInfo(path);

            bool createLink = itemInstalled;

            // An existing link is kept as it is, even if it points somewhere else; a real folder
            // with that name is deleted recursively and replaced by a link.
            if (itemInstalled && dir.Exists)
            {
                if (dir.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint))
                {
                    createLink = false;
                }
                else
                {
                    dir.Delete(true);
                }
            }

            if (createLink)
            {
                SymbolicLink.CreateDirectoryLink(path, workshopPath);
            }
        }

        /// <summary>
        /// Set the current status to the updater.
        /// </summary>
        /// <param name="task"></param>
        private void UpdateStatus(Task task)
        {
            currentStatus.Task = task;
            worker.ReportProgress(0, currentStatus);
        }

        #region Workshop Events
        #region Actual
        private CallResult<RemoteStorageSubscribePublishedFileResult_t> OnRemoteStorageSubscribePublishedFileResultCallResult;
        private CallResult<RemoteStorageUnsubscribePublishedFileResult_t> OnRemoteStorageUnsubscribePublishedFileResultCallResult;
        #endregion

        #region Pass-Through
        /// <summary>
        /// Underlying event from handling progress to the handler
        /// </summary>
        private event ProgressChangedEventHandler _progressChanged;

        /// <summary>
        /// Main event handler for the progress
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged
        {
            // Lock-free add: retries with CompareExchange until no other thread has changed the
            // delegate between the read and the write.
            add
            {
                ProgressChangedEventHandler handler = _progressChanged;

                ProgressChangedEventHandler assumed;
                do
                {
                    assumed = handler;
                    ProgressChangedEventHandler combined = (ProgressChangedEventHandler)Delegate.Combine(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange<ProgressChangedEventHandler>(ref _progressChanged, combined, assumed);
                } while (handler != assumed);
            }
            remove
            {
                ProgressChangedEventHandler handler = _progressChanged;
                ProgressChangedEventHandler assumed;

                do
                {
                    assumed = handler;
                    ProgressChangedEventHandler removeHandler = (ProgressChangedEventHandler)Delegate.Remove(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _progressChanged, removeHandler, assumed);
                } while (handler != assumed);
            }
        }

        /// <summary>
        /// Underlying event from handling completion to the handler
        /// </summary>
        private event RunWorkerCompletedEventHandler _runWorkerCompleted;

        /// <summary>
        /// Main event handler for the completion of the worker
        /// </summary>
        public event RunWorkerCompletedEventHandler RunWorkerCompleted
        {
            add
            {
                RunWorkerCompletedEventHandler handler = _runWorkerCompleted;

                RunWorkerCompletedEventHandler assumed;
                do
                {
                    assumed = handler;
                    RunWorkerCompletedEventHandler combined = (RunWorkerCompletedEventHandler)Delegate.Combine(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange<RunWorkerCompletedEventHandler>(ref _runWorkerCompleted, combined, assumed);
                } while (handler != assumed);
            }
            remove
            {
                RunWorkerCompletedEventHandler handler = _runWorkerCompleted;
                RunWorkerCompletedEventHandler assumed;

                do
                {
                    assumed = handler;
                    RunWorkerCompletedEventHandler removeHandler = (RunWorkerCompletedEventHandler)Delegate.Remove(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _runWorkerCompleted, removeHandler, assumed);
                } while (handler != assumed);
            }
        }

        /// <summary>
        /// Handles the main pass-through of progress from the worker instance.
        /// </summary>
        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the thread that called RunWorkerAsync when that thread has a synchronization
            // context, such as the UI thread; otherwise it runs on a pool thread.
            if (_progressChanged != null)
            {
                _progressChanged(this, e);
            }
        }

        /// <summary>
        /// Handles the main pass-through of a complete task from the worker.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Exceptions thrown inside worker_DoWork reach subscribers through e.Error here; they
            // are not rethrown.
            if (_runWorkerCompleted != null)
            {
                _runWorkerCompleted(this, e);
            }
        }


        /// <summary>
        /// Returns a string representation of the current state.
        /// </summary>
        /// <returns></returns>
        public string GetStatusMessage()
        {
            string statusMessage = "";
            // Updating shows the two-decimal value, for example "Updating 25.00%".
            switch (currentStatus.Task)
            {
                case Task.INIT:
                    statusMessage = "Starting...";
                    break;
                case Task.LOADING:
                    statusMessage = "Loading...";
                    break;
                case Task.UPDATING:
                    statusMessage = "Updating " + currentStatus.Progress + "%";
                    break;
                case Task.COPYING:
                    statusMessage = "Copying Files";
                    break;
            }

            return statusMessage;
        }

        /// <summary>
        /// Returns the current status.
        /// </summary>
        public Status GetStatus()
        {
            // Returns the live object that the worker keeps changing, not a snapshot.
            return currentStatus;
        }
        #endregion

        /// <summary>
        /// Disposes the Worker.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion
        #endregion

        #region Exceptions
        /// <summary>
        /// Base Exceptions for the workshop updater
        /// </summary>
        public class Exceptions
        {
            public class SteamAPIFailure : Exception { }
            public class PackSizeFailure : Exception { }
            public class SteamNotRunning : Exception { }
            public class ArmaNotInstalled : Exception { }
        }
        #endregion

        #region Structs
        /// <summary>
        /// Constant for the current state of the installer software.
        /// </summary>
        public enum Task
        {
            INIT, LOADING, UPDATING, COPYING
        }


        /// <summary>
        /// Information about the current status of the operation going on.
        /// </summary>
        public class Status
        {
            public decimal Progress { get; set; }
            public Task Task { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Options for the updater/installer. Completely required.
        /// </summary>
        public class Options
        {
            // Version of local files
            public string LocalVersion { get; set; }
            // Version of remote file
            public string ServerVersion { get; set; }
            // URL FOR ZIP
            public string SourceURL { get; set; }
            // URL for HASH
            public string HashURL { get; set; } 
            // Application's current directory.
            public string CurrentDirectory { get; set; }
            // Application's updater directory
            public string UpdaterDirectory { get; set; }
        }
        #endregion
    }
}
