/*
 * Covers startup and session handling. This includes Program.Connect creating and seeding a
 * database, login by PIN and by password with permission checks, and the login form's wrong-PIN
 * message. It also covers Sync reporting topic changes and role-targeted notifications.
 * AppConfig.Current, Session and Sync's events are static and shared, so the tests restore the
 * config, log out or unsubscribe when they finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TorraLia.Data;
using TorraLia.Forms;
using TorraLia.Models;
using TorraLia.Services;
using TorraLia.UI.Controls;
using Xunit;

namespace TorraLia.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartCreatesAndSeedsANewDatabase()
        {
            TestDb.Use();
            var cfg = AppConfig.Current.Clone();
            // A separate database name keeps the seeding check off the shared test database.
            cfg.Database = AppConfig.Current.Database + "_start";
            var old = AppConfig.Current;
            try
            {
                AppConfig.Current = cfg;
                Assert.True(Program.Connect(cfg));
                // A new database is expected to be seeded with 8 users.
                Assert.Equal(8, Db.Scalar<int>("SELECT COUNT(*) FROM Users"));
                // Connecting again to the database that now exists must still succeed.
                Assert.True(Program.Connect(cfg));
                Assert.Equal(6, Db.Scalar<int>("SELECT COUNT(*) FROM Roles"));
                cfg.Server = "";
                // An empty server name makes Connect return false instead of throwing.
                Assert.False(Program.Connect(cfg));
            }
            finally { AppConfig.Current = old; }
        }

        [Fact]
        public void LoginByPinAndByPassword()
        {
            TestDb.Use();
            Assert.Null(Session.LoginWithPin("9999"));
            Assert.Null(Session.LoginWithPassword("admin", "yanlis"));
            Assert.Equal("admin", Session.LoginWithPassword("admin", "admin").Username);
            // PIN 4444 belongs to the kitchen user, whose role grants Kitchen but not Settings.
            var u = Session.LoginWithPin("4444");
            Assert.Equal("mutfak", u.Username);
            Assert.True(Session.Can(Perm.Kitchen));
            Assert.False(Session.Can(Perm.Settings));
            Session.Logout();
            Assert.False(Session.IsLoggedIn);
        }

        /// <summary>A wrong PIN typed on the login pad leaves its message on screen until the next digit.</summary>
        [Fact]
        public void WrongPinMessageStaysUntilTheNextDigit()
        {
            TestDb.Use();
            using (var f = new LoginForm())
            {
                f.Show();
                var pad = OrderServiceTests.All(f).OfType<NumPad>().First();
                // Four digits submit the PIN, and DoEvents lets the form handle the failed login
                // and show its message.
                pad.Value = "9876";
                Application.DoEvents();
                var error = OrderServiceTests.All(f).OfType<Label>().Single(l => l.Text == "PIN hatalı. Lütfen tekrar deneyin.");
                // Typing the next digit clears the message.
                pad.Value = "1";
                Assert.Equal("", error.Text);
            }
        }

        [Fact]
        public void SyncReportsTopicsAndNotificationsFromAnotherTerminal()
        {
            TestDb.Use();
            // Notifications are filtered by role; the test expects the user of PIN 2222 to get the
            // Garson note but not the Kasiyer one.
            Session.LoginWithPin("2222");
            var changed = new List<string>();
            var notes = new List<AppNotification>();
            var got = new ManualResetEventSlim();
            // The handlers may run off the test thread, so the lists are locked; the event is set
            // once the reservations topic arrives.
            Action<HashSet<string>> onChange = t => { lock (changed) changed.AddRange(t); if (changed.Contains("reservations")) got.Set(); };
            Action<AppNotification> onNote = n => { lock (notes) notes.Add(n); };
            Sync.Changed += onChange;
            Sync.Notification += onNote;
            // A base SynchronizationContext posts callbacks to the thread pool, so anything Sync
            // posts to the current context runs without a message loop.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            try
            {
                Sync.Start();
                // Bumps the reservations version directly in the database, as another terminal
                // would, for Sync to detect.
                Db.Exec("UPDATE SyncVersion SET Version = Version + 1 WHERE Topic = @t", new { t = "reservations" });
                Db.Tx(s =>
                {
                    Sync.Notify(s, "Mutfak", "Yemek hazır", targetRole: "Garson");
                    Sync.Notify(s, "Kasa", "Başkasına", targetRole: "Kasiyer");
                });
                Assert.True(got.Wait(TimeSpan.FromSeconds(10)));
                // Notifications may arrive after the topic change, so this polls for up to 5
                // seconds.
                for (int i = 0; i < 50 && notes.Count == 0; i++) Thread.Sleep(100);
                Assert.Single(notes);
                Assert.Equal("Yemek hazır", notes[0].Message);
            }
            finally
            {
                // Sync and its static events outlive the test, so polling stops and the handlers
                // are removed.
                Sync.Stop();
                Sync.Changed -= onChange;
                Sync.Notification -= onNote;
                Session.Logout();
            }
        }
    }
}
