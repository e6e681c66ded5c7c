/*
 * Connects the launcher to the Steam client and gathers the install paths, versions and server
 * list it needs. The constructor runs its Steam checks in a fixed order, starts the Steam API,
 * registers workshop call results and then runs RefreshAPI, shutting the API down again if a later
 * step fails. RefreshAPILight reads only local state (install folders, workshop item state, local
 * version strings), while RefreshAPI also downloads the updater XML and rebuilds the server list.
 * The properties return this cached state, and Dispose ends the Steam session the constructor
 * opened.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using Steamworks;

namespace BreakingPoint
{
    public class BPSteamLink : IDisposable
    {
        /// <summary>
        /// Groups the four failure types the constructor throws, so a caller can tell which startup
        /// check failed by catching each type.
        /// </summary>
        public class Exceptions
        {
            public class SteamAPIFailure : Exception
            {
                public SteamAPIFailure() { }
            }

            public class PackSizeFailure : Exception
            {
                public PackSizeFailure() { }
            }

            public class SteamNotRunning : Exception
            {
                public SteamNotRunning() { }
            }

            public class ArmaNotInstalled : Exception
            {
                public ArmaNotInstalled() { }
            }
        }

        private bool _subscribed           = false;
        private bool _workshopInstalled    = false;

        /* Other class data */
        private string _armaFolder        = "";
        private string _breakingPointFolder= "";
        private string _workshopFolder    = "";

        private bool _needsRefresh        = true;

        /* These are the versions that the launcher knows about */
        private string _localBreakingPointVer = "false";
        private string _localArmaVer          = "false";

        private string _remoteBreakingPointVer    = "false";
        private string _remoteArmaVer             = "false";
        private string _remoteUpdaterVer          = "false";

        /// <summary>
        /// Filled by RefreshAPI from the updater XML.
        /// </summary>
        private List<IPEndPoint> _serverList    = new List<IPEndPoint>();

        private XmlDocument _updaterXmlDoc = new XmlDocument();

        /// <summary>
        /// Workshop item whose install and update state RefreshAPILight and GetUpdateStatus query.
        /// </summary>
        private PublishedFileId_t _pub = new PublishedFileId_t(426629791);

        /* Callback Handler Variables */
        private CallResult<RemoteStorageSubscribePublishedFileResult_t> OnRemoteStorageSubscribePublishedFileResultCallResult;
        private CallResult<RemoteStorageUnsubscribePublishedFileResult_t> OnRemoteStorageUnsubscribePublishedFileResultCallResult;

        public BPSteamLink()
        {
            /* Check Steam State */
            if (SteamAPI.IsSteamRunning() != true)
            {
                throw new BPSteamLink.Exceptions.SteamNotRunning();
            }

            /* Try to Initialize the Steam API */
            if (SteamAPI.Init() != true)
            {
                throw new BPSteamLink.Exceptions.SteamAPIFailure();
            }

            /* Check CallBacks */
            if (Packsize.Test() != true)
            {
                SteamAPI.Shutdown();
                throw new BPSteamLink.Exceptions.PackSizeFailure();
            }

            /* Get Arma Info */
            if (SteamApps.BIsAppInstalled(SteamUtils.GetAppID()) != true)
            {
                SteamAPI.Shutdown();
                throw new BPSteamLink.Exceptions.ArmaNotInstalled();
            }

            OnRemoteStorageSubscribePublishedFileResultCallResult = CallResult<RemoteStorageSubscribePublishedFileResult_t>.Create(OnRemoteStorageSubscribePublishedFileResult);
            OnRemoteStorageUnsubscribePublishedFileResultCallResult = CallResult<RemoteStorageUnsubscribePublishedFileResult_t>.Create(OnRemoteStorageUnsubscribePublishedFileResult);
            
            /* Let's load / refresh stuff */
            try
            {
                RefreshAPI();
            }
            catch (Exception)
            {
                SteamAPI.Shutdown();
                throw;
            }
        }

        /// <summary>
        /// Pairs with the SteamAPI.Init in the constructor; call it once when the object is no
        /// longer needed, for example through a using block.
        /// </summary>
        public void Dispose()
        {
            SteamAPI.Shutdown();
        }

        public bool NeedsRefresh
        {
            get { return _needsRefresh; }
        }

        public List<IPEndPoint> ServerList
        {
            // Returns a new list each time, so edits by callers never reach the cached servers and
            // a later RefreshAPI does not change a list already handed out.
            get { return new List<IPEndPoint>(_serverList); }
        }

        private void OnRemoteStorageSubscribePublishedFileResult(RemoteStorageSubscribePublishedFileResult_t pCallback, bool bIOFailure)
        {
            /* Do nothing */
        }

        private void OnRemoteStorageUnsubscribePublishedFileResult(RemoteStorageUnsubscribePublishedFileResult_t pCallback, bool bIOFailure)
        {
            /* Do nothing */
        }

        /// <summary>
        /// Makes no network call, so it can be re-run cheaply; RefreshAPI calls it first.
        /// </summary>
        public void RefreshAPILight()
        {
            // 260 is the size of the buffer for the returned path.
            SteamApps.GetAppInstallDir(SteamUtils.GetAppID(), out _armaFolder, 260);
            _breakingPointFolder = Path.Combine(_armaFolder, "@BreakingPoint");

            UInt64 stateFlags;

            SteamUGC.GetItemInstallInfo(_pub, out stateFlags, out _workshopFolder, 260);

            // Any nonzero state flag counts as installed; _workshopInstalled is only set here and
            // never cleared, so once true it stays true for this object.
            if (stateFlags > 0)
            {
                _workshopInstalled = true;
            }

            // A missing or unreadable version.dat is ignored and _localBreakingPointVer keeps its
            // earlier value.
            try
            {
                StreamReader versionFile = new StreamReader(Path.Combine(_breakingPointFolder, "Addons", "version.dat"));
                _localBreakingPointVer = versionFile.ReadToEnd();
                versionFile.Close();
            }
            catch (Exception) { };

            try
            {
                FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(_armaFolder, "arma3.exe"));
                string version = myFileVersionInfo.ProductVersion;
                string[] tempArray = version.Split('.');
                _localArmaVer = tempArray[3];
            }
            catch (Exception) { };
        }
        
        /// <summary>
        /// Unlike RefreshAPILight, errors here are not caught: a failed download, a missing Updater
        /// or Arma3 node (SelectSingleNode then returns null) or a bad server entry propagates to
        /// the caller.
        /// </summary>
        public void RefreshAPI()
        {
            RefreshAPILight();

            XmlReaderSettings readerSettings = new XmlReaderSettings();
            readerSettings.DtdProcessing = DtdProcessing.Ignore;
            // The random number from 0 to 99999998 makes the request URL differ between calls, so
            // a cache keyed on the URL cannot serve an older copy; DTDs are skipped rather than
            // processed.
            using (XmlReader reader = XmlReader.Create("http://updates.example/download/updater.xml?cache=" + new Random().Next(0, 99999999), readerSettings))
            {
                _updaterXmlDoc.Load(reader);
            }

            _remoteUpdaterVer = _updaterXmlDoc.SelectSingleNode("//root//Updater").InnerText;
            _remoteArmaVer = _updaterXmlDoc.SelectSingleNode("//root//Arma3").InnerText;

            XmlNodeList nodes = _updaterXmlDoc.SelectNodes("//root//Updates//Update");
            // Only the first Update element is read; its version attribute becomes the remote
            // version, and with no Update elements the earlier value is kept.
            foreach (XmlElement node in nodes)
            {
                _remoteBreakingPointVer = node.GetAttribute("version");
                break;
            }

            // The list is cleared before parsing, so if an ip or port attribute fails to parse
            // midway the list holds only the entries read before the failure.
            _serverList.Clear();
            {
                XmlNodeList serverNodes = _updaterXmlDoc.SelectNodes("//root//Serverlist//Server");
                foreach (XmlElement node in serverNodes)
                {
                    _serverList.Add(new IPEndPoint(IPAddress.Parse(node.GetAttribute("ip")), Convert.ToInt32(node.GetAttribute("port"))));
                }
            }

        }

        public string RemoteUpdaterVersion
        {
            get { return _remoteUpdaterVer; }
        }

        public string RemoteBreakingPointVersion
        {
            get { return _remoteBreakingPointVer; }
        }

        public string RemoteArmaVersion
        {
            get { return _remoteArmaVer; }
        }

        public string LocalUpdaterVersion
        {
            // Read from the running assembly's file on each access rather than cached.
            get { return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion; }
        }

        public string LocalBreakingPointVersion
        {
            get { return _localBreakingPointVer; }
        }

        public string LocalArmaVersion
        {
            get { return _localArmaVer; }
        }

        public string ArmaFolder
        {
            get { return _armaFolder; }
        }

        public string WorkshopFolder
        {
            get { return _workshopFolder; }
        }

        public string BreakingPointFolder
        {
            get { return _breakingPointFolder; }
        }

        public bool IsSubscribed
        {
            get { return _subscribed; }
        }

