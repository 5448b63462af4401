// Stand-in for SQL Server: a TDS 7.4 server on 127.0.0.1 that keeps each SQL Server database as a PostgreSQL 15 database.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Npgsql;

namespace SqlServerStandIn;

static class Program
{
    public static int Port = 1433;
    public static string Login = "sa", Password = "TorraLia.2026";
    public static string Postgres = "Host=127.0.0.1;Port=5432;Username=torralia_tds;Password=torralia_tds";
    public static string BackupFolder = "/var/lib/torralia-sqlserver/backup";

    static void Main()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var json = File.Exists(file) ? JsonDocument.Parse(File.ReadAllText(file)).RootElement : default;
        string Setting(string name, string def)
        {
            var env = Environment.GetEnvironmentVariable("TDS_" + name.ToUpperInvariant());
            if (!string.IsNullOrEmpty(env)) return env;
            return json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var v) ? v.ToString() : def;
        }
        Port = int.Parse(Setting("Port", Port.ToString()));
        Login = Setting("Login", Login);
        Password = Setting("Password", Password);
        Postgres = Setting("Postgres", Postgres);
        BackupFolder = Setting("BackupFolder", BackupFolder);
        Directory.CreateDirectory(BackupFolder);

        var listener = new TcpListener(IPAddress.Loopback, Port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{Port}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }
}

/// <summary>The PostgreSQL side: connections, database names and the helpers each database gets.</summary>
static class Pg
{
    static readonly string Zone = TimeZoneInfo.Local.Id.Contains('/') || TimeZoneInfo.Local.Id == "UTC" ? TimeZoneInfo.Local.Id : null;
    static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> Spellings = new();
    static readonly object SetupLock = new();
    static readonly ConcurrentDictionary<string, bool> Ready = new();

    public static NpgsqlConnection Open(string database)
    {
        var b = new NpgsqlConnectionStringBuilder(Program.Postgres) { Database = database, Pooling = false, CommandTimeout = 0, IncludeErrorDetail = true };
        // GETDATE() is this machine's local time, as the program compares it with DateTime.Now.
        if (Zone != null) b.Timezone = Zone;
        var c = new NpgsqlConnection(b.ConnectionString);
        c.Open();
        return c;
    }

    /// <summary>The PostgreSQL database that holds the SQL Server database of that name (any case), or null.</summary>
    public static string Resolve(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Equals("master", StringComparison.OrdinalIgnoreCase)) return "postgres";
        using var c = Open("postgres");
        using var cmd = new NpgsqlCommand("SELECT datname FROM pg_database WHERE lower(datname) = lower($1) AND datallowconn", c);
        cmd.Parameters.Add(new NpgsqlParameter { Value = name });
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>Makes PostgreSQL take the T-SQL forms the translation leaves in place (once per database).</summary>
    public static void Setup(NpgsqlConnection c)
    {
        if (Ready.ContainsKey(c.Database)) return;
        lock (SetupLock)
        {
            using (var check = new NpgsqlCommand("SELECT to_regprocedure('tds_setup_1()') IS NOT NULL", c))
                if (!(bool)check.ExecuteScalar())
                {
                    using var tx = c.BeginTransaction();
                    using (var cmd = new NpgsqlCommand(SetupSql, c, tx)) cmd.ExecuteNonQuery();
                    tx.Commit();
                }
            Ready[c.Database] = true;
        }
    }

    const string SetupSql = @"
SELECT pg_advisory_xact_lock(1433);
-- BIT columns are boolean: = 1, VALUES(…, 0) and DEFAULT 0 work as on SQL Server
UPDATE pg_cast SET castcontext = 'i' WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype AND castcontext <> 'i';
-- + joins strings
DO $$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '+' AND oprleft = 'text'::regtype AND oprright = 'text'::regtype) THEN
    CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
  END IF;
