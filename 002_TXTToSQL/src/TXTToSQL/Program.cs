/*
 * Loads one worksheet of an Excel workbook into a SQL Server table, or only a record of its file
 * name and row count, driven by positional command-line arguments. Main first fills those
 * arguments from defaults, removes Provider-style keys from the connection string and logs the
 * settings. It then reads the sheet key's sheetnames attribute from the repository database, which
 * maps the requested sheet name to the name used for reading. The sheet is read through the ACE
 * OLE DB provider, the target table is dropped or created as the flags require, and the rows are
 * bulk-copied. Success or failure is written back as a JSON-like result attribute through
 * SaveObjectAttributeToRepository.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TXTToSQL
{
    class Program
    {
        /// <summary>
        /// Repository connection read from the RepConnectionString app setting. It serves the
        /// sheetnames lookup and every result write, including the one in the catch block, and is
        /// separate from the target connection built in Main.
        /// </summary>
        private static String RepositoryConnectionString = System.Configuration.ConfigurationSettings.AppSettings["RepConnectionString"];

       
        /// <summary>
        /// Positional arguments: 0 sheet, 1 directory, 2 file name, 3 owner, 4 table name, 5
        /// connection string, 6 AutoTypeGenerate, 7 ExcelloadAllFilesInTemplate, 8
        /// ExcelgetStatisticsInsteadData, 9 sheet key. A missing argument keeps its default, and so
        /// does a null one at positions 0 to 8. The flags are compared to the exact lowercase text
        /// "false", so "False" or any other value takes the non-false branch.
        /// </summary>
        static void Main(string[] ExternalParams)
        {
            global glb = new global();


            DatasetCompare.WriteToLog ws = new DatasetCompare.WriteToLog();

            ws.AddRowToLog(subject: "XLSToSQL", status: "OnInformation", source: "Start", description: "Load XL File");

            String sSheet = "Sheet1";
            // The token SpaceReplace stands for a space and QuotesReplace for a double quote, so a
            // name holding those characters can be passed as one argument. For example,
            // MySpaceReplaceSheet becomes My Sheet.
            if ((ExternalParams.Length > 0) && (ExternalParams[0] != null)) sSheet = ExternalParams[0];
            sSheet = sSheet.Replace("SpaceReplace", " ");
            sSheet = sSheet.Replace("QuotesReplace", "\"");
            sSheet = glb.replaceFrench(sSheet);

            String sDIR = @"C:\files";
            if ((ExternalParams.Length > 1) && (ExternalParams[1] != null)) sDIR = ExternalParams[1];
            sDIR = sDIR.Replace("SpaceReplace", " ");

            String sFileNev = "Book1.xlsx";
            if ((ExternalParams.Length > 2) && (ExternalParams[2] != null)) sFileNev = ExternalParams[2];
            sFileNev = sFileNev.Replace("SpaceReplace", " ");
            sFileNev = glb.replaceFrenchToSpecialChars(sFileNev);

            String txtOwner = "dbo";
            if ((ExternalParams.Length > 3) && (ExternalParams[3] != null)) txtOwner = ExternalParams[3];

            String txtTableName = "Some_XLS_File";
            if ((ExternalParams.Length > 4) && (ExternalParams[4] != null)) txtTableName = ExternalParams[4];
            txtTableName = txtTableName.Replace("SpaceReplace", " ");
            // Single quotes are doubled here, so the doubled form is what reaches the drop, exists
            // and create helpers, the bracketed bulk-copy destination and the result Message. For
            // example, O'Brien becomes O''Brien.
            txtTableName = txtTableName.Replace("'", "''");

            String connectionString =
                "Provider=SQLOLEDB.1;Password=<password>;Persist Security Info=False;" +
                "User ID=sa;Initial Catalog=QualityGates;Data Source=sqlserver.example";
            if ((ExternalParams.Length > 5) && (ExternalParams[5] != null)) connectionString = ExternalParams[5];
            connectionString = connectionString.Replace("SpaceReplace", " ");

            String AutoTypeGenerate = "false";
            if ((ExternalParams.Length > 6) && (ExternalParams[6] != null)) AutoTypeGenerate = ExternalParams[6];
            AutoTypeGenerate = AutoTypeGenerate.Replace("SpaceReplace", " ");

            String ExcelloadAllFilesInTemplate = "false";
            if ((ExternalParams.Length > 7) && (ExternalParams[7] != null)) ExcelloadAllFilesInTemplate = ExternalParams[7];
            ExcelloadAllFilesInTemplate = ExcelloadAllFilesInTemplate.Replace("SpaceReplace", " ");

            String ExcelgetStatisticsInsteadData = "false";
            if ((ExternalParams.Length > 8) && (ExternalParams[8] != null)) ExcelgetStatisticsInsteadData = ExternalParams[8];

            Int32 SheetKey = -1;
            // ExternalParams[9] is used unchecked for null; if TryParse fails SheetKey stays -1.
            if ((ExternalParams.Length > 9) && !Int32.TryParse(ExternalParams[9].ToString(), out SheetKey)) SheetKey = -1;



            // Rebuilds the connection string without Provider and Auto Translate, which
            // SqlConnection rejects, and builds a copy with password or pwd values masked for
            // logging. Each pair is split at its first '=', so a value may contain '='; a segment
            // without '=' throws here, outside the try block.
            string[] words = connectionString.Split(';');
            connectionString = "";
            string maskedConnectionString = "";
            foreach (string word in words)
            {
                if (word != "")
                {
                    string[] Attributes = word.Split(new char[] { '=' }, 2);
                    if ((Attributes[0] != "Provider") && (Attributes[0] != "Auto Translate"))
                    {
                        connectionString = connectionString + Attributes[0] + "=" + Attributes[1] + ";";
                        string attributeKey = Attributes[0].Trim().ToLowerInvariant();
                        maskedConnectionString = maskedConnectionString + Attributes[0] + "=" +
                            ((attributeKey == "password" || attributeKey == "pwd") ? "*****" : Attributes[1]) + ";";
                    }
                }
            }

            // Builds a ';'-separated summary for the log. It uses the masked connection string, so
            // the password value is not written to the log.
            string Parameters = "";
            Parameters = Parameters + ";dirCSV " + sDIR;
            Parameters = Parameters + ";Sheet " + sSheet;
            Parameters = Parameters + ";FileNevCSV " + sFileNev;
            Parameters = Parameters + ";txtOwner " + txtOwner;
            Parameters = Parameters + ";txtTableName " + txtTableName;
            Parameters = Parameters + ";connectionString " + maskedConnectionString;
            Parameters = Parameters + ";AutoTypeGenerate " + AutoTypeGenerate;
            Parameters = Parameters + ";ExcelloadAllFilesInTemplate " + ExcelloadAllFilesInTemplate;
            Parameters = Parameters + ";ExcelgetStatisticsInsteadData " + ExcelgetStatisticsInsteadData;

            ws.AddRowToLog(subject: "XLSToSQL", status: "OnInformation", source: "Parameters", description: "parameters:" + Parameters + " ");


            try
            {
                global ssis = new global();
                // read sheetnames attributes :

                DataTable table = new DataTable();
                string SqlSelect = @"SELECT ObjectAttrValue   FROM [ObjectAttributes]
                             where ObjectKey = " + SheetKey.ToString() + "  AND ObjectAttrName = 'sheetnames'";

                // Rows[0] throws when the repository has no sheetnames row for the key, including
                // the default -1. The catch block then records a failed result.
                table = ssis.executeQueryRepository(SqlSelect, RepositoryConnectionString);
                string list = table.Rows[0][0].ToString();

                // Takes the characters from index 1 through the first ']', since the Substring
                // length equals that bracket's index. It then quotes the name and align keys and
                // wraps the array as an item property. For a stored value such as
                // "[{name:'S1',align:'T1'}]", the text becomes
                // {"item":[{"name":'S1',"align":'T1'}]}, which Newtonsoft parses because it
                // accepts single-quoted strings.
                list = "{\"item\":" +
                    list.Substring(1, list.IndexOf("]"))
                    .Replace("name", "\"name\"").Replace("align", "\"align\"") + "}";

                JObject results = JObject.Parse(list);
                int resCount = results["item"].Count();
                string[,] array1 = new string[resCount, 2];
                string sheetname = "";

                // The first entry whose name equals the requested sheet replaces sSheet with its
                // align value. With no match, sSheet keeps the argument's value and the sheet is
                // read under that name.
                foreach (JToken ValueDeclare in results["item"])
                {
                    JObject attribute = (JObject)ValueDeclare;
                    sheetname = (string)attribute["name"];
                    if (sheetname == sSheet)
                    {
                        sSheet = (string)attribute["align"];
                        break;
                    }
                }

                ws.AddRowToLog(subject: "XLSToSQL", status: "OnInformation", source: "Start File Open", 
                    description: "");


                String sCSVFileNev = sDIR + "\\" + sFileNev;

                DataTable XLTemplateTable = new DataTable();
                Int32 TotalNumberOfRows = 0;
                // HDR=YES makes the first sheet row the column names, so TotalNumberOfRows counts
                // only data rows. The file path is the directory and file name joined by a
                // backslash.
                string excelConnectionString2 = string.Format(@"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0};" + @"Extended Properties=""Excel 12.0 Xml;HDR=YES;IMEX=1;TypeGuessRows=0;ImportMixedTypes=Text""", sCSVFileNev);
                using (OleDbConnection TemplateConnection = new OleDbConnection(excelConnectionString2))
                {
                    // Each doubled single quote is collapsed to one before the name is placed
                    // inside the square brackets of the OLE DB SELECT.
                    if (sSheet.Contains("''")) sSheet = sSheet.Replace("''", "'");
                    using (OleDbDataAdapter templateAdapter = new OleDbDataAdapter("SELECT * FROM [" + sSheet + "]", TemplateConnection))
                    {
                        templateAdapter.Fill(XLTemplateTable);
                    }
                    TotalNumberOfRows = XLTemplateTable.Rows.Count;
                }

                ws.AddRowToLog(subject: "XLSToSQL", status: "OnInformation", source: "File Opened", description: "Number Of Rows " + TotalNumberOfRows);
                ws.AddRowToLog(subject: "XLSToSQL", status: "OnInformation", source: "Start Create Schema", description: "");

                bool DropTableResult;
                // The target table is dropped only in the exact "false" case. Any other value
                // keeps an existing table, so the bulk copy adds its rows to the rows already
                // there.
                if (ExcelloadAllFilesInTemplate == "false")
                {
                    DropTableResult = glb.DropTableInDatabase(txtOwner, txtTableName, connectionString);
                }


                // In data mode the column schema comes from the loaded sheet via
                // DataTableReader.GetSchemaTable, with one row per column giving its name,
                // ordinal, size and type.
                var tableReader = new DataTableReader(XLTemplateTable);
                DataTable schemaTable = new DataTable();
                DataTable statisticsTable = new DataTable();

                statisticsTable.Columns.Add("FileName");
                statisticsTable.Columns.Add("CountRows");

                if (ExcelgetStatisticsInsteadData == "false")
                {
                    schemaTable = tableReader.GetSchemaTable();
                }
                else
                {
                    // Statistics mode builds a two-column schema by hand, FileName and CountRows.
                    // FileName's DataType is left unset, while CountRows is given Int32. The
                    // single statistics row holds the trimmed file name and the sheet's row count.
                    schemaTable.Columns.Add("ColumnName", typeof(System.String));
                    schemaTable.Columns.Add("ColumnOrdinal", typeof(System.Int32));
                    schemaTable.Columns.Add("ColumnSize", typeof(System.Int32));
                    schemaTable.Columns.Add("NumericPrecision", typeof(System.Int32));
                    schemaTable.Columns.Add("NumericScale", typeof(System.Int32));
                    schemaTable.Columns.Add("DataType", typeof(System.String));

                    DataRow dr = schemaTable.NewRow();
                    dr["ColumnName"] = "FileName";
                    dr["ColumnOrdinal"] = 0;
                    dr["ColumnSize"] = 510;
                    dr["NumericPrecision"] = 255;
                    dr["NumericScale"] = 0;
                    schemaTable.Rows.Add(dr);

                    DataRow dr2 = schemaTable.NewRow();
                    dr2["ColumnName"] = "CountRows";
                    dr2["ColumnOrdinal"] = 0;
                    dr2["ColumnSize"] = 510;
                    dr2["NumericPrecision"] = 255;
                    dr2["NumericScale"] = 0;
                    dr2["DataType"] = typeof(System.Int32);
                    schemaTable.Rows.Add(dr2);

                    DataRow dr_statistics = statisticsTable.NewRow();
                    dr_statistics["FileName"] = sFileNev.Trim();
                    dr_statistics["CountRows"] = TotalNumberOfRows;
                    statisticsTable.Rows.Add(dr_statistics);

                }

                bool CreateTableResult;
                // The table is created only when it does not exist, so after a drop it is rebuilt
                // from schemaTable. When no drop happens, an existing table's columns are reused
                // unchanged.
                if (!glb.IsExistsTable(txtOwner, txtTableName, connectionString))
                    CreateTableResult = glb.CreateTableInDatabaseFromSchema(schemaTable, txtOwner, txtTableName, connectionString, AutoTypeGenerate: AutoTypeGenerate);

                DataSet ds = new DataSet();
                ds.Tables.Clear();
                ds.Tables.Add(XLTemplateTable);

                using SqlConnection TemplateConnection2 = new SqlConnection(connectionString);
                using SqlBulkCopy bulk_copy = new SqlBulkCopy(TemplateConnection2);
                // Without column mappings, SqlBulkCopy matches source and destination columns by
                // ordinal. The table's column order must therefore line up with the sheet's
                // columns, or with the two statistics columns.
                bulk_copy.DestinationTableName = "[" + txtOwner + "].[" + txtTableName + "]";
                TemplateConnection2.Open();

                if (ExcelgetStatisticsInsteadData == "false")
                {
                    bulk_copy.WriteToServer(ds.Tables[0]);
                }
                else
                {
                    bulk_copy.WriteToServer(statisticsTable);
                }

                // The success result is a one-element JSON-like array holding the local timestamp,
                // the table name as Message and Fail '0'.
                string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string result = @"[{LastRefresh:'" + ts + "',Message:'" + txtTableName + "',Fail:'" + "0" + "'}]";
                // The result is saved in the repository, which holds the sheet key's attributes,
                // not in the target database.
                SaveObjectAttributeToRepository(SheetKey, "ExcelToSQLResult", result, RepositoryConnectionString);

                TemplateConnection2.Close();

                ws.AddRowToLog(subject: "XLSToSQL", status: "OnInformation", source: "End Upload OK", description: "");



            }
            catch (Exception ex)
            {
                // Exceptions from the repository lookup through the bulk copy land here. The
                // result carries Fail '1' and the message with its single quotes removed, so the
                // message cannot end the quoted Message value. Errors raised earlier in Main, such
                // as in the connection string rebuild, are not caught.
                ws.AddRowToLog(subject: "XLSToSQL", status: "OnError", source: "Error - On Main", description: "Error:" + ex.Source + ex.Message);
                string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string result = @"[{LastRefresh:'" + ts + "',Message:'" + ex.Message.Replace("'", "") + "' ,Fail:'1'}]";
                SaveObjectAttributeToRepository(SheetKey, "ExcelToSQLResult", result, RepositoryConnectionString);
                System.Console.WriteLine(ex.Message);
            }
        }


        /// <summary>
        /// Calls SP_App_SetObject_Attribute on a new connection, passing the key, name and value as
        /// parameters. Any exception is logged under the QG_GetSpreadheets subject and not
        /// rethrown, so a failed write never stops the caller and Main's catch block completes even
        /// when this write fails.
        /// </summary>
        public static void SaveObjectAttributeToRepository(Int32 ObjectKey, String AttribueName,
                                                            String AttribueValue, String RepositoryConnectionString)
        {
            try
            {
                StringBuilder sql = new StringBuilder();
                sql.AppendLine(@"exec [SP_App_SetObject_Attribute]  @ObjectKey, @AttribueName, @AttribueValue");

                using SqlConnection connection = new SqlConnection(RepositoryConnectionString);
                connection.Open();
                using SqlCommand cmd = new SqlCommand(sql.ToString(), connection);
                cmd.Parameters.AddWithValue("@ObjectKey", ObjectKey);
                cmd.Parameters.AddWithValue("@AttribueName", AttribueName);
                cmd.Parameters.AddWithValue("@AttribueValue", AttribueValue);
                cmd.ExecuteNonQuery();
                connection.Close();
            }
            catch (Exception ex)
            {
                DatasetCompare.WriteToLog ws = new DatasetCompare.WriteToLog();
                ws.AddRowToLog("QG_GetSpreadheets", "OnError", "SaveObjectAttributeToRepository", ex.Message, -1, 3);
            }

        }

        /// <summary>
        /// Opens an OLE DB connection and returns the provider's list of tables. The fourth
        /// restriction value filters by table type TABLE, and the null restrictions leave catalog,
        /// schema and name unfiltered. The connection is disposed when the using block exits, after
        /// the return value is taken.
        /// </summary>
        private DataTable GetSchemaTable(string connectionString)
        {
            // obtain OleDb Schema Guid from the OleDbSchemaGuid class
            Guid tableGuid = OleDbSchemaGuid.Tables;
            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                connection.Open();

                // get schema for all tables in database
                DataTable allSchemaTable;
                allSchemaTable = connection.GetOleDbSchemaTable(tableGuid, new object[] { null, null, null, "TABLE" });

                return allSchemaTable;
            }
        }

    }
}
