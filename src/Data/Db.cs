/*
 * Runs SQL against the database named in this terminal's config, opening a fresh connection for
 * each call or session. The static Db helpers open a DbSession, run one command and dispose it. Tx
 * wraps a session in a transaction, commits or rolls back, and only after a commit passes the sync
 * topics gathered during the work on to local listeners. Parameters come either by name from an
 * anonymous object's properties or by position through DbParams, and result rows are mapped onto
 * properties by column name, with Db.To converting each value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace TorraLia.Data
{
    /// <summary>
    /// One connection per call or session, so it can be used from any thread. Parameters come from an
    /// anonymous object by name (new { id } → @id); null becomes DBNull.
    /// </summary>
    public static class Db
    {
        /// <summary>
        /// Rebuilt from AppConfig.Current on every access, so a changed config takes effect on the
        /// next Open; Current must already be loaded.
        /// </summary>
        static string ConnectionString => AppConfig.Current.BuildConnectionString(AppConfig.Current.Database);

        public static DbSession Open()
        {
            var con = new SqlConnection(ConnectionString);
            // No session owns the connection yet, so it is disposed here before the exception is
            // rethrown.
            try { con.Open(); }
            catch { con.Dispose(); throw; }
            return new DbSession(con);
        }

        /// <summary>Commits when the work returns; otherwise rolls back and rethrows the original exception.</summary>
        public static void Tx(Action<DbSession> work) => Tx<object>(s => { work(s); return null; });

        /// <summary>
        /// The session's Touched list fills while the work runs, through Touch(s, ...). It is read
        /// only after Commit, so a rolled-back transaction never notifies anyone.
        /// </summary>
        public static T Tx<T>(Func<DbSession, T> work)
        {
            T result;
            List<string> touched;
            using (var s = Open())
            {
                // Commands built by Command pass this transaction along, so every statement the
                // work runs enlists in it.
                s.Transaction = s.Connection.BeginTransaction();
                try
                {
                    result = work(s);
                    s.Transaction.Commit();
                }
                catch
                {
                    // A failing Rollback is swallowed, so the caller sees the exception from the
                    // work rather than one from the rollback.
                    try { s.Transaction.Rollback(); } catch { }
                    throw;
                }
                touched = s.Touched;
            }
            // Other screens of this terminal hear of the change only once it is committed.
            RaiseLocal(touched);
            return result;
        }

        public static int Exec(string sql, object args = null) { using (var s = Open()) return s.Exec(sql, args); }
        public static T Scalar<T>(string sql, object args = null) { using (var s = Open()) return s.Scalar<T>(sql, args); }
        public static List<T> Query<T>(string sql, object args = null) where T : class, new() { using (var s = Open()) return s.Query<T>(sql, args); }
        public static T First<T>(string sql, object args = null) where T : class, new() { using (var s = Open()) return s.First<T>(sql, args); }
        public static DataTable Table(string sql, object args = null) { using (var s = Open()) return s.Table(sql, args); }

        /// <summary>Bumps the SyncVersion rows of the topics, so every terminal reloads what shows them.</summary>
        public static void Touch(params string[] topics)
        {
            using (var s = Open()) Touch(s, topics);
        }

        public static void Touch(DbSession s, params string[] topics)
        {
            foreach (var t in topics)
            {
                // The row is inserted at version 0 if it is missing and then incremented, so the
                // first touch of a topic leaves Version at 1.
                s.Exec("IF NOT EXISTS(SELECT 1 FROM SyncVersion WHERE Topic=@t) INSERT INTO SyncVersion(Topic, Version) VALUES(@t, 0)", new { t });
                s.Exec("UPDATE SyncVersion SET Version=Version+1, UpdatedAt=GETDATE() WHERE Topic=@t", new { t });
            }
            // Inside a transaction the topics wait in Touched until Tx commits. Without one the
            // change is already stored, so listeners are told at once.
            if (s.Transaction != null) s.Touched.AddRange(topics);
            else RaiseLocal(new List<string>(topics));
        }

        /// <summary>Sync.RaiseLocal calls the handlers at once, so it runs only on the UI thread; other threads leave it to the poll.</summary>
        static void RaiseLocal(List<string> topics)
        {
            if (topics.Count > 0 && System.Windows.Forms.Application.MessageLoop) Services.Sync.RaiseLocal(topics.ToArray());
        }

        /// <summary>
        /// Null and DBNull give null. A nullable target is handled as its underlying type, values
        /// already of that type pass through, enums are built from the value read as Int64, and
        /// anything else goes through Convert.ChangeType with the invariant culture. For example,
        /// the decimal 3.0 read for an int? property becomes the int 3.
        /// </summary>
        internal static object To(object v, Type t)
        {
            if (v == null || v is DBNull) return null;
            var u = Nullable.GetUnderlyingType(t) ?? t;
            if (u.IsInstanceOfType(v)) return v;
            if (u.IsEnum) return Enum.ToObject(u, Convert.ToInt64(v));
            return Convert.ChangeType(v, u, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Positional parameters: the n-th value goes to the n-th distinct @name of the SQL text.</summary>
    public class DbParams
    {
        /// <summary>
        /// Values are kept in call order. Command(sql, Action&lt;DbParams&gt;) pairs index i with
        /// the i-th distinct parameter name found in the SQL.
        /// </summary>
        internal readonly List<object> Values = new List<object>();
        public DbParams Text(string v) { Values.Add(v); return this; }
        public DbParams Int(int v) { Values.Add(v); return this; }
        public DbParams Money(decimal v) { Values.Add(v); return this; }
        public DbParams Bool(bool v) { Values.Add(v); return this; }
    }

    public class DbSession : IDisposable
    {
        /// <summary>
        /// The lookbehind skips an @ that follows another @ or a word character, so @@-prefixed
        /// system names and text such as a@b are not taken as parameters.
        /// </summary>
        static readonly Regex ParamName = new Regex(@"(?<![@\w])@\w+");
        internal readonly SqlConnection Connection;
        internal SqlTransaction Transaction;
        internal readonly List<string> Touched = new List<string>();

        internal DbSession(SqlConnection con) { Connection = con; }

        public void Dispose()
        {
            Transaction?.Dispose();
            Connection.Dispose();
        }

        public int Exec(string sql, object args = null) { using (var c = Command(sql, args)) return c.ExecuteNonQuery(); }
        public int Exec(string sql, Action<DbParams> p) { using (var c = Command(sql, p)) return c.ExecuteNonQuery(); }

        public T Scalar<T>(string sql, object args = null) { using (var c = Command(sql, args)) return ScalarOf<T>(c); }
        public T Scalar<T>(string sql, Action<DbParams> p) { using (var c = Command(sql, p)) return ScalarOf<T>(c); }

        /// <summary>
        /// int.MaxValue as the limit means every row is read.
        /// </summary>
        public List<T> Query<T>(string sql, object args = null) where T : class, new() => Read<T>(sql, args, int.MaxValue);

        /// <summary>Null when there is no row.</summary>
        public T First<T>(string sql, object args = null) where T : class, new()
        {
            // With a limit of 1, Read stops after the first row even when the query returns more.
            var list = Read<T>(sql, args, 1);
            return list.Count > 0 ? list[0] : null;
        }

        /// <summary>
        /// The adapter uses this session's connection and transaction, so inside Tx it sees changes
        /// made earlier in the same transaction.
        /// </summary>
        public DataTable Table(string sql, object args = null)
        {
            var t = new DataTable();
            using (var c = Command(sql, args))
            using (var a = new SqlDataAdapter(c))
                a.Fill(t);
            return t;
        }

        static T ScalarOf<T>(SqlCommand c)
        {
            var v = Db.To(c.ExecuteScalar(), typeof(T));
            // A NULL result, or no row at all, gives default(T): 0 for int and null for string.
            return v == null ? default(T) : (T)v;
        }

        /// <summary>
        /// Columns map to properties of the same name (any case); columns without a property are skipped
        /// and properties without a column keep their initial value. The rows are all read before returning.
        /// </summary>
        List<T> Read<T>(string sql, object args, int max) where T : class, new()
        {
            var list = new List<T>();
            using (var c = Command(sql, args))
            using (var r = c.ExecuteReader())
            {
                // Columns are matched to properties once per reader, not once per row. Unmatched
                // or read-only columns leave a null slot that is skipped for every row.
                var props = new PropertyInfo[r.FieldCount];
                for (int i = 0; i < r.FieldCount; i++)
                {
                    var p = typeof(T).GetProperty(r.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (p != null && p.CanWrite) props[i] = p;
                }
                while (list.Count < max && r.Read())
                {
                    var row = new T();
                    for (int i = 0; i < props.Length; i++)
                    {
                        var p = props[i];
                        if (p == null) continue;
                        var v = Db.To(r.GetValue(i), p.PropertyType);
                        // A NULL column is not written into a non-nullable value-type property, so
                        // that property keeps the value new T() gave it. Reference and Nullable<>
                        // properties do receive null.
                        if (v != null || !p.PropertyType.IsValueType || Nullable.GetUnderlyingType(p.PropertyType) != null) p.SetValue(row, v);
                    }
                    list.Add(row);
                }
            }
            return list;
        }

        SqlCommand Command(string sql, object args)
        {
            var c = new SqlCommand(sql, Connection, Transaction);
            if (args == null) return c;
            // Each public property becomes @Name; for example, new { id = 5 } adds @id with the
            // value 5. The declared type is passed on so that a NULL can still be typed.
            foreach (var p in args.GetType().GetProperties())
                Add(c, "@" + p.Name, p.GetValue(args), p.PropertyType);
            return c;
        }

        SqlCommand Command(string sql, Action<DbParams> p)
        {
            var c = new SqlCommand(sql, Connection, Transaction);
            if (p == null) return c;
            var b = new DbParams();
            p(b);
            var names = new List<string>();
            // Distinct names are kept in the order they first appear, ignoring case. For "A=@x OR
            // B=@X OR C=@y", @x takes value 0 and @y takes value 1.
            foreach (Match m in ParamName.Matches(sql))
                if (!names.Exists(n => string.Equals(n, m.Value, StringComparison.OrdinalIgnoreCase))) names.Add(m.Value);
            for (int i = 0; i < names.Count; i++)
                Add(c, names[i], b.Values[i], b.Values[i]?.GetType() ?? typeof(string));
            return c;
        }

        static void Add(SqlCommand c, string name, object value, Type type)
        {
            // AddWithValue infers the SQL type from a non-null value, so only NULLs reach the
            // switch below.
            var p = c.Parameters.AddWithValue(name, value ?? DBNull.Value);
            if (value != null) return;
            // A NULL keeps the type of its property, so the server compares it as that type.
            switch (Type.GetTypeCode(Nullable.GetUnderlyingType(type) ?? type))
            {
                case TypeCode.Int32: p.SqlDbType = SqlDbType.Int; break;
                case TypeCode.Decimal: p.SqlDbType = SqlDbType.Decimal; break;
                case TypeCode.Boolean: p.SqlDbType = SqlDbType.Bit; break;
                case TypeCode.DateTime: p.SqlDbType = SqlDbType.DateTime; break;
                default: p.SqlDbType = SqlDbType.NVarChar; break;
            }
        }
    }
}