END $$;
-- how the program spelled the names of its tables and columns (PostgreSQL keeps them in lower case)
CREATE TABLE IF NOT EXISTS tds_names(name text PRIMARY KEY, spelling text NOT NULL);
-- ISNULL(bit, 0) keeps the type of its first argument
CREATE OR REPLACE FUNCTION tds_isnull(integer, integer) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE OR REPLACE FUNCTION tds_isnull(bigint, bigint) RETURNS bigint LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE OR REPLACE FUNCTION tds_isnull(numeric, numeric) RETURNS numeric LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE OR REPLACE FUNCTION tds_isnull(double precision, double precision) RETURNS double precision LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE OR REPLACE FUNCTION tds_isnull(text, text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE OR REPLACE FUNCTION tds_isnull(boolean, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE OR REPLACE FUNCTION tds_isnull(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2 <> 0)';
CREATE OR REPLACE FUNCTION tds_isnull(timestamp, timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE OR REPLACE FUNCTION tds_isnull(date, date) RETURNS date LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
-- SUM of INT (and TINYINT) is INT, as on SQL Server
CREATE OR REPLACE FUNCTION tds_sum2(integer, smallint) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT CASE WHEN $2 IS NULL THEN $1 ELSE COALESCE($1, 0) + $2 END';
CREATE OR REPLACE AGGREGATE tds_sum(integer) (SFUNC = int4pl, STYPE = integer);
CREATE OR REPLACE AGGREGATE tds_sum(smallint) (SFUNC = tds_sum2, STYPE = integer);
CREATE OR REPLACE AGGREGATE tds_sum(bigint) (SFUNC = int8pl, STYPE = bigint);
CREATE OR REPLACE AGGREGATE tds_sum(numeric) (SFUNC = numeric_add, STYPE = numeric);
CREATE OR REPLACE AGGREGATE tds_sum(double precision) (SFUNC = float8pl, STYPE = double precision);
CREATE OR REPLACE FUNCTION tds_setup_1() RETURNS void LANGUAGE sql AS '';
";

    /// <summary>The spellings of a database's names, keyed by PostgreSQL's folded name.</summary>
    public static ConcurrentDictionary<string, string> Names(NpgsqlConnection c, string database) => Spellings.GetOrAdd(database, _ =>
    {
        var d = new ConcurrentDictionary<string, string>();
        using var cmd = new NpgsqlCommand("SELECT name, spelling FROM tds_names", c);
        using var r = cmd.ExecuteReader();
        while (r.Read()) d[r.GetString(0)] = r.GetString(1);
        return d;
    });

    public static void Forget(string database)
    {
        Spellings.TryRemove(database, out _);
        Ready.TryRemove(database, out _);
    }

    /// <summary>After CREATE TABLE/VIEW or ALTER TABLE: keeps how the statement spelled the relation and its columns.</summary>
    public static void Remember(NpgsqlConnection c, string database, List<Tok> s)
    {
        int i = 2;
        while (i < s.Count && (s[i].Is("dbo") || s[i].Text.Equals("dbo", StringComparison.OrdinalIgnoreCase) || s[i].Is("."))) i++;
        if (i >= s.Count || !s[i].IsName) return;
        string rel = s[i].Kind == TokKind.Ident ? "\"" + TSql.Fold(s[i].Text) + "\"" : s[i].Text;
        var known = new HashSet<string>();
        using (var cmd = new NpgsqlCommand(@"SELECT attname::text FROM pg_attribute WHERE attrelid = to_regclass($1) AND attnum > 0 AND NOT attisdropped
            UNION SELECT relname::text FROM pg_class WHERE oid = to_regclass($1)", c))
        {
            cmd.Parameters.Add(new NpgsqlParameter { Value = rel });
            using var r = cmd.ExecuteReader();
            while (r.Read()) known.Add(r.GetString(0));
        }
        var names = Names(c, database);
        foreach (var k in s.Where(k => k.IsName))
        {
            string key = TSql.Fold(k.Text);
            if (!known.Contains(key) || names.ContainsKey(key)) continue;
            names[key] = k.Text;
            using var ins = new NpgsqlCommand("INSERT INTO tds_names(name, spelling) VALUES($1, $2) ON CONFLICT (name) DO NOTHING", c);
            ins.Parameters.Add(new NpgsqlParameter { Value = key });
            ins.Parameters.Add(new NpgsqlParameter { Value = k.Text });
            ins.ExecuteNonQuery();
        }
    }
}
