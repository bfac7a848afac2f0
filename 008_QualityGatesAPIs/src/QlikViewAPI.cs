/*
 * Runs one QlikView export request passed as a string array. It opens the named document in the
 * hosted QlikView control and dispatches on the requested function name. Two branches read
 * document metadata (distinct source table names, or every sheet object with its type and
 * caption), format it as bracketed name/value text and store it as an attribute of an object key
 * through a repository stored procedure. The other two branches load data (an object's table text,
 * or a field's total count) into a DataSet and bulk-copy it into a SQL table that is dropped and
 * recreated under the given name. ExecuteAPI logs failures and returns them as a result string
 * instead of throwing.
 */
using AxQlikOCXLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using QlikView;
using System.Data.SqlClient;

namespace QualityGatesAPIs
{
    public partial class QlikViewAPI : Form
    {
        /// <summary>
        /// All of the work runs during construction, and the string that ExecuteAPI returns is
        /// discarded here, so the outcome is visible only in the log.
        /// </summary>
        public QlikViewAPI(string[] param)
        {
            InitializeComponent();
            ExecuteAPI(param);
        }

        /// <summary>
        /// Expected layout: param[0] is the document path, param[1] is the function name, param[2]
        /// is the object key, object id or table name depending on the function, and param[3] is a
        /// target connection string for the data-loading functions.
        /// </summary>
        public string ExecuteAPI(string[] param)
        {
            WriteToLog Log = new WriteToLog();

            //set env vriable to pass Timeout Qlik
            System.Environment.SetEnvironmentVariable("USERPROFILE", @"C:\Users\Mitevex");
            Log.AddRowToLog("QlikView API", "OnStart", "API Started", "API started with the params:", -1, Event_Type_Enum.Error);
            string FunctionName = "";
            try
            {
                string OPenFilePath;
                string FunctionCalledAsStr;
                int ObjectKey;

                try
                {
                    // TryParse leaves ObjectKey at 0 for non-numeric text, so the catch only
                    // handles a missing third argument (index out of range). Parsing it first
                    // means a call with fewer than three arguments stops here, before the document
                    // is opened.
                    Int32.TryParse(param[2], out ObjectKey);
                }
                catch (Exception ex)
                {
                    Log.AddRowToLog("QlikView API", "OnError", ResultMesseges.ObjectKeyFailedToParse.ToString(), ex.Message, -1, Event_Type_Enum.Error); return ResultMesseges.ObjectKeyFailedToParse;
                }

                try
                {
                    FunctionCalledAsStr = param[1];
                    FunctionName = FunctionCalledAsStr;
                }
                catch (Exception ex)
                {
                    Log.AddRowToLog("QlikView API", "OnError", ResultMesseges.CallMethodFailedToParse.ToString(), ex.Message, -1, Event_Type_Enum.Error); return ResultMesseges.CallMethodFailedToParse;
                }

                try
                {
                    OPenFilePath = param[0];
                    // Spaces travel as the token "SpaceReplace", for example
                    // "C:\QVSpaceReplaceDocs\a.qvw" becomes "C:\QV Docs\a.qvw".
                    OPenFilePath = OPenFilePath.Replace("SpaceReplace", " ");
                }
                catch (Exception ex)
                {
                    Log.AddRowToLog("QlikView API", "OnError", ResultMesseges.CallMethodFailedToParse.ToString(), ex.Message, -1, Event_Type_Enum.Error); return ResultMesseges.CallMethodFailedToParse;
                }

                //set env vriable to pass Timeout Qlik
                System.Environment.SetEnvironmentVariable("USERPROFILE", @"C:\Users\Mitevex");
                // Every branch below reads ActiveDocument, so the document must be open before the
                // switch runs.
                axQlikOCX1.OpenDocument(OPenFilePath);

                string FileName;
                string ConnctionString;
                // An unrecognised function name matches no case, does nothing and still falls
                // through to the Success return.
                switch (FunctionCalledAsStr)
                {
                    case "GetTablesNames":
                        FunctionName = GetTablesNames(ObjectKey);
                        break;


                    case "GetTableCount":
                        int.TryParse(param[2], out ObjectKey);
                        FileName = param[2];
                        ConnctionString = param[3];
                        // For this call param[2] is the QlikView source table name, and it also
                        // becomes the name of the SQL table that is written.
                        FunctionName = GetTableCount(FileName, ConnctionString);
                        break;

                    case "GetObjectsIDs":
                        int ObjectId;
                        Int32.TryParse(param[2], out ObjectId);
                        FunctionName = GetObjectsIDs(ObjectId);
                        break;

                    case "GetObjectData":
                        FileName = param[2];
                        ConnctionString = param[3];
                        // For this call param[2] is the sheet object id, which also names the
                        // destination SQL table.
                        FunctionName = GetObjectData(FileName, ConnctionString);
                        break;
                }

                // Success is returned whenever the selected branch finishes without an exception.
                // Repository failures surface here because SaveObjectAttributeToRepository
                // rethrows into the outer catch.
                return ResultMesseges.Success;
            }
            catch (Exception ex)
            {
                // The helpers assign FunctionName only when they return, so on failure it still
                // holds param[1], the requested function.
                Log.AddRowToLog("QlikView API", "OnError", "Function name:" + FunctionName + " Failed to run", ex.Message, -1, Event_Type_Enum.Error);
                return ResultMesseges.FunctionFailedToRun;
            }

        }

