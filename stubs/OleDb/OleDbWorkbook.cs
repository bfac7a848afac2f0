// Stand-in for the Microsoft.ACE.OLEDB.12.0 / Microsoft.Jet.OLEDB.4.0 providers on a workbook:
// reads it with ExcelDataReader. Worksheets are the tables `Sheet1$` (quoted `'My Data$'` when the
// name holds a character the provider quotes), read with SELECT * FROM [Sheet1$]. Extended
// Properties: HDR=YES (default) takes row one as column names, else F1, F2...; a column is Double
// when all its cells are numbers, DateTime when all are dates, Boolean when all are TRUE/FALSE,
// else String (with IMEX=1), or the type of most cells with the others empty (without IMEX=1).
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace System.Data.OleDb
{
    internal sealed class OleDbWorkbook
    {
        internal string Path;
        bool header = true, imex;
        readonly List<KeyValuePair<string, List<object[]>>> sheets = new List<KeyValuePair<string, List<object[]>>>();

        internal static OleDbWorkbook Open(DbConnectionStringBuilder keys)
        {
            var book = new OleDbWorkbook { Path = keys.TryGetValue("Data Source", out object d) ? d.ToString() : "" };
            string properties = keys.TryGetValue("Extended Properties", out object e) ? e.ToString() : "";
            foreach (string[] pair in properties.Split(';').Select(s => s.Split('=')).Where(p => p.Length == 2))
            {
                string key = pair[0].Trim().ToUpperInvariant(), value = pair[1].Trim();
                if (key == "HDR") book.header = !value.Equals("NO", StringComparison.OrdinalIgnoreCase);
                if (key == "IMEX") book.imex = value == "1";
            }
            // The paths the code builds are Windows paths.
            string path = book.Path.Replace('\\', IO.Path.DirectorySeparatorChar);
            if (!File.Exists(path)) throw new OleDbException("Could not find file '" + book.Path + "'.");
            try
            {
                using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
                    do
                    {
                        var rows = new List<object[]>();
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            for (int i = 0; i < row.Length; i++) row[i] = reader.GetValue(i);
                            rows.Add(row);
                        }
                        book.sheets.Add(new KeyValuePair<string, List<object[]>>(reader.Name, rows));
                    } while (reader.NextResult());
            }
            catch (Exception x)
            {
                throw new OleDbException("External table is not in the expected format.", x);
            }
            return book;
        }

        static string TableName(string sheet) =>
            char.IsDigit(sheet[0]) || sheet.Any(c => !char.IsLetterOrDigit(c) && c != '_') ? "'" + sheet.Replace("'", "''") + "$'" : sheet + "$";

        // restrictions: TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE
        internal DataTable TablesSchema(object[] restrictions)
        {
            var table = new DataTable("Tables");
            foreach (string column in new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE" }) table.Columns.Add(column);
            object name = restrictions?.ElementAtOrDefault(2), type = restrictions?.ElementAtOrDefault(3);
            foreach (var sheet in sheets)
                if ((name == null || TableName(sheet.Key) == name.ToString()) && (type == null || "TABLE" == type.ToString()))
                    table.Rows.Add(null, null, TableName(sheet.Key), "TABLE");
            return table;
        }

        internal DataTable Select(string commandText)
        {
            Match m = Regex.Match(commandText, @"^\s*SELECT\s+\*\s+FROM\s+(?:\[(?<t>[^\]]+)\]|(?<t>[^\s;]+))\s*;?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new OleDbException("The workbook stand-in reads only SELECT * FROM [Sheet$]: " + commandText);
            string t = m.Groups["t"].Value, name = t.Length > 1 && t[0] == '\'' && t[t.Length - 1] == '\'' ? t.Substring(1, t.Length - 2).Replace("''", "'") : t;
            int found = sheets.FindIndex(s => name.EndsWith("$") && string.Equals(s.Key, name.Remove(name.Length - 1), StringComparison.OrdinalIgnoreCase));
            if (found < 0) throw new OleDbException("Could not find the object '" + t + "'. Make sure the object exists and that you spell its name and the path name correctly.");

            List<object[]> rows = sheets[found].Value;
            int count = rows.Count;
            while (count > 0 && rows[count - 1].All(v => v == null)) count--;
            int width = rows.Take(count).Select(r => Array.FindLastIndex(r, v => v != null) + 1).DefaultIfEmpty(0).Max();
            int first = header && count > 0 ? 1 : 0;
            var table = new DataTable(t);
            for (int c = 0; c < width; c++)
            {
                object title = header && count > 0 && c < rows[0].Length ? rows[0][c] : null;
                string columnName = title == null || table.Columns.Contains(title.ToString()) ? "F" + (c + 1) : Convert.ToString(title, CultureInfo.CurrentCulture);
                var kinds = rows.Skip(first).Take(count - first).Select(r => c < r.Length ? r[c] : null).Where(v => v != null)
                    .GroupBy(Kind).OrderByDescending(g => g.Count()).Select(g => g.Key).ToList();
                table.Columns.Add(columnName, kinds.Count == 1 || (kinds.Count > 1 && !imex) ? kinds[0] : typeof(string));
            }
            for (int r = first; r < count; r++)
                table.Rows.Add(table.Columns.Cast<DataColumn>().Select(col =>
                {
                    object v = col.Ordinal < rows[r].Length ? rows[r][col.Ordinal] : null;
                    if (v == null) return DBNull.Value;
                    if (col.DataType == typeof(string)) return Convert.ToString(v, CultureInfo.CurrentCulture);
                    return Kind(v) == col.DataType ? Convert.ChangeType(v, col.DataType, CultureInfo.CurrentCulture) : DBNull.Value;
                }).ToArray());
            return table;
        }

        static Type Kind(object v) =>
            v is DateTime ? typeof(DateTime) : v is bool ? typeof(bool) : v is string || v is TimeSpan ? typeof(string) : typeof(double);
    }
}
