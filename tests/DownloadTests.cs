/*
 * Runs DownloadManager against the UpdateServer from the test helpers, which serves the test data
 * folder on a local port, first with a queue and then with single-file downloads. A download is
 * kept only when the saved file's hash equals the one passed in. A wrong hash, a folder that
 * cannot be created or a folder that cannot be written counts as failed. Handlers fire on other
 * threads, so each test waits on a reset event set by AllDownloadsCompleted before checking
 * results. Finally blocks stop the server and remove the target folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using PelteMex.LiveUpdate.DataAccess;
using PelteMex.Stubs.UpdateServer;
using Xunit;

namespace PelteMex.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// Handlers may run on different threads, so every append takes the list's lock, and the
        /// SpinUntil check reads under the same lock.
        /// </summary>
        private static void Add(List<string> events, string e)
        {
            lock (events) events.Add(e);
        }

        [Fact]
        public void DownloadsKeepFilesWithTheRightHashAndRefuseTheOthers()
        {
            // Each test uses its own port, 18181 here and 18182 below, so the two servers never
            // share one.
            UpdateServer server = new UpdateServer(18181, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), null);
            server.Start();
            // The trailing separator matters because target paths are built by concatenation, as
            // in dir + "file".
            string dir = Path.Combine(Path.GetTempPath(), "dl" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            try
            {
                string pdfHash = VersionData.GenerateFileHash(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "files", "note-sysintw-2023.6.pdf"));
                string logoHash = VersionData.GenerateFileHash(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "files", "logo.png"));
                DownloadManager dm = new DownloadManager();
                dm.TempFolder = Path.GetTempPath();
                List<string> events = new List<string>();
                ManualResetEvent done = new ManualResetEvent(false);
                dm.DownloadFileStarted += (s, e) => Add(events, "start " + ((FileToDownload)e.UserState).Description);
                dm.DownloadProgressChanged += (s, e) => Add(events, "progress");
                dm.DownloadFileCompleted += (s, e) => Add(events, "end " + ((FileToDownload)e.UserState).Description);
                dm.AllDownloadsCompleted += (s, e) => done.Set();

                // Note has its real hash and succeeds, while Logo with "0000" is refused. The last
                // two jobs carry the real logo hash, so only their destinations make them fail.
                dm.EnqueueForDownload(server.BaseUrl + "files/note-sysintw-2023.6.pdf", pdfHash, "Note", PostDownloadAction.Show, null, dir);
                dm.EnqueueForDownload(server.BaseUrl + "files/logo.png", "0000", "Logo", PostDownloadAction.None, null, dir);
                // cartella che non si puo' creare (sotto un file) e cartella in cui non si scrive, nemmeno da root: download falliti
                Directory.CreateDirectory(dir);
                File.WriteAllText(dir + "file", "");
                dm.EnqueueForDownload(server.BaseUrl + "files/logo.png", logoHash, "Senza cartella", PostDownloadAction.None, null, dir + "file/");
                dm.EnqueueForDownload(server.BaseUrl + "files/logo.png", logoHash, "Copia", PostDownloadAction.None, null, "/proc/");
                dm.Start();
                // Waits at most 20 seconds for all four jobs.
                Assert.True(done.WaitOne(20000));
                // l'evento di fine dell'ultimo file puo' arrivare subito dopo quello di fine di tutti
                SpinWait.SpinUntil(() => { lock (events) return events.FindAll(e => e.StartsWith("end ")).Count == 4; }, 5000);

                // FailedDownloads is expected in enqueue order: Logo, Senza cartella, Copia.
                Assert.Equal(new[] { "Note" }, new List<FileToDownload>(dm.FilesDownloaded).ConvertAll(f => f.Description));
                Assert.Equal(new[] { "Logo", "Senza cartella", "Copia" }, new List<FileToDownload>(dm.FailedDownloads).ConvertAll(f => f.Description));
                Assert.True(VersionData.CheckFileHash(dir + "note-sysintw-2023.6.pdf", pdfHash));
                // The refused logo leaves no file in the target folder.
                Assert.False(File.Exists(dir + "logo.png"));
                // With progress events left out and the list sorted, there is an end event for all
                // four jobs but a start event for only three: Senza cartella ends without
                // starting.
                List<string> files = events.FindAll(e => e != "progress");
                files.Sort();
                Assert.Equal(new[] { "end Copia", "end Logo", "end Note", "end Senza cartella", "start Copia", "start Logo", "start Note" }, files);
                Assert.Contains("progress", events);
            }
            finally
            {
                server.Stop();
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }
        [Fact]
        public void SynchronousSingleDownloadsCheckTheHashToo()
        {
            UpdateServer server = new UpdateServer(18182, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), null);
            server.Start();
            string dir = Path.Combine(Path.GetTempPath(), "dls" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            try
            {
                string logoHash = VersionData.GenerateFileHash(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "files", "logo.png"));
                // An AutoResetEvent rearms after each WaitOne, so one event can signal each of the
                // three single downloads in turn.
                DownloadManager dm = new DownloadManager(true);
                dm.TempFolder = Path.GetTempPath();
                AutoResetEvent done = new AutoResetEvent(false);
                dm.AllDownloadsCompleted += (s, e) => done.Set();

                // A wrong hash counts one failure and leaves no file.
                dm.DownloadSingleFile(server.BaseUrl + "files/logo.png", "0000", "Logo", PostDownloadAction.None, null, dir);
                Assert.True(done.WaitOne(20000));
                Assert.Equal(1, dm.FailedDownloadsCount);
                Assert.False(File.Exists(dir + "logo.png"));

                // Writing this file needs the target folder, which exists here after the refused
                // download above.
                File.WriteAllText(dir + "file", "");
                // A folder path under an existing file fails too. The failure count is 1 again,
                // not 2, so each DownloadSingleFile call starts with fresh counts.
                dm.DownloadSingleFile(server.BaseUrl + "files/logo.png", logoHash, "Logo", PostDownloadAction.None, null, dir + "file/");
                Assert.True(done.WaitOne(20000));
                Assert.Equal(1, dm.FailedDownloadsCount);

                // With the real hash and a writable folder the file is saved and its hash checks
                // out.
                dm.DownloadSingleFile(server.BaseUrl + "files/logo.png", logoHash, "Logo", PostDownloadAction.None, null, dir);
                Assert.True(done.WaitOne(20000));
                Assert.Equal(1, dm.FilesDownloadedCount);
                Assert.Equal(0, dm.FailedDownloadsCount);
                Assert.True(VersionData.CheckFileHash(dir + "logo.png", logoHash));
            }
            finally
            {
                server.Stop();
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }
    }
}