        private string GetObjectData(string ObjectID, string connctionString)
        {
            // GetTableAsText(true) returns the object's table as tab-separated text, which is why
            // "\t" is passed as the delimiter when converting it to a DataSet.
            string Rawdata = axQlikOCX1.ActiveDocument.GetSheetObject(ObjectID).GetTableAsText(true);
            DataSet ReportData = StringToDataSet.Convert(Rawdata, ObjectID, "\t");
            // The export replaces any existing table named after the object id with this object's
            // current data.
            addDataSetToDatabaseBulk(ReportData, connctionString, ObjectID, null);

            return ResultMesseges.Success;
        }


        private string GetTablesNames(int ObjectKey)
        {
            List<String> lstTableNames = new List<string>();

            QlikView.IArrayOfFieldDescription arrFieldDesc = this.axQlikOCX1.ActiveDocument.GetFieldDescriptions();
            // A field can come from several source tables, so table names are collected from every
            // field's SrcTables. The Contains check keeps each name once, in first-seen order.
            for (int i = 0; i < arrFieldDesc.Count; i++)
            {
                var srcTables = ((System.Collections.IEnumerable)arrFieldDesc[i].SrcTables).Cast<object>().Select(x => x.ToString()).ToArray();
                for (int j = 0; j < srcTables.Length; j++)
                    if (!lstTableNames.Contains(srcTables[j]))
                        lstTableNames.Add(srcTables[j]);
            }

            string JsonData = "";

            // SaveAsJson cannot handle an empty list, so with no tables the attribute is saved as
            // an empty string.
            if (lstTableNames.Count != 0)
              JsonData = SaveAsJson(lstTableNames);
           
            SaveObjectAttributeToRepository(ObjectKey, "JsonQVTablesnames", JsonData, System.Configuration.ConfigurationSettings.AppSettings["RepConnectionString"]);


            return ResultMesseges.Success;
        }



