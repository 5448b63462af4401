/*
 * Checks a web folder for a newer build, downloads and verifies the package into a Guncelleme
 * folder under AppConfig.Folder, and hands installation to a separate process. CheckAsync returns
 * an UpdateInfo only when the remote version is higher; DownloadAsync stores it in Pending once
 * the installer is saved or the zip is extracted; Apply takes Pending and clears it once a process
 * has started. Zip packages are copied by a hidden PowerShell script that waits for this process
 * to exit, while installer packages run with silent switches. LastCheck and LastError keep the
 * outcome of the latest check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using TorraLia.Data;

namespace TorraLia.Services
{
    /// <summary>
    /// Sunucudaki sürümü denetleyip uygulamayı günceller.
    ///
    /// Akış:
    ///  1. version.json okunur: { "version":"1.3.0", "file":"TorraLia_v1.3.0.exe", "sha256":"...", "notes":"..." }
    ///     ("file" kurulum .exe'si de olabilir, eski paket .zip'i de — ikisi de desteklenir)
    ///  2. Yeni dosya uygulama klasöründeki Guncelleme altına iner
    ///  3. SHA256 doğrulanır
    ///  4. Kurulum dosyası sessiz kipte başlatılır; zip paketinde ise uygulama kendi dosyalarını
    ///     değiştiremeyeceği için ayrı bir PowerShell betiği uygulama kapandıktan sonra dosyaları
    ///     yerine kopyalar ve isteğe göre yeniden açar.
    /// </summary>
    public static class UpdateService
    {
        public const string DefaultUrl = "https://updates.example/torraliapro/";
        private const string ExeName = "TorraLia.exe";

        /// <summary>
        /// One shared client for checks and downloads; the long timeout applies to every request it
        /// sends.
        /// </summary>
        private static readonly HttpClient Http;
        static UpdateService()
        {
            // Adds TLS 1.2 to the enabled protocols for the whole process and keeps those already
            // set.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // User agent carries the four-part assembly version, e.g. TorraLia/1.3.0.0.
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("TorraLia/" + Current);
        }

        public static Version Current
        {
            // Four-part assembly version, compared directly with the parsed server version.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public static string CurrentText
        {
            get { return Current.ToString(3); }
        }

        public static string Url
        {
            get
            {
                // A blank setting falls back to the default; the trailing slash is added so
                // version.json and relative file names can be appended, e.g. "base" becomes
                // "base/".
                string s = AppSettings.Get("UpdateUrl", DefaultUrl).Trim();
                if (string.IsNullOrEmpty(s)) return DefaultUrl;
                return s.EndsWith("/") ? s : s + "/";
            }
        }

        public static bool AutoCheck
        {
            // Only the exact lowercase string "true" turns it on; "True" or "1" read as off.
            get { return AppSettings.Get("UpdateAutoCheck", "true") == "true"; }
        }

        public class UpdateInfo
        {
            public Version Version;
            public string Notes;
            public string File;          // TorraLia_vX.Y.Z.zip  veya  TorraLia_vX.Y.Z.exe (kurulum dosyası)
            public string Sha256;
            public string Url;
            public DateTime? Date;
            public bool Mandatory;

            // İcra için hazırlanmış alanlar (indirme sonrası dolar)
            public string StagedFolder;   // yeni sürümün TorraLia.exe'nin olduğu dizin
            public string Installer;      // indirilmiş kurulum dosyasının yolu

            /// <summary>Sunucudaki paket eski .zip formatındaysa false, kurulum .exe'si ise true.</summary>
            public bool IsInstaller { get { return File.EndsWith(".exe", StringComparison.OrdinalIgnoreCase); } }

            /// <summary>Uygulamayı yerinde yenilemek için gereken paket hazır mı?</summary>
            public bool Ready
            {
                // An installer needs its downloaded file to exist, a zip needs TorraLia.exe in the
                // staged folder; once either is deleted DownloadAsync fetches again.
                get
                {
                    return IsInstaller
                        ? Installer != null && System.IO.File.Exists(Installer)
                        : StagedFolder != null && System.IO.File.Exists(Path.Combine(StagedFolder, ExeName));
                }
            }
        }

        /// <summary>Sunucuda daha yeni sürüm varsa bilgisini, yoksa null döner.</summary>
        public static async System.Threading.Tasks.Task<UpdateInfo> CheckAsync()
        {
            // Stamped before the request, so it records failed attempts too.
            LastCheck = DateTime.Now;
            try
            {
                // The Ticks query value keeps caches from returning an older version.json.
                string json = await Http.GetStringAsync(Url + "version.json?t=" + DateTime.Now.Ticks).ConfigureAwait(false);
                var info = Parse(json);
                // Cleared only after the JSON parsed; any failure sets it in the catch.
                LastError = null;
                // Strict greater-than: an equal version is not offered.
                if (info.Version > Current) return info;
                // Elimizdeki daha yeni — kalmış eski paket varsa temizle
                if (Pending == null) CleanupOld(null);
                return null;
            }
            catch (Exception ex)
            {
                // Keeps the innermost message and rethrows, so callers see the failure as well.
                LastError = Unwrap(ex).Message;
                throw;
            }
        }

        private static UpdateInfo Parse(string json)
        {
            var ser = new JavaScriptSerializer();
            // Top-level JSON object read into a dictionary and copied with case-insensitive keys,
            // so "Version" or "FILE" also work.
            var parsed = ser.Deserialize<Dictionary<string, object>>(json);
            var map = new Dictionary<string, object>(parsed, StringComparer.OrdinalIgnoreCase);
            // Any JSON value becomes invariant text and a missing or null key gives null; a JSON
            // true becomes "True", which the mandatory check accepts.
            Func<string, string> s = k => map.TryGetValue(k, out object v) && v != null
                ? Convert.ToString(v, CultureInfo.InvariantCulture)
                : null;
            // TryParse rejects null, so a missing key and a malformed value fail the same way.
            if (!Version.TryParse(s("version"), out var version))
                throw new InvalidDataException("version.json içinde geçerli bir \"version\" yok.");
            // The package may be named under "url" instead; either value may be a bare file name
            // or an absolute address.
            string file = s("file") ?? s("url");
            if (string.IsNullOrWhiteSpace(file))
                throw new InvalidDataException("version.json içinde \"file\" (kurulum veya zip dosya adı) yok.");
            // A value starting with http is used as is, anything else is appended to the update
            // folder; File keeps the raw value, so IsInstaller reads its extension even for a full
            // address.
            return new UpdateInfo
            {
                Version = Normalize(version),
                Notes = s("notes") ?? "",
                File = file.Trim(),
                Url = file.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? file.Trim() : Url + file.Trim(),
                Sha256 = (s("sha256") ?? "").Trim(),
                Date = DateTime.TryParse(s("date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? (DateTime?)dt : null,
                Mandatory = string.Equals(s("mandatory"), "true", StringComparison.OrdinalIgnoreCase)
            };
        }

        // Eksik bileşenler -1 gelir; 0'a tamamla ki ToString(3) doğru çalışsın
        private static Version Normalize(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        }

        /// <summary>Yeni sürümü indirir ve doğrular. progress: 0-100.</summary>
        public static async System.Threading.Tasks.Task<UpdateInfo> DownloadAsync(UpdateInfo info, IProgress<int> progress = null)
        {
            // Reuses an earlier download of the same version while its files are still in place.
            if (Pending != null && Pending.Version == info.Version && Pending.Ready) return Pending;

            Directory.CreateDirectory(Root);
            // File name comes from the URL path, ignoring any query; a path ending in "/" gives an
            // empty name and the generated fallback.
            string fileName = Path.GetFileName(new Uri(info.Url).LocalPath);
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = "TorraLia_" + info.Version.ToString(3) + (info.IsInstaller ? ".exe" : ".zip");
            string target = Path.Combine(Root, fileName);

            // The download is skipped only when the target exists, a hash is published and it
            // matches; without a hash an existing file is fetched again.
            if (!File.Exists(target) || info.Sha256.Length == 0 || !Sha256(target).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // Written under a .part name first, so an interrupted download never leaves a file
                // with the final name.
                string part = target + ".part";
                using (var resp = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                    // -1 when the server sends no Content-Length; progress is then never reported.
                    long total = resp.Content.Headers.ContentLength ?? -1;
                    using (Stream src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buf = new byte[81920];
                        long done = 0; int last = -1; int n;
                        while ((n = await src.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                        {
                            await dst.WriteAsync(buf, 0, n).ConfigureAwait(false);
                            done += n;
                            if (total > 0 && progress != null)
                            {
                                // Reported only on change, e.g. 1,310,720 of 5,000,000 bytes gives
                                // 26, and later chunks still at 26 send nothing.
                                int pct = (int)(done * 100 / total);
                                if (pct != last) progress.Report(last = pct);
                            }
                        }
                    }
                }
                // File.Move throws when the destination exists, so the old target is removed
                // first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(part, target);

                // Checked after the rename; a mismatch deletes the file so the next attempt starts
                // fresh.
                if (info.Sha256.Length > 0 && !Sha256(target).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(target);
                    throw new InvalidDataException("İndirilen dosya doğrulanamadı (SHA256 uyuşmuyor). Dosya eksik veya bozuk indirilmiş olabilir.");
                }
            }

            // Deletes every other .exe, .zip and .part in the folder, keeping only this package.
            CleanupOld(target);

            // Kurulum dosyasında açılacak bir şey yok: doğrudan hazır
            if (info.IsInstaller)
            {
                info.Installer = target;
                Pending = info;
                return info;
            }

            // Eski paket: zip ayıkla ve dosyaların TorraLia.exe'nin olduğu dizini bul
            string zip = target, dir = Path.Combine(Root, info.Version.ToString(3));
            // ExtractToDirectory fails on files that already exist, so an earlier extraction of
            // this version is removed first.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            ZipFile.ExtractToDirectory(zip, dir);
            if (!File.Exists(Path.Combine(dir, ExeName)))
            {
                // Paket tek üst klasörle gelmiş olabilir
                string nested = Directory.GetFiles(dir, ExeName, SearchOption.AllDirectories).FirstOrDefault();
                if (nested == null) throw new InvalidDataException("Güncelleme paketinde TorraLia.exe bulunamadı.");
                // Staging folder becomes the first directory found holding TorraLia.exe, such as a
                // single top-level folder inside the archive.
                dir = Path.GetDirectoryName(nested);
            }
            info.StagedFolder = dir;
            Pending = info;
            return info;
        }

        /// <summary>
        /// Hazırlanan sürümü uygular ve isteğe göre uygulamayı yeniden açar.
        /// Geri dönüş true ise çağıran KAPANMALI (dosyalar kilitliyse betik zaten bekliyor olur).
        /// </summary>
        public static bool Apply(bool restart)
        {
            // Builds a PowerShell single-quoted literal; embedded single quotes are doubled so a
            // path containing one stays a single argument.
            string Q(string s)
            {
                return "'" + s.Replace("'", "''") + "'";
            }

            var info = Pending;
            // Nothing to apply or the staged files are gone: return false so the caller keeps
            // running.
            if (info == null || !info.Ready) return false;

            if (info.IsInstaller) return Started(info, StartInstaller(info, restart));

            string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            // Script steps: wait up to 120 s for this process, pause 0.8 s, copy the staged tree
            // recursively with 10 retries one second apart, and only when robocopy's exit code is
            // below 8 (its success range) delete the staged folder and zips; the optional last
            // line starts the new TorraLia.exe.
            string log = Path.Combine(Root, "guncelleme.log");

            // Önce bu uygulamanın kapanmasını bekle, sonra dosyaları değiştir
            // (çalışan .exe kendi dosyasını değiştiremediği için yazma işi ayrı süreçte yapılıyor)
            string script =
                "$p = Get-Process -Id " + Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue\r\n" +
                "if ($p) { $p.WaitForExit(120000) | Out-Null }\r\n" +
                "Start-Sleep -Milliseconds 800\r\n" +
                "robocopy " + Q(info.StagedFolder) + " " + Q(appDir) + " /E /R:10 /W:1 /NP /LOG:" + Q(log) + " | Out-Null\r\n" +
                "$ok = $LASTEXITCODE -lt 8\r\n" +
                "if ($ok) { Remove-Item " + Q(Path.Combine(Root, info.Version.ToString(3))) + " -Recurse -Force -ErrorAction SilentlyContinue; " +
                "Remove-Item " + Q(Path.Combine(Root, "*.zip")) + " -Force -ErrorAction SilentlyContinue }\r\n" +
                (restart ? "Start-Process explorer.exe -ArgumentList " + Q("\"" + Path.Combine(appDir, ExeName) + "\"") : "") + "\r\n";

            // -EncodedCommand takes base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces, so the script needs no command-line quoting.
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " +
                Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
            {
                UseShellExecute = true,      // gizli pencere burada geçerli olsun diye
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // Program Files altı yönetici ister; değilse UAC ile yükselt
            if (!CanWrite(appDir)) psi.Verb = "runas";
            // True means the script started; the caller then exits, which ends the script's wait.
            return Started(info, Launch(psi));
        }

        /// <summary>
        /// Kurulum dosyasını sessiz kipte başlatır; kurulum günlüğü Guncelleme klasörüne düşer.
        /// Yazma yetkisi yoksa (Program Files) UAC ile yükseltilir.
        /// </summary>
        private static bool StartInstaller(UpdateInfo info, bool restart)
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            // One installer log per version, e.g. kurulum-1.3.0.log.
            string log = Path.Combine(Root, "kurulum-" + info.Version.ToString(3) + ".log");
            // Silent switches; the target directory is the running install folder so the update
            // lands in place, and RESTART passes the caller's choice as 1 or 0.
            string args =
                "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /UPDATE=1 " +
                "/RESTART=" + (restart ? 1 : 0) + " " +
                "/DIR=\"" + appDir + "\" " +
                "/LOG=\"" + log + "\"";
            var psi = new ProcessStartInfo(info.Installer, args) { UseShellExecute = true };
            // Without write access the installer runs elevated and for all users.
            if (!CanWrite(appDir)) { psi.Arguments += " /ALLUSERS"; psi.Verb = "runas"; }
            return Launch(psi);
        }

        private static bool Launch(ProcessStartInfo psi)
        {
            // Process.Start throws Win32Exception when elevation is declined; that becomes false
            // and Pending stays for a later attempt.
            try { Process.Start(psi); return true; }
            catch (Win32Exception) { return false; /* UAC reddedildi — indirilen dosya durur */ }
        }

        private static bool Started(UpdateInfo info, bool ok)
        {
            // A failed launch changes no state.
            if (!ok) return false;
            // An audit failure does not block the update.
            try { Audit.Log("Güncelleme", CurrentText + " → " + info.Version.ToString(3) + " kuruluyor"); } catch { }
            // Clearing both stops the same package from being launched twice.
            Pending = null;
            ApplyOnExit = false;
            return true;
        }

        // ---------- Durum -----------------------------------------

        /// <summary>İndirilmiş, uygulanmayı bekleyen güncelleme (DownloadAsync sonucu), yoksa null.</summary>
        public static UpdateInfo Pending { get; private set; }

        /// <summary>Uygulama kapatılınca uygulansın mı?</summary>
        public static bool ApplyOnExit { get; set; }

        /// <summary>
        /// Both set by CheckAsync; LastError is null after a successful parse.
        /// </summary>
        public static DateTime? LastCheck { get; private set; }
        public static string LastError { get; private set; }

        // ---------- Yardımcılar -----------------------------------

        private static string Root
        {
            // Holds downloads, extractions and logs; CheckAsync's cleanup can run before
            // DownloadAsync creates it, and CleanupOld's catch absorbs the missing folder.
            get { return Path.Combine(AppConfig.Folder, "Guncelleme"); }
        }

        private static string AppDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'); }
        }

        private static string Sha256(string path)
        {
            // Lowercase hex digest of the whole file; comparisons with the manifest ignore case.
            using (var sha = SHA256.Create())
            using (var f = File.OpenRead(path))
                return string.Concat(sha.ComputeHash(f).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// With keep null every package and partial download goes; any IO failure, such as a locked
        /// file or missing folder, ends the sweep silently.
        /// </summary>
        private static void CleanupOld(string keep)
        {
            try
            {
                foreach (var f in Directory.GetFiles(Root).Where(f =>
                    (f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                    && !string.Equals(f, keep, StringComparison.OrdinalIgnoreCase)))
                    File.Delete(f);
            }
            catch { }
        }

        /// <summary>
        /// Tests by writing and deleting an empty file in the folder itself, so the answer reflects
        /// this process's actual rights.
        /// </summary>
        private static bool CanWrite(string dir)
        {
            try
            {
                string probe = Path.Combine(dir, ".yazma_testi");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Peels AggregateException and HttpRequestException wrappers, e.g. an HttpRequestException
        /// around a WebException yields the WebException.
        /// </summary>
        public static Exception Unwrap(Exception ex)
        {
            while ((ex is AggregateException || ex is HttpRequestException) && ex.InnerException != null) ex = ex.InnerException;
            return ex;
        }
    }
}