#region SteamLink
        public bool HasSteamLink
        {
            get
            {
                // True only when the mod folder exists and is a reparse point, which is how a
                // directory link appears; a plain folder returns false.
                if (Directory.Exists(_breakingPointFolder) != true)
                {
                    return false;
                }

                DirectoryInfo info = new DirectoryInfo(_breakingPointFolder);
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint) == true)
                {
                    return true;
                }
                
                return false;
            }
        }

        public void CreateSteamLink()
        {
            // The existing folder and all its contents are deleted first, because a link cannot be
            // made at a path that already holds a directory.
            if (Directory.Exists(_breakingPointFolder) == true)
            {
                Directory.Delete(_breakingPointFolder, true);
            }
            
            // Points _breakingPointFolder at _workshopFolder, so both paths must come from a prior
            // refresh.
            SymbolicLink.CreateDirectoryLink(_breakingPointFolder, _workshopFolder);
        }
#endregion
        public struct SteamUpdateStatus
        {
            public bool needsUpdate;
            public bool downloading;
            public UInt64 bytesDownloaded;
            public UInt64 bytesTotal;
        }

        public SteamUpdateStatus GetUpdateStatus()
        {
            SteamUpdateStatus status;
            // The out arguments assign every field of the struct, which is what lets the otherwise
            // uninitialised status be returned.
            SteamUGC.GetItemUpdateInfo(_pub, out status.needsUpdate, out status.downloading, out status.bytesDownloaded, out status.bytesTotal);
            return status;
        }
    }
}
