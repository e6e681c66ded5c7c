// Stand-in for Steamworks.NET and the Steam client (not served here). The game's install folder comes from
// the environment variable STEAM_GAME_FOLDER and the workshop item's folder from STEAM_WORKSHOP_FOLDER:
// Steam runs only while the first is set, the game is installed when that folder exists, and no workshop
// update is ever pending.
using System;
using System.Collections.Generic;
using System.IO;

namespace Steamworks
{
    public struct AppId_t
    {
        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }
    }

    public struct PublishedFileId_t
    {
        public ulong m_PublishedFileId;

        public PublishedFileId_t(ulong value)
        {
            m_PublishedFileId = value;
        }
    }

    public struct SteamAPICall_t
    {
        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value)
        {
            m_SteamAPICall = value;
        }
    }

    public struct RemoteStorageSubscribePublishedFileResult_t
    {
    }

    public struct RemoteStorageUnsubscribePublishedFileResult_t
    {
    }

    public static class SteamAPI
    {
        internal static string GameFolder
        {
            get { return Environment.GetEnvironmentVariable("STEAM_GAME_FOLDER"); }
        }

        internal static string WorkshopFolder
        {
            get { return Environment.GetEnvironmentVariable("STEAM_WORKSHOP_FOLDER") ?? ""; }
        }

        public static bool IsSteamRunning()
        {
            return !string.IsNullOrEmpty(GameFolder);
        }

        public static bool Init()
        {
            return IsSteamRunning();
        }

        public static void Shutdown()
        {
        }

        /// <summary>
        /// Hands every finished call to the call result that waits for it.
        /// </summary>
        public static void RunCallbacks()
        {
            CallbackDispatcher.Run();
        }
    }

    public static class Packsize
    {
        public static bool Test()
        {
            // Always true here, while Steamworks.NET checks that its structs are packed as the
            // native library expects.
            return true;
        }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID()
        {
            // A fixed ID is returned here, unlike Steamworks, which gives the ID of the app the
            // process runs as.
            return new AppId_t(107410);
        }
    }

    public static class SteamApps
    {
        public static bool BIsAppInstalled(AppId_t appID)
        {
            // The appID is ignored here, so any app counts as installed when the game folder
            // exists; Steam checks the given app.
            return Directory.Exists(SteamAPI.GameFolder);
        }

        public static uint GetAppInstallDir(AppId_t appID, out string pchFolder, uint cchFolderBufferSize)
        {
            pchFolder = SteamAPI.GameFolder ?? "";
            return (uint)pchFolder.Length;
        }
    }

    public static class SteamUGC
    {
        /// <summary>
        /// The first value is nonzero while the item's folder exists.
        /// </summary>
        public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize)
        {
            pchFolder = SteamAPI.WorkshopFolder;
            bool installed = Directory.Exists(pchFolder);
            // One byte stands for any installed item here, unlike Steam, which reports the item's
            // real size on disk.
            punSizeOnDisk = installed ? 1UL : 0UL;
            return installed;
        }

        public static bool GetItemUpdateInfo(PublishedFileId_t nPublishedFileID, out bool pbNeedsUpdate, out bool pbIsDownloading, out ulong punBytesDownloaded, out ulong punBytesTotal)
        {
            pbNeedsUpdate = false;
            pbIsDownloading = false;
            punBytesDownloaded = 0;
            punBytesTotal = 0;
            return true;
        }

        /// <summary>
        /// The subscription succeeds at once; its result reaches the call result on the next RunCallbacks.
        /// </summary>
        public static SteamAPICall_t SubscribeItem(PublishedFileId_t nPublishedFileID)
        {
            return CallbackDispatcher.Finish(new RemoteStorageSubscribePublishedFileResult_t());
        }
    }

    public sealed class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private APIDispatchDelegate func;

        public static CallResult<T> Create(APIDispatchDelegate func = null)
        {
            return new CallResult<T>() { func = func };
        }

        /// <summary>
        /// Waits for the call's result; a null func keeps the one given to Create.
        /// </summary>
        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null)
                this.func = func;
            // The IO failure flag is always false in this stub, while Steam sets it when the call
            // could not complete.
            CallbackDispatcher.Wait(hAPICall, result => this.func((T)result, false));
        }
    }

    internal static class CallbackDispatcher
    {
        private static ulong lastCall;
        private static Dictionary<ulong, object> results = new Dictionary<ulong, object>();
        private static Dictionary<ulong, Action<object>> waiting = new Dictionary<ulong, Action<object>>();

        internal static SteamAPICall_t Finish(object result)
        {
            lock (results)
            {
                lastCall++;
                results[lastCall] = result;
                return new SteamAPICall_t(lastCall);
            }
        }

        internal static void Wait(SteamAPICall_t call, Action<object> handler)
        {
            lock (results)
            {
                waiting[call.m_SteamAPICall] = handler;
            }
        }

        internal static void Run()
        {
            List<KeyValuePair<Action<object>, object>> due = new List<KeyValuePair<Action<object>, object>>();
            lock (results)
            {
                foreach (ulong call in new List<ulong>(waiting.Keys))
                {
                    if (results.ContainsKey(call))
                    {
                        due.Add(new KeyValuePair<Action<object>, object>(waiting[call], results[call]));
                        waiting.Remove(call);
                        results.Remove(call);
                    }
                }
            }
            foreach (KeyValuePair<Action<object>, object> handler in due)
                handler.Key(handler.Value);
        }
    }
}
