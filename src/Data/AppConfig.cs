using System;
using System.IO;
using System.Data.SqlClient;
using System.Xml.Serialization;

namespace TorraLia.Data
{
    /// <summary>
    /// Bu terminale ait ayarlar (bağlantı, açılış ekranı, müşteri ekranı). Ortak ayarlar veritabanındaki
    /// Settings tablosunda durur; bu dosya yalnızca bu bilgisayara aittir.
    /// </summary>
    public class AppConfig
    {
        public static AppConfig Current { get; set; }

        public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorraLia");
        public static string FilePath => Path.Combine(Folder, "ayarlar.xml");

        /// <summary>Empty means no connection has been set up on this terminal yet.</summary>
        public string Server { get; set; } = "";
        public string Database { get; set; } = "TorraLia";
        public string UserId { get; set; } = "";
        public string Password { get; set; } = "";
        public bool WindowsAuth { get; set; } = true;
        public string TerminalName { get; set; } = Environment.MachineName;
        public string LastUser { get; set; } = "";

        public string StartPage { get; set; } = "";
        public bool SidebarCollapsed { get; set; }
        public int TileSize { get; set; } = 1;
        public bool NotifySound { get; set; } = true;

        public bool CustomerDisplay { get; set; }
        public string CustomerScreen { get; set; } = "";
        public string AdsFolder { get; set; } = "";
        public int AdSeconds { get; set; } = 8;
        public string AdsFolderOrDefault => string.IsNullOrWhiteSpace(AdsFolder) ? Path.Combine(Folder, "Reklamlar") : AdsFolder;

        /// <summary>Sets Current from the file, or to a new default config when there is no file.</summary>
        public static void Load()
        {
            if (!File.Exists(FilePath)) { Current = new AppConfig(); return; }
            using (var f = File.OpenRead(FilePath))
                Current = (AppConfig)new XmlSerializer(typeof(AppConfig)).Deserialize(f);
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            using (var f = File.Create(FilePath))
                new XmlSerializer(typeof(AppConfig)).Serialize(f, this);
        }

        public AppConfig Clone() => (AppConfig)MemberwiseClone();

        public string BuildConnectionString(string database)
        {
            var b = new SqlConnectionStringBuilder { DataSource = Server, InitialCatalog = database, IntegratedSecurity = WindowsAuth };
            if (!WindowsAuth) { b.UserID = UserId; b.Password = Password; }
            return b.ToString();
        }
    }
}