        private string GetObjectsIDs(int ObjectKey)
        {
            List<string[]> lstSheetsAndObjects = new List<string[]>();
            string[] objectSheetArr = new string[7];
            string[] cols = new string[] { "SheetID", "SheetTitle", "ObjectTypeID", "ObjectTypeName", "ObjectID", "ObjectCaption", "WebMethod" };

            // Get the number of sheets in the document
            Int32 noOfSheets = this.axQlikOCX1.ActiveDocument.NoOfSheets();
            for (int i = 0; i < noOfSheets; i++)
            {

                //Get sheet
                Sheet sheet = this.axQlikOCX1.ActiveDocument.GetSheet(i.ToString());

                //Get sheet properties
                ISheetProperties sheetPropertie = sheet.GetProperties();
                // Each row describes one object on one sheet, and the sheet columns repeat for
                // every object on that sheet.
                for (int j = 0; j < sheet.NoOfSheetObjects(); j++)
                {
                    SheetObject sheetObject = sheet.SheetObjects(j.ToString());
                    IStringValue sheetObjectCaption = sheetObject.GetCaption().Name;

                    // A new array is needed for each row because the list stores references;
                    // refilling a single array would make every row equal to the last object.
                    objectSheetArr = new string[7];
                    // The "Document\" prefix is stripped from ids and names, for example
                    // "Document\SH01" becomes "SH01".
                    objectSheetArr[0] = sheetPropertie.SheetId.Replace("Document\\", "");
                    objectSheetArr[1] = sheetPropertie.Name.Replace("Document\\", "");
                    objectSheetArr[2] = sheetObject.GetObjectType().ToString();
                    // Column 2 holds the numeric object type and column 3 holds its enum name.
                    objectSheetArr[3] = Enum.GetName(typeof(QlikView.ObjectType), sheetObject.GetObjectType());
                    objectSheetArr[4] = sheetObject.GetObjectId().Replace("Document\\", "");
                    objectSheetArr[5] = sheetObjectCaption.v;
                    // Names the ExecuteAPI case that exports this object's data.
                    objectSheetArr[6] = "GetObjectData";
                    lstSheetsAndObjects.Add(objectSheetArr);
                }
            }



            string JsonData = "";

            if (lstSheetsAndObjects.Count != 0)
                JsonData = SaveAsJson(lstSheetsAndObjects, cols);
            SaveObjectAttributeToRepository(ObjectKey, "JsonQVObjectNames", JsonData, System.Configuration.ConfigurationSettings.AppSettings["RepConnectionString"]);


            return ResultMesseges.Success;
        }

        /// <summary>
        /// Builds unquoted keys with single-quoted values. With cols {"X","Y"} and one row
        /// {"a","b'c"}, the result is [[{X: 'a',Y: 'b\'c'}]]. Each row needs at least cols.Length
        /// entries. An empty list makes the final Substring length -1 and throws, which is why
        /// callers check Count first.
        /// </summary>
        private String SaveAsJson(List<String[]> rows, string[] cols)
        {
            String str = "";
            string strRow = "";

            foreach (String[] row in rows)
            {
                strRow = "{";
                for (int i = 0; i < cols.Length; i++)
                {
                    string val = row[i].Replace("'", @"\'");
                    strRow += cols[i] + ": '" + val + "',";
                }

                // Drops the trailing comma after the last field before closing the object.
                strRow = strRow.Substring(0, strRow.Length - 1);
                strRow += "},";
                str += strRow;
            }
            str = str.Substring(0, str.Length - 1);
            str = "[[" + str + "]]"; ;
            return str;
        }

        private String SaveAsJson(System.Collections.IEnumerable Enumerable)
        {
            string str = "";
            // Each element is cast to string, so the sequence must contain only strings. For
            // example, {"A","B"} produces [[{name: 'A'},{name: 'B'}]].
            foreach (string value in Enumerable)
            {
                string val = value.Replace("'", @"\'");
                str = str + "{name: '" + val + "'},";
            }

            str = str.Substring(0, str.Length - 1);
            str = "[[" + str + "]]"; ;
            return str;
        }



