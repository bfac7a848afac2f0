// Stand-in for System.Data.OleDb.OleDbConnection and the OLE DB providers behind it (OLE DB is a
// Windows component; Mono's System.Data.OleDb throws NotImplementedException). By the Provider
// keyword: SQLOLEDB / SQLNCLI* -> System.Data.SqlClient, MSDASQL -> System.Data.Odbc,
// Microsoft.ACE.OLEDB.12.0 / Microsoft.Jet.OLEDB.4.0 -> the workbook is read with ExcelDataReader
// (OleDbWorkbook.cs); any other provider is not registered here.
using System.Data.Common;
using System.Data.Odbc;
using System.Data.SqlClient;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection : DbConnection
    {
        string connectionString = "";
        ConnectionState state = ConnectionState.Closed;
        internal DbConnection Inner;          // SqlConnection or OdbcConnection
        internal OleDbWorkbook Workbook;      // ACE / Jet on a workbook

        public OleDbConnection() { }
        public OleDbConnection(string connectionString) { ConnectionString = connectionString; }

        public override string ConnectionString { get => connectionString; set => connectionString = value ?? ""; }
        public override string Database => Inner?.Database ?? "";
        public override string DataSource => Inner?.DataSource ?? Workbook?.Path ?? "";
        public override string ServerVersion => Inner?.ServerVersion ?? "";
        public override ConnectionState State => state;

        public override void Open()
        {
            if (state == ConnectionState.Open) throw new InvalidOperationException("The connection is already open.");
            var keys = new DbConnectionStringBuilder { ConnectionString = connectionString };
            string provider = keys.TryGetValue("Provider", out object p) ? p.ToString().Trim() : "";
            keys.Remove("Provider");
            string upper = provider.ToUpperInvariant();
            if (provider == "")
                throw new ArgumentException("An OLE DB Provider was not specified in the ConnectionString.  An example would be, 'Provider=SQLOLEDB;'.");
            if (upper == "SQLOLEDB" || upper == "SQLOLEDB.1" || upper.StartsWith("SQLNCLI"))
                Inner = new SqlConnection(SqlClientConnectionString(keys));
            else if (upper.StartsWith("MSDASQL"))
                Inner = new OdbcConnection(keys.ConnectionString);
            else if (upper.StartsWith("MICROSOFT.ACE.OLEDB.") || upper == "MICROSOFT.JET.OLEDB.4.0")
                Workbook = OleDbWorkbook.Open(keys);
            else
                throw new InvalidOperationException("The '" + provider + "' provider is not registered on the local machine.");
            Inner?.Open();
            state = ConnectionState.Open;
        }

        // Keeps only the keywords SqlClient knows (Auto Translate, Extended Properties, OLE DB
        // Services... are OLE DB-only). A Windows sign-in can't be had here: Integrated
        // Security=SSPI connects as a SQL login named after the current user.
        static string SqlClientConnectionString(DbConnectionStringBuilder keys)
        {
            var sql = new SqlConnectionStringBuilder();
            foreach (string key in keys.Keys)
            {
                string k = key.ToLowerInvariant();
                if (k == "integrated security" || k == "trusted_connection")
                {
                    string v = keys[key].ToString().ToLowerInvariant();
                    if (v == "sspi" || v == "true" || v == "yes") sql.UserID = Environment.UserName;
                    continue;
                }
                try { sql[key] = keys[key]; } catch (ArgumentException) { }
            }
            return sql.ConnectionString;
        }

        public override void Close()
        {
            Inner?.Dispose();
            Inner = null;
            Workbook = null;
            state = ConnectionState.Closed;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }

        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            if (state != ConnectionState.Open) throw new InvalidOperationException("GetOleDbSchemaTable requires an open and available Connection. The connection's current state is closed.");
            // Only the Tables schema of a workbook is served here; the real GetOleDbSchemaTable
            // returns many schema rowsets, such as columns or indexes, from any provider that
            // supports them.
            if (schema != OleDbSchemaGuid.Tables || Workbook == null)
                throw new NotSupportedException("The stand-in lists only the tables of a workbook.");
            return Workbook.TablesSchema(restrictions);
        }

        protected override DbCommand CreateDbCommand() => new OleDbCommand("", this);
        /// <summary>
        /// Transactions throw NotSupportedException in this stub, whereas the real OleDbConnection
        /// begins a transaction with the provider.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();
        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
    }

    public static class OleDbSchemaGuid
    {
        public static readonly Guid Tables = new Guid(0xc8b52229, 0x5cf3, 0x11ce, 0xad, 0xe5, 0x00, 0xaa, 0x00, 0x44, 0x77, 0x3d);
    }

    public sealed class OleDbException : DbException
    {
        internal OleDbException(string message, Exception inner = null) : base(message, inner) { }
    }

    public sealed class OleDbConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string Provider { get => TryGetValue("Provider", out object v) ? v.ToString() : ""; set => this["Provider"] = value; }
        public string DataSource { get => TryGetValue("Data Source", out object v) ? v.ToString() : ""; set => this["Data Source"] = value; }
    }
}
