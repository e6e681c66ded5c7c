/*
 * Checks the Steam link and workshop worker in a temporary game folder and workshop item folder,
 * which the constructor publishes through environment variables and Dispose clears. A served
 * updater.xml supplies the remote updater, game and mod versions and the server list. The tests
 * read these values, create the symbolic link that replaces the mod folder with the workshop item,
 * and run the workshop worker to see when it links the mod folder and when it leaves a folder or
 * link in place. A mod.cpp whose text names its origin tells which folder the mod folder path
 * really shows.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace BreakingPoint.Tests
{
    /// <summary>
    /// The Steam stand-in reads the game's and the workshop item's folders from two environment variables.
    /// </summary>
    public class SteamTests : IDisposable
    {
        private readonly string game = TestFiles.NewFolder();
        private readonly string workshopItem = TestFiles.NewFolder();
        private readonly WebServer server = new WebServer();

        public SteamTests()
        {
            // Environment variables are process-wide, so Dispose resets both.
            Environment.SetEnvironmentVariable("STEAM_GAME_FOLDER", game);
            Environment.SetEnvironmentVariable("STEAM_WORKSHOP_FOLDER", workshopItem);
            // This marker shows through ModFolder once it links here.
            File.WriteAllText(Path.Combine(workshopItem, "mod.cpp"), "workshop");
            // Remote versions: updater 1.0.0, game build 131969, and the first listed update,
            // 0.8.2, as the mod version; two servers as ip and port.
            server.Files["updates.example/download/updater.xml"] = Encoding.UTF8.GetBytes(
                "<root><Updater>1.0.0</Updater><Arma3>131969</Arma3><Updates><Update version=\"0.8.2\"/><Update version=\"0.8.1\"/></Updates>"
                + "<Serverlist><Server ip=\"127.0.0.1\" port=\"2302\"/><Server ip=\"127.0.0.2\" port=\"2402\"/></Serverlist></root>");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STEAM_GAME_FOLDER", null);
            Environment.SetEnvironmentVariable("STEAM_WORKSHOP_FOLDER", null);
            server.Dispose();
        }

        private string ModFolder
        {
            get { return Path.Combine(game, "@BreakingPoint"); }
        }

        private static bool IsLink(string folder)
        {
            // A symbolic link to a folder carries the ReparsePoint attribute.
            return new DirectoryInfo(folder).Attributes.HasFlag(FileAttributes.ReparsePoint);
        }

        [Fact]
        public void SteamLink_ReadsVersionsServersAndFolders()
        {
            Directory.CreateDirectory(Path.Combine(ModFolder, "Addons"));
            // The local mod version is read from Addons/version.dat.
            File.WriteAllText(Path.Combine(ModFolder, "Addons", "version.dat"), "0.8.1");

            BPSteamLink steamLink = new BPSteamLink();

            // An up-to-date launcher has the version of updater.xml's Updater, so it doesn't start the updater
            Assert.Equal(steamLink.RemoteUpdaterVersion, steamLink.LocalUpdaterVersion);
            Assert.Equal("131969", steamLink.RemoteArmaVersion);
            Assert.Equal("0.8.2", steamLink.RemoteBreakingPointVersion);
            Assert.Equal("0.8.1", steamLink.LocalBreakingPointVersion);
            // Each server entry becomes an endpoint written as ip:port.
            Assert.Equal(new[] { "127.0.0.1:2302", "127.0.0.2:2402" }, steamLink.ServerList.ConvertAll(endPoint => endPoint.ToString()));
            Assert.Equal(game, steamLink.ArmaFolder);
            Assert.Equal(ModFolder, steamLink.BreakingPointFolder);
            Assert.Equal(workshopItem, steamLink.WorkshopFolder);
            Assert.False(steamLink.GetUpdateStatus().needsUpdate);
        }

        [Fact]
        public void SteamLink_ThrowsWhenSteamOrGameIsMissing()
        {
            Environment.SetEnvironmentVariable("STEAM_GAME_FOLDER", null);
            // An unset game folder is reported as Steam not running.
            Assert.Throws<BPSteamLink.Exceptions.SteamNotRunning>(() => new BPSteamLink());

            Environment.SetEnvironmentVariable("STEAM_GAME_FOLDER", Path.Combine(game, "missing"));
            // A game folder that doesn't exist is reported as the game not being installed.
            Assert.Throws<BPSteamLink.Exceptions.ArmaNotInstalled>(() => new BPSteamLink());
        }

        [Fact]
        public void CreateSteamLink_ReplacesModFolderWithLinkToWorkshopItem()
        {
            // A real folder with content, which CreateSteamLink must replace.
            Directory.CreateDirectory(Path.Combine(ModFolder, "Addons"));
            BPSteamLink steamLink = new BPSteamLink();
            Assert.False(steamLink.HasSteamLink);

            steamLink.CreateSteamLink();

            Assert.True(steamLink.HasSteamLink);
            // The mod folder now shows the workshop item's marker file.
            Assert.Equal("workshop", File.ReadAllText(Path.Combine(ModFolder, "mod.cpp")));
        }

        private static void RunWorkshop()
        {
            SteamWorkshop workshop = new SteamWorkshop();
            RunWorkerCompletedEventArgs result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            workshop.RunWorkerCompleted += (sender, e) => { result = e; done.Set(); };
            // Subscribes before Start, then waits up to 60 seconds and requires the run to end
            // without error.
            workshop.Start(new SteamWorkshop.Options());
            Assert.True(done.WaitOne(TimeSpan.FromSeconds(60)), "the workshop run did not end");
            Assert.Null(result.Error);
        }

        [Fact]
        public void Workshop_LinksModFolder_AndKeepsALinkMadeBefore()
        {
            Directory.CreateDirectory(Path.Combine(ModFolder, "Addons"));
            RunWorkshop();
            Assert.True(IsLink(ModFolder));
            Assert.Equal("workshop", File.ReadAllText(Path.Combine(ModFolder, "mod.cpp")));

            string other = TestFiles.NewFolder();
            File.WriteAllText(Path.Combine(other, "mod.cpp"), "other");
            // The link made above is removed so a different one can take its place.
            Directory.Delete(ModFolder);
            // A link made outside the worker, to another folder; the next run must keep it.
            TestFiles.Run("ln", "-s " + other + " " + ModFolder, game);
            RunWorkshop();
            Assert.Equal("other", File.ReadAllText(Path.Combine(ModFolder, "mod.cpp")));
        }

        [Fact]
        public void Workshop_KeepsModFolderWhileTheItemIsNotInstalled()
        {
            Directory.CreateDirectory(ModFolder);
            File.WriteAllText(Path.Combine(ModFolder, "mod.cpp"), "http");
            // The workshop item's folder doesn't exist, as when the item isn't installed.
            Environment.SetEnvironmentVariable("STEAM_WORKSHOP_FOLDER", Path.Combine(workshopItem, "missing"));

            RunWorkshop();

            // The real folder and its http content stay untouched.
            Assert.False(IsLink(ModFolder));
            Assert.Equal("http", File.ReadAllText(Path.Combine(ModFolder, "mod.cpp")));
        }
    }
}