        private string GetTableCount(string tableName, string connctionString)
        {
            long tablecount = 0;
            QlikView.IArrayOfFieldDescription arrFieldDesc = this.axQlikOCX1.ActiveDocument.GetFieldDescriptions();
            for (int i = 0; i < arrFieldDesc.Count; i++)
            {
                var srcTables = ((System.Collections.IEnumerable)arrFieldDesc[i].SrcTables).Cast<object>().Select(x => x.ToString()).ToArray();
                // Takes the TotalCount of the first field from this table whose count is non-zero.
                // If every match is zero the count stays 0, and it also stays 0 when no field
                // comes from the table.
                if (srcTables.Contains(tableName))
                {
                    tablecount = arrFieldDesc[i].TotalCount;
                    if (tablecount != 0)
                    {
                        break;
                    }
                }
            }

            // The count is wrapped in a one-row, one-column DataSet so it can go through the same
            // bulk-copy path as object data.
            DataTable tbl = new DataTable();
            tbl.Columns.Add("Count", typeof(Int32));
            tbl.Rows.Add(tablecount);


            DataSet ReportData = new DataSet();
            ReportData.Tables.Add(tbl);

            addDataSetToDatabaseBulk(ReportData, connctionString, tableName, null);



            return ResultMesseges.Success;
        }

        /// <summary>
        /// Errors are logged and rethrown, so the calling action fails when the save fails.
        /// </summary>
        public void SaveObjectAttributeToRepository(int ObjectKey, string AttribueName, string AttribueValue, string RepositoryConnectionString)
        {
            try
            {
                string query;

                StringBuilder sb = new StringBuilder();


                // Values are passed as named parameters to the stored procedure rather than
                // concatenated into the text; AddWithValue infers each SQL type from the .NET
                // value.
                sb.AppendLine("exec [SP_App_SetObject_Attribute]  @ObjectKey, @AttribueName, @AttribueValue");

                query = sb.ToString();

                using SqlConnection connection = new SqlConnection(RepositoryConnectionString);
                connection.Open();

                SqlCommand command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@ObjectKey", ObjectKey);
                command.Parameters.AddWithValue("@AttribueName", AttribueName);
                command.Parameters.AddWithValue("@AttribueValue", AttribueValue);

                command.ExecuteNonQuery();
                connection.Close();


            }
            catch (Exception ex)
            {
                WriteToLog Log = new WriteToLog();
                Log.AddRowToLog("QG_GetSpreadheets", "OnError", "SaveObjectAttributeToRepository", ex.Message, -1, Event_Type_Enum.Error);
                throw;
            }


        }

