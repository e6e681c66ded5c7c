/*
 * Runs the HTTP updater end to end against the local web server, inside a fresh folder holding an
 * empty @BreakingPoint/Addons tree. Each test serves a hash.xml listing files with their size and
 * MD5, plus the files, 7z archives or deltas it names, then starts an HTTP worker through Run and
 * checks the finished folder. The cases cover skipping files whose MD5 already matches, unpacking
 * 7z entries, patching with a delta and falling back to a full download, the six-executable
 * update, and failures that must leave no partial file or version.dat. The constructor changes the
 * process's current folder and Dispose restores it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using SharpRSync;
using Xunit;

namespace BreakingPoint.Tests
{
    public class HttpUpdateTests : IDisposable
    {
        private readonly string previousFolder = Directory.GetCurrentDirectory();
        private readonly string folder = TestFiles.NewFolder();
        /// <summary>
        /// Mod addons folder, where updated files and version.dat are expected.
        /// </summary>
        private readonly string addons;
        private readonly WebServer server = new WebServer();

        public HttpUpdateTests()
        {
            // ClientMD5 reads from the current folder, as the launcher's Login sets it
            Directory.SetCurrentDirectory(folder);
            addons = Path.Combine(folder, "@BreakingPoint", "Addons");
            Directory.CreateDirectory(addons);
        }

        public void Dispose()
        {
            // The current folder is process-wide, so it is put back to keep it from leaking into
            // later tests.
            Directory.SetCurrentDirectory(previousFolder);
            server.Dispose();
        }

        private HTTP.Options Options()
        {
            // LocalVersion 1 against ServerVersion 2 makes an update due, and the 2 is what
            // version.dat must hold afterwards. Deltas are fetched under DeltaUrl's delta/user/,
            // where the delta tests serve their archives.
            return new HTTP.Options()
            {
                LocalVersion = "1",
                ServerVersion = "2",
                CurrentDirectory = folder,
                SourceURL = "http://updates.example/download/",
                HashURL = "http://updates.example/download/hash.xml",
                DeltaUrl = "http://updates.example/delta/",
                DeltaMaster = "127.0.0.1",
                ChecksumUpdating = true,
                DeltaPatching = true,
                DeltaDynamic = true
            };
        }

        /// <summary>
        /// Subscribes before Start so a quick completion isn't missed, then blocks up to 60 seconds
        /// for the worker to finish. The returned args carry in Error any exception the run ended
        /// with.
        /// </summary>
        private static RunWorkerCompletedEventArgs Run(HTTP http, HTTP.Options options)
        {
            RunWorkerCompletedEventArgs result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            http.RunWorkerCompleted += (sender, e) => { result = e; done.Set(); };
            http.Start(options);
            Assert.True(done.WaitOne(TimeSpan.FromSeconds(60)), "the update did not end");
            return result;
        }

        private void ServeHashList(string files)
        {
            server.Files["updates.example/download/hash.xml"] = System.Text.Encoding.UTF8.GetBytes("<root><Files>" + files + "</Files></root>");
        }

        private static string FileEntry(string name, byte[] content)
        {
            // The element is left open, so the caller either closes it with "/>" or appends 7z
            // attributes. content is the byte length and md5 the hash compared with the local
            // file.
            return "<File name=\"" + name + "\" content=\"" + content.Length + "\" md5=\"" + TestFiles.MD5(content) + "\"";
        }

        /// <summary>
        /// Serves content 7z-packed as name + ".7z" and returns its hash.xml entry.
        /// </summary>
        private string ServePacked(string name, byte[] content)
        {
            // A separate folder keeps the source file and its archive out of the update folder.
            string packFolder = TestFiles.NewFolder();
            string fileName = Path.GetFileName(name);
            File.WriteAllBytes(Path.Combine(packFolder, fileName), content);
            TestFiles.SevenZip(packFolder, fileName + ".7z", fileName);
            byte[] archive = File.ReadAllBytes(Path.Combine(packFolder, fileName + ".7z"));
            server.Files["updates.example/download/" + name + ".7z"] = archive;
            // The entry carries the unpacked file's size and MD5 plus the archive's name, MD5 and
            // size, e.g. Addons/packed.pbo with name-7z Addons/packed.pbo.7z.
            return FileEntry(name, content) + " name-7z=\"" + name + ".7z\" md5-7z=\"" + TestFiles.MD5(archive) + "\" content-7z=\"" + archive.Length + "\"/>";
        }

        [Fact]
        public void Update_FetchesChangedFile_ExtractsCompressedOne_WritesVersion()
        {
            // Fixed seeds: same.pbo is already present with matching bytes, changed.pbo is present
            // with other bytes, and packed.pbo is missing locally.
            byte[] same = TestFiles.RandomBytes(1000, 10);
            // About 1.2 MB, so the download spans many chunks and reports progress while it runs.
            byte[] changed = TestFiles.RandomBytes(1200000, 11);
            byte[] packed = TestFiles.RandomBytes(3000, 12);
            File.WriteAllBytes(Path.Combine(addons, "same.pbo"), same);
            File.WriteAllBytes(Path.Combine(addons, "changed.pbo"), TestFiles.RandomBytes(5000, 13));

            ServeHashList(FileEntry("Addons/same.pbo", same) + "/>" + FileEntry("Addons/changed.pbo", changed) + "/>"
                + ServePacked("Addons/packed.pbo", packed));
            server.Files["updates.example/download/Addons/changed.pbo"] = changed;
            // A pause between chunks keeps the download going long enough for ProgressChanged to
            // fire during the DOWNLOADING task.
            server.ChunkDelay = 30;

            HTTP http = new HTTP();
            decimal highestProgress = 0;
            http.ProgressChanged += (sender, e) =>
            {
                http.GetStatusMessage();
                if (http.GetStatus().Task == HTTP.Task.DOWNLOADING)
                    highestProgress = Math.Max(highestProgress, http.GetStatus().Progress);
            };
            RunWorkerCompletedEventArgs result = Run(http, Options());

            Assert.Null(result.Error);
            Assert.Equal(changed, File.ReadAllBytes(Path.Combine(addons, "changed.pbo")));
            Assert.Equal(packed, File.ReadAllBytes(Path.Combine(addons, "packed.pbo")));
            // The downloaded archive is removed after extraction.
            Assert.False(File.Exists(Path.Combine(addons, "packed.pbo.7z")));
            // Its MD5 matches the list, so same.pbo is never fetched.
            Assert.False(server.WasRequested("GET", "updates.example/download/Addons/same.pbo"));
            Assert.Equal("2", File.ReadAllText(Path.Combine(addons, "version.dat")));
            // The download's percentage of bytes
            Assert.InRange(highestProgress, 1, 100);
        }

        [Fact]
        public void Update_IntoGameFolderWithoutModFolder_FetchesEveryFile()
        {
            // With no mod folder, no local file matches, so both entries must be downloaded and
            // the Addons tree created.
            Directory.Delete(Path.Combine(folder, "@BreakingPoint"), true);
            byte[] plain = TestFiles.RandomBytes(2000, 15);
            byte[] packed = TestFiles.RandomBytes(3000, 16);

            ServeHashList(FileEntry("Addons/same.pbo", plain) + "/>" + ServePacked("Addons/packed.pbo", packed));
            server.Files["updates.example/download/Addons/same.pbo"] = plain;

            RunWorkerCompletedEventArgs result = Run(new HTTP(), Options());

            Assert.Null(result.Error);
            Assert.Equal(plain, File.ReadAllBytes(Path.Combine(addons, "same.pbo")));
            Assert.Equal(packed, File.ReadAllBytes(Path.Combine(addons, "packed.pbo")));
        }

        [Fact]
        public void DeltaUpdate_PatchesOldFileWithServedDelta()
        {
            byte[] old = TestFiles.RandomBytes(3100000, 20);
            // The new file is the old one with 5000 random bytes inserted at offset 1,000,000,
            // giving 3,105,000 bytes that mostly match the old blocks.
            byte[] changed = old.Take(1000000).Concat(TestFiles.RandomBytes(5000, 21)).Concat(old.Skip(1000000)).ToArray();
            string bigFile = Path.Combine(addons, "big.pbo");
            File.WriteAllBytes(bigFile, old);

            // The delta for the signature of the old file, named by the MD5 of that signature
            string deltaFolder = TestFiles.NewFolder();
            Interface.GenerateSignature(bigFile, Path.Combine(deltaFolder, "big.sig"));
            // The delta is served under the MD5 of this signature, so the updater has to sign its
            // local big.pbo the same way to find it.
            string signatureMD5 = TestFiles.MD5(File.ReadAllBytes(Path.Combine(deltaFolder, "big.sig")));
            File.WriteAllBytes(Path.Combine(deltaFolder, "big.pbo"), changed);
            Interface.GenerateDelta(Path.Combine(deltaFolder, "big.sig"), Path.Combine(deltaFolder, "big.pbo"), Path.Combine(deltaFolder, "big.delta"));
            TestFiles.SevenZip(deltaFolder, "big.delta.7z", "big.delta");

            ServeHashList(FileEntry("Addons/big.pbo", changed) + "/>");
            // Only the delta archive is served for this file; no full download exists at its
            // SourceURL path.
            server.Files["updates.example/delta/user/" + signatureMD5 + ".delta.7z"] = File.ReadAllBytes(Path.Combine(deltaFolder, "big.delta.7z"));

            RunWorkerCompletedEventArgs result = Run(new HTTP(), Options());

            Assert.Null(result.Error);
            Assert.Equal(TestFiles.MD5(changed), TestFiles.MD5(File.ReadAllBytes(bigFile)));
            Assert.False(server.WasRequested("GET", "updates.example/download/Addons/big.pbo"));
            // Only big.pbo and version.dat remain, so the signature, the delta and its archive are
            // cleaned up.
            Assert.Equal(new[] { "big.pbo", "version.dat" }, Directory.GetFiles(addons).Select(Path.GetFileName).OrderBy(name => name));
        }

        [Fact]
        public void DeltaUpdate_FallsBackToFullDownloadWhenTheDeltaFails()
        {
            byte[] old = TestFiles.RandomBytes(3100000, 20);
            byte[] changed = TestFiles.RandomBytes(3100000, 22);
            string bigFile = Path.Combine(addons, "big.pbo");
            File.WriteAllBytes(bigFile, old);
            string signature = Path.Combine(TestFiles.NewFolder(), "big.sig");
            Interface.GenerateSignature(bigFile, signature);
            string delta = "updates.example/delta/user/" + TestFiles.MD5(File.ReadAllBytes(signature)) + ".delta.7z";

            ServeHashList(FileEntry("Addons/big.pbo", changed) + "/>");
            // The full file is served as well, for the fallback.
            server.Files["updates.example/download/Addons/big.pbo"] = changed;
            // Not a 7z archive, so it can't be applied
            server.Files[delta] = TestFiles.RandomBytes(1000, 23);

            // A delta that fails to apply, then one whose download breaks off
            foreach (string brokenGet in new[] { null, delta })
            {
                // Each pass starts from the old file, since the previous pass replaced it.
                File.WriteAllBytes(bigFile, old);
                // null breaks no download, leaving only the unusable delta; the second pass breaks
                // the delta's own GET.
                server.BrokenGet = brokenGet;

                RunWorkerCompletedEventArgs result = Run(new HTTP(), Options());

                Assert.Null(result.Error);
                Assert.Equal(changed, File.ReadAllBytes(bigFile));
                // No delta, signature or partial file is left from the failed attempt.
                Assert.Equal(new[] { "big.pbo", "version.dat" }, Directory.GetFiles(addons).Select(Path.GetFileName).OrderBy(name => name));
            }
        }

        /// <summary>
        /// Files of the performance update, expected in the game folder itself rather than in
        /// Addons.
        /// </summary>
        private static readonly string[] ArmaFiles = { "arma3.exe", "arma3server.exe", "physx3_x86.dll", "physx3common_x86.dll", "physx3cooking_x86.dll", "physx3gpu_x86.dll" };

        [Fact]
        public void Arma3PerfUpdate_FetchesTheSixExecutables()
        {
            server.AcceptRanges = false;
            for (int i = 0; i < ArmaFiles.Length; i++)
                server.Files["updates.example/download/" + ArmaFiles[i]] = TestFiles.RandomBytes(700000 + i, 30 + i);
            HTTP.Options options = Options();
            options.Arma3PerfUpdate = true;

            RunWorkerCompletedEventArgs result = Run(new HTTP(), options);

            Assert.Null(result.Error);
            for (int i = 0; i < ArmaFiles.Length; i++)
                Assert.Equal(server.Files["updates.example/download/" + ArmaFiles[i]], File.ReadAllBytes(Path.Combine(folder, ArmaFiles[i])));
        }

        [Fact]
        public void FailedDownload_EndsTheRunWithItsError_LeavesNoPartFileNorVersion()
        {
            HTTP.Options options = Options();
            options.Arma3PerfUpdate = true;

            // Nothing is served yet, so the first executable's request fails and the run ends with
            // a WebException.
            RunWorkerCompletedEventArgs result = Run(new HTTP(), options);

            Assert.IsType<WebException>(result.Error);
            // GetFiles lists top-level files only, so the @BreakingPoint folder doesn't count; no
            // download file was left behind.
            Assert.Empty(Directory.GetFiles(folder));

            // A mod file whose download breaks off after its length is checked
            byte[] changed = TestFiles.RandomBytes(2000, 40);
            ServeHashList(FileEntry("Addons/changed.pbo", changed) + "/>");
            server.Files["updates.example/download/Addons/changed.pbo"] = changed;
            // hash.xml still gives the expected length; only the file's own GET breaks off.
            server.BrokenGet = "updates.example/download/Addons/changed.pbo";

            result = Run(new HTTP(), Options());

            Assert.IsType<WebException>(result.Error);
            // No partial changed.pbo and no version.dat are left in Addons.
            Assert.Empty(Directory.GetFiles(addons));
        }
    }
}
