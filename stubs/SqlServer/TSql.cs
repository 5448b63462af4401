// Stand-in for SQL Server: turns the T-SQL that the program sends into PostgreSQL 15 (a tokenizer and targeted rewrites).
using System.Text;

namespace SqlServerStandIn;

enum TokKind { Word, Ident, Str, Num, Param, Var, Op }

sealed class Tok
{
    public readonly TokKind Kind;
    public readonly string Text;
    public Tok(TokKind kind, string text) { Kind = kind; Text = text; }
    public bool Is(string s) => Kind == TokKind.Op ? Text == s : Kind == TokKind.Word && string.Equals(Text, s, StringComparison.OrdinalIgnoreCase);
    public bool IsName => Kind == TokKind.Word || Kind == TokKind.Ident;
    public override string ToString() => Text;
}

/// <summary>One statement in PostgreSQL: a lock to take first (or null), its text and the T-SQL parameter names in $n order.</summary>
sealed class PgStatement
{
    public string Lock;
    public string Sql;
    public List<string> Params;
}

static class TSql
{
    static readonly HashSet<string> NotAlias = new(StringComparer.OrdinalIgnoreCase)
    {
        "WHERE", "ORDER", "GROUP", "HAVING", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER", "ON", "UNION", "WITH",
        "SET", "FROM", "VALUES", "SELECT", "OUTPUT", "AND", "OR", "EXCEPT", "INTERSECT", "FOR", "OPTION", "INTO", "UPDATE", "AS"
    };
    static readonly HashSet<string> Hints = new(StringComparer.OrdinalIgnoreCase)
    {
        "NOLOCK", "UPDLOCK", "HOLDLOCK", "ROWLOCK", "READPAST", "XLOCK", "TABLOCK", "TABLOCKX", "PAGLOCK", "SERIALIZABLE",
        "READCOMMITTED", "REPEATABLEREAD", "READUNCOMMITTED", "NOWAIT"
    };
    static readonly HashSet<string> StatementStart = new(StringComparer.OrdinalIgnoreCase)
    {
        "CREATE", "INSERT", "UPDATE", "DELETE", "DROP", "SELECT", "ALTER", "EXEC", "EXECUTE", "BACKUP", "SET", "PRINT", "RETURN", "TRUNCATE"
    };

    /// <summary>PostgreSQL folds unquoted names to lower case, ASCII letters only.</summary>
    public static string Fold(string s)
    {
        var c = s.ToCharArray();
        for (int i = 0; i < c.Length; i++) if (c[i] >= 'A' && c[i] <= 'Z') c[i] = (char)(c[i] + 32);
        return new string(c);
    }

    public static string Lit(string s) => "'" + s.Replace("'", "''") + "'";

