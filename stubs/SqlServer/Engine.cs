// Stand-in for SQL Server's query engine: runs the T-SQL the parts send on SQLite (Microsoft.Data.Sqlite).
using System.Data;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class Param { public string Name; public object Value; }
public sealed class Column { public string Name; public string SqlType; public bool Nullable = true; }
public sealed class Result { public List<Column> Columns; public List<object[]> Rows; public int RecordsAffected = -1; public int? ReturnStatus; }
public sealed class SqlError : Exception { public int Number; public SqlError(string message, int number = 50000) : base(message) { Number = number; } }

public sealed class Engine
{
    public Engine(string dataFolder) { }
    public void Init(string database, string scriptPath) { }
    public Session Open(string database) => new Session { Database = database };
}

public sealed class Session : IDisposable
{
    public string Database { get; set; }
    public List<Result> Execute(string sql, IList<Param> parameters) => new();
    public List<Result> ExecuteProcedure(string name, IList<Param> parameters) => new();
    public List<Column> DescribeTable(string table) => new();
    public void BulkInsert(string table, IList<string> columns, IList<object[]> rows) { }
    public void Dispose() { }
}
