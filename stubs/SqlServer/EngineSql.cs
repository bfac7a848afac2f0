// Stand-in for SQL Server's query engine (continued): the T-SQL tokenizer, the batch interpreter
// (IF/ELSE, BEGIN..END, DECLARE/SET, EXEC, RETURN, stored procedures and functions) and the mapping
// of T-SQL expressions and DDL onto SQLite.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

enum K { Id, QId, Str, Num, Var, Op, End }

readonly struct Tok
{
    public readonly K K; public readonly string V; public readonly string U;
    public Tok(K k, string v) { K = k; V = v; U = k == K.Id || k == K.Op ? v.ToUpperInvariant() : ""; }
    public bool Is(string op) => K == K.Op && V == op;
    public bool Kw(params string[] w) => K == K.Id && w.Contains(U);
    public string Sqlite => K switch { K.QId => "\"" + V.Replace("\"", "\"\"") + "\"", K.Str => "'" + V.Replace("'", "''") + "'", _ => V };
    public string Raw => K switch { K.QId => "[" + V.Replace("]", "]]") + "]", K.Str => "N'" + V.Replace("'", "''") + "'", _ => V };
}

static class Sql
{
    static readonly HashSet<string> Starters = new() { "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "DECLARE", "SET", "IF", "BEGIN", "EXEC", "EXECUTE", "RETURN", "WITH" };
    public static bool Starter(Tok t) => t.K == K.Id && Starters.Contains(t.U);

    public static List<Tok> Tokenize(string s)
    {
        var t = new List<Tok>();
        int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; continue; }
            int st = i;
            if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; }
            if (c == '\'' || c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : c;
                var sb = new StringBuilder();
                for (i++; ; i++)
                {
                    if (i >= n) throw c == '\'' ? new SqlError("Unclosed quotation mark after the character string '" + sb + "'.", 105) : new SqlError("Unclosed quotation mark before the character string '" + sb + "'.", 105);
                    if (s[i] == close) { if (i + 1 < n && s[i + 1] == close) { sb.Append(close); i++; } else { i++; break; } }
                    else sb.Append(s[i]);
                }
                t.Add(new Tok(c == '\'' ? K.Str : K.QId, sb.ToString()));
            }
            else if (c == '@' || c == '#' || c == '_' || char.IsLetter(c))
            {
                while (i < n && (char.IsLetterOrDigit(s[i]) || "_@#$".Contains(s[i]))) i++;
                t.Add(new Tok(c == '@' ? K.Var : K.Id, s[st..i]));
            }
            else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
            {
                while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                t.Add(new Tok(K.Num, s[st..i]));
            }
            else
            {
                string two = i + 1 < n ? s.Substring(i, 2) : "";
                if (two is "<>" or "!=" or "<=" or ">=" or "!<" or "!>") { t.Add(new Tok(K.Op, two)); i += 2; }
                else { t.Add(new Tok(K.Op, c.ToString())); i++; }
            }
        }
        t.Add(new Tok(K.End, ""));
        return t;
    }

    // The object's own name from a one-, two- or three-part name ([dbo].[x], dbo.x, x).
    public static string LastName(string name) => Tokenize(name).LastOrDefault(t => t.K is K.Id or K.QId).V ?? name;

    public static string DateText(DateTime d) => d.Year < 1753 ? throw new SqlError("The conversion of a varchar data type to a datetime data type resulted in an out-of-range value.", 242) : d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    public static DateTime ParseDate(string s)
    {
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var d)) return d;
        if (DateTime.TryParseExact(s.Trim(), new[] { "yyyyMMdd", "yyyyMMdd HH:mm:ss", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
        throw new SqlError("Conversion failed when converting date and/or time from character string.", 241);
    }

    // SQL Server's datetime from a value: text is parsed, a number counts days from 1900-01-01.
    public static object ToDate(object v) => v switch
    {
        null or DBNull => null,
        string s => DateText(ParseDate(s)),
        DateTime d => DateText(d),
        _ => DateText(new DateTime(1900, 1, 1).AddDays(System.Convert.ToDouble(v, CultureInfo.InvariantCulture)))
    };

    public static string Text(object v) => v switch
    {
        string s => s,
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        byte[] b => Encoding.UTF8.GetString(b),
        _ => System.Convert.ToString(v, CultureInfo.InvariantCulture)
    };

    // A client value as SQLite stores it: datetimes as text 'yyyy-MM-dd HH:mm:ss.fff', bits as 0/1.
    public static object ToSqlite(object v) => v switch
    {
        null or DBNull => DBNull.Value,
        DateTime d => DateText(d),
        bool b => b ? 1L : 0L,
        decimal m => (double)m,
        Guid g => g.ToString(),
        char c => c.ToString(),
        byte or sbyte or short or ushort or int or uint => System.Convert.ToInt64(v),
        _ => v
    };

    // The SQL Server type for a declared column type.
    public static string TypeOf(string decl)
    {
        var u = decl.ToUpperInvariant();
        if (u.StartsWith("BIGINT")) return "bigint";
        if (u.Contains("INT")) return "int";
        if (u.StartsWith("BIT")) return "bit";
        if (u.Contains("DATE") || u.Contains("TIME")) return "datetime";
        if (u.Contains("FLOA") || u.Contains("REAL") || u.Contains("DOUB")) return "float";
        if (u.Contains("DEC") || u.Contains("NUMERIC") || u.Contains("MONEY")) return "decimal";
        if (u.Contains("BINARY") || u.Contains("IMAGE") || u.Contains("BLOB")) return "varbinary";
        return "nvarchar";
    }

    static readonly Regex DatePattern = new(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d(\.\d{1,3})?$");

    // The SQL Server type of an expression column from its values.
    public static string TypeFromValues(IEnumerable<object> values, string sqliteType)
    {
        var vs = values.Where(v => v is not DBNull and not null).ToList();
        if (vs.Count == 0) return sqliteType == "INTEGER" ? "int" : sqliteType == "REAL" ? "float" : "nvarchar";
        if (vs.All(v => v is long)) return vs.All(v => (long)v is >= int.MinValue and <= int.MaxValue) ? "int" : "bigint";
        if (vs.All(v => v is long or double)) return "float";
        if (vs.All(v => v is byte[])) return "varbinary";
        if (vs.All(v => v is string s && DatePattern.IsMatch(s))) return "datetime";
        return "nvarchar";
    }

    public static object Convert(object v, string type)
    {
        if (v is null or DBNull) return DBNull.Value;
        try
        {
            switch (type)
            {
                case "int": return v is string s1 ? (int)double.Parse(s1, CultureInfo.InvariantCulture) : System.Convert.ToInt32(v, CultureInfo.InvariantCulture);
                case "bigint": return v is string s2 ? (long)double.Parse(s2, CultureInfo.InvariantCulture) : System.Convert.ToInt64(v, CultureInfo.InvariantCulture);
                case "bit": return v is string s3 ? s3 == "1" || s3.Equals("true", StringComparison.OrdinalIgnoreCase) : System.Convert.ToDouble(v) != 0;
                case "float": return System.Convert.ToDouble(v, CultureInfo.InvariantCulture);
                case "decimal": return System.Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                case "datetime": return ParseDate((string)ToDate(v));
                case "varbinary": return v as byte[] ?? Encoding.UTF8.GetBytes(Text(v));
                default: return Text(v);
            }
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            throw new SqlError("Conversion failed when converting the value '" + Text(v) + "' to data type " + type + ".", 245);
        }
    }

    // Runs a step, turning SQLite's and .NET's errors into SQL Server's messages.
    public static void Guard(Action a)
    {
        try { a(); }
        catch (SqlError) { throw; }
        catch (SqliteException e)
        {
            var m = Regex.Match(e.Message, @"'(.*)'\.?$", RegexOptions.Singleline) is { Success: true } x ? x.Groups[1].Value : e.Message;
            Match g;
            if ((g = Regex.Match(m, @"no such table: (?:main\.)?(.+)")).Success) throw new SqlError("Invalid object name '" + g.Groups[1].Value + "'.", 208);
            if ((g = Regex.Match(m, @"no such column: (.+)")).Success) throw new SqlError("Invalid column name '" + g.Groups[1].Value + "'.", 207);
            if ((g = Regex.Match(m, @"(?:table|view) ""?(.+?)""? already exists")).Success) throw new SqlError("There is already an object named '" + g.Groups[1].Value + "' in the database.", 2714);
            if ((g = Regex.Match(m, @"near ""(.*)"": syntax error")).Success) throw new SqlError("Incorrect syntax near '" + g.Groups[1].Value + "'.", 102);
            if ((g = Regex.Match(m, @"no such function: (.+)")).Success) throw new SqlError("'" + g.Groups[1].Value + "' is not a recognized built-in function name.", 195);
            if ((g = Regex.Match(m, @"NOT NULL constraint failed: (.+)\.(.+)")).Success) throw new SqlError("Cannot insert the value NULL into column '" + g.Groups[2].Value + "', table '" + g.Groups[1].Value + "'; column does not allow nulls. INSERT fails.", 515);
            if (m.Contains("out-of-range value")) throw new SqlError(m, 242);
            if (m.Contains("UNIQUE constraint failed")) throw new SqlError("Violation of PRIMARY KEY constraint. Cannot insert duplicate key. " + m, 2627);
            throw new SqlError(m);
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or ArgumentException or OverflowException or InvalidOperationException)
        {
            throw new SqlError(e.Message);
        }
    }
}

// One batch, procedure or function run: its tokens, its local variables and the results it adds.
sealed class Ctx
{
    readonly Db db;
    public readonly List<Result> Results;
    public readonly Dictionary<string, object> Vars = new();
    readonly Dictionary<string, string> types = new();
    readonly HashSet<string> used = new();
    List<Tok> T;
    bool returned;
    object retVal;

    public Ctx(Db db, List<Result> results) { this.db = db; Results = results; }

    static SqlError Syntax(Tok t) => new("Incorrect syntax near '" + (t.K == K.End ? "end of batch" : t.V) + "'.", 102);

    public void RunBatch(List<Tok> toks)
    {
        T = toks;
        int p = 0;
        if (T[0].K == K.QId || T[0].K == K.Id && !Sql.Starter(T[0])) ExecProc(0, p = Extent(0));   // a bare procedure name first in the batch
        Run(p, T.Count - 1);
    }

    void Run(int p, int end)
    {
        while (p < end && !returned) { int e = Extent(p); Exec(p, e); p = e; }
    }

    int Close(int open)
    {
        for (int d = 0, i = open; ; i++)
        {
            if (T[i].K == K.End) throw Syntax(T[i]);
            if (T[i].Is("(")) d++;
            else if (T[i].Is(")") && --d == 0) return i;
        }
    }

    // The end (exclusive) of the IF condition that starts at p: the first statement keyword outside parentheses.
    int CondEnd(int p)
    {
        for (int i = p, d = 0, cases = 0; ; i++)
        {
            var t = T[i];
            if (t.K == K.End) throw Syntax(t);
            if (t.Is("(")) d++; else if (t.Is(")")) d--;
            else if (d == 0 && t.Kw("CASE")) cases++;
            else if (d == 0 && t.Kw("END") && cases > 0) cases--;
            else if (d == 0 && cases == 0 && Sql.Starter(t)) return i;
        }
    }

    // The end (exclusive) of the statement that starts at p.
    int Extent(int p)
    {
        var t = T[p];
        if (t.Is(";")) return p + 1;
        if (t.Kw("IF"))
        {
            int b = Extent(CondEnd(p + 1));
            return T[b].Kw("ELSE") ? Extent(b + 1) : b;
        }
        if (t.Kw("BEGIN"))
        {
            int q = p + 1;
            while (!T[q].Kw("END")) { if (T[q].K == K.End) throw Syntax(T[q]); q = Extent(q); }
            return T[q + 1].Is(";") ? q + 2 : q + 1;
        }
        if (t.Kw("CREATE", "ALTER") && T[p + 1].Kw("PROC", "PROCEDURE", "FUNCTION", "VIEW")) return T.Count - 1;
        string first = t.U;
        bool sawSet = false, sawValues = false, sawMain = false;
        for (int q = p + 1, d = 0, cases = 0; ; q++)
        {
            var x = T[q];
            if (x.K == K.End) return q;
            if (x.Is(";") && d == 0) return q + 1;
            if (x.Is("(")) d++; else if (x.Is(")")) d--;
            if (d > 0 || x.K != K.Id) continue;
            if (x.U == "CASE") cases++;
            else if (x.U is "END" or "ELSE") { if (cases == 0) return q; if (x.U == "END") cases--; }
            else if (x.U == "VALUES") sawValues = true;
            else if (Sql.Starter(x) && !T[q - 1].Kw("UNION", "ALL", "EXCEPT", "INTERSECT"))
            {
                if (first == "INSERT" && x.U == "SELECT" && !sawValues && !sawMain) sawMain = true;
                else if (first == "UPDATE" && x.U == "SET" && !sawSet) sawSet = true;
                else if (first == "WITH" && !sawMain && x.U is "SELECT" or "INSERT" or "UPDATE" or "DELETE") { sawMain = true; first = x.U; }
                else return q;
            }
        }
    }

    void Exec(int p, int e)
    {
        var t = T[p];
        used.Clear();
        switch (t.K == K.Id ? t.U : "")
        {
            case "IF":
                int c = CondEnd(p + 1), b = Extent(c);
                if (Cond(p + 1, c)) Exec(c, b);
                else if (T[b].Kw("ELSE")) Exec(b + 1, Extent(b + 1));
                return;
            case "BEGIN":
                for (int q = p + 1; !T[q].Kw("END") && !returned;) { int x = Extent(q); Exec(q, x); q = x; }
                return;
            case "DECLARE": Declare(p + 1, e); return;
            case "SET":
                if (T[p + 1].K == K.Var && T[p + 2].Is("=")) SetVar(T[p + 1].V, Eval(p + 3, e));
                return;   // SET NOCOUNT, ANSI options and the like change nothing here
            case "SELECT":
                if (T[p + 1].K == K.Var && T[p + 2].Is("=")) AssignSelect(p + 1, e);
                else Query(Tr(p, e));
                return;
            case "WITH": Query(Tr(p, e)); return;
            case "INSERT": Query("INSERT INTO " + Tr(T[p + 1].Kw("INTO") ? p + 2 : p + 1, e)); return;
            case "DELETE": Query("DELETE FROM " + Tr(T[p + 1].Kw("FROM") ? p + 2 : p + 1, e)); return;
            case "UPDATE": Query(Tr(p, e)); return;
            case "EXEC": case "EXECUTE": ExecProc(p + 1, e); return;
            case "RETURN":
                if (p + 1 < e && !T[p + 1].Is(";")) retVal = Eval(p + 1, e);
                returned = true;
                return;
            case "CREATE": case "ALTER": Create(p, e); return;
            case "DROP": Drop(p, e); return;
        }
        if (t.Is(";")) return;
        throw Syntax(t);
    }

    // ---- variables, expressions and queries ----

    void Declare(int p, int e)
    {
        for (int q = p; q < e && T[q].K == K.Var;)
        {
            string name = T[q].V.ToLowerInvariant();
            types[name] = T[q + 1].Kw("AS") ? T[q + 2].U : T[q + 1].U;
            Vars[name] = null;
            int end = q + 1, d = 0, eq = -1;
            for (; end < e && !(d == 0 && T[end].Is(",")); end++)
            {
                if (T[end].Is("(")) d++; else if (T[end].Is(")")) d--;
                else if (d == 0 && eq < 0 && T[end].Is("=")) eq = end;
            }
            if (eq > 0) SetVar(name, Eval(eq + 1, end));
            q = end + 1;
        }
    }

    void SetVar(string name, object v)
    {
        name = name.ToLowerInvariant();
        if (!Vars.ContainsKey(name)) throw new SqlError("Must declare the scalar variable \"" + name + "\".", 137);
        Vars[name] = types.TryGetValue(name, out var ty) ? Coerce(v, ty) : v;
    }

    static object Coerce(object v, string declared)
    {
        if (v is null or DBNull) return null;
        var ty = Sql.TypeOf(declared);
        return ty switch { "int" or "bigint" or "bit" => Sql.Convert(v, "bigint"), "datetime" => Sql.ToDate(v), "nvarchar" => Sql.Text(v), "float" or "decimal" => Sql.Convert(v, "float"), _ => v };
    }

    object Eval(int p, int e) => Scalar("SELECT " + Tr(p, e));

    bool Cond(int p, int e) => System.Convert.ToInt64(Scalar("SELECT CASE WHEN " + Tr(p, e) + " THEN 1 ELSE 0 END")) == 1;

    // The first value of the first row; null when there is none or it is NULL.
    object Scalar(string sql) { object v = null; Read(sql, r => { if (r.Read() && !r.IsDBNull(0)) v = r.GetValue(0); }); return v; }

    // SELECT @a = x, @b = y FROM ...: the variables take the last row's values.
    void AssignSelect(int p, int e)
    {
        var names = new List<string>();
        var exprs = new List<string>();
        int q = p;
        while (true)
        {
            names.Add(T[q].V);
            int end = q + 2;
            for (int d = 0; end < e; end++)
            {
                if (T[end].Is("(")) d++; else if (T[end].Is(")")) d--;
                else if (d == 0 && (T[end].Is(",") || T[end].Kw("FROM", "WHERE", "GROUP", "ORDER", "HAVING", "UNION"))) break;
            }
            exprs.Add(Tr(q + 2, end));
            if (end < e && T[end].Is(",") && T[end + 1].K == K.Var) { q = end + 1; continue; }
            Read("SELECT " + string.Join(", ", exprs) + " " + Tr(end, e), r =>
            {
                while (r.Read()) for (int i = 0; i < names.Count; i++) SetVar(names[i], r.IsDBNull(i) ? null : r.GetValue(i));
            });
            return;
        }
    }

    SqliteCommand Cmd(string sql)
    {
        var cmd = new SqliteCommand(sql, db.Conn);
        foreach (var name in used)
        {
            if (!Vars.TryGetValue(name, out var v)) throw new SqlError("Must declare the scalar variable \"" + name + "\".", 137);
            cmd.Parameters.AddWithValue(name, Sql.ToSqlite(v));
        }
        return cmd;
    }

    void Read(string sql, Action<SqliteDataReader> a)
    {
        using var cmd = Cmd(sql);
        using var r = cmd.ExecuteReader();
        a(r);
    }

    // Runs a statement; a SELECT adds its result set, INSERT/UPDATE/DELETE their row count.
    void Query(string sql)
    {
        using var cmd = Cmd(sql);
        using var r = cmd.ExecuteReader();
        if (r.FieldCount == 0)
        {
            while (r.NextResult()) { }
            Results.Add(new Result { RecordsAffected = r.RecordsAffected });
            return;
        }
        int n = r.FieldCount;
        var decl = new string[n];
        var schema = r.GetSchemaTable();
        var given = new string[n];
        for (int i = 0; i < n; i++)
        {
            given[i] = schema.Rows[i]["DataTypeName"] as string ?? "";
            decl[i] = given[i].Length > 0 && given[i] is not ("INTEGER" or "REAL" or "TEXT" or "BLOB") ? Sql.TypeOf(given[i]) : null;
        }
        var rows = new List<object[]>();
        while (r.Read()) { var row = new object[n]; r.GetValues(row); rows.Add(row); }
        var cols = new List<Column>();
        for (int i = 0; i < n; i++)
        {
            string ty = decl[i] ?? Sql.TypeFromValues(rows.Select(x => x[i]), given[i]);
            string name = r.GetName(i);
            // An expression without an alias has no name, as in SQL Server.
            if (decl[i] == null && (name.IndexOfAny("()@'\"".ToCharArray()) >= 0 || double.TryParse(name, out _)) && !T.Any(x => x.K == K.QId && x.V == name)) name = "";
            cols.Add(new Column { Name = name, SqlType = ty });
            foreach (var row in rows) row[i] = Sql.Convert(row[i], ty);
        }
        Results.Add(new Result { Columns = cols, Rows = rows });
    }

    // ---- mapping T-SQL onto SQLite ----

    const string SysObjects = "(SELECT rowid AS object_id, name, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS type FROM sqlite_master WHERE type IN ('table','view') AND name NOT LIKE '\\_\\_%' ESCAPE '\\')";

    string Tr(int p, int e) => TrF(p, e).s;

    // Translates tokens [p, e); dt tells that the text is a datetime (for datetime +/- days).
    (string s, bool dt) TrF(int p, int e)
    {
        var parts = new List<(string s, bool dt)>();
        string limit = null;
        for (int i = p; i < e; i++)
        {
            var t = T[i];
            if (t.Is(";")) continue;
            if (t.K is K.Id or K.QId && t.V.Equals("dbo", StringComparison.OrdinalIgnoreCase) && T[i + 1].Is(".") || t.Is(".") && T[i + 1].Is(".")) { i++; continue; }
            if (t.Kw("SYS") && T[i + 1].Is(".") && T[i + 2].Kw("OBJECTS")) { parts.Add((SysObjects, false)); i += 2; continue; }
            if (t.Kw("TOP"))
            {
                if (T[i + 1].Is("(")) { int c = Close(i + 1); limit = Tr(i + 2, c); i = c; }
                else limit = T[++i].V;
                continue;
            }
            if ((t.Is("+") || t.Is("-")) && parts.Count > 0 && parts[^1].dt)
            {
                int k = T[i + 1].Is("(") ? Close(i + 1) + 1 : T[i + 2].Is("(") ? Close(i + 2) + 1 : i + 2;
                parts[^1] = ("dtadd(" + parts[^1].s + ", " + (t.Is("-") ? "-" : "") + "(" + Tr(i + 1, k) + "))", true);
                i = k - 1;
                continue;
            }
            if (t.Is("+") && (T[i + 1].K == K.Str || T[i - 1].K == K.Str)) { parts.Add(("||", false)); continue; }
            if (t.Is("("))
            {
                int c = Close(i);
                var inner = TrF(i + 1, c);
                parts.Add(("(" + inner.s + ")", inner.dt));
                i = c;
                continue;
            }
            if (t.K == K.Id && T[i + 1].Is("("))
            {
                int c = Close(i + 1);
                switch (t.U)
                {
                    case "CAST":
                        int a = c - 1;
                        for (int d = 0; a > i + 1; a--) { if (T[a].Is(")")) d++; else if (T[a].Is("(")) d--; else if (d == 0 && T[a].Kw("AS")) break; }
                        parts.Add(Cast(Tr(i + 2, a), T[a + 1].V)); i = c; continue;
                    case "GETDATE": parts.Add(("getdate()", true)); i = c; continue;
                    case "SCOPE_IDENTITY": parts.Add(("last_insert_rowid()", false)); i = c; continue;
                    case "ISNULL": parts.Add(("ifnull", false)); continue;
                    case "OBJECT_ID":
                        parts.Add(("(SELECT rowid FROM sqlite_master WHERE type IN ('table','view') AND name = objname(" + Tr(i + 2, c) + ") COLLATE NOCASE)", false)); i = c; continue;
                }
            }
            if (t.K == K.Var)
            {
                string v = t.V.ToLowerInvariant();
                used.Add(v); parts.Add((v, types.TryGetValue(v, out var ty) && Sql.TypeOf(ty) == "datetime"));
                continue;
            }
            parts.Add((t.Sqlite, false));
        }
        var s = string.Join(" ", parts.Select(x => x.s)) + (limit != null ? " LIMIT " + limit : "");
        return (s, parts.Count == 1 && parts[0].dt);
    }

    static (string, bool) Cast(string x, string type) => Sql.TypeOf(type) switch
    {
        "datetime" => ("todt(" + x + ")", true),
        "int" or "bigint" or "bit" => ("CAST(" + x + " AS INTEGER)", false),
        "float" => ("CAST(" + x + " AS REAL)", false),
        "decimal" => ("CAST(" + x + " AS NUMERIC)", false),
        "varbinary" => ("CAST(" + x + " AS BLOB)", false),
        _ => ("CAST(" + x + " AS TEXT)", false)
    };

    // ---- DDL ----

    void Create(int p, int e)
    {
        var what = T[p + 1].U;
        int q = p + 2;
        while (T[q + 1].Is(".")) q += 2;
        string name = T[q].V;
        if (what is "PROC" or "PROCEDURE" or "FUNCTION")
        {
            string kind = what == "FUNCTION" ? "FUNCTION" : "PROCEDURE";
            if (T[p].Kw("CREATE") && db.Modules.ContainsKey(name)) throw new SqlError("There is already an object named '" + name + "' in the database.", 2714);
            string body = string.Join(" ", T.Skip(p).Take(e - p).Select(x => x.Raw));
            using (var cmd = new SqliteCommand("INSERT OR REPLACE INTO __modules VALUES ($n, $k, $b)", db.Conn))
            {
                cmd.Parameters.AddWithValue("$n", name); cmd.Parameters.AddWithValue("$k", kind); cmd.Parameters.AddWithValue("$b", body);
                cmd.ExecuteNonQuery();
            }
            db.AddModule(name, kind, body);
            return;
        }
        string qn = "\"" + name.Replace("\"", "\"\"") + "\"";
        if (what == "VIEW")
        {
            int a = q + 1;
            while (!T[a].Kw("AS")) a++;
            if (T[p].Kw("ALTER")) db.Run("DROP VIEW IF EXISTS " + qn);
            Query("CREATE VIEW " + qn + " AS " + Tr(a + 1, e));
            Results.RemoveAt(Results.Count - 1);
            return;
        }
        if (what != "TABLE") throw Syntax(T[p + 1]);
        bool alter = T[p].Kw("ALTER");
        if (alter && !T[q + 1].Kw("ADD")) throw Syntax(T[q + 1]);
        int open = q + 1, close = alter ? (T[e - 1].Is(";") ? e - 1 : e) : Close(open);
        var defs = new List<string>();
        var dates = new List<string>();
        for (int s = open + 1; s < close;)
        {
            int x = s;
            for (int d = 0; x < close && !(d == 0 && T[x].Is(",")); x++) { if (T[x].Is("(")) d++; else if (T[x].Is(")")) d--; }
            if (x > s) defs.Add(ColumnDef(s, x, dates));   // an empty piece is the trailing comma
            s = x + 1;
        }
        if (alter) foreach (var d in defs) db.Run("ALTER TABLE " + qn + " ADD COLUMN " + d);   // ALTER TABLE t ADD column, ...
        else db.Run("CREATE TABLE " + qn + " (" + string.Join(", ", defs) + ")");
        // Datetimes are kept as text 'yyyy-MM-dd HH:mm:ss.fff'; these triggers bring other date strings to that form.
        foreach (var c in dates)
        {
            string qc = "\"" + c.Replace("\"", "\"\"") + "\"", trig = "\"" + (name + "_" + c).Replace("\"", "\"\"");
            foreach (var ev in new[] { "INSERT", "UPDATE OF " + qc })
                db.Run("CREATE TRIGGER " + trig + "_" + ev[0] + "\" AFTER " + ev + " ON " + qn + " FOR EACH ROW WHEN NEW." + qc + " IS NOT todt(NEW." + qc + ") BEGIN UPDATE " + qn + " SET " + qc + " = todt(NEW." + qc + ") WHERE rowid = NEW.rowid; END");
        }
    }

    string ColumnDef(int s, int e, List<string> dates)
    {
        if (T[s].Kw("CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK"))
            return string.Join(" ", Enumerable.Range(s, e - s).Where(i => !T[i].Kw("CLUSTERED", "NONCLUSTERED")).Select(i => T[i].Sqlite));
        string col = T[s].Sqlite, ty = T[s + 1].V;
        int i = s + 2;
        if (T[i].Is("(")) i = Close(i) + 1;
        var mapped = Sql.TypeOf(ty) switch { "int" => "INT", "bigint" => "BIGINT", "bit" => "BIT", "datetime" => "DATETIME", "float" => "FLOAT", "decimal" => "DECIMAL", "varbinary" => "VARBINARY", _ => "NVARCHAR COLLATE NOCASE" };
        if (mapped == "DATETIME") dates.Add(T[s].V);
        var rest = new List<string>();
        bool identity = false;
        for (; i < e; i++)
        {
            var t = T[i];
            if (t.Kw("IDENTITY")) { identity = true; if (T[i + 1].Is("(")) i = Close(i + 1); }
            else if (t.Kw("PRIMARY") && T[i + 1].Kw("KEY")) { rest.Add("PRIMARY KEY"); i++; }
            else if (t.Kw("DEFAULT")) { int x = T[i + 1].Is("(") ? Close(i + 1) + 1 : i + 2; rest.Add("DEFAULT (" + Tr(i + 1, x) + ")"); i = x - 1; }
            else if (t.Kw("COLLATE")) i++;
            else if (!t.Kw("CLUSTERED", "NONCLUSTERED")) rest.Add(t.Sqlite);
        }
        if (identity) return col + " INTEGER PRIMARY KEY AUTOINCREMENT";
        return col + " " + mapped + (rest.Count > 0 ? " " + string.Join(" ", rest) : "");
    }

    void Drop(int p, int e)
    {
        var what = T[p + 1].U;
        for (int q = p + 2; q < e; q++)
        {
            if (T[q].Is(",") || T[q].Is(";")) continue;
            while (T[q + 1].Is(".")) q += 2;
            string name = T[q].V;
            var kind = what == "VIEW" ? "view" : "table";
            if (Scalar("SELECT count(*) FROM sqlite_master WHERE type = '" + kind + "' AND name = '" + name.Replace("'", "''") + "' COLLATE NOCASE") is 0L)
                throw new SqlError("Cannot drop the " + kind + " '" + name + "', because it does not exist or you do not have permission.", 3701);
            db.Run("DROP " + kind.ToUpperInvariant() + " \"" + name.Replace("\"", "\"\"") + "\"");
        }
    }

    // ---- procedures and functions ----

    // EXEC [@status =] name [arg | @param = arg], ...
    void ExecProc(int p, int e)
    {
        string target = null;
        if (T[p].K == K.Var && T[p + 1].Is("=")) { target = T[p].V; p += 2; }
        while (T[p + 1].Is(".") || T[p].Is(".")) p++;
        string name = T[p].V;
        var names = new List<string>();
        var exprs = new List<string>();
        for (int q = p + 1; q < e && !T[q].Is(";");)
        {
            string pn = null;
            if (T[q].K == K.Var && T[q + 1].Is("=")) { pn = T[q].V; q += 2; }
            int end = q;
            for (int d = 0; end < e && !(d == 0 && (T[end].Is(",") || T[end].Is(";"))); end++) { if (T[end].Is("(")) d++; else if (T[end].Is(")")) d--; }
            int last = T[end - 1].Kw("OUTPUT", "OUT") ? end - 1 : end;
            names.Add(pn);
            exprs.Add(Tr(q, last));
            q = T[end].Is(",") ? end + 1 : end;
        }
        var args = new List<(string, object)>();
        if (exprs.Count > 0)
            Read("SELECT " + string.Join(", ", exprs), r => { r.Read(); for (int i = 0; i < exprs.Count; i++) args.Add((names[i], r.IsDBNull(i) ? null : r.GetValue(i))); });
        int status = CallProcedure(name, args);
        if (target != null) SetVar(target, (long)status);
    }

    // Binds the module's declared parameters (positional or by name) into a new context.
    Ctx Bind(List<Tok> toks, string name, IList<(string name, object value)> args, out int bodyStart)
    {
        var c = new Ctx(db, Results) { T = toks };
        int q = 2;
        while (toks[q + 1].Is(".")) q += 2;
        q++;
        if (toks[q].Is("(")) q++;
        int pos = 0;
        while (toks[q].K == K.Var)
        {
            string pn = toks[q].V.ToLowerInvariant();
            c.types[pn] = toks[q + 1].Kw("AS") ? toks[q + 2].U : toks[q + 1].U;
            int end = q + (toks[q + 1].Kw("AS") ? 2 : 1), eq = -1;
            for (int d = 0; !(d == 0 && (toks[end].Is(",") || toks[end].Is(")") || toks[end].Kw("AS", "RETURNS"))); end++)
            {
                if (toks[end].Is("(")) d++; else if (toks[end].Is(")")) d--;
                else if (d == 0 && eq < 0 && toks[end].Is("=")) eq = end;
            }
            c.Vars[pn] = null;
            var given = args.FirstOrDefault(a => a.name != null && a.name.Equals(pn, StringComparison.OrdinalIgnoreCase));
            if (given.name != null) c.SetVar(pn, given.value);
            else if (pos < args.Count && args[pos].name == null) c.SetVar(pn, args[pos].value);
            else if (eq > 0) c.SetVar(pn, c.Eval(eq + 1, toks[end - 1].Kw("OUTPUT", "OUT") ? end - 1 : end));
            else throw new SqlError("Procedure or function '" + name + "' expects parameter '" + toks[q].V + "', which was not supplied.", 201);
            pos++;
            q = toks[end].Is(",") ? end + 1 : end;
        }
        if (args.Count(a => a.name == null) > pos) throw new SqlError("Procedure or function " + name + " has too many arguments specified.", 8144);
        while (!toks[q].Kw("AS")) q++;
        bodyStart = q + 1;
        return c;
    }

    public int CallProcedure(string name, IList<(string, object)> args)
    {
        if (!db.Modules.TryGetValue(name, out var toks) || toks[1].Kw("FUNCTION")) throw new SqlError("Could not find stored procedure '" + name + "'.", 2812);
        var c = Bind(toks, name, args, out int body);
        c.Run(body, toks.Count - 1);
        return c.retVal == null ? 0 : (int)System.Convert.ToInt64(c.retVal);
    }

    public object CallFunction(string name, object[] args)
    {
        var toks = db.Modules[name];
        var c = Bind(toks, name, args.Select(a => ((string)null, a)).ToList(), out int body);
        c.Run(body, toks.Count - 1);
        int rt = toks.FindIndex(x => x.Kw("RETURNS"));
        return Sql.ToSqlite(Coerce(c.retVal, toks[rt + 1].U));
    }
}
