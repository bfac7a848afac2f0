// Stand-in for the Analysis Services client (ADOMD.NET, Microsoft.AnalysisServices.AdomdClient): only the
// members the parts call, over the catalog files of Amo.cs. MDX is not evaluated: a query returns the cell
// table stored for the cube its FROM clause names (a <Cells When="text"> table when the query contains that
// text, else the cube's <Cells> table); XMLA text (ClearCache, Process) runs as the server's XMLA.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.AnalysisServices.AdomdClient
{
    public enum CubeType { Cube, Dimension }

    public class AdomdException : Exception { public AdomdException(string message) : base(message) { } }
    public class AdomdConnectionException : AdomdException { public AdomdConnectionException(string message) : base(message) { } }
    public class AdomdErrorResponseException : AdomdException { public AdomdErrorResponseException(string message) : base(message) { } }

    public sealed class CubeDef
    {
        public string Name { get; internal set; }
        public CubeType Type { get; internal set; }
    }

    public sealed class CubeCollection : IEnumerable<CubeDef>
    {
        internal readonly List<CubeDef> items = new List<CubeDef>();
        public int Count { get { return items.Count; } }
        public CubeDef this[int index] { get { return items[index]; } }
        public IEnumerator<CubeDef> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public sealed class AdomdConnection : IDisposable
    {
        Microsoft.AnalysisServices.Database catalog;
        public AdomdConnection(string connectionString) { ConnectionString = connectionString; }
        public string ConnectionString { get; set; }
        public ConnectionState State { get { return catalog == null ? ConnectionState.Closed : ConnectionState.Open; } }

        /// <summary>Reads the catalog file that Initial Catalog names (the server's first one when none is named).</summary>
        public void Open()
        {
            string server;
            string folder;
            try { folder = Server.Folder(ConnectionString ?? "", out server); }
            catch (ConnectionException e) { throw new AdomdConnectionException(e.Message); }
            string name = Server.Value(ConnectionString, "Initial Catalog", "Catalog", "Database");
            foreach (string f in Directory.GetFiles(folder, "*.xml").OrderBy(f => f))
            {
                XElement root = XElement.Load(f);
                if (name == null || string.Equals((string)root.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase) || string.Equals((string)root.Attribute("ID"), name, StringComparison.OrdinalIgnoreCase))
                {
                    catalog = (Microsoft.AnalysisServices.Database)Store.Read(root, typeof(Microsoft.AnalysisServices.Database));
                    return;
                }
            }
            throw new AdomdErrorResponseException("Either the user does not have access to the '" + name + "' database, or the database does not exist.");
        }

        public void Close() { catalog = null; }
        public void Dispose() { Close(); }

        internal Microsoft.AnalysisServices.Database Catalog { get { if (catalog == null) throw new InvalidOperationException("The connection is not open."); return catalog; } }

        /// <summary>The cubes, then the database dimensions as cubes named with a leading $.</summary>
        public CubeCollection Cubes
        {
            get
            {
                var list = new CubeCollection();
                foreach (Cube c in Catalog.Cubes) list.items.Add(new CubeDef { Name = c.Name, Type = CubeType.Cube });
                foreach (Dimension d in Catalog.Dimensions) list.items.Add(new CubeDef { Name = "$" + d.Name, Type = CubeType.Dimension });
                return list;
            }
        }
    }

    public sealed class AdomdCommand
    {
        public AdomdCommand(string commandText, AdomdConnection connection) { CommandText = commandText; Connection = connection; }
        public string CommandText { get; set; }
        public AdomdConnection Connection { get; set; }
        /// <summary>
        /// In this stub CommandTimeout is stored but never read, so a command never times out;
        /// ADOMD.NET stops a command that runs longer than the timeout.
        /// </summary>
        public int CommandTimeout { get; set; }

        /// <summary>Runs XMLA (ClearCache, Process) on the server; an MDX statement is checked against the catalog.</summary>
        public int ExecuteNonQuery()
        {
            if (Connection.State != ConnectionState.Open) Connection.Open();
            if (!CommandText.TrimStart().StartsWith("<")) { Cells(); return 0; }
            var srv = new Server();
            srv.Connect(Connection.ConnectionString);
            XmlaResultCollection r = srv.Execute(CommandText);
            if (r.ContainsErrors) throw new AdomdErrorResponseException(string.Join(" ", r.SelectMany(x => x.Messages).Select(m => m.Description)));
            return 0;
        }

        /// <summary>The cell table stored for the cube that the query's (last) FROM clause names.</summary>
        internal DataTable Cells()
        {
            MatchCollection m = Regex.Matches(CommandText, @"\bfrom\s*(\[(?:[^\]]|\]\])+\]|[\w$]+)", RegexOptions.IgnoreCase);
            if (m.Count == 0) throw new AdomdErrorResponseException("Query (1, 1) The FROM clause is missing.");
            string name = m[m.Count - 1].Groups[1].Value;
            if (name.StartsWith("[")) name = name.Substring(1, name.Length - 2).Replace("]]", "]");
            Cube cube = Connection.Catalog.Cubes.FindByName(name) ?? Connection.Catalog.Cubes.Find(name);
            if (cube == null) throw new AdomdErrorResponseException("Query (1, " + (m[m.Count - 1].Index + 1) + ") The '" + name + "' cube either does not exist or has not been processed.");
            List<XElement> tables = cube.extra.Where(x => x.Name.LocalName == "Cells").ToList();
            XElement cells = tables.FirstOrDefault(x => x.Attribute("When") != null && CommandText.IndexOf(x.Attribute("When").Value, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? tables.FirstOrDefault(x => x.Attribute("When") == null);
            var t = new DataTable();
            if (cells == null) return t;
            foreach (XElement c in cells.Elements("Column")) t.Columns.Add((string)c.Attribute("Name"), Type.GetType("System." + ((string)c.Attribute("Type") ?? "String"), true));
            foreach (XElement row in cells.Elements("Row"))
                t.Rows.Add(row.Elements("C").Select((v, i) => v.IsEmpty ? DBNull.Value : Convert.ChangeType(v.Value, t.Columns[i].DataType, CultureInfo.InvariantCulture)).ToArray());
            return t;
        }
    }

    public sealed class AdomdDataAdapter
    {
        public AdomdDataAdapter(string commandText, AdomdConnection connection) { SelectCommand = new AdomdCommand(commandText, connection); }
        public AdomdDataAdapter(string commandText, string connectionString) : this(commandText, new AdomdConnection(connectionString)) { }
        public AdomdCommand SelectCommand { get; set; }

        /// <summary>Adds the query's columns (MDX captions such as [Measures].[Sales Amount]) and rows; opens and closes the connection when it is closed.</summary>
        public int Fill(DataTable dataTable)
        {
            AdomdConnection con = SelectCommand.Connection;
            bool open = con.State == ConnectionState.Open;
            if (!open) con.Open();
            try
            {
                DataTable r = SelectCommand.Cells();
                foreach (DataColumn c in r.Columns) if (!dataTable.Columns.Contains(c.ColumnName)) dataTable.Columns.Add(c.ColumnName, c.DataType);
                foreach (DataRow row in r.Rows)
                {
                    DataRow n = dataTable.NewRow();
                    foreach (DataColumn c in r.Columns) n[c.ColumnName] = row[c];
                    dataTable.Rows.Add(n);
                }
                return r.Rows.Count;
            }
            finally { if (!open) con.Close(); }
        }
    }
}
