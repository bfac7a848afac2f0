/*
 * Helpers for loading tabular data into SQL Server: they check whether a table exists, drop it,
 * build CREATE TABLE statements from a schema table or from a DataTable's columns, map .NET types
 * to SQL column types and run queries into a DataTable. Owner, table and column names are spliced
 * into SQL text after escaping by the two private helpers. Most methods open and dispose their own
 * connection and report failure by returning false and writing a row through WriteToLog, whose
 * level filter decides whether that row is stored. Two string methods convert accented characters
 * to and from placeholder tokens.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using DatasetCompare;


namespace TXTToSQL
{
    class global
    {
        /// <summary>
        /// Matches the SqlRowsCopied event signature and does nothing when raised.
        /// </summary>
        public void OnSqlRowsCopied(object sender, SqlRowsCopiedEventArgs e)
        {
        }

        /// <summary>
        /// Makes a name fit between [ and ] by doubling each closing bracket, so "a]b" becomes
        /// "a]]b". A null name becomes the empty string.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return (name ?? string.Empty).Replace("]", "]]");
        }

        /// <summary>
        /// Used where the bracketed name also sits inside an N'...' string literal, as in the
        /// OBJECT_ID argument, so single quotes are doubled too: "O'Neil" becomes "O''Neil".
        /// </summary>
        private static string EscapeObjectName(string name)
        {
            return EscapeIdentifier(name).Replace("'", "''");
        }

        public bool IsExistsTable(string tableOwner, string tableName,string connectionString)
        {
           
            // Starts at 0, so if the query fails the method reports that the table is absent.
            // The exception is logged only as an information row.
            int count = 0;
            // Type 'U' limits the match to user tables, so a view with the same name counts as
            // absent. ExecuteScalar then reads the single 1 or 0 this query returns.
            string commandText = "IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[" + EscapeObjectName(tableOwner) + "].[" + EscapeObjectName(tableName) + "]') AND type in (N'U')) SELECT 1 ELSE SELECT 0";
            var connection = new SqlConnection(connectionString);

            try
            {
                var command = connection.CreateCommand();
                command.CommandText = commandText;
                connection.Open();
                count = int.Parse(command.ExecuteScalar().ToString());
            }
            catch (Exception ex)
            {
                WriteToLog wlog = new WriteToLog();
                // OnInformation is not "OnError", so the five-argument overload gives it level 3,
                // and the message is stored only when LogLevel is 3 or more.
                wlog.AddRowToLog("XLSToSQL", "OnInformation", "Start", "IsExistsTable " + ex.Message, -1);
            }
            finally
            {
                if (connection != null)
                    connection.Dispose();
            }
            
            return (count == 1);
        }

        /// <summary>
        /// Returns true both when a table was dropped and when none existed, because the IF EXISTS
        /// guard lets the statement succeed either way. It returns false only when opening or
        /// executing throws.
        /// </summary>
        public bool DropTableInDatabase(string tableOwner, string tableName, string connectionString)
        {
            // The using block disposes the connection on every path, including the returns inside
            // try and catch.
            using (var connection = new SqlConnection(connectionString))
            {
                try
                {
                    // Quote doubling applies only inside the OBJECT_ID literal. The DROP TABLE
                    // part uses bracket escaping alone, because there the name is an identifier,
                    // not a string.
                    string commandText = "IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[" + EscapeObjectName(tableOwner) + "].[" + EscapeObjectName(tableName) + "]') AND type in (N'U'))\r\n"
                            + "DROP TABLE [" + EscapeIdentifier(tableOwner) + "].[" + EscapeIdentifier(tableName) + "]";

                    var command = connection.CreateCommand();
                    command.CommandText = commandText;
                    connection.Open();
                    command.ExecuteNonQuery();

                    return true;
                }
                catch (Exception ex)
                {
                    WriteToLog wlog = new WriteToLog();
                    wlog.AddRowToLog("XLSToSQL", "OnInformation", "Start", "Drop Tbl", -1);
                    return false;
                }
            }
        }

        // Besedng on type of columns
        public static string SQLGetType(object type, int columnSize, int numericPrecision, int numericScale)
        {
            // For a Type argument this text is the full type name, such as "System.String". Any
            // type not listed, for example "System.Byte[]", falls through to the NVARCHAR(500)
            // default.
            switch (type.ToString())
            {
                case "System.String":
                    // A size of -1 becomes 255. Sizes above 4000, the most NVARCHAR allows before
                    // MAX, become MAX. For example, 5000 produces NVARCHAR(MAX).
                    return "NVARCHAR(" + ((columnSize == -1) ? "255" : ((columnSize > 4000) ? "MAX" : columnSize.ToString())) + ")";

                case "System.Decimal":
                    // Any decimal with a fractional scale becomes FLOAT. Whole numbers with
                    // precision 19 or more become DECIMAL(38,0), 10 to 18 BIGINT, and 9 or less
                    // INT. For example, precision 12 with scale 0 gives BIGINT.
                    if (numericScale > 0)
                        return "FLOAT";
                    else
                    {
                        if (numericPrecision > 18)
                            return "DECIMAL(38,0)";
                        if (numericPrecision > 9)
                            return "BIGINT";
                        else
                            return "INT";
                    }
                case "System.Double":
                case "System.Single":
                    return "FLOAT";

                case "System.Int64":
                    return "BIGINT";

                // Int16 widens to INT rather than a smaller SQL type.
                case "System.Int16":
                case "System.Int32":
                    return "INT";

                case "System.DateTime":
                    return "DATETIME";

                case "System.Boolean":
                    return "BIT";

                case "System.Byte":
                    return "TINYINT";

                case "System.Guid":
                    return "UNIQUEIDENTIFIER";

                default:
                    return ("Nvarchar(500)");
            }
        }

        /// <summary>
        /// Builds one column per row of dtSchemaTable, taking the name from the row's first field.
        /// When type generation is on it also reads the DataType, ColumnSize, NumericPrecision and
        /// NumericScale fields. Every column is nullable. Returns true once the CREATE TABLE runs,
        /// and false after logging on any failure, such as a table that already exists.
        /// </summary>
        public bool CreateTableInDatabaseFromSchema(DataTable dtSchemaTable, string tableOwner, string tableName, string connectionString, string AutoTypeGenerate)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                try
                {
                    string sqlsc;
                    int n;
                    sqlsc = "CREATE TABLE [" + EscapeIdentifier(tableOwner) + "].[" + EscapeIdentifier(tableName) + "](\r\n";
                    for (int i = 0; i < dtSchemaTable.Rows.Count; i++)
                    {
                        DataRow dr = dtSchemaTable.Rows[i];

                        // Without type generation every column gets this type.
                        string columnType = "NVARCHAR(MAX)";
                        // Only the exact strings "true" and "1" turn generation on, so "True" or
                        // "yes" leave every column as NVARCHAR(MAX).
                        if (AutoTypeGenerate == "true" || AutoTypeGenerate == "1")
                        {
                            int NumericPrecision = 0;
                            int NumericScale = 0;
                            // Fallbacks for fields that are missing, null or not integers:
                            // precision 0 with scale 0 maps a decimal to INT, and size 1000 makes
                            // a string NVARCHAR(1000).
                            int ColumnSize = 1000;

                            // Each field is parsed in its own try, so one bad value falls back
                            // only to its own default.
                            try { NumericPrecision = int.Parse(dr["NumericPrecision"].ToString()); }
                            catch (Exception ex) { }
                            try { NumericScale = int.Parse(dr["NumericScale"].ToString()); }
                            catch (Exception ex) { }
                            try { ColumnSize = int.Parse(dr["ColumnSize"].ToString()); }
                            catch (Exception ex) { }

                            columnType = SQLGetType(dr["DataType"], ColumnSize, NumericPrecision, NumericScale);


                        }


                        string columnName;

                        // Renames generic names made of F plus an integer, so "F3" becomes
                        // "Column_3", while "Field" or "F3a" keep their names. Because the rest
                        // must parse as an integer, the leading F is the only one Replace can hit.
                        if (dtSchemaTable.Rows[i][0].ToString().StartsWith("F") && int.TryParse(dtSchemaTable.Rows[i][0].ToString().Substring(1), out n))
                            columnName = dtSchemaTable.Rows[i][0].ToString().Replace("F", "Column_");
                        else
                            columnName = dtSchemaTable.Rows[i][0].ToString();


                        // Only the name is escaped; the type text comes either from SQLGetType or
                        // from the fixed default.
                        sqlsc += "  [" + EscapeIdentifier(columnName) + "] " +  columnType + " NULL";
                        if (i < dtSchemaTable.Rows.Count)
                        {
                            sqlsc += ",";
                        }
                        sqlsc += "\r\n";
                    }
                    sqlsc += ")";

                    var command = connection.CreateCommand();
                    command.CommandText = sqlsc;
                    connection.Open();
                    command.ExecuteNonQuery();

                    

                    return true;
                }
                catch (Exception ex)
                {
                    WriteToLog wlog = new WriteToLog();
                    // The real exception text is logged here, unlike the drop helper, which logs
                    // only a fixed label.
                    wlog.AddRowToLog("XLSToSQL", "OnError", "Start", ex.Message, -1);
                    return false;
                }
            }
        }

        /// <summary>
        /// Turns the placeholder tokens specialChar100 to specialChar169 back into characters,
        /// mostly accented Latin letters plus the comma and the ampersand. Every token has exactly
        /// three digits after the prefix, so no token overlaps another, and the order of these
        /// replacements does not change the result.
        /// </summary>
        public string replaceFrench(string sheetname)
        {
            // Text that already held a token on its own, such as a typed "specialChar136", is
            // converted the same way.
            sheetname = sheetname.Replace("specialChar143", "Ê");
            sheetname = sheetname.Replace("specialChar136", ",");
            sheetname = sheetname.Replace("specialChar129", "É");
            sheetname = sheetname.Replace("specialChar122", "È");
            sheetname = sheetname.Replace("specialChar115", "Ç");
            sheetname = sheetname.Replace("specialChar108", "Æ");
            sheetname = sheetname.Replace("specialChar101", "Å");
            sheetname = sheetname.Replace("specialChar161", "Ä");
            sheetname = sheetname.Replace("specialChar155", "Ã");
            sheetname = sheetname.Replace("specialChar149", "Â");
            sheetname = sheetname.Replace("specialChar142", "Á");
            sheetname = sheetname.Replace("specialChar135", "À");
            sheetname = sheetname.Replace("specialChar128", "ž");
            sheetname = sheetname.Replace("specialChar121", "Ž");
            sheetname = sheetname.Replace("specialChar114", "Ð");
            sheetname = sheetname.Replace("specialChar107", "š");
            sheetname = sheetname.Replace("specialChar100", "Š");
            sheetname = sheetname.Replace("specialChar150", "Ì");
            sheetname = sheetname.Replace("specialChar156", "Í");
            sheetname = sheetname.Replace("specialChar162", "Î");
            sheetname = sheetname.Replace("specialChar102", "Ï");
            sheetname = sheetname.Replace("specialChar109", "Ñ");
            sheetname = sheetname.Replace("specialChar116", "Ò");
            sheetname = sheetname.Replace("specialChar123", "Ó");
            sheetname = sheetname.Replace("specialChar130", "Ô");
            sheetname = sheetname.Replace("specialChar137", "Õ");
            sheetname = sheetname.Replace("specialChar144", "Ö");
            sheetname = sheetname.Replace("specialChar151", "Ø");
            sheetname = sheetname.Replace("specialChar157", "Ù");
            sheetname = sheetname.Replace("specialChar163", "Ú");
            sheetname = sheetname.Replace("specialChar103", "Û");
            sheetname = sheetname.Replace("specialChar110", "Ü");
            sheetname = sheetname.Replace("specialChar117", "Ý");
            sheetname = sheetname.Replace("specialChar124", "Þ");
            sheetname = sheetname.Replace("specialChar131", "ß");
            sheetname = sheetname.Replace("specialChar138", "à");
            sheetname = sheetname.Replace("specialChar145", "á");
            sheetname = sheetname.Replace("specialChar152", "â");
            sheetname = sheetname.Replace("specialChar158", "ã");
            sheetname = sheetname.Replace("specialChar164", "ä");
            sheetname = sheetname.Replace("specialChar104", "å");
            sheetname = sheetname.Replace("specialChar111", "æ");
            sheetname = sheetname.Replace("specialChar118", "ç");
            sheetname = sheetname.Replace("specialChar125", "è");
            sheetname = sheetname.Replace("specialChar132", "é");
            sheetname = sheetname.Replace("specialChar139", "ê");
            sheetname = sheetname.Replace("specialChar146", "ë");
            sheetname = sheetname.Replace("specialChar153", "ì");
            sheetname = sheetname.Replace("specialChar159", "í");
            sheetname = sheetname.Replace("specialChar165", "î");
            sheetname = sheetname.Replace("specialChar105", "ï");
            sheetname = sheetname.Replace("specialChar112", "ð");
            sheetname = sheetname.Replace("specialChar119", "ñ");
            sheetname = sheetname.Replace("specialChar126", "ò");
            sheetname = sheetname.Replace("specialChar133", "ó");
            sheetname = sheetname.Replace("specialChar140", "ô");
            sheetname = sheetname.Replace("specialChar147", "õ");
            sheetname = sheetname.Replace("specialChar154", "ö");
            sheetname = sheetname.Replace("specialChar168", "ø");
            sheetname = sheetname.Replace("specialChar166", "ù");
            sheetname = sheetname.Replace("specialChar106", "ú");
            sheetname = sheetname.Replace("specialChar113", "û");
            sheetname = sheetname.Replace("specialChar120", "ý");
            sheetname = sheetname.Replace("specialChar127", "ý");
            sheetname = sheetname.Replace("specialChar134", "þ");
            sheetname = sheetname.Replace("specialChar141", "ÿ");
            sheetname = sheetname.Replace("specialChar148", "ƒ");
            sheetname = sheetname.Replace("specialChar169", "&");
            return sheetname;
        }

        /// <summary>
        /// Inverse of replaceFrench: each listed character becomes its token. For example, "Café,
        /// Ltd" becomes "CafspecialChar132specialChar136 Ltd", and decoding gives back the
        /// original, as it does for any name without token text of its own.
        /// </summary>
        public string replaceFrenchToSpecialChars(string sheetname)
        {
            // The inserted tokens contain only ASCII letters and digits, so no later line here
            // rewrites a token made by an earlier one.
            sheetname = sheetname.Replace("Ê", "specialChar143");
            sheetname = sheetname.Replace(",", "specialChar136");
            sheetname = sheetname.Replace("É", "specialChar129");
            sheetname = sheetname.Replace("È", "specialChar122");
            sheetname = sheetname.Replace("Ç", "specialChar115");
            sheetname = sheetname.Replace("Æ", "specialChar108");
            sheetname = sheetname.Replace("Å", "specialChar101");
            sheetname = sheetname.Replace("Ä", "specialChar161");
            sheetname = sheetname.Replace("Ã", "specialChar155");
            sheetname = sheetname.Replace("Â", "specialChar149");
            sheetname = sheetname.Replace("Á", "specialChar142");
            sheetname = sheetname.Replace("À", "specialChar135");
            sheetname = sheetname.Replace("ž", "specialChar128");
            sheetname = sheetname.Replace("Ž", "specialChar121");
            sheetname = sheetname.Replace("Ð", "specialChar114");
            sheetname = sheetname.Replace("š", "specialChar107");
            sheetname = sheetname.Replace("Š", "specialChar100");
            sheetname = sheetname.Replace("Ì", "specialChar150");
            sheetname = sheetname.Replace("Í", "specialChar156");
            sheetname = sheetname.Replace("Î", "specialChar162");
            sheetname = sheetname.Replace("Ï", "specialChar102");
            sheetname = sheetname.Replace("Ñ", "specialChar109");
            sheetname = sheetname.Replace("Ò", "specialChar116");
            sheetname = sheetname.Replace("Ó", "specialChar123");
            sheetname = sheetname.Replace("Ô", "specialChar130");
            sheetname = sheetname.Replace("Õ", "specialChar137");
            sheetname = sheetname.Replace("Ö", "specialChar144");
            sheetname = sheetname.Replace("Ø", "specialChar151");
            sheetname = sheetname.Replace("Ù", "specialChar157");
            sheetname = sheetname.Replace("Ú", "specialChar163");
            sheetname = sheetname.Replace("Û", "specialChar103");
            sheetname = sheetname.Replace("Ü", "specialChar110");
            sheetname = sheetname.Replace("Ý", "specialChar117");
            sheetname = sheetname.Replace("Þ", "specialChar124");
            sheetname = sheetname.Replace("ß", "specialChar131");
            sheetname = sheetname.Replace("à", "specialChar138");
            sheetname = sheetname.Replace("á", "specialChar145");
            sheetname = sheetname.Replace("â", "specialChar152");
            sheetname = sheetname.Replace("ã", "specialChar158");
            sheetname = sheetname.Replace("ä", "specialChar164");
            sheetname = sheetname.Replace("å", "specialChar104");
            sheetname = sheetname.Replace("æ", "specialChar111");
            sheetname = sheetname.Replace("ç", "specialChar118");
            sheetname = sheetname.Replace("è", "specialChar125");
            sheetname = sheetname.Replace("é", "specialChar132");
            sheetname = sheetname.Replace("ê", "specialChar139");
            sheetname = sheetname.Replace("ë", "specialChar146");
            sheetname = sheetname.Replace("ì", "specialChar153");
            sheetname = sheetname.Replace("í", "specialChar159");
            sheetname = sheetname.Replace("î", "specialChar165");
            sheetname = sheetname.Replace("ï", "specialChar105");
            sheetname = sheetname.Replace("ð", "specialChar112");
            sheetname = sheetname.Replace("ñ", "specialChar119");
            sheetname = sheetname.Replace("ò", "specialChar126");
            sheetname = sheetname.Replace("ó", "specialChar133");
            sheetname = sheetname.Replace("ô", "specialChar140");
            sheetname = sheetname.Replace("õ", "specialChar147");
            sheetname = sheetname.Replace("ö", "specialChar154");
            sheetname = sheetname.Replace("ø", "specialChar168");
            sheetname = sheetname.Replace("ù", "specialChar166");
            sheetname = sheetname.Replace("ú", "specialChar106");
            sheetname = sheetname.Replace("û", "specialChar113");
            sheetname = sheetname.Replace("ý", "specialChar120");
            sheetname = sheetname.Replace("ý", "specialChar127");
            sheetname = sheetname.Replace("þ", "specialChar134");
            sheetname = sheetname.Replace("ÿ", "specialChar141");
            sheetname = sheetname.Replace("ƒ", "specialChar148");
            sheetname = sheetname.Replace("&", "specialChar169");
            return sheetname;
        }

        /// <summary>
        /// Runs the query text exactly as given and returns every result row in a new DataTable.
        /// Fill opens and closes the connection itself, and CommandTimeout 0 lets the command wait
        /// without limit. Errors are not caught here and reach the caller.
        /// </summary>
        public DataTable executeQueryRepository(string Query, string ConnectionString)
        {
            DataTable dts = new DataTable();

            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                SqlDataAdapter dataAdapter = new SqlDataAdapter();
                dataAdapter.SelectCommand = new SqlCommand(Query, connection);
                dataAdapter.SelectCommand.CommandTimeout = 0;
                dataAdapter.Fill(dts);
            }
            return dts;
        }

        /// <summary>
        /// Creates a table with one nullable nvarchar(4000) column per column of the DataTable,
        /// named by each column's ToString() text. The DataTable's rows are neither read nor
        /// inserted. Returns false after logging on any failure.
        /// </summary>
        public bool CreateTableInDatabase(DataTable dtSchemaTable, string tableOwner, string tableName, string connectionString)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                try
                {
                    string sqlsc;
                    sqlsc = "CREATE TABLE [" + EscapeIdentifier(tableOwner) + "].[" + EscapeIdentifier(tableName) + "](\r\n";
                    for (int i = 0; i < dtSchemaTable.Columns.Count; i++)
                    {
                        sqlsc += "  [" + EscapeIdentifier(dtSchemaTable.Columns[i].ToString()) + "] [nvarchar](4000) NULL";
                        if (i < dtSchemaTable.Columns.Count)
                        {
                            sqlsc += ",";
                        }
                        sqlsc += "\r\n";
                    }
                    sqlsc += ")";

                    var command = connection.CreateCommand();
                    command.CommandText = sqlsc;
                    connection.Open();
                    command.ExecuteNonQuery();

                    return true;
                }
                catch (Exception ex)
                {
                    WriteToLog wlog = new WriteToLog();
                    // The event name "Excel Create Table" is not "OnError", so the row gets level
                    // 3 and is stored only when LogLevel is 3 or more.
                    wlog.AddRowToLog("XLSToSQL", "Excel Create Table", "Error", ex.Message, -1);
                    return false;
                }
            }
        }
    }
}
