/*
 * Polls every two seconds on a timer thread, comparing per-topic versions with those last seen and
 * fetching notifications addressed to the signed-in user or role. Results are posted to the
 * SynchronizationContext captured in Start, so the Changed, Notification and ConnectionChanged
 * handlers run on that thread. The outcome of each tick also sets Online.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using TorraLia.Data;
using TorraLia.Models;

namespace TorraLia.Services
{
    /// <summary>
    /// Her terminal aynı veritabanına bakıyor; her bilgisayar periyodik olarak sürüm sayaçlarını ve
    /// yeni bildirimleri yokluyor. Yerel değişiklikler RaiseLocal ile beklemeden yayınlanır.
    /// </summary>
    public static class Sync
    {
        static Timer _timer;
        static SynchronizationContext _ui;
        /// <summary>
        /// Holds the last version seen per topic; a topic missing from this map counts as changed
        /// on the next tick.
        /// </summary>
        static readonly Dictionary<string, long> Versions = new Dictionary<string, long>();
        /// <summary>
        /// A value of -1 means there is no baseline yet; Tick then records the current versions and
        /// the newest notification Id without reporting anything.
        /// </summary>
        static int _lastNotificationId;
        /// <summary>
        /// A nonzero value makes a tick skip while the previous one is still running, because the
        /// timer fires on pool threads however long a tick takes.
        /// </summary>
        static int _busy;

        public static event Action<HashSet<string>> Changed;
        public static event Action<AppNotification> Notification;
        public static event Action<bool> ConnectionChanged;

        /// <summary>UI iş parçacığından çağrılmalı — geri çağrılar oradan atılır</summary>
        public static void Start()
        {
            _ui = SynchronizationContext.Current ?? throw new InvalidOperationException("Sync.Start UI iş parçacığından çağrılmalıdır.");
            Versions.Clear();
            _lastNotificationId = -1;
            try
            {
                foreach (DataRow r in Db.Table("SELECT Topic, Version FROM SyncVersion", null).Rows)
                    Versions[(string)r["Topic"]] = (long)r["Version"];
                // Starts from the newest notification so older ones are not replayed at startup; a
                // load failure leaves it at -1, and the first tick that reaches the database takes
                // the baseline instead.
                _lastNotificationId = Db.Scalar<int>("SELECT ISNULL(MAX(Id),0) FROM Notifications", null);
            }
            catch { }
            _timer?.Dispose();
            _timer = new Timer(_ => Tick(), null, 2000, 2000);
        }

        public static void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>Aynı terminalde bir değişiklik yapıldığında gecikmeden yayınla (diğer terminaller yoklamayla alır)</summary>
        public static void RaiseLocal(params string[] topics)
        {
            var set = new HashSet<string>(topics);
            Changed?.Invoke(set);
        }

        static void Tick()
        {
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            try
            {
                var changed = new HashSet<string>();
                var notes = new List<AppNotification>();
                using (var s = Db.Open())
                {
                    bool baseline = _lastNotificationId < 0;
                    foreach (DataRow r in s.Table("SELECT Topic, Version FROM SyncVersion", null).Rows)
                    {
                        string topic = (string)r["Topic"];
                        long version = (long)r["Version"];
                        if (Versions.TryGetValue(topic, out var old) && old == version) continue;
                        Versions[topic] = version;
                        // During a baseline tick, versions are stored but not reported, so
                        // recovering from a failed Start does not hand every topic to the handlers
                        // at once.
                        if (!baseline) changed.Add(topic);
                    }
                    if (baseline) _lastNotificationId = s.Scalar<int>("SELECT ISNULL(MAX(Id),0) FROM Notifications", null);
                    var me = Session.User;
                    // The notification cursor advances only while a user is signed in, so
                    // notifications created in the meantime are delivered after the next login.
                    if (me != null)
                    {
                        int maxId = s.Scalar<int>("SELECT ISNULL(MAX(Id),0) FROM Notifications", null);
                        if (maxId > _lastNotificationId)
                        {
                            // Role targets are comma lists matched by wrapping both sides in
                            // commas: "Müdür" finds ",Müdür," inside ",Yönetici,Müdür,". The @max
                            // bound leaves rows inserted after maxId was read for the next tick.
                            notes = s.Query<AppNotification>(@"SELECT * FROM Notifications WHERE Id > @last AND Id <= @max
                                  AND (TargetUserId = @uid OR (TargetUserId IS NULL AND (TargetRole IS NULL OR CHARINDEX(',' + @role + ',', ',' + TargetRole + ',') > 0)))
                                  ORDER BY Id", new { last = _lastNotificationId, max = maxId, uid = me.Id, role = me.RoleName });
                            _lastNotificationId = maxId;
                        }
                    }
                }
                // Any exception in the block above marks the connection offline, and the next
                // successful tick marks it online again; ConnectionChanged fires only when the
                // value actually changes.
                SetOnline(true);
                if (changed.Count > 0) Post(() => Changed?.Invoke(changed));
                foreach (var n in notes) Post(() => Notification?.Invoke(n));
            }
            catch { SetOnline(false); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }

        public static bool Online { get; private set; } = true;
        static void SetOnline(bool value)
        {
            if (Online == value) return;
            Online = value;
            Post(() => ConnectionChanged?.Invoke(value));
        }

        static void Post(Action a)
        {
            _ui?.Post(_ =>
            {
                // An exception from a handler is caught here, so it does not propagate out of the
                // posted callback.
                try { a(); } catch { }
            }, null);
        }

        public static void Notify(DbSession s, string title, string message, int? targetUserId = null, string targetRole = null, string kind = "info")
        {
            s.Exec("INSERT INTO Notifications(TargetRole, TargetUserId, Title, Message, Kind) VALUES(@targetRole,@targetUserId,@title,@message,@kind)",
                new { targetRole, targetUserId, title, message, kind });
        }
    }
}
