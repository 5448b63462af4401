using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using TorraLia.Data;

namespace TorraLia.Services
{
    /// <summary>
    /// Veritabanı yedeği: SQL Server'ın BACKUP DATABASE komutu, sunucu bilgisayarındaki klasöre
    /// tarihli bir .bak dosyası yazar. Son yedeğin zamanı, dosyası ve otomatik yedek hatası
    /// Settings tablosunda durur, böylece her terminal aynı durumu görür.
    /// </summary>
    public static class BackupService
    {
        public class BackupFile
        {
            public string Path { get; set; }
            public DateTime Date { get; set; }
            public long Size { get; set; }
        }

        /// <summary>
        /// SQL Server bu bilgisayarda mı? Sunucu adının bilgisayar kısmına bakılır
        /// (ör. ".\SQLEXPRESS", "localhost,1433").
        /// </summary>
        public static bool IsLocalServer
        {
            get
            {
                string host = (AppConfig.Current.Server ?? "").Split('\\', ',')[0].Trim();
                return host == "." || host == "127.0.0.1"
                    || host.Equals("(local)", StringComparison.OrdinalIgnoreCase)
                    || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                    || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            }
        }

        public static DateTime? LastBackup
        {
            get { return ParseDate(AppSettings.Get("LastBackup", "")); }
        }

        /// <summary>SQL Server'ın varsayılan yedek klasörü; alınamazsa boş.</summary>
        public static string SuggestedFolder
        {
            get
            {
                try { return Db.Scalar<string>("SELECT CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS NVARCHAR(400))") ?? ""; }
                catch { return ""; }
            }
        }

        public static string Folder
        {
            get { return string.IsNullOrEmpty(Prefs.BackupFolder) ? SuggestedFolder : Prefs.BackupFolder; }
        }

        /// <summary>Yedeği alır ve .bak dosyasının yolunu döner.</summary>
        public static string BackupNow()
        {
            var cfg = AppConfig.Current;
            string path = Path.Combine(Folder, cfg.Database + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak");
            // BACKUP bir işlem (transaction) içinde çalışamaz ve uzun sürebilir: ayrı bağlantı, uzun zaman aşımı
            using (var con = new SqlConnection(cfg.BuildConnectionString(cfg.Database)))
            {
                con.Open();
                using (var cmd = new SqlCommand("BACKUP DATABASE [" + cfg.Database.Replace("]", "]]") + "] TO DISK = @path WITH INIT, NAME = @name", con))
                {
                    cmd.Parameters.AddWithValue("@path", path);
                    cmd.Parameters.AddWithValue("@name", cfg.Database + " " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
                    cmd.CommandTimeout = 600;
                    cmd.ExecuteNonQuery();
                }
            }
            AppSettings.Set("LastBackup", DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
            AppSettings.Set("LastBackupFile", path);
            AppSettings.Set("LastBackupError", "");
            Audit.Log("Yedekleme", path);
            Db.Touch("settings");
            return path;
        }

        /// <summary>Klasördeki yedekler, yeniden eskiye. Dosyalar sunucudadır: sunucu bu bilgisayar değilse boş.</summary>
        public static List<BackupFile> List()
        {
            if (!IsLocalServer || !Directory.Exists(Folder)) return new List<BackupFile>();
            return new DirectoryInfo(Folder).GetFiles("*.bak")
                .OrderByDescending(f => f.LastWriteTime)
                .Select(f => new BackupFile { Path = f.FullName, Date = f.LastWriteTime, Size = f.Length })
                .ToList();
        }

        /// <summary>
        /// Otomatik yedek açıksa ve bugün yedek alınmamışsa yedek alır; sunucu bu bilgisayardaysa
        /// saklama süresini aşan yedekleri siler. Zamanlayıcıdan çağrıldığı için hata fırlatmaz.
        /// </summary>
        public static void TryAuto()
        {
            try
            {
                if (!Prefs.AutoBackup) return;
                // Başka bir terminal bugünün yedeğini almış olabilir: önbellek yerine tablodan okunur
                var last = ParseDate(Db.Scalar<string>("SELECT V FROM Settings WHERE K=@k", new { k = "LastBackup" }));
                if (last == null || last.Value.Date < DateTime.Today)
                {
                    try { BackupNow(); }
                    catch (Exception ex)
                    {
                        AppSettings.Set("LastBackupError", ex.Message);
                        Db.Touch("settings");
                        return;
                    }
                }
                if (IsLocalServer)
                    foreach (var f in List().Where(f => f.Date < DateTime.Now.AddDays(-Prefs.BackupKeepDays)))
                        File.Delete(f.Path);
            }
            catch { }
        }

        private static DateTime? ParseDate(string s)
        {
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null;
        }
    }
}
