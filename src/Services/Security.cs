/*
 * Handles credentials, the signed-in session, audit logging and cached settings. Passwords are
 * stored as salted PBKDF2 strings that Verify parses back. PINs are hashed without a per-user
 * salt, so Session can find a user by PIN hash in one query. Start caches the user and permission
 * set that Can reads, and Audit tags each entry with that user and the terminal name.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TorraLia.Data;
using TorraLia.Models;

namespace TorraLia.Services
{
    public static class Security
    {
        const int Iterations = 10000;

        /// <summary>
        /// Produces "pbkdf2$iterations$salt$hash", with the salt and hash in base64, a fresh
        /// 16-byte random salt and a 32-byte derived key. Verify depends on exactly these four
        /// $-separated fields, and a null password is hashed as an empty one.
        /// </summary>
        public static string HashPassword(string password)
        {
            byte[] salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            using (var pbkdf2 = new Rfc2898DeriveBytes(password ?? "", salt, Iterations))
                return $"pbkdf2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(pbkdf2.GetBytes(32))}";
        }

        /// <summary>Hızlı kullanıcı geçişleri için PIN özeti (SHA256)</summary>
        public static string HashPin(string pin)
        {
            if (string.IsNullOrEmpty(pin)) return null;
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes("TorraLia|pin|" + pin)));
        }

        public static bool Verify(string password, string stored)
        {
            if (string.IsNullOrEmpty(stored)) return false;
            var parts = stored.Split('$');
            if (parts.Length != 4) return false;
            // The iteration count is read from the stored string, so hashes made with a different
            // Iterations value still verify.
            int rounds = int.Parse(parts[1]);
            byte[] salt = Convert.FromBase64String(parts[2]);
            byte[] expected = Convert.FromBase64String(parts[3]);
            using (var pbkdf2 = new Rfc2898DeriveBytes(password ?? "", salt, rounds))
            {
                // Deriving the stored length keeps both arrays the same size. OR-ing every XOR
                // instead of returning at the first mismatch makes the loop's duration independent
                // of where the bytes differ.
                byte[] actual = pbkdf2.GetBytes(expected.Length);
                int diff = 0;
                for (int i = 0; i < expected.Length; i++) diff |= expected[i] ^ actual[i];
                return diff == 0;
            }
        }
    }

    public static class Session
    {
        public static User User { get; private set; }
        public static bool IsLoggedIn => User != null;
        public static int UserId => User?.Id ?? 0;

        /// <summary>
        /// Only Start fills this set and Logout resets it, so Can answers without a database call.
        /// </summary>
        static System.Collections.Generic.HashSet<string> _perms = new System.Collections.Generic.HashSet<string>();
        public static bool Can(string perm) => _perms.Contains(perm);

        const string UserSql = "SELECT u.*, r.Name AS RoleName, r.Permissions FROM Users u JOIN Roles r ON r.Id = u.RoleId";

        public static User LoginWithPassword(string username, string password)
        {
            var u = Db.First<User>(UserSql + " WHERE u.Username=@username AND u.IsActive=1", new { username });
            if (u == null || !Security.Verify(password, u.PasswordHash)) return null;
            Start(u);
            return u;
        }

        public static User LoginWithPin(string pin)
        {
            var hash = Security.HashPin(pin);
            var u = Db.First<User>(UserSql + " WHERE u.Pin=@pin AND u.IsActive=1", new { pin = hash });
            if (u == null) return null;
            Start(u);
            return u;
        }

        /// <summary>Yönetici PIN'i ile yetki doğrulama (kullanıcı oturumunu açmaz)</summary>
        public static User Authorize(string pin, string perm)
        {
            // Checks the permissions of the PIN's owner, not those of the signed-in user. It
            // leaves User and _perms untouched, so the current session continues unchanged.
            var hash = Security.HashPin(pin);
            var u = Db.First<User>(UserSql + " WHERE u.Pin=@pin AND u.IsActive=1", new { pin = hash });
            if (u == null || !Perm.Parse(u.Permissions).Contains(perm)) return null;
            return u;
        }

        static void Start(User u)
        {
            User = u;
            _perms = Perm.Parse(u.Permissions);
            Audit.Log("Giriş", u.FullName + " (" + u.RoleName + ") giriş yaptı");
            var cfg = AppConfig.Current;
            if (cfg != null)
            {
                cfg.LastUser = u.Username;
                // A failed config save is ignored, so the login still completes.
                try { cfg.Save(); } catch { }
            }
        }

        public static void Logout()
        {
            if (User != null) Audit.Log("Çıkış", User.FullName + " çıkış yaptı");
            User = null;
            _perms = new System.Collections.Generic.HashSet<string>();
        }

        public static System.Collections.Generic.List<User> ActiveUsers() =>
            Db.Query<User>(UserSql + " WHERE u.IsActive=1 ORDER BY u.FullName", null);
    }

    public static class Audit
    {
        public static void Log(string action, string detail)
        {
            // Errors are swallowed so that a logging failure does not break the caller. Before
            // login or after Logout, Session.User is null and a NULL UserId is stored.
            try { Db.Exec("INSERT INTO ActivityLog(UserId, Action, Detail, Terminal) VALUES(@u,@action,@detail,@t)", new { u = Session.User?.Id, action, detail, t = AppConfig.Current?.TerminalName }); } catch { }
        }

        public static void Log(DbSession s, string action, string detail)
        {
            // Unlike the overload above, this one does not catch, and it writes through the
            // caller's session, so a failure reaches the caller.
            s.Exec("INSERT INTO ActivityLog(UserId, Action, Detail, Terminal) VALUES(@u,@action,@detail,@t)", new { u = Session.User?.Id, action, detail, t = AppConfig.Current?.TerminalName });
        }
    }

    public static class AppSettings
    {
        static System.Collections.Generic.Dictionary<string, string> _cache;

        public static void Reload()
        {
            _cache = Db.Table("SELECT K, V FROM Settings", null).Rows.Cast<System.Data.DataRow>()
                .ToDictionary(r => (string)r["K"], r => r["V"] as string ?? "");
        }

        public static string Get(string key, string def = "")
        {
            // The cache loads on first read; after that, changes made elsewhere are seen only
            // after Reload.
            if (_cache == null) Reload();
            return _cache.TryGetValue(key, out var v) ? v : def;
        }

        /// <summary>
        /// The comparison is case-sensitive: only the exact value "true" counts, so "True" reads as
        /// false.
        /// </summary>
        public static bool GetBool(string key) => Get(key, "false") == "true";
        /// <summary>
        /// Parses with the invariant culture, so "12.5" gives 12.5 whatever the machine locale is;
        /// an unparsable value gives 0.
        /// </summary>
        public static decimal GetDecimal(string key) => decimal.TryParse(Get(key, "0"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

        public static void Set(string key, string value)
        {
            // Works as an upsert: the INSERT runs only when the UPDATE touched no row. The cache
            // is patched only if it is loaded, because an unloaded cache picks up the value on its
            // first Reload.
            Db.Exec("UPDATE Settings SET V=@value WHERE K=@key; IF @@ROWCOUNT=0 INSERT INTO Settings(K,V) VALUES(@key,@value)", new { key, value });
            if (_cache != null) _cache[key] = value;
        }

        public static string RestaurantName => Get("RestaurantName", "TorraLia Restoran");
        public static string[] CancelReasons => Get("CancelReasons", "Müşteri vazgeçti").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
