// Stand-in for SQL Server: one client connection, speaking the parts of MS-TDS 7.4 that SqlClient uses, run on one PostgreSQL connection.
using System.Diagnostics;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

sealed class Session
{
    const byte Tabular = 4;
    const ushort More = 0x1, Error = 0x2, Count = 0x10, Attn = 0x20;
    static readonly byte[] Collation = { 0x1F, 0x04, 0xD0, 0x00, 0x00 };   // Turkish_CI_AS
    static long lastTx;

    readonly TcpClient client;
    readonly NetworkStream net;
    NpgsqlConnection pg;
    NpgsqlTransaction tx;
    long txId;
    string database, pgDatabase;
    int rowCount;
    byte packetId;

    public Session(TcpClient client)
    {
        this.client = client;
        client.NoDelay = true;
        net = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, reset, data) = Read();
                if (type == 0) break;
                if (reset && tx != null) { tx.Rollback(); tx = null; }
                var w = new Tds();
                if (reset) w.Env(18, new byte[0], new byte[0]);
                switch (type)
                {
                    case 0x12: PreLogin(w); break;
                    case 0x10: if (!Login(data, w)) { Send(w); return; } break;
                    case 0x01: Batch(Encoding.Unicode.GetString(data, Headers(data), data.Length - Headers(data)), null, w); break;
                    case 0x03: Rpc(data, w); break;
                    case 0x0E: Transaction(data, w); break;
                    case 0x06: w.Done(0xFD, Attn, 0, 0); break;
                    default: throw new InvalidDataException("TDS packet type " + type);
                }
                Send(w);
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally
        {
            try { pg?.Dispose(); } catch { }
            client.Dispose();
        }
    }

    (byte type, bool reset, byte[] data) Read()
    {
        var ms = new MemoryStream();
        var head = new byte[8];
        byte type = 0;
        bool reset = false, first = true;
        while (true)
        {
            if (!Fill(head)) return (0, false, null);
            if (first) { type = head[0]; reset = (head[1] & 0x18) != 0; first = false; }
            var body = new byte[((head[2] << 8) | head[3]) - 8];
            if (!Fill(body)) return (0, false, null);
            ms.Write(body);
            if ((head[1] & 1) != 0) return (type, reset, ms.ToArray());
        }
    }

    bool Fill(byte[] b)
    {
        for (int n = 0; n < b.Length;)
        {
            int r = net.Read(b, n, b.Length - n);
            if (r == 0) return false;
            n += r;
        }
        return true;
    }

    void Send(Tds w)
    {
        var data = w.ToArray();
        int off = 0;
        do
        {
            // Packets are always cut at 4096 bytes, even after the login echoes the client's own
            // packet size back as the new size; SQL Server sends packets of the negotiated size.
            int len = Math.Min(4096 - 8, data.Length - off);
            var p = new byte[len + 8];
            p[0] = Tabular;
            p[1] = (byte)(off + len >= data.Length ? 1 : 0);
            p[2] = (byte)((len + 8) >> 8);
            p[3] = (byte)(len + 8);
            p[6] = ++packetId;
            Buffer.BlockCopy(data, off, p, 8, len);
            net.Write(p);
            off += len;
        } while (off < data.Length);
    }

    static int Headers(byte[] d) => d.Length >= 4 ? BitConverter.ToInt32(d, 0) : 0;

    static void PreLogin(Tds w)
    {
        // VERSION 15.0.2000, ENCRYPTION not supported, INSTOPT ok, THREADID empty, MARS off
        byte[] opts = { 0, 1, 2, 3, 4 };
        // The ENCRYPTION value 2 says encryption is not supported, so no TLS handshake follows and
        // the login arrives in clear text; SQL Server encrypts at least the login packet.
        byte[][] vals = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        int off = opts.Length * 5 + 1;
        for (int i = 0; i < opts.Length; i++)
        {
            w.B(opts[i]);
            w.B((byte)(off >> 8)); w.B((byte)off);
            w.B((byte)(vals[i].Length >> 8)); w.B((byte)vals[i].Length);
            off += vals[i].Length;
        }
        w.B(0xFF);
        foreach (var v in vals) w.Bytes(v);
    }

    bool Login(byte[] d, Tds w)
    {
        string Str(int at) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), BitConverter.ToUInt16(d, at + 2) * 2);
        string user = Str(40);
        var pw = new byte[BitConverter.ToUInt16(d, 46) * 2];
        for (int i = 0; i < pw.Length; i++)
        {
            int x = d[BitConverter.ToUInt16(d, 44) + i] ^ 0xA5;
            pw[i] = (byte)(((x << 4) | (x >> 4)) & 0xFF);
        }
        database = Str(68);
        int packetSize = BitConverter.ToInt32(d, 8);
        if (!user.Equals(Program.Login, StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(pw) != Program.Password)
        {
            w.Message(0xAA, 18456, 1, 14, "Login failed for user '" + user + "'.");
            w.Done(0xFD, Error, 0, 0);
            return false;
        }
        if (database == "") database = "master";
        pgDatabase = Pg.Resolve(database);
        if (pgDatabase == null)
        {
            w.Message(0xAA, 4060, 1, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
            w.Message(0xAA, 18456, 1, 14, "Login failed for user '" + user + "'.");
            w.Done(0xFD, Error, 0, 0);
            return false;
        }
        pg = Pg.Open(pgDatabase);
        Pg.Setup(pg);
        Pg.Names(pg, pgDatabase);
        w.Env(1, database, "master");
        w.Env(7, Collation, new byte[0]);
        w.Env(2, "us_english", "");
        w.B(0xAD);
        var prog = Encoding.Unicode.GetBytes("Microsoft SQL Server");
        w.U16((ushort)(1 + 4 + 1 + prog.Length + 4));
        w.B(1);
        w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        w.B((byte)(prog.Length / 2)); w.Bytes(prog);
        w.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
        w.Env(4, packetSize.ToString(), "4096");
        w.Done(0xFD, 0, 0, 0);
        return true;
    }

    void Transaction(byte[] d, Tds w)
    {
        int p = Headers(d);
        ushort req = BitConverter.ToUInt16(d, p);
        var id = new byte[0];
        void Begin()
        {
            tx = pg.BeginTransaction();
            txId = Interlocked.Increment(ref lastTx);
            w.Env(8, BitConverter.GetBytes(txId), new byte[0]);
        }
        try
        {
            switch (req)
            {
                case 5: Begin(); break;
                case 7 or 8:
                    var old = BitConverter.GetBytes(txId);
                    if (req == 7) tx?.Commit(); else tx?.Rollback();
                    tx = null;
                    w.Env((byte)(req == 7 ? 9 : 10), new byte[0], old);
                    int nameLen = d[p + 2];
                    if (req == 7 && p + 3 + nameLen * 2 < d.Length && (d[p + 3 + nameLen * 2] & 1) != 0) Begin();
                    break;
                // A save-transaction request does nothing here, so no savepoint exists to roll
                // back to; SQL Server creates the named savepoint.
                case 9: break;
                default: throw new SqlError(40000, "Distributed transactions are not supported by the SQL Server stand-in.");
            }
            w.Done(0xFD, 0, 0, 0);
        }
        catch (Exception e)
        {
            Fail(w, e);
            w.Done(0xFD, Error, 0, 0);
        }
    }

    void Rpc(byte[] d, Tds w)
    {
        var r = new Reader(d, Headers(d));
        ushort nameLen = r.U16();
        string proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Str(nameLen);
        r.U16();
        var args = new List<(string name, object value, NpgsqlDbType? type)>();
        while (r.Pos < d.Length && d[r.Pos] != 0xFF && d[r.Pos] != 0x80)
        {
            string name = r.Str(r.B());
            r.B();
            var (v, t) = r.Value();
            args.Add((name, v, t));
        }
        // Only sp_executesql, called by name or by its procedure id, is run; any other procedure,
        // including the prepare and execute calls, gets error 2812, while SQL Server runs them.
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || args.Count == 0)
        {
            w.Message(0xAA, 2812, 1, 16, "Could not find stored procedure '" + proc + "'.");
            w.Done(0xFE, Error, 0, 0);
            return;
        }
        var prms = new Dictionary<string, (object value, NpgsqlDbType? type)>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in args.Skip(2)) prms[a.name] = (a.value, a.type);
        Batch(args[0].value as string ?? "", prms, w);
    }

    void Batch(string sql, Dictionary<string, (object value, NpgsqlDbType? type)> prms, Tds w)
    {
        bool rpc = prms != null;
        try
        {
            foreach (var s in TSql.Split(TSql.Tokenize(sql))) Exec(s, prms, w, rpc);
        }
        catch (Exception e)
        {
            Fail(w, e, sql);
            w.Done(rpc ? (byte)0xFE : (byte)0xFD, Error, 0, 0);
            return;
        }
        if (rpc)
        {
            w.B(0x79); w.I32(0);
            w.Done(0xFE, 0, 0, 0);
        }
        else w.Done(0xFD, 0, 0, 0);
    }

    void Fail(Tds w, Exception e, string sql = null)
    {
        var (number, cls, message) = e switch
        {
            SqlError s => (s.Number, s.Class, s.Message),
            PostgresException p => Map(p),
            _ => (50000, (byte)16, e.Message)
        };
        if (e is not SqlError) Console.Error.WriteLine($"[{pgDatabase}] {e.Message}\n  {sql}\n  {(e as PostgresException)?.InternalQuery ?? (e.Data["Sql"] as string)}");
        w.Message(0xAA, number, 1, cls, message);
    }

    (int, byte, string) Map(PostgresException p)
    {
        string Spell(string n) => n != null && Pg.Names(pg, pgDatabase).TryGetValue(n, out var s) ? s : n;
        string key = System.Text.RegularExpressions.Regex.Match(p.Detail ?? "", @"=\((.*)\) already exists").Groups[1].Value;
        return p.SqlState switch
        {
            "23505" when p.ConstraintName != null && p.ConstraintName.EndsWith("key") =>
                (2627, 14, $"Violation of {(p.ConstraintName.EndsWith("_pkey") ? "PRIMARY KEY" : "UNIQUE KEY")} constraint '{p.ConstraintName}'. Cannot insert duplicate key in object 'dbo.{Spell(p.TableName)}'. The duplicate key value is ({key})."),
            "23505" => (2601, 14, $"Cannot insert duplicate key row in object 'dbo.{Spell(p.TableName)}' with unique index '{p.ConstraintName}'. The duplicate key value is ({key})."),
            "23503" => (547, 16, p.MessageText),
            "23502" => (515, 16, $"Cannot insert the value NULL into column '{Spell(p.ColumnName)}', table '{Spell(p.TableName)}'; column does not allow nulls."),
            "22001" => (8152, 16, "String or binary data would be truncated."),
            "22003" => (8115, 16, p.MessageText),
            "22012" => (8134, 16, "Divide by zero error encountered."),
            "40P01" => (1205, 13, p.MessageText),
            "42P01" => (208, 16, p.MessageText),
            "42703" => (207, 16, p.MessageText),
            "42P07" => (2714, 16, p.MessageText),
            "42601" => (102, 15, p.MessageText),
            _ => (50000, 16, p.MessageText)
        };
    }

    void Exec(List<Tok> s, Dictionary<string, (object value, NpgsqlDbType? type)> prms, Tds w, bool rpc)
    {
        if (s.Count == 0) return;
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        if (s[0].Is("IF"))
        {
            TSql.SplitIf(s, out var cond, out var then, out var other);
            var c = TSql.Translate(cond, rowCount, tx != null, IsNull(prms));
            var res = Run(new PgStatement { Sql = "SELECT CASE WHEN " + c.Sql + " THEN 1 ELSE 0 END", Params = c.Params }, prms);
            var branch = (int)res.Rows[0][0] == 1 ? then : other;
            if (branch != null) Exec(branch, prms, w, rpc);
            return;
        }
        // SET options such as NOCOUNT or XACT_ABORT get a DONE token and are otherwise ignored,
        // unlike SQL Server, which applies them for the rest of the session.
        if (s[0].Is("SET") && s.Count >= 3 && s[1].Kind == TokKind.Word && (s[^1].Is("ON") || s[^1].Is("OFF")))
        {
            w.Done(done, More, 0, 0);
            return;
        }
        if (s[0].Is("CREATE") && s.Count >= 3 && s[1].Is("DATABASE"))
        {
            using (var cmd = new NpgsqlCommand("CREATE DATABASE \"" + s[2].Text.Replace("\"", "\"\"") +
                "\" TEMPLATE template0 ENCODING 'UTF8' LOCALE 'C.UTF-8' LOCALE_PROVIDER icu ICU_LOCALE 'tr-TR'", pg))
                cmd.ExecuteNonQuery();
            w.Done(done, More, 0, 0);
            return;
        }
        if (s[0].Is("DROP") && s.Count >= 3 && s[1].Is("DATABASE"))
        {
            string db = Pg.Resolve(s[2].Text) ?? throw new SqlError(3701, "Cannot drop the database '" + s[2].Text + "', because it does not exist or you do not have permission.", 11);
            // WITH (FORCE) ends other sessions on the database before dropping it, whereas SQL
            // Server refuses to drop a database that is in use.
            using (var cmd = new NpgsqlCommand("DROP DATABASE \"" + db.Replace("\"", "\"\"") + "\" WITH (FORCE)", pg)) cmd.ExecuteNonQuery();
            Pg.Forget(db);
            w.Done(done, More, 0, 0);
            return;
        }
        if (s[0].Is("BACKUP") && s.Count >= 3 && s[1].Is("DATABASE"))
        {
            Backup(s, prms);
            w.Done(done, More, 0, 0);
            return;
        }
        var st = TSql.Translate(s, rowCount, tx != null, IsNull(prms));
        if (st.Lock != null) Run(new PgStatement { Sql = st.Lock, Params = new() }, prms);
        var r = Run(st, prms);
        string verb = s[0].Text.ToUpperInvariant();
        ushort cmdType = verb switch { "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
        if (r.Columns != null)
        {
            WriteColumns(w, r, s);
            foreach (var row in r.Rows) WriteRow(w, r, row);
        }
        bool dml = cmdType is 0xC3 or 0xC4 or 0xC5;
        rowCount = dml ? r.Affected : r.Columns != null ? r.Rows.Count : 0;
        w.Done(done, (ushort)(More | (dml || r.Columns != null ? Count : 0)), cmdType, rowCount);
        if ((s[0].Is("CREATE") && (s[1].Is("TABLE") || s[1].Is("VIEW"))) || (s[0].Is("ALTER") && s[1].Is("TABLE")))
            Pg.Remember(pg, pgDatabase, s);
    }

    static Func<string, bool> IsNull(Dictionary<string, (object value, NpgsqlDbType? type)> prms) => n => prms != null && prms.TryGetValue(n, out var v) && v.value == null;

    void Backup(List<Tok> s, Dictionary<string, (object value, NpgsqlDbType? type)> prms)
    {
        int disk = s.FindIndex(k => k.Is("DISK"));
        if (disk < 0 || disk + 2 >= s.Count) throw new SqlError(102, "Incorrect syntax near 'BACKUP'.");
        var p = s[disk + 2];
        string file = p.Kind == TokKind.Param ? prms != null && prms.TryGetValue(p.Text, out var v) ? v.value as string : null : p.Text;
        if (file == null) throw new SqlError(137, "Must declare the scalar variable \"" + p.Text + "\".");
        // a bare file name goes to the instance's default backup folder, as on SQL Server
        file = Path.Combine(Program.BackupFolder, file);
        string db = Pg.Resolve(s[2].Text) ?? throw new SqlError(911, "Database '" + s[2].Text + "' does not exist. Make sure that the name is entered correctly.");
        var b = new NpgsqlConnectionStringBuilder(Program.Postgres);
        // The file written is a pg_dump custom-format archive, not a SQL Server backup, so SQL
        // Server's RESTORE cannot read it; any WITH options of the BACKUP statement are ignored.
        var psi = new ProcessStartInfo("pg_dump") { RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-h", b.Host, "-p", b.Port.ToString(), "-U", b.Username, "-Fc", "-f", file, db }) psi.ArgumentList.Add(a);
        psi.Environment["PGPASSWORD"] = b.Password;
        using var proc = Process.Start(psi);
        string err = proc.StandardError.ReadToEnd();
        proc.WaitForExit();
        if (proc.ExitCode != 0) throw new SqlError(3201, "Cannot open backup device '" + file + "'. " + err.Trim());
    }

    sealed class Result
    {
        public List<(string name, string type, Type clr)> Columns;
        public List<object[]> Rows = new();
        public List<(WireKind kind, int p, int q)> Kinds;
        public int Affected;
    }

    Result Run(PgStatement st, Dictionary<string, (object value, NpgsqlDbType? type)> prms)
    {
        using var cmd = new NpgsqlCommand(st.Sql, pg, tx);
        foreach (var name in st.Params)
        {
            if (prms == null || !prms.TryGetValue(name, out var v)) throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
            var p = new NpgsqlParameter { Value = v.value ?? DBNull.Value };
            if (v.value != null && v.type != null) p.NpgsqlDbType = v.type.Value;
            cmd.Parameters.Add(p);
        }
        var res = new Result();
        try
        {
            using var r = cmd.ExecuteReader();
            if (r.FieldCount > 0)
            {
                res.Columns = Enumerable.Range(0, r.FieldCount).Select(i => (r.GetName(i), r.GetDataTypeName(i), r.GetFieldType(i))).ToList();
                while (r.Read())
                {
                    var row = new object[r.FieldCount];
                    r.GetValues(row);
                    res.Rows.Add(row);
                }
            }
            r.Close();
            res.Affected = r.RecordsAffected;
        }
        catch (Exception e)
        {
            e.Data["Sql"] = st.Sql;
            throw;
        }
        return res;
    }

    // Column kinds on the wire
    enum WireKind { Int1, Int2, Int4, Int8, Bit, Float, Real, Dec, DateTime, Date, NVarChar, NVarCharMax, Guid, Binary }

    void WriteColumns(Tds w, Result r, List<Tok> s)
    {
        var names = Pg.Names(pg, pgDatabase);
        w.B(0x81);
        w.U16((ushort)r.Columns.Count);
        r.Kinds = new List<(WireKind, int, int)>();
        for (int c = 0; c < r.Columns.Count; c++)
        {
            var (name, type, clr) = r.Columns[c];
            var vals = r.Rows.Select(x => x[c]).Where(x => x is not DBNull).ToList();
            (WireKind kind, int p, int q) k = clr switch
            {
                _ when clr == typeof(int) => (WireKind.Int4, 0, 0),
                _ when clr == typeof(long) || clr == typeof(uint) => (WireKind.Int8, 0, 0),
                _ when clr == typeof(short) => vals.All(v => (short)v is >= 0 and <= 255) ? (WireKind.Int1, 0, 0) : (WireKind.Int2, 0, 0),
                _ when clr == typeof(bool) => (WireKind.Bit, 0, 0),
                _ when clr == typeof(double) => (WireKind.Float, 0, 0),
                _ when clr == typeof(float) => (WireKind.Real, 0, 0),
                _ when clr == typeof(decimal) => Dec(type, vals),
                _ when clr == typeof(DateTime) => type == "date" ? (WireKind.Date, 0, 0) : (WireKind.DateTime, 0, 0),
                _ when clr == typeof(DateOnly) => (WireKind.Date, 0, 0),
                _ when clr == typeof(Guid) => (WireKind.Guid, 0, 0),
                _ when clr == typeof(byte[]) => (WireKind.Binary, 0, 0),
                _ => Str(type)
            };
            r.Kinds.Add(k);
            w.I32(0);
            // Every column is marked nullable with user type 0, whatever the table declares; SQL
            // Server reports each column's real nullability.
            w.U16(0x0009);   // nullable, updateability unknown
            switch (k.kind)
            {
                case WireKind.Int1: w.B(0x26); w.B(1); break;
                case WireKind.Int2: w.B(0x26); w.B(2); break;
                case WireKind.Int4: w.B(0x26); w.B(4); break;
                case WireKind.Int8: w.B(0x26); w.B(8); break;
                case WireKind.Bit: w.B(0x68); w.B(1); break;
                case WireKind.Float: w.B(0x6D); w.B(8); break;
                case WireKind.Real: w.B(0x6D); w.B(4); break;
                case WireKind.Dec: w.B(0x6A); w.B((byte)(DecLen(k.p) + 1)); w.B((byte)k.p); w.B((byte)k.q); break;
                case WireKind.DateTime: w.B(0x6F); w.B(8); break;
                case WireKind.Date: w.B(0x28); break;
                case WireKind.NVarChar: w.B(0xE7); w.U16((ushort)(k.p * 2)); w.Bytes(Collation); break;
                case WireKind.NVarCharMax: w.B(0xE7); w.U16(0xFFFF); w.Bytes(Collation); break;
                case WireKind.Guid: w.B(0x24); w.B(16); break;
                // Byte arrays are always described as varbinary(max), and text without a length of
                // at most 4000 as nvarchar(max), so these sizes differ from the lengths SQL Server
                // would report.
                case WireKind.Binary: w.B(0xA5); w.U16(0xFFFF); break;
            }
            w.BStr(Spelling(name, s, names));
        }
    }

    static (WireKind, int, int) Str(string type)
    {
        var m = System.Text.RegularExpressions.Regex.Match(type, @"^character(?: varying)?\((\d+)\)$");
        return m.Success && int.Parse(m.Groups[1].Value) <= 4000 ? (WireKind.NVarChar, int.Parse(m.Groups[1].Value), 0) : (WireKind.NVarCharMax, 0, 0);
    }

    static (WireKind, int, int) Dec(string type, List<object> vals)
    {
        var m = System.Text.RegularExpressions.Regex.Match(type, @"^numeric\((\d+),(\d+)\)$");
        if (m.Success) return (WireKind.Dec, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
        int scale = vals.Count == 0 ? 0 : vals.Max(v => (decimal.GetBits((decimal)v)[3] >> 16) & 0xFF);
        return (WireKind.Dec, 38, Math.Min(scale, 28));
    }

    static int DecLen(int p) => p <= 9 ? 4 : p <= 19 ? 8 : p <= 28 ? 12 : 16;

    /// <summary>A column's name as the query spelled it, else as its table was created, else none (SQL Server names no expression).</summary>
    static string Spelling(string pgName, List<Tok> s, IDictionary<string, string> names)
    {
        for (int i = 0; i < s.Count; i++)
        {
            var k = s[i];
            if (!k.IsName || (k.Kind == TokKind.Word && ((i + 1 < s.Count && s[i + 1].Is("(")) || k.Is("CASE") || k.Is("END")))) continue;
            if (TSql.Fold(k.Text) == pgName) return k.Text;
        }
        return names.TryGetValue(pgName, out var n) ? n : "";
    }

    static void WriteRow(Tds w, Result r, object[] row)
    {
        w.B(0xD1);
        for (int c = 0; c < row.Length; c++)
        {
            var (kind, p, q) = r.Kinds[c];
            var v = row[c];
            if (v is DBNull)
            {
                if (kind == WireKind.NVarChar) w.U16(0xFFFF);
                else if (kind is WireKind.NVarCharMax or WireKind.Binary) w.I64(-1);
                else w.B(0);
                continue;
            }
            switch (kind)
            {
                case WireKind.Int1: w.B(1); w.B((byte)(short)v); break;
                case WireKind.Int2: w.B(2); w.U16((ushort)(short)v); break;
                case WireKind.Int4: w.B(4); w.I32((int)v); break;
                case WireKind.Int8: w.B(8); w.I64(Convert.ToInt64(v)); break;
                case WireKind.Bit: w.B(1); w.B((byte)((bool)v ? 1 : 0)); break;
                case WireKind.Float: w.B(8); w.Bytes(BitConverter.GetBytes((double)v)); break;
                case WireKind.Real: w.B(4); w.Bytes(BitConverter.GetBytes((float)v)); break;
                case WireKind.Dec: w.Decimal((decimal)v, DecLen(p), q); break;
                case WireKind.DateTime:
                {
                    var dt = (DateTime)v;
                    int days = (dt.Date - new DateTime(1900, 1, 1)).Days;
                    long ticks = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (ticks >= 25920000) { days++; ticks = 0; }
                    w.B(8); w.I32(days); w.I32((int)ticks);
                    break;
                }
                case WireKind.Date:
                {
                    int days = v is DateOnly o ? o.DayNumber : (((DateTime)v).Date - DateTime.MinValue).Days;
                    w.B(3); w.B((byte)days); w.B((byte)(days >> 8)); w.B((byte)(days >> 16));
                    break;
                }
                case WireKind.Guid: w.B(16); w.Bytes(((Guid)v).ToByteArray()); break;
                case WireKind.Binary: w.Plp((byte[])v); break;
                case WireKind.NVarChar:
                {
                    var b = Encoding.Unicode.GetBytes(Text(v));
                    w.U16((ushort)b.Length); w.Bytes(b);
                    break;
                }
                default: w.Plp(Encoding.Unicode.GetBytes(Text(v))); break;
            }
        }
    }

    static string Text(object v) => v is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : v.ToString();
}

/// <summary>Builds the tokens of one response.</summary>
sealed class Tds
{
    readonly MemoryStream ms = new();
    public byte[] ToArray() => ms.ToArray();
    public void B(byte b) => ms.WriteByte(b);
    public void Bytes(byte[] b) => ms.Write(b);
    public void U16(ushort v) { B((byte)v); B((byte)(v >> 8)); }
    public void I32(int v) => Bytes(BitConverter.GetBytes(v));
    public void I64(long v) => Bytes(BitConverter.GetBytes(v));
    public void BStr(string s) { B((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsStr(string s) { U16((ushort)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void Done(byte token, ushort status, ushort cmd, long count)
    {
        B(token); U16(status); U16(cmd); I64(count);
    }

    public void Env(byte type, string now, string old)
    {
        B(0xE3);
        U16((ushort)(3 + (now.Length + old.Length) * 2));
        B(type); BStr(now); BStr(old);
    }

    public void Env(byte type, byte[] now, byte[] old)
    {
        B(0xE3);
        U16((ushort)(3 + now.Length + old.Length));
        B(type); B((byte)now.Length); Bytes(now); B((byte)old.Length); Bytes(old);
    }

    public void Message(byte token, int number, byte state, byte cls, string text)
    {
        string server = Environment.MachineName;
        B(token);
        U16((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4));
        // The line number is always 1 and the procedure name empty; SQL Server gives the batch
        // line and the procedure where the error arose.
        I32(number); B(state); B(cls); UsStr(text); BStr(server); BStr(""); I32(1);
    }

    public void Plp(byte[] b)
    {
        I64(b.Length);
        if (b.Length > 0) { I32(b.Length); Bytes(b); }
        I32(0);
    }

    public void Decimal(decimal v, int len, int scale)
    {
        var bits = decimal.GetBits(v);
        int vs = (bits[3] >> 16) & 0xFF;
        var m = ((BigInteger)(uint)bits[2] << 64) | ((BigInteger)(uint)bits[1] << 32) | (uint)bits[0];
        if (vs < scale) m *= BigInteger.Pow(10, scale - vs);
        else if (vs > scale) m = (m + 5 * BigInteger.Pow(10, vs - scale - 1)) / BigInteger.Pow(10, vs - scale);
        var mag = m.ToByteArray(isUnsigned: true);
        B((byte)(len + 1));
        B((byte)(v < 0 ? 0 : 1));
        for (int i = 0; i < len; i++) B(i < mag.Length ? mag[i] : (byte)0);
    }
}

/// <summary>Reads RPC parameters: TYPE_INFO and value, to a value and the PostgreSQL type to send it as.</summary>
sealed class Reader
{
    readonly byte[] d;
    public int Pos;
    public Reader(byte[] d, int pos) { this.d = d; Pos = pos; }
    public byte B() => d[Pos++];
    public ushort U16() { Pos += 2; return BitConverter.ToUInt16(d, Pos - 2); }
    public int I32() { Pos += 4; return BitConverter.ToInt32(d, Pos - 4); }
    public byte[] Take(int n) { var b = new byte[n]; Buffer.BlockCopy(d, Pos, b, 0, n); Pos += n; return b; }
    public string Str(int chars) => Encoding.Unicode.GetString(Take(chars * 2));

    byte[] Plp()
    {
        Pos += 8;
        if (BitConverter.ToInt64(d, Pos - 8) == -1) return null;
        var ms = new MemoryStream();
        for (int n; (n = I32()) != 0;) ms.Write(Take(n));
        return ms.ToArray();
    }

    static DateTime Date(byte[] b, int at) => DateTime.MinValue.AddDays(b[at] | (b[at + 1] << 8) | (b[at + 2] << 16));

    static long Le(byte[] b, int from, int n)
    {
        long v = 0;
        for (int i = n - 1; i >= 0; i--) v = (v << 8) | b[from + i];
        return v;
    }

    public (object value, NpgsqlDbType? type) Value()
    {
        byte type = B();
        switch (type)
        {
            case 0x1F: return (null, null);
            case 0x30 or 0x34 or 0x38 or 0x7F or 0x32 or 0x3E or 0x3B or 0x3D or 0x3A or 0x3C or 0x7A:
            {
                int n = type switch { 0x30 or 0x32 => 1, 0x34 => 2, 0x38 or 0x3B or 0x3A or 0x7A => 4, _ => 8 };
                byte t = type switch { 0x30 or 0x34 or 0x38 or 0x7F => 0x26, 0x32 => 0x68, 0x3E or 0x3B => 0x6D, 0x3D or 0x3A => 0x6F, _ => 0x6E };
                return Fixed(t, Take(n));
            }
            case 0x26 or 0x68 or 0x6D or 0x6E or 0x6F or 0x24:
            {
                B();
                int n = B();
                return n == 0 ? (null, null) : Fixed(type, Take(n));
            }
            case 0x6A or 0x6C:
            {
                B(); B();
                int scale = B(), n = B();
                if (n == 0) return (null, null);
                bool pos = B() == 1;
                var m = new byte[16];
                Buffer.BlockCopy(Take(n - 1), 0, m, 0, n - 1);
                if (BitConverter.ToInt32(m, 12) != 0) throw new SqlError(8115, "Arithmetic overflow error converting numeric to data type numeric.");
                return (new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), !pos, (byte)scale), NpgsqlDbType.Numeric);
            }
            case 0x28:
            {
                int n = B();
                return n == 0 ? (null, null) : (Date(Take(3), 0), NpgsqlDbType.Date);
            }
            case 0x29 or 0x2A or 0x2B:
            {
                int scale = B(), n = B();
                if (n == 0) return (null, null);
                var b = Take(n);
                int tl = type == 0x29 ? n : type == 0x2A ? n - 3 : n - 5;
                var time = TimeSpan.FromTicks(Le(b, 0, tl) * (long)Math.Pow(10, 7 - scale));
                if (type == 0x29) return (time, NpgsqlDbType.Time);
                var dt = Date(b, tl) + time;
                if (type == 0x2A) return (dt, NpgsqlDbType.Timestamp);
                return (DateTime.SpecifyKind(dt, DateTimeKind.Utc), NpgsqlDbType.TimestampTz);
            }
            case 0xE7 or 0xA7 or 0xEF or 0xAF or 0xA5 or 0xAD:
            {
                ushort max = U16();
                bool text = type is 0xE7 or 0xA7 or 0xEF or 0xAF;
                if (text) Pos += 5;
                byte[] b;
                if (max == 0xFFFF) b = Plp();
                else { int n = U16(); b = n == 0xFFFF ? null : Take(n); }
                if (b == null) return (null, null);
                if (!text) return (b, NpgsqlDbType.Bytea);
                return (type is 0xE7 or 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b), NpgsqlDbType.Unknown);
            }
            case 0x63 or 0x23 or 0x22:
            {
                I32();
                if (type != 0x22) Pos += 5;
                int n = I32();
                if (n == -1) return (null, null);
                var b = Take(n);
                return type == 0x22 ? (b, NpgsqlDbType.Bytea) : (type == 0x63 ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b), NpgsqlDbType.Unknown);
            }
            default: throw new SqlError(8016, $"The incoming TDS RPC protocol stream is incorrect: type 0x{type:X2} is not supported by the SQL Server stand-in.");
        }
    }

    static (object value, NpgsqlDbType? type) Fixed(byte type, byte[] b)
    {
        switch (type)
        {
            case 0x26:
                return b.Length switch
                {
                    1 => ((short)b[0], NpgsqlDbType.Smallint),
                    2 => (BitConverter.ToInt16(b), NpgsqlDbType.Smallint),
                    4 => (BitConverter.ToInt32(b), NpgsqlDbType.Integer),
                    _ => (BitConverter.ToInt64(b), NpgsqlDbType.Bigint)
                };
            case 0x68: return (b[0] != 0, NpgsqlDbType.Boolean);
            case 0x6D: return b.Length == 4 ? (BitConverter.ToSingle(b), NpgsqlDbType.Real) : (BitConverter.ToDouble(b), NpgsqlDbType.Double);
            case 0x6E:
                return (b.Length == 4 ? BitConverter.ToInt32(b) / 10000m : (((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4)) / 10000m, NpgsqlDbType.Numeric);
            case 0x6F:
                if (b.Length == 4) return (new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2)), NpgsqlDbType.Timestamp);
                var dt = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * (TimeSpan.TicksPerSecond / 300.0)));
                return (new DateTime(dt.Ticks / TimeSpan.TicksPerMillisecond * TimeSpan.TicksPerMillisecond + (dt.Ticks % TimeSpan.TicksPerMillisecond >= 5000 ? TimeSpan.TicksPerMillisecond : 0)), NpgsqlDbType.Timestamp);
            default: return (new Guid(b), NpgsqlDbType.Uuid);
        }
    }
}