        /// <summary>
        /// Creates the destination table from the first table's column names and then bulk-copies
        /// its rows. Columns named in columnsForNotMApping are neither created nor mapped.
        /// </summary>
        public void addDataSetToDatabaseBulk(DataSet reportData, string connectionString, string tableName, string[] columnsForNotMApping = null)
        {
            string tmpStr = connectionString;
            connectionString = "";
            // Rebuilds the connection string without the Provider and Auto Translate keys, which
            // SqlConnection does not accept. For example, "Provider=SQLOLEDB;Data Source=s;Initial
            // Catalog=d;" becomes "Data Source=s;Initial Catalog=d;". Keys are matched exactly,
            // and every non-empty segment is expected to contain an '='.
            string[] connStrArr = tmpStr.Split(';');

            foreach (string item in connStrArr)
            {
                if (item != "")
                {
                    // Splitting at most once keeps any '=' inside a value intact.
                    string[] paramsArr = item.Split(new[] { '=' }, 2);
                    if (paramsArr[0] != "Provider" && paramsArr[0] != "Auto Translate")
                        connectionString += paramsArr[0].ToString() + "=" + paramsArr[1].ToString() + ";"; ;
                }
            }


            // Doubling ']' keeps the name inside a bracket-quoted identifier, for example "a]b"
            // becomes [a]]b].
            string safeTableName = (tableName ?? "").Replace("]", "]]");
            using SqlConnection conDatabase = new SqlConnection(connectionString);
            using SqlBulkCopy bulkCopy = new SqlBulkCopy(conDatabase);
            bulkCopy.DestinationTableName = "[" + safeTableName + "]";
            int tableCreated = 0;
            string query;
            for (int i = 0; i < reportData.Tables[0].Columns.Count; i++)
            {

                bool notMappedColumn = false;

                if (columnsForNotMApping != null)
                {
                    for (int j = 0; j < columnsForNotMApping.Length; j++)
                        if (reportData.Tables[0].Columns[i].ToString() == columnsForNotMApping[j])
                            notMappedColumn = true;
                }

                if (notMappedColumn == false)
                {
                    string safeColumnName = reportData.Tables[0].Columns[i].ToString().Replace("]", "]]");
                    // The first mapped column drops and recreates the table; every later mapped
                    // column is added to it with ALTER, and all columns are nvarchar(500).
                    if (tableCreated == 1)
                    {
                        query = "ALTER TABLE [" + safeTableName + "] ADD [" + safeColumnName + "] nvarchar(500) NULL";
                        executeQuery(query, connectionString);
                    }
                    if (tableCreated == 0)
                    {
                        query = "IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + safeTableName.Replace("'", "''") + "]') AND type in (N'U')) DROP TABLE [dbo].[" + safeTableName + "]";
                        query = query + "CREATE TABLE [" + safeTableName + "] ([" + safeColumnName + "] nvarchar(500))";
                        executeQuery(query, connectionString);
                        tableCreated = 1;

                    }
                    // Source and destination columns are mapped by the same name, matching the
                    // columns just created.
                    bulkCopy.ColumnMappings.Add(reportData.Tables[0].Columns[i].ToString(), reportData.Tables[0].Columns[i].ToString());
                }
            }


            // The DDL above runs on separate connections through executeQuery, so the table exists
            // before this connection opens for the bulk write.
            conDatabase.Open();
            bulkCopy.WriteToServer(reportData.Tables[0]);
            conDatabase.Close();
        }


        /// <summary>
        /// SqlDataAdapter opens and closes the connection itself. CommandTimeout 0 means no time
        /// limit, and a statement with no result set returns an empty DataTable.
        /// </summary>
        public DataTable executeQuery(string Query, string ConnectionString)
        {
            DataTable dt = new DataTable();
            SqlDataAdapter adapter = new SqlDataAdapter();
            SqlConnection conn = new SqlConnection(ConnectionString);
            adapter.SelectCommand = new SqlCommand(Query, conn);
            adapter.SelectCommand.CommandTimeout = 0;
            adapter.Fill(dt);

            return dt;
        }


        private void testFunction(object sender, EventArgs e)
        {
            QlikView.IArrayOfFieldDescription arrFieldDesc = this.axQlikOCX1.ActiveDocument.GetFieldDescriptions();
            QlikView.IFieldDescription fieldDesc;
            for (int i = 0; i < arrFieldDesc.Count; i++)
            {
                fieldDesc = arrFieldDesc[i];
            }

            int count = this.axQlikOCX1.ActiveDocument.GetTableCount();
            string tableName = this.axQlikOCX1.ActiveDocument.GetTableName(2);

            //get field in specific table
            Field fld = this.axQlikOCX1.ActiveDocument.GetField("CustomerID", null);
            Int32 valueCount = fld.GetValueCount(2);

            QlikView.IFieldDescription desc = this.axQlikOCX1.ActiveDocument.GetFieldDescription("CustomerID");
            int ObjectID = 0;
            string fieldValues = "";
            IArrayOfFieldValue avalues;
            avalues = axQlikOCX1.ActiveDocument.Fields("CustomerID", null).GetOptionalValues(0, false);

            for (int i = 0; i < avalues.Count; i++)
            {
                fieldValues = fieldValues.ToString() + "," + avalues[i].Text.ToString();
            }
        }
    }
}
