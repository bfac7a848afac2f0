// Stand-in for SQL Server's query engine: keeps each database in a SQLite file (Microsoft.Data.Sqlite)
// and runs the T-SQL the parts send by interpreting the batch statement by statement, handing each
// query to SQLite after mapping its T-SQL forms (see EngineSql.cs).
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class Param { public string Name; public object Value; }
public sealed class Column { public string Name; public string SqlType; public bool Nullable = true; }
public sealed class Result { public List<Column> Columns; public List<object[]> Rows; public int RecordsAffected = -1; public int? ReturnStatus; }
public sealed class SqlError : Exception { public int Number; public SqlError(string message, int number = 50000) : base(message) { Number = number; } }

public sealed class Engine
{
    readonly string folder;
    readonly Dictionary<string, Db> dbs = new(StringComparer.OrdinalIgnoreCase);

    public Engine(string dataFolder) { folder = dataFolder; Directory.CreateDirectory(folder); }

    internal Db Get(string name)
    {
        lock (dbs)
        {
            if (!dbs.TryGetValue(name, out var db)) dbs[name] = db = new Db(Path.Combine(folder, name + ".sqlite"));
            return db;
        }
    }

    // Loads a script (batches split on GO lines) into a database whose file is new.
    public void Init(string database, string scriptPath)
    {
        if (File.Exists(Path.Combine(folder, database + ".sqlite"))) return;
        var s = Open(database);
        foreach (var batch in Regex.Split(File.ReadAllText(scriptPath), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            if (batch.Trim().Length > 0) s.Execute(batch, new List<Param>());
    }

    public Session Open(string database) => new Session(this, database);
}

// One SQLite file, shared by every session on that database; access is serialized by Lock.
sealed class Db
{
    public readonly SqliteConnection Conn;
    public readonly object Lock = new();
    public readonly Dictionary<string, List<Tok>> Modules = new(StringComparer.OrdinalIgnoreCase);

    public Db(string path)
    {
        Conn = new SqliteConnection("Data Source=" + path);
        Conn.Open();
        Conn.CreateFunction("getdate", () => Sql.DateText(DateTime.Now), false);
        Conn.CreateFunction("todt", (object v) => Sql.ToDate(v), true);
        Conn.CreateFunction("dtadd", (object v, double d) => Sql.ToDate(v) is string s ? Sql.DateText(Sql.ParseDate(s).AddDays(d)) : null, true);
        Conn.CreateFunction("len", (object v) => v == null ? null : (object)(long)Sql.Text(v).TrimEnd(' ').Length, true);
        Conn.CreateFunction("objname", (string v) => v == null ? null : Sql.LastName(v), true);
        Run("CREATE TABLE IF NOT EXISTS __modules (name TEXT PRIMARY KEY COLLATE NOCASE, kind TEXT, body TEXT)");
        using var cmd = new SqliteCommand("SELECT name, kind, body FROM __modules", Conn);
        using var r = cmd.ExecuteReader();
        while (r.Read()) AddModule(r.GetString(0), r.GetString(1), r.GetString(2));
    }

    public void Run(string sql) { using var c = new SqliteCommand(sql, Conn); c.ExecuteNonQuery(); }

    public void AddModule(string name, string kind, string body)
    {
        Modules[name] = Sql.Tokenize(body);
        if (kind == "FUNCTION")
            Conn.CreateFunction(name, (object[] args) => new Ctx(this, null).CallFunction(name, args), false);
    }
}

public sealed class Session
{
    readonly Engine engine;
    public readonly string Database;
    internal Session(Engine e, string database) { engine = e; Database = database; }

    // One batch; parameters from sp_executesql (names with '@').
    public List<Result> Execute(string sql, IList<Param> parameters)
    {
        var db = engine.Get(Database);
        lock (db.Lock)
        {
            var ctx = new Ctx(db, new List<Result>());
            foreach (var p in parameters) ctx.Vars[p.Name.ToLowerInvariant()] = p.Value;
            Sql.Guard(() => ctx.RunBatch(Sql.Tokenize(sql)));
            return ctx.Results;
        }
    }

    // RPC by procedure name; Param.Name null = positional.
    public List<Result> ExecuteProcedure(string name, IList<Param> parameters)
    {
        var db = engine.Get(Database);
        lock (db.Lock)
        {
            var ctx = new Ctx(db, new List<Result>());
            int status = 0;
            Sql.Guard(() => status = ctx.CallProcedure(Sql.LastName(name), parameters.Select(p => (p.Name, p.Value)).ToList()));
            ctx.Results.Add(new Result { ReturnStatus = status });
            return ctx.Results;
        }
    }

    public List<Column> DescribeTable(string table)
    {
        var db = engine.Get(Database);
        lock (db.Lock)
        {
            var cols = new List<Column>();
            using var cmd = new SqliteCommand("SELECT name, type, \"notnull\" FROM pragma_table_info($t)", db.Conn);
            cmd.Parameters.AddWithValue("$t", Sql.LastName(table));
            using var r = cmd.ExecuteReader();
            while (r.Read()) cols.Add(new Column { Name = r.GetString(0), SqlType = Sql.TypeOf(r.GetString(1)), Nullable = r.GetInt64(2) == 0 });
            if (cols.Count == 0) throw new SqlError("Invalid object name '" + table + "'.", 208);
            return cols;
        }
    }

    public void BulkInsert(string table, IList<string> columns, IList<object[]> rows)
    {
        var db = engine.Get(Database);
        lock (db.Lock)
            Sql.Guard(() =>
            {
                using var tx = db.Conn.BeginTransaction();
                using var cmd = new SqliteCommand("INSERT INTO \"" + Sql.LastName(table).Replace("\"", "\"\"") + "\" (" +
                    string.Join(",", columns.Select(c => "\"" + c.Replace("\"", "\"\"") + "\"")) + ") VALUES (" +
                    string.Join(",", columns.Select((c, i) => "$p" + i)) + ")", db.Conn, tx);
                foreach (var row in rows)
                {
                    cmd.Parameters.Clear();
                    for (int i = 0; i < columns.Count; i++) cmd.Parameters.AddWithValue("$p" + i, Sql.ToSqlite(row[i]));
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            });
    }
}
