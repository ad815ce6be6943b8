/*
 * Tests the update path end to end. One test finds and downloads a release published by the
 * StandInServer executable. Another checks that a current version is not offered and that an
 * altered manifest or package is refused. A third checks that the updater waits for the running
 * program to exit before replacing install files. xUnit creates a class instance per test, so each
 * test gets the Backend made by the field initializer, and Dispose shuts it down afterwards.
 * Publish and Update both work against that server, with Update building the check the way
 * DesktopComposition does, using throwaway folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DraviDex.Api;
using DraviDex.Desktop;
using DraviDex.StandInServer;
using DraviDex.Updater;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DraviDex.Tests
{
    public class UpdateTests : IDisposable
    {
        private readonly Backend _backend = new Backend();

        public void Dispose() => _backend.Dispose();

        /// <summary>
        /// Each package holds an executable whose bytes include the version, plus a file under
        /// Updater/, so packages of different versions differ.
        /// </summary>
        private Uri Publish(string version) =>
            UpdatePublisher.Publish(_backend.Server, version, new Dictionary<string, byte[]> { ["DraviDex.Desktop.exe"] = Encoding.ASCII.GetBytes("new " + version), ["Updater/readme.txt"] = new byte[] { 1 } });

        /// <summary>The update check as DesktopComposition makes it, against a manifest on the stand-in's https front.</summary>
        private static UpdateViewModel Update(Uri manifestUri) =>
            new DesktopComposition(new Uri("http://127.0.0.1/api/"), manifestUri, TestSupport.NewFolder(), TestSupport.NewFolder()).CreateUpdateViewModel(() => { });

        [Fact]
        public async Task AnUpdatePublishedFromTheStandInsCommandLineIsFoundDownloadedAndVerified()
        {
            string folder = TestSupport.NewFolder();
            File.WriteAllText(Path.Combine(folder, "DraviDex.Desktop.exe"), "new");
            int port;
            // A new Random is drawn on each pass until both the port and the one after it are
            // free. The server listens on the port, and the manifest is read over HTTPS on port +
            // 1.
            do port = new Random().Next(20000, 60000); while (!Free(port) || !Free(port + 1));
            // The server executable runs under mono from the test output folder and publishes the
            // folder's files as version 99.1.0.
            var standIn = Process.Start(new ProcessStartInfo("mono", "DraviDex.StandInServer.exe " + port + " --update 99.1.0 \"" + folder + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                // Reads server output until the release is reported, so the check never runs
                // before the manifest exists. If output ends first, ReadLine returns null and the
                // loop throws.
                while (!standIn.StandardOutput.ReadLine().StartsWith("Update 99.1.0 published")) { }
                var update = Update(new Uri("https://127.0.0.1:" + (port + 1) + "/updates/manifest.json"));
                await update.CheckOnlyAsync();
                Assert.True(update.HasUpdate, update.StatusText);
                Assert.Equal("99.1.0", update.LatestVersion);
                // Downloaded and verified; the hand-over then finds no updater in this install folder.
                await update.InstallAvailableAsync();
                // The install stops at the hand-over, yet the downloaded package must already sit
                // in the updates folder under local application data.
                Assert.Equal("更新失败：未找到 DraviDex.Updater.exe。", update.StatusText);
                Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAVIDEX-Lite", "updates", "DRAVIDEX-Lite-x64-99.1.0.zip")));
            }
            finally
            {
                // Kill runs even when an assertion fails, so the server process does not outlive
                // the test.
                standIn.Kill();
            }
        }

        private static bool Free(int port)
        {
            // A port counts as free if a loopback listener can bind it. A SocketException means
            // the port is taken.
            try { var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port); probe.Start(); probe.Stop(); return true; }
            catch (System.Net.Sockets.SocketException) { return false; }
        }

        [Fact]
        public async Task TheSameOrOlderVersionIsCurrentAndTamperingIsRefused()
        {
            // The check is expected to treat 0.0.1 as not newer than the running program and
            // report that it is current.
            var manifestUri = Publish("0.0.1");
            var update = Update(manifestUri);
            await update.CheckOnlyAsync();
            Assert.False(update.HasUpdate);
            Assert.StartsWith("当前已是最新版本", update.StatusText);

            using (var downloads = new UpdateDownloadService())
            {
                // The manifest is re-published with only its version changed.
                // DownloadManifestAsync is expected to refuse it with a CryptographicException.
                var manifest = JObject.Parse(await new HttpClient().GetStringAsync(_backend.Server.Root + "updates/manifest.json"));
                manifest["version"] = "99.9.9";
                _backend.Server.Publish("updates/manifest.json", "application/json", Encoding.UTF8.GetBytes(manifest.ToString()));
                await Assert.ThrowsAsync<CryptographicException>(() => downloads.DownloadManifestAsync(manifestUri, CancellationToken.None));

                // Publishing 99.2.0 restores a valid manifest. The package is then overwritten
                // with other bytes, and the verified download must fail with some exception.
                Publish("99.2.0");
                var good = await downloads.DownloadManifestAsync(manifestUri, CancellationToken.None);
                _backend.Server.Publish("updates/package-99.2.0.zip", "application/zip", Encoding.ASCII.GetBytes("not the signed package"));
                await Assert.ThrowsAnyAsync<Exception>(() => downloads.DownloadVerifiedAsync(good, TestSupport.NewFolder(), CancellationToken.None));
            }
        }

        [Fact]
        public void TheUpdaterWaitsForTheProgramAndReplacesItsFiles()
        {
            string install = TestSupport.NewFolder();
            File.WriteAllText(Path.Combine(install, "DraviDex.Desktop.exe"), "old");
            File.WriteAllText(Path.Combine(install, "keep.txt"), "kept");
            string package = Path.Combine(TestSupport.NewFolder(), "update.zip");
            // The zip replaces the executable and adds a file under Updater/. keep.txt is not in
            // it and must survive the update.
            using (var zip = System.IO.Compression.ZipFile.Open(package, System.IO.Compression.ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("DraviDex.Desktop.exe").Open())) writer.Write("new");
                using (var writer = new StreamWriter(zip.CreateEntry("Updater/notes.txt").Open())) writer.Write("notes");
            }
            string updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DraviDex.Updater.exe");
            // The running program: a process of its own that ends a second later.
            var shell = Process.Start(new ProcessStartInfo("bash", "-c \"sleep 1 >/dev/null & echo $!\"") { UseShellExecute = false, RedirectStandardOutput = true });
            int programId = int.Parse(shell.StandardOutput.ReadLine());
            var started = DateTime.UtcNow;
            // relaunch is false, so the updater only replaces files and exits.
            using (var process = new UpdateLauncher().Start(updater, package, install, programId, relaunch: false))
            {
                Assert.True(process.WaitForExit(30000));
                Assert.Equal(0, process.ExitCode);
            }
            // More than half a second passing shows the updater waited for programId before
            // replacing files.
            Assert.True(DateTime.UtcNow - started > TimeSpan.FromSeconds(0.5));
            Assert.Equal("new", File.ReadAllText(Path.Combine(install, "DraviDex.Desktop.exe")));
            Assert.Equal("notes", File.ReadAllText(Path.Combine(install, "Updater", "notes.txt")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(install, "keep.txt")));
        }
    }
}