    public static List<Tok> Tokenize(string s)
    {
        var list = new List<Tok>();
        int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; continue; }
            if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\''))
            {
                if (c != '\'') i++;
                list.Add(new Tok(TokKind.Str, Quoted(s, ref i, '\'')));
                continue;
            }
            if (c == '[' || c == '"')
            {
                list.Add(new Tok(TokKind.Ident, Quoted(s, ref i, c == '[' ? ']' : '"')));
                continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
            {
                int st = i;
                while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '.')) i++;
                list.Add(new Tok(TokKind.Num, s.Substring(st, i - st)));
                continue;
            }
            if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
            {
                int st = i++;
                bool isVar = c == '@' && i < n && s[i] == '@';
                if (isVar) i++;
                while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$' || s[i] == '@')) i++;
                list.Add(new Tok(c != '@' ? TokKind.Word : isVar ? TokKind.Var : TokKind.Param, s.Substring(st, i - st)));
                continue;
            }
            string two = i + 1 < n ? s.Substring(i, 2) : "";
            if (two is "<>" or "!=" or "<=" or ">=" or "!<" or "!>" or "::" or "||")
            {
                list.Add(new Tok(TokKind.Op, two));
                i += 2;
                continue;
            }
            list.Add(new Tok(TokKind.Op, c.ToString()));
            i++;
        }
        return list;
    }

    static string Quoted(string s, ref int i, char close)
    {
        var sb = new StringBuilder();
        i++;
        while (i < s.Length)
        {
            if (s[i] == close)
            {
                if (i + 1 < s.Length && s[i + 1] == close) { sb.Append(close); i += 2; continue; }
                i++;
                break;
            }
            sb.Append(s[i++]);
        }
        return sb.ToString();
    }

    /// <summary>Splits a batch at the semicolons that stand outside parentheses.</summary>
    public static List<List<Tok>> Split(List<Tok> t)
    {
        var res = new List<List<Tok>>();
        var cur = new List<Tok>();
        int d = 0;
        foreach (var k in t)
        {
            if (k.Is("(")) d++;
            else if (k.Is(")")) d--;
            if (d == 0 && k.Is(";"))
            {
                if (cur.Count > 0) res.Add(cur);
                cur = new List<Tok>();
                continue;
            }
            cur.Add(k);
        }
        if (cur.Count > 0) res.Add(cur);
        return res;
    }

    public static int Close(List<Tok> t, int open)
    {
        int d = 0;
        for (int i = open; i < t.Count; i++)
        {
            if (t[i].Is("(")) d++;
            else if (t[i].Is(")") && --d == 0) return i;
        }
        throw new SqlError(102, "Incorrect syntax near '('.");
    }

    /// <summary>Index of the first word w at depth 0 (outside parentheses and CASE … END) in [from, to), or -1.</summary>
    static int Find(List<Tok> t, int from, int to, params string[] w)
    {
        int d = 0;
        for (int i = from; i < to; i++)
        {
            if (t[i].Is("(") || t[i].Is("CASE")) d++;
            else if (t[i].Is(")") || t[i].Is("END")) d--;
            else if (d == 0 && t[i].Kind == TokKind.Word && w.Any(x => t[i].Is(x))) return i;
        }
        return -1;
    }

    /// <summary>IF cond stmt [ELSE stmt]: the condition ends where a statement starts outside parentheses.</summary>
    public static void SplitIf(List<Tok> s, out List<Tok> cond, out List<Tok> then, out List<Tok> other)
    {
        int d = 0, b = -1;
        for (int i = 1; i < s.Count && b < 0; i++)
        {
            if (s[i].Is("(")) d++;
            else if (s[i].Is(")")) d--;
            else if (d == 0 && s[i].Kind == TokKind.Word && StatementStart.Contains(s[i].Text)) b = i;
        }
        if (b < 0) throw new SqlError(102, "Incorrect syntax near 'IF'.");
        cond = s.GetRange(1, b - 1);
        int e = Find(s, b, s.Count, "ELSE");
        then = s.GetRange(b, (e < 0 ? s.Count : e) - b);
        other = e < 0 ? null : s.GetRange(e + 1, s.Count - e - 1);
    }

    /// <summary>isNull tells the parameters whose value is NULL: they go in as NULL, which takes its type from where it stands.</summary>
    public static PgStatement Translate(List<Tok> s, int rowCount, bool inTx, Func<string, bool> isNull)
    {
        s = UpdateFrom(s);
        s = Output(s);
        var tr = new Tr(s, rowCount, inTx, isNull);
        var st = new PgStatement { Sql = tr.Range(0, s.Count), Params = tr.Params };
        if (tr.LockTable != null)
        {
            bool agg = s.Where((k, i) => i + 1 < s.Count && s[i + 1].Is("(") && (k.Is("COUNT") || k.Is("SUM") || k.Is("MAX") || k.Is("MIN") || k.Is("AVG"))).Any();
            // HOLDLOCK (a range lock) and locked aggregates serialize on the table, as SQL Server's range locks do for these queries.
            if (tr.HoldLock || agg) st.Lock = "SELECT pg_advisory_xact_lock(hashtext(" + Lit(Fold(tr.LockTable)) + "))";
            else st.Sql += " FOR UPDATE OF " + tr.LockAlias;
        }
        return st;
    }

    /// <summary>UPDATE alias SET alias.c = … FROM T alias CROSS JOIN / JOIN … → UPDATE T alias SET c = … FROM …</summary>
    static List<Tok> UpdateFrom(List<Tok> s)
    {
        if (s.Count < 4 || !s[0].Is("UPDATE") || !s[1].IsName || !s[2].Is("SET")) return s;
        int from = Find(s, 3, s.Count, "FROM");
        int where = Find(s, from < 0 ? 3 : from, s.Count, "WHERE");
        int setEnd = from >= 0 ? from : where >= 0 ? where : s.Count;
        var set = new List<Tok>();
        for (int i = 3, d = 0; i < setEnd; i++)
        {
            bool start = d == 0 && (i == 3 || s[i - 1].Is(","));
            if (s[i].Is("(")) d++;
            else if (s[i].Is(")")) d--;
            if (start && i + 2 < setEnd && s[i].IsName && s[i + 1].Is(".") && s[i + 2].IsName) { i++; continue; }
            set.Add(s[i]);
        }
        var res = new List<Tok> { s[0] };
        if (from < 0)
        {
            res.Add(s[1]);
            res.Add(s[2]);
            res.AddRange(set);
            res.AddRange(s.Skip(setEnd));
            return res;
        }
        int fromEnd = where >= 0 ? where : s.Count;
        var f = s.GetRange(from + 1, fromEnd - from - 1);
        string target = s[1].Text;
        int k;
        if (f.Count >= 2 && f[1].IsName && !NotAlias.Contains(f[1].Text) && f[1].Text.Equals(target, StringComparison.OrdinalIgnoreCase)) k = 2;
        else if (f.Count >= 3 && f[1].Is("AS") && f[2].Text.Equals(target, StringComparison.OrdinalIgnoreCase)) k = 3;
        else if (f.Count >= 1 && f[0].Text.Equals(target, StringComparison.OrdinalIgnoreCase) && (f.Count == 1 || !f[1].IsName || NotAlias.Contains(f[1].Text))) k = 1;
        else return s;
        res.Add(f[0]);
        if (k > 1) res.Add(s[1]);
        res.Add(s[2]);
        res.AddRange(set);
        var rest = f.Skip(k).ToList();
        List<Tok> extra = null;
        if (rest.Count >= 2 && rest[0].Is("CROSS") && rest[1].Is("JOIN")) rest.RemoveRange(0, 2);
        else if (rest.Count >= 1 && rest[0].Is(",")) rest.RemoveAt(0);
        else if (rest.Count >= 1 && (rest[0].Is("JOIN") || rest[0].Is("INNER")))
        {
            rest.RemoveRange(0, rest[0].Is("INNER") ? 2 : 1);
            int on = Find(rest, 0, rest.Count, "ON");
            int end = Find(rest, on + 1, rest.Count, "JOIN", "INNER", "LEFT", "CROSS", "RIGHT");
            if (end < 0) end = rest.Count;
            extra = rest.GetRange(on + 1, end - on - 1);
            rest.RemoveRange(on, end - on);
        }
        if (rest.Count > 0)
        {
            res.Add(new Tok(TokKind.Word, "FROM"));
            res.AddRange(rest);
        }
        if (extra != null)
        {
            res.Add(new Tok(TokKind.Word, "WHERE"));
            res.Add(new Tok(TokKind.Op, "("));
            res.AddRange(extra);
            res.Add(new Tok(TokKind.Op, ")"));
            if (where >= 0)
            {
                res.Add(new Tok(TokKind.Word, "AND"));
                res.AddRange(s.Skip(where + 1));
            }
        }
        else res.AddRange(s.Skip(fromEnd));
        return res;
    }

    /// <summary>OUTPUT INSERTED.x, … → RETURNING x, … at the end of the statement.</summary>
    static List<Tok> Output(List<Tok> s)
    {
        int o = Find(s, 0, s.Count, "OUTPUT");
        if (o < 0 || o + 1 >= s.Count || !(s[o + 1].Is("INSERTED") || s[o + 1].Is("DELETED"))) return s;
        int e = Find(s, o + 1, s.Count, "VALUES", "SELECT", "WHERE", "FROM", "DEFAULT");
        if (e < 0) e = s.Count;
        var cols = s.GetRange(o + 1, e - o - 1).Where((k, i) => !(k.Is("INSERTED") || k.Is("DELETED"))).ToList();
        var res = s.Take(o).Concat(s.Skip(e)).ToList();
        res.Add(new Tok(TokKind.Word, "RETURNING"));
        for (int i = 0; i < cols.Count; i++)
            if (!(cols[i].Is(".") && (i == 0 || cols[i - 1].Is(",")))) res.Add(cols[i]);
        return res;
    }

    /// <summary>
    /// Dateparts that SQL Server accepts but that are not listed, such as microsecond, nanosecond,
    /// ISO_WEEK and TZoffset, throw error 155 here.
    /// </summary>
    static string Unit(string u) => u.ToUpperInvariant() switch
    {
        "YY" or "YYYY" or "YEAR" => "year",
        "QQ" or "Q" or "QUARTER" => "quarter",
        "MM" or "M" or "MONTH" => "month",
        "DY" or "Y" or "DAYOFYEAR" => "doy",
        "DD" or "D" or "DAY" => "day",
        "WK" or "WW" or "WEEK" => "week",
        "DW" or "W" or "WEEKDAY" => "dow",
        "HH" or "HOUR" => "hour",
        "MI" or "N" or "MINUTE" => "minute",
        "SS" or "S" or "SECOND" => "second",
        "MS" or "MILLISECOND" => "millisecond",
        _ => throw new SqlError(155, "'" + u + "' is not a recognized datepart option.")
    };

    /// <summary>Translates one statement's tokens; the state collects parameters and lock hints.</summary>
    sealed class Tr
    {
        readonly List<Tok> t;
        readonly int rowCount;
        readonly bool inTx;
        readonly Func<string, bool> isNull;
        public readonly List<string> Params = new();
        public string LockTable, LockAlias;
        public bool HoldLock;

        public Tr(List<Tok> t, int rowCount, bool inTx, Func<string, bool> isNull)
        {
            this.isNull = isNull;
            this.t = t;
            this.rowCount = rowCount;
            this.inTx = inTx;
        }

        List<(int a, int b)> Args(int open)
        {
            int close = Close(t, open);
            var res = new List<(int, int)>();
            int st = open + 1, d = 0;
            for (int i = open + 1; i < close; i++)
            {
                if (t[i].Is("(")) d++;
                else if (t[i].Is(")")) d--;
                else if (d == 0 && t[i].Is(",")) { res.Add((st, i)); st = i + 1; }
            }
            if (close > open + 1) res.Add((st, close));
            return res;
        }

        string Name(Tok k) => k.Kind == TokKind.Ident ? "\"" + Fold(k.Text).Replace("\"", "\"\"") + "\"" : k.Text;

        bool HasAlias(int j, int b) => j < b && (t[j].Kind == TokKind.Ident || (t[j].Kind == TokKind.Word && !NotAlias.Contains(t[j].Text)) || t[j].Is("AS"));

        string Param(string name)
        {
            if (isNull(name)) return "NULL";
            int i = Params.FindIndex(p => p.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) { Params.Add(name); i = Params.Count - 1; }
            return "$" + (i + 1);
        }

        string Var(string v) => v.ToUpperInvariant() switch
        {
            "@@ROWCOUNT" => rowCount.ToString(),
            "@@VERSION" => "('SQL Server stand-in (TDS 7.4) over ' || version())",
            "@@IDENTITY" => "CAST(lastval() AS numeric(38,0))",
            "@@TRANCOUNT" => inTx ? "1" : "0",
            "@@SPID" => "pg_backend_pid()",
            "@@ERROR" => "0",
            _ => throw new SqlError(137, "Must declare the scalar variable \"" + v + "\".")
        };

        public string Range(int a, int b)
        {
            var o = new StringBuilder();
            string last = null;
            void Add(string s)
            {
                if (last != null && last != "." && s != "." && s != ",") o.Append(' ');
                o.Append(s);
                last = s;
            }
            for (int i = a; i < b; i++)
            {
                var k = t[i];
                bool call = i + 1 < b && t[i + 1].Is("(");
                switch (k.Kind)
                {
                    case TokKind.Str: Add(Lit(k.Text)); continue;
                    case TokKind.Num: Add(k.Text); continue;
                    case TokKind.Param: Add(Param(k.Text)); continue;
                    case TokKind.Var: Add(Var(k.Text)); continue;
                    case TokKind.Ident:
                        if (k.Text.Equals("dbo", StringComparison.OrdinalIgnoreCase) && i + 1 < b && t[i + 1].Is(".")) { i++; continue; }
                        Add(Name(k));
                        continue;
                    case TokKind.Op:
                        if (k.Text == "(")
                        {
                            int c = Close(t, i);
                            Add("(" + Range(i + 1, c) + ")");
                            i = c;
                            continue;
                        }
                        Add(k.Text);
                        continue;
                }
                string u = k.Text.ToUpperInvariant();
                if (u == "DBO" && i + 1 < b && t[i + 1].Is(".")) { i++; continue; }
                if (u == "SYS" && i + 2 < b && t[i + 1].Is("."))
                {
                    string v = t[i + 2].Text.ToUpperInvariant();
                    // These views have only a name column here. sys.indexes lists every index in
                    // the public schema and has none of SQL Server's other columns, such as
                    // object_id.
                    if (v == "INDEXES") Add("(SELECT indexname AS name FROM pg_indexes WHERE schemaname = 'public')");
                    else if (v == "DATABASE_FILES") Add("(SELECT CAST(pg_database_size(current_database()) / 8192 AS int) AS size)");
                    else if (v == "TABLES") Add("(SELECT tablename AS name FROM pg_tables WHERE schemaname = 'public')");
                    else throw new SqlError(208, "Invalid object name 'sys." + t[i + 2].Text + "'.");
                    i += 2;
                    if (!HasAlias(i + 1, b)) Add("AS " + Fold(t[i].Text));
                    continue;
                }
                List<(int a, int b)> g;
                switch (u)
                {
                    // SYSDATETIME is cut to milliseconds here, like GETDATE, while SQL Server
                    // returns it as datetime2(7).
                    case "GETDATE" or "SYSDATETIME" or "CURRENT_TIMESTAMP":
                        Add("CAST(statement_timestamp() AS timestamp(3))");
                        if (call) i = Close(t, i + 1);
                        continue;
                    case "GETUTCDATE" when call:
                        Add("CAST(statement_timestamp() AT TIME ZONE 'UTC' AS timestamp(3))");
                        i = Close(t, i + 1);
                        continue;
                    case "ISNULL" when call: Add("tds_isnull"); continue;
                    case "SUM" when call: Add("tds_sum"); continue;
                    case "LEN" when call: Add("length"); continue;
                    case "NEWID" when call: Add("gen_random_uuid"); continue;
                    // lastval() gives the session's last sequence value from any scope, triggers
                    // included, and PostgreSQL raises an error when the session has none yet. SQL
                    // Server's SCOPE_IDENTITY stays in the current scope and gives NULL when there
                    // is none.
                    case "SCOPE_IDENTITY" when call:
                        Add("CAST(lastval() AS numeric(38,0))");
                        i = Close(t, i + 1);
                        continue;
                    case "COUNT" when call:
                    {
                        int c = Close(t, i + 1);
                        Add("CAST(COUNT(" + Range(i + 2, c) + ") AS int)");
                        i = c;
                        continue;
                    }
                    // The optional third argument, start_location, is ignored here.
                    case "CHARINDEX" when call:
                        g = Args(i + 1);
                        Add("strpos(" + Range(g[1].a, g[1].b) + ", " + Range(g[0].a, g[0].b) + ")");
                        i = Close(t, i + 1);
                        continue;
                    case "DATEADD" when call:
                        g = Args(i + 1);
                        string du = Unit(t[g[0].a].Text);
                        Add("(" + Range(g[2].a, g[2].b) + " + (" + Range(g[1].a, g[1].b) + ") * INTERVAL '" + (du == "quarter" ? "3 month" : "1 " + du) + "')");
                        i = Close(t, i + 1);
                        continue;
                    // Week numbers come from PostgreSQL's ISO week, while SQL Server counts from
                    // the week holding January 1. Weekday adds 1 to PostgreSQL's Sunday = 0, which
                    // matches SQL Server only under its default DATEFIRST 7, because SET DATEFIRST
                    // is not followed here.
                    case "DATEPART" when call:
                        g = Args(i + 1);
                        string pu = Unit(t[g[0].a].Text);
                        Add("CAST(EXTRACT(" + pu + " FROM " + Range(g[1].a, g[1].b) + ")" + (pu == "dow" ? " + 1" : "") + " AS int)");
                        i = Close(t, i + 1);
                        continue;
                    // This gives 1 for any existing object rather than the object's id, and
                    // ignores the object-type argument that SQL Server accepts.
                    case "OBJECT_ID" when call:
                    {
                        g = Args(i + 1);
                        var n = t[g[0].a];
                        string name = n.Kind == TokKind.Str ? Lit(n.Text.Replace("[", "").Replace("]", "").Replace("dbo.", "")) : Range(g[0].a, g[0].b);
                        Add("(CASE WHEN to_regclass(" + name + ") IS NULL THEN NULL ELSE 1 END)");
                        i = Close(t, i + 1);
                        continue;
                    }
                    case "DB_ID" when call:
                        g = Args(i + 1);
                        Add("(SELECT CAST(CAST(oid AS bigint) AS int) FROM pg_database WHERE lower(datname) = lower(" + (g.Count == 0 ? "current_database()" : Range(g[0].a, g[0].b)) + "))");
                        i = Close(t, i + 1);
                        continue;
                    case "SERVERPROPERTY" when call:
                    {
                        g = Args(i + 1);
                        string prop = t[g[0].a].Text.ToUpperInvariant();
                        // ProductVersion and Edition are fixed strings here. An unknown property
                        // gives NULL, as it does in SQL Server.
                        Add(prop switch
                        {
                            "INSTANCEDEFAULTBACKUPPATH" => Lit(Program.BackupFolder),
                            "MACHINENAME" or "SERVERNAME" => Lit(Environment.MachineName),
                            "PRODUCTVERSION" => "'15.0.2000.5'",
                            "EDITION" => "'Express Edition (stand-in)'",
                            _ => "NULL"
                        });
                        i = Close(t, i + 1);
                        continue;
                    }
                    // Any database id argument is ignored, so this always names the current
                    // database.
                    case "DB_NAME" when call:
                        Add("(CASE current_database() WHEN 'postgres' THEN 'master' ELSE current_database() END)");
                        i = Close(t, i + 1);
                        continue;
                    case "SELECT":
                    {
                        Add("SELECT");
                        int j = i + 1;
                        if (j < b && t[j].Is("DISTINCT")) { Add("DISTINCT"); j++; }
                        if (j < b && t[j].Is("TOP"))
                        {
                            string n;
                            if (t[j + 1].Is("(")) { int c = Close(t, j + 1); n = Range(j + 2, c); j = c + 1; }
                            else { n = Range(j + 1, j + 2); j += 2; }
                            Add(Range(j, b));
                            Add("LIMIT " + n);
                            i = b;
                        }
                        else i = j - 1;
                        continue;
                    }
                    case "WITH" when call && Hints.Contains(t[i + 2].Text):
                    {
                        int c = Close(t, i + 1);
                        for (int j = i + 2; j < c; j++)
                        {
                            if (t[j].Is("UPDLOCK") || t[j].Is("XLOCK") || t[j].Is("HOLDLOCK") || t[j].Is("SERIALIZABLE"))
                            {
                                var alias = t[i - 1];
                                var table = i >= 2 && t[i - 2].IsName && !NotAlias.Contains(t[i - 2].Text) && !t[i - 2].Is("FROM") && !t[i - 2].Is("JOIN") ? t[i - 2]
                                    : i >= 3 && t[i - 2].Is("AS") ? t[i - 3] : alias;
                                LockTable = table.Text;
                                LockAlias = Name(alias);
                            }
                            if (t[j].Is("HOLDLOCK") || t[j].Is("SERIALIZABLE")) HoldLock = true;
                        }
                        i = c;
                        continue;
                    }
                    case "OUTER" or "CROSS" when i + 2 < b && t[i + 1].Is("APPLY") && t[i + 2].Is("("):
                    {
                        Add(u == "OUTER" ? "LEFT JOIN LATERAL" : "CROSS JOIN LATERAL");
                        int c = Close(t, i + 2);
                        Add("(" + Range(i + 3, c) + ")");
                        int j = c + 1;
                        if (j < b && t[j].Is("AS")) j++;
                        Add(j < b && t[j].IsName ? Name(t[j]) : "x");
                        if (u == "OUTER") Add("ON TRUE");
                        i = j < b && t[j].IsName ? j : c;
                        continue;
                    }
                    // A type with no length becomes varchar(30) in every context. SQL Server uses
                    // 30 only in CAST and CONVERT and uses 1 in declarations, and an nchar with no
                    // length stays fixed-width there.
                    case "NVARCHAR" or "VARCHAR" or "NCHAR" or "NTEXT":
                        if (call && u != "NTEXT")
                        {
                            int c = Close(t, i + 1);
                            Add(t[i + 2].Is("MAX") ? "text" : (u == "NCHAR" ? "char(" : "varchar(") + Range(i + 2, c) + ")");
                            i = c;
                        }
                        else Add(u == "NTEXT" ? "text" : "varchar(30)");
                        continue;
                    case "BIT": Add("boolean"); continue;
                    case "TINYINT": Add("smallint"); continue;
                    case "DATETIME" or "SMALLDATETIME": Add("timestamp(3)"); continue;
                    case "MONEY": Add("numeric(19,4)"); continue;
                    case "UNIQUEIDENTIFIER": Add("uuid"); continue;
                    // Arguments are dropped. float(1) to float(24), which SQL Server stores as a
                    // 4-byte real, becomes double precision here, and a datetime2 precision is
                    // lost.
                    case "DATETIME2" or "FLOAT" or "VARBINARY" or "IMAGE" or "IDENTITY":
                        Add(u switch { "DATETIME2" => "timestamp", "FLOAT" => "double precision", "IDENTITY" => "GENERATED BY DEFAULT AS IDENTITY", _ => "bytea" });
                        if (call) i = Close(t, i + 1);
                        continue;
                    // Clustering is dropped, so PostgreSQL keeps no clustered row order.
                    case "CLUSTERED" or "NONCLUSTERED": continue;
                    // Only collations whose names start with Turkish are kept, mapped to ICU
                    // tr-TR. Any other collation is dropped, so the database default applies.
                    case "COLLATE":
                        if (i + 1 < b && t[i + 1].Text.StartsWith("Turkish", StringComparison.OrdinalIgnoreCase)) Add("COLLATE \"tr-TR-x-icu\"");
                        i++;
                        continue;
                    // LIKE always becomes case-insensitive here, while SQL Server follows the
                    // column's collation.
                    case "LIKE": Add("ILIKE"); continue;
                    case "INDEX" when i > 0 && i + 1 < b && (t[i - 1].Is("CREATE") || t[i - 1].Is("UNIQUE") || t[i - 1].Is("CLUSTERED") || t[i - 1].Is("NONCLUSTERED")):
                        // index names keep their spelling, so sys.indexes finds them by the name that made them
                        Add("INDEX \"" + t[i + 1].Text.Replace("\"", "\"\"") + "\"");
                        i++;
                        continue;
                }
                Add(k.Text);
            }
            return o.ToString();
        }
    }
}

/// <summary>An error reported to the client as SQL Server would: number, severity and message.</summary>
sealed class SqlError : Exception
{
    public readonly int Number;
    public readonly byte Class;
    public SqlError(int number, string message, byte cls = 16) : base(message) { Number = number; Class = cls; }
}
