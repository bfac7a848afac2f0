// Stand-in for System.Data.OleDb.OleDbCommand, OleDbParameter(Collection), OleDbType and
// OleDbDataAdapter. A command runs on what OleDbConnection opened: SqlClient (the OLE DB `?` markers
// become @p0, @p1... by position; a stored procedure becomes EXEC proc @p0, @p1...), ODBC (keeps
// `?` and the call as it is), or the workbook (SELECT * FROM [Sheet$]).
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace System.Data.OleDb
{
    public sealed class OleDbCommand : DbCommand
    {
        readonly OleDbParameterCollection parameters = new OleDbParameterCollection();

        public OleDbCommand(string cmdText, OleDbConnection connection) { CommandText = cmdText; Connection = connection; }

        public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public new OleDbConnection Connection { get; set; }
        public new OleDbParameterCollection Parameters => parameters;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get => Connection; set => Connection = (OleDbConnection)value; }
        protected override DbParameterCollection DbParameterCollection => parameters;
        protected override DbTransaction DbTransaction { get; set; }

        public override int ExecuteNonQuery()
        {
            if (Open().Workbook != null) throw new OleDbException("Operation must use an updateable query.");
            using (var inner = InnerCommand()) return inner.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            using (var reader = ExecuteDbDataReader(CommandBehavior.Default))
                return reader.Read() ? reader.GetValue(0) : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            OleDbConnection connection = Open();
            // On a workbook this path ignores the behavior argument and the parameters, so
            // CommandBehavior.CloseConnection leaves the connection open when the reader closes,
            // unlike the real OleDbCommand, which closes it.
            if (connection.Workbook != null) return connection.Workbook.Select(CommandText).CreateDataReader();
            var inner = InnerCommand();
            return inner.ExecuteReader(behavior);
        }

        OleDbConnection Open()
        {
            if (Connection == null) throw new InvalidOperationException("Connection property has not been initialized.");
            if (Connection.State != ConnectionState.Open) throw new InvalidOperationException("ExecuteReader requires an open and available Connection. The connection's current state is closed.");
            return Connection;
        }

        DbCommand InnerCommand()
        {
            DbCommand inner = Connection.Inner.CreateCommand();
            inner.CommandTimeout = CommandTimeout;
            bool sql = inner is SqlCommand;
            if (sql && CommandType == CommandType.StoredProcedure)
                inner.CommandText = "EXEC " + CommandText + " " + string.Join(", ", parameters.List.Select((p, i) => "@p" + i));
            else
            {
                inner.CommandText = sql ? NumberMarkers(CommandText) : CommandText;
                inner.CommandType = CommandType;
            }
            for (int i = 0; i < parameters.Count; i++)
            {
                OleDbParameter p = parameters.List[i];
                DbParameter ip = inner.CreateParameter();
                ip.ParameterName = sql ? "@p" + i : p.ParameterName;
                if (p.OleDbTypeSet) ip.DbType = p.DbType;
                ip.Direction = p.Direction;
                ip.Size = p.Size;
                ip.Value = p.Value;
                inner.Parameters.Add(ip);
            }
            return inner;
        }

        // `?` outside quotes, brackets and -- comments is the n-th marker.
        static string NumberMarkers(string text)
        {
            var sb = new StringBuilder();
            int n = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                int end = -1;
                if (c == '\'' || c == '"' || c == '[') end = text.IndexOf(c == '[' ? ']' : c, i + 1);
                else if (c == '-' && i + 1 < text.Length && text[i + 1] == '-') end = text.IndexOf('\n', i);
                else { sb.Append(c == '?' ? "@p" + n++ : c.ToString()); continue; }
                if (end < 0) end = text.Length - 1;
                sb.Append(text, i, end - i + 1);
                i = end;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Cancel and Prepare do nothing in this stub, whereas the real OleDbCommand asks the
        /// provider to stop a running command and to prepare the command on the data source.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new OleDbParameter();
    }

    /// <summary>
    /// Only two members of the real OleDbType enum are declared here; each keeps the numeric value
    /// the real enum gives it.
    /// </summary>
    public enum OleDbType { Integer = 3, VarChar = 200 }

    public sealed class OleDbParameter : DbParameter
    {
        OleDbType oleDbType;
        DbType dbType = DbType.String;
        internal bool OleDbTypeSet;

        public OleDbParameter() { }
        public OleDbParameter(string name, object value) { ParameterName = name; Value = value; }
        public OleDbParameter(string name, OleDbType dataType) { ParameterName = name; OleDbType = dataType; }

        public OleDbType OleDbType
        {
            get => oleDbType;
            set { oleDbType = value; dbType = value == OleDbType.Integer ? DbType.Int32 : DbType.AnsiString; OleDbTypeSet = true; }
        }
        /// <summary>
        /// Setting DbType here leaves OleDbType unchanged, whereas the real OleDbParameter keeps
        /// the two in step and infers the matching OleDbType.
        /// </summary>
        public override DbType DbType { get => dbType; set { dbType = value; OleDbTypeSet = true; } }
        public override void ResetDbType() { dbType = DbType.String; OleDbTypeSet = false; }
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; } = "";
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = "";
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
        public override object Value { get; set; }
    }

    public sealed class OleDbParameterCollection : DbParameterCollection
    {
        internal readonly List<OleDbParameter> List = new List<OleDbParameter>();

        public OleDbParameter Add(OleDbParameter value) { List.Add(value); return value; }
        public OleDbParameter AddWithValue(string parameterName, object value) => Add(new OleDbParameter(parameterName, value));

        public override int Add(object value) { List.Add((OleDbParameter)value); return List.Count - 1; }
        public override void AddRange(Array values) { foreach (object v in values) Add(v); }
        public override void Clear() => List.Clear();
        public override bool Contains(object value) => List.Contains(value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)List).CopyTo(array, index);
        public override int Count => List.Count;
        public override IEnumerator GetEnumerator() => List.GetEnumerator();
        public override int IndexOf(object value) => List.IndexOf((OleDbParameter)value);
        public override int IndexOf(string parameterName) => List.FindIndex(p => p.ParameterName == parameterName);
        public override void Insert(int index, object value) => List.Insert(index, (OleDbParameter)value);
        public override void Remove(object value) => List.Remove((OleDbParameter)value);
        public override void RemoveAt(int index) => List.RemoveAt(index);
        public override void RemoveAt(string parameterName) => List.RemoveAt(IndexOf(parameterName));
        public override object SyncRoot => ((ICollection)List).SyncRoot;
        protected override DbParameter GetParameter(int index) => List[index];
        protected override DbParameter GetParameter(string parameterName) => List[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => List[index] = (OleDbParameter)value;
        protected override void SetParameter(string parameterName, DbParameter value) => List[IndexOf(parameterName)] = (OleDbParameter)value;
    }

    public sealed class OleDbDataAdapter : DbDataAdapter
    {
        public OleDbDataAdapter() { }
        public OleDbDataAdapter(OleDbCommand selectCommand) { SelectCommand = selectCommand; }
        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection) { SelectCommand = new OleDbCommand(selectCommandText, selectConnection); }
        public new OleDbCommand SelectCommand { get => (OleDbCommand)base.SelectCommand; set => base.SelectCommand = value; }
    }
}
