/*
 * Exercises BackupService and UpdateService against settings held in AppSettings. The backup tests
 * point BackupFolder at a fresh temp folder. They check the written file, the last-backup
 * settings, the once-a-day rule of TryAuto and the removal of files older than BackupKeepDays. The
 * update test runs a small loopback HTTP server that serves version.json and an installer. It
 * checks that CheckAsync reads the manifest and that DownloadAsync keeps the file only when its
 * SHA-256 matches the published digest.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using TorraLia.Data;
using TorraLia.Services;
using Xunit;

namespace TorraLia.Tests
{
    public class SettingsBackupUpdateTests
    {
        static string NewFolder()
        {
            // Eight characters of a new GUID keep each folder unique.
            var dir = Path.Combine(Path.GetTempPath(), "torralia-yedek-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            AppSettings.Set("BackupFolder", dir);
            return dir;
        }

        [Fact]
        public void BackupNow_writes_the_file_and_the_last_backup_settings()
        {
            TestDb.Use();
            var dir = NewFolder();
            string f = BackupService.BackupNow();
            Assert.Equal(dir, Path.GetDirectoryName(f));
            Assert.True(new FileInfo(f).Length > 0);
            // Reloads before reading, so the assertions see the stored values.
            AppSettings.Reload();
            Assert.Equal(f, AppSettings.Get("LastBackupFile"));
            Assert.Equal(DateTime.Today, BackupService.LastBackup?.Date);
            Assert.Contains(BackupService.List(), b => b.Path == f);
        }

        [Fact]
        public void TryAuto_keeps_the_error_takes_one_backup_a_day_and_removes_old_files()
        {
            TestDb.Use();
            AppSettings.Set("AutoBackup", "true");
            AppSettings.Set("BackupKeepDays", "14");
            // A last backup dated yesterday makes an automatic backup due today.
            AppSettings.Set("LastBackup", DateTime.Today.AddDays(-1).ToString("s", CultureInfo.InvariantCulture));

            // The parent of this path does not exist, so TryAuto is expected to fail and record
            // the failure in LastBackupError rather than throw.
            AppSettings.Set("BackupFolder", Path.Combine(Path.GetTempPath(), "yok-" + Guid.NewGuid().ToString("N"), "yedek"));
            BackupService.TryAuto();
            Assert.NotEqual("", AppSettings.Get("LastBackupError"));

            var dir = NewFolder();
            var old = Path.Combine(dir, "eski.bak");
            File.WriteAllText(old, "x");
            // Thirty days is past the 14-day keep period, so TryAuto should delete this file; the
            // single .bak left afterwards is the new backup.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-30));
            BackupService.TryAuto();
            Assert.False(File.Exists(old));
            Assert.Single(Directory.GetFiles(dir, "*.bak"));
            Assert.Equal("", AppSettings.Get("LastBackupError"));

            // Today's backup exists (taken at midnight by another terminal): none is taken
            string today = DateTime.Today.ToString("s", CultureInfo.InvariantCulture);
            AppSettings.Set("LastBackup", today);
            BackupService.TryAuto();
            // An unchanged LastBackup and still only one file show that TryAuto skipped the
            // backup.
            Assert.Equal(today, AppSettings.Get("LastBackup"));
            Assert.Single(Directory.GetFiles(dir, "*.bak"));
        }

        /// <summary>A static HTTP server on a free loopback port serving the files of a folder.</summary>
        sealed class UpdateServer : IDisposable
        {
            readonly HttpListener _http = new HttpListener();
            public readonly string Url, Dir = Path.Combine(Path.GetTempPath(), "torralia-guncelleme-" + Guid.NewGuid().ToString("N").Substring(0, 8));

            public UpdateServer()
            {
                Directory.CreateDirectory(Dir);
                // Binding to port 0 lets the OS pick a free port; the probe stops at once so that
                // HttpListener can take the same port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                _http.Prefixes.Add(Url);
                _http.Start();
                // Serve keeps answering requests in the background until the listener is closed.
                Task.Run(Serve);
            }

            async Task Serve()
            {
                while (_http.IsListening)
                {
                    HttpListenerContext c;
                    // GetContextAsync throws once Dispose closes the listener, and returning ends
                    // the loop.
                    try { c = await _http.GetContextAsync(); } catch { return; }
                    // The request path maps straight to a file name in Dir, and any missing file
                    // gets a 404.
                    var f = Path.Combine(Dir, c.Request.Url.AbsolutePath.TrimStart('/'));
                    if (File.Exists(f))
                    {
                        var b = File.ReadAllBytes(f);
                        c.Response.ContentLength64 = b.Length;
                        c.Response.OutputStream.Write(b, 0, b.Length);
                    }
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            }

            public void Publish(string version, string file, byte[] body, string sha256)
            {
                File.WriteAllBytes(Path.Combine(Dir, file), body);
                // The manifest names the installer relative to the server root, along with its
                // digest and notes.
                File.WriteAllText(Path.Combine(Dir, "version.json"),
                    "{\"version\":\"" + version + "\",\"file\":\"" + file + "\",\"sha256\":\"" + sha256 + "\",\"notes\":\"Yenilikler\"}");
            }

            public void Dispose() => _http.Close();
        }

        [Fact]
        public async Task Update_check_reads_version_json_and_a_download_is_kept_only_when_its_SHA256_matches()
        {
            TestDb.Use();
            using (var srv = new UpdateServer())
            {
                // UpdateUrl is stored without the trailing slash; the expected installer URL below
                // shows the service joining it to the file name with a slash.
                AppSettings.Set("UpdateUrl", srv.Url.TrimEnd('/'));
                var body = Encoding.UTF8.GetBytes("kurulum " + Guid.NewGuid());
                string sha;
                // Upper-case hex with the dashes removed, the form published in version.json.
                using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(body)).Replace("-", "");

                // The first manifest carries a digest that does not match the body, so the
                // download must be rejected.
                srv.Publish("99.1", "TorraLia_v99.1.0.exe", body, new string('0', 64));
                var info = await UpdateService.CheckAsync();
                // The manifest's "99.1" is expected to come back as 99.1.0.0.
                Assert.Equal(new Version(99, 1, 0, 0), info.Version);
                Assert.Equal(srv.Url + "TorraLia_v99.1.0.exe", info.Url);
                Assert.Equal("Yenilikler", info.Notes);
                var ex = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.DownloadAsync(info));
                Assert.StartsWith("İndirilen dosya doğrulanamadı (SHA256 uyuşmuyor).", ex.Message);
                // A rejected download leaves the info not Ready.
                Assert.False(info.Ready);

                srv.Publish("99.1", "TorraLia_v99.1.0.exe", body, sha);
                var kept = await UpdateService.DownloadAsync(await UpdateService.CheckAsync());
                Assert.True(kept.Ready);
                // A verified download becomes UpdateService.Pending, the same instance
                // DownloadAsync returned.
                Assert.Same(kept, UpdateService.Pending);
                Assert.Equal(body, File.ReadAllBytes(kept.Installer));
            }
        }
    }
}
