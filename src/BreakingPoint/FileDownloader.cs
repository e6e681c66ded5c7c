using System;
using System.IO;
using System.Net;
using System.Threading;

namespace BreakingPoint
{
    public class CompletedDownloadEventArgs : EventArgs
    {
        public bool GotEntireFile { get; set; }
        public string SavedFileName { get; set; }
    }

    /// <summary>
    /// Downloads one file in the background into a ".part" file that is renamed once complete. With a
    /// known length and a server that takes ranges, its segments are fetched by up to threads parallel
    /// range requests; else by one request.
    /// </summary>
    public class FileDownloader
    {
        /// <summary>
        /// Fires once when the download ends, on failure too.
        /// </summary>
        public event EventHandler<CompletedDownloadEventArgs> DownloadComplete;

        private Uri url;
        private string savedFileName;
        private bool overwrite;
        private int threads;
        private int segmentSize;
        private int segmentCount;
        private int nextSegment;
        private long downloadedByteCount;
        private int activeDownloaders;
        private volatile bool stopped;
        private DateTime startTime;

        public FileDownloader(Uri url, string fileName, string folder, bool overwrite, int threads, int segmentSize)
        {
            this.url = url;
            // Without a name the file is named as the URL's path ends, without the query
            savedFileName = Path.Combine(folder, fileName ?? Path.GetFileName(url.LocalPath));
            this.overwrite = overwrite;
            this.threads = threads;
            this.segmentSize = segmentSize;
        }

        /// <summary>
        /// In bytes; 0 while the length is unknown.
        /// </summary>
        public long FileSize { get; private set; }

        public long DownloadedByteCount
        {
            get { return Interlocked.Read(ref downloadedByteCount); }
        }

        public int NumberOfActiveDownloaders
        {
            get { return activeDownloaders; }
        }

        /// <summary>
        /// Bytes per second since the start.
        /// </summary>
        public double DownloadSpeed
        {
            get
            {
                double seconds = (DateTime.Now - startTime).TotalSeconds;
                return seconds > 0 ? DownloadedByteCount / seconds : 0;
            }
        }

        public string TimeRemaining
        {
            get
            {
                double speed = DownloadSpeed;
                if (speed <= 0 || FileSize <= 0)
                    return "Unknown";
                return TimeSpan.FromSeconds(Math.Round((FileSize - DownloadedByteCount) / speed)).ToString();
            }
        }

        private string PartFileName
        {
            get { return savedFileName + ".part"; }
        }

        public void StartDownload()
        {
            startTime = DateTime.Now;
            new Thread(Download) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            stopped = true;
        }

        /// <summary>
        /// Removes the part file that a stopped or failed download leaves.
        /// </summary>
        public void Cleanup()
        {
            if (File.Exists(PartFileName))
                File.Delete(PartFileName);
        }

        private void Download()
        {
            bool gotEntireFile = false;
            try
            {
                if (!overwrite && File.Exists(savedFileName))
                {
                    gotEntireFile = true;
                }
                else
                {
                    bool acceptsRanges = ReadFileInfo();
                    Directory.CreateDirectory(Path.GetDirectoryName(savedFileName));
                    using (FileStream part = File.Create(PartFileName))
                    {
                        part.SetLength(FileSize);
                    }

                    if (acceptsRanges && FileSize > 0 && threads > 1)
                        DownloadSegments();
                    else
                        DownloadRange(0, -1);

                    gotEntireFile = !stopped && (FileSize == 0 || DownloadedByteCount == FileSize);
                    if (gotEntireFile)
                    {
                        if (File.Exists(savedFileName))
                            File.Delete(savedFileName);
                        File.Move(PartFileName, savedFileName);
                    }
                }
            }
            catch (Exception)
            {
                // Reported as GotEntireFile false
            }

            if (DownloadComplete != null)
                DownloadComplete(this, new CompletedDownloadEventArgs() { GotEntireFile = gotEntireFile, SavedFileName = savedFileName });
        }

        /// <summary>
        /// Reads the length and whether the server takes ranges from a HEAD request.
        /// </summary>
        private bool ReadFileInfo()
        {
            WebRequest request = WebRequest.Create(url);
            request.Method = "HEAD";
            using (WebResponse response = request.GetResponse())
            {
                FileSize = Math.Max(response.ContentLength, 0);
                return response.Headers[HttpResponseHeader.AcceptRanges] == "bytes";
            }
        }

        private void DownloadSegments()
        {
            segmentCount = (int)((FileSize + segmentSize - 1) / segmentSize);
            Thread[] downloaders = new Thread[Math.Min(threads, segmentCount)];
            for (int i = 0; i < downloaders.Length; i++)
            {
                downloaders[i] = new Thread(DownloadNextSegments) { IsBackground = true };
                downloaders[i].Start();
            }
            foreach (Thread downloader in downloaders)
                downloader.Join();
        }

        /// <summary>
        /// Takes segments until none is left; a failed one stops the whole download.
        /// </summary>
        private void DownloadNextSegments()
        {
            try
            {
                int segment;
                while (!stopped && (segment = Interlocked.Increment(ref nextSegment) - 1) < segmentCount)
                {
                    long from = (long)segment * segmentSize;
                    DownloadRange(from, Math.Min(from + segmentSize, FileSize) - 1);
                }
            }
            catch (Exception)
            {
                stopped = true;
            }
        }

        /// <summary>
        /// Writes the bytes from..to into the part file at their place; a negative to takes the whole file.
        /// </summary>
        private void DownloadRange(long from, long to)
        {
            Interlocked.Increment(ref activeDownloaders);
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                if (to >= 0)
                    request.AddRange(from, to);
                using (WebResponse response = request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream part = new FileStream(PartFileName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    part.Seek(from, SeekOrigin.Begin);
                    byte[] buffer = new byte[65536];
                    int read;
                    while (!stopped && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        part.Write(buffer, 0, read);
                        Interlocked.Add(ref downloadedByteCount, read);
                    }
                }
            }
            finally
            {
                Interlocked.Decrement(ref activeDownloaders);
            }
        }
    }
}
