using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using TorraLia.Data;
using TorraLia.Services;

namespace TorraLia.Tests
{
    /// <summary>
    /// Points AppConfig.Current at a fresh, seeded test database on the SQL Server stand-in
    /// (stubs/SqlServer), once per test run; later calls do nothing.
    /// </summary>
    public static class TestDb
    {
        static readonly object Gate = new object();
        static bool _ready;

        public static void Use()
        {
            lock (Gate)
            {
                if (_ready) return;
                StartServer();
                // A login saves AppConfig; this keeps the tests off the real per-user settings file.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "TorraLiaTests"));
                AppConfig.Current = new AppConfig
                {
                    Server = "127.0.0.1",
                    Database = "TorraLiaTest_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_") + Guid.NewGuid().ToString("N").Substring(0, 6),
                    WindowsAuth = false,
                    UserId = "sa",
                    Password = "TorraLia.2026",
                    TerminalName = "TEST"
                };
                Schema.EnsureDatabase(AppConfig.Current);
                Schema.EnsureSchema();
                AppSettings.Reload();
                _ready = true;
            }
        }

        /// <summary>Runs stubs/SqlServer/start.sh when nothing answers on 127.0.0.1:1433.</summary>
        static void StartServer()
        {
            try
            {
                using (var c = new TcpClient()) { c.Connect("127.0.0.1", 1433); return; }
            }
            catch (SocketException) { }
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs/SqlServer/start.sh"))) dir = dir.Parent;
            if (dir == null) return;
            using (var p = Process.Start(new ProcessStartInfo("bash", "stubs/SqlServer/start.sh") { WorkingDirectory = dir.FullName, UseShellExecute = false }))
                p.WaitForExit();
        }
    }
}
