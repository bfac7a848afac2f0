/*
 * Reads and writes the repository database over OLE DB for the job executer. It builds each SQL
 * statement as text and doubles single quotes in most text values so they fit inside SQL string
 * literals. The logging and task-update methods catch their own errors and append them to a dated
 * text file in the working directory. The attribute-saving methods instead report errors back into
 * the repository through AddRowToLog. The read methods return DataTables filled by an
 * OleDbDataAdapter, and only GetOlapCreatePartitionJobs catches its errors; the others let
 * exceptions reach the caller.
 */
namespace Olap_Manager
{
    using Form3;
    using Microsoft.CSharp;
    using System;
    using System.CodeDom.Compiler;
    using System.Configuration;
    using System.Data;
    using System.Data.OleDb;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;

    internal class RepositoryRW
    {
        /// <summary>
        /// Read once per instance from the appSettings key RepConnectionString; every repository
        /// call opens a new connection with it.
        /// </summary>
        public string RepositoryConnectionString = ConfigurationSettings.AppSettings["RepConnectionString"];
        /// <summary>
        /// Names the current operation and is shared by all methods; each fallback log line
        /// includes its value, so it is set at the start of each method and again in catch blocks.
        /// </summary>
        private string Phase = "Start";
        /// <summary>
        /// Kept as text and parsed by SelectTopFrom when a table is saved, which caps how many rows
        /// are stored.
        /// </summary>
        private string MaxRowsInLog = ConfigurationSettings.AppSettings["MaxRowsInLog"];

        /// <summary>
        /// Inserts one AppLog row stamped with the database server's clock, tagged with the given
        /// object key and execution id. Any failure, including a null text argument making Replace
        /// throw, is written to the fallback file and not rethrown.
        /// </summary>
        public void AddRowToLog(string username, string logevent, string EventStatus, string EventDesc, int ObjectKey, long ExecutionID)
        {
            this.Phase = "AddRowToLog";
            try
            {
                // A missing LogLevel setting converts to 0 and passes this check; a non-numeric
                // value throws a FormatException, which sends the call to the fallback file.
                if (Convert.ToInt32(ConfigurationSettings.AppSettings["LogLevel"]) >= 0)
                {
                    // Doubling each quote keeps a value such as O'Neil from ending the SQL literal
                    // early ('O''Neil').
                    EventDesc = EventDesc.Replace("'", "''");
                    username = username.Replace("'", "''");
                    logevent = logevent.Replace("'", "''");
                    EventStatus = EventStatus.Replace("'", "''");
                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.AppendLine("Insert into [AppLog](LogEntryTimestamp,ModuleName, Username, LogEvent, EventStatus, EventDescription, ObjectKey,ExecutionID)");
                    stringBuilder.AppendLine("Values ( GETDATE(),'Obronia Executer', '" + username + "','" + logevent + "','" + EventStatus + "','" + EventDesc + "'," + ObjectKey.ToString() + "," + ExecutionID.ToString() + ")");

                    // The using block closes the connection even if ExecuteNonQuery throws; the
                    // exception still reaches the catch below.
                    using (OleDbConnection connection = new OleDbConnection(this.RepositoryConnectionString))
                    {
                        connection.Open();
                        new OleDbCommand(stringBuilder.ToString(), connection).ExecuteNonQuery();
                        connection.Close();
                    }
                }
            }
            catch (Exception exception)
            {
                this.Phase = "Catch AddRowToLog:" + EventStatus + ":" + EventDesc;
                // The file name joins the year, month and day without zero padding, and the path
                // is relative to the working directory. Each entry is a full date-time line, then
                // "H:M:S<tab>Error<tab>phase<tab>message". If writing the file fails, that
                // exception is not caught.
                string path = "log" + DateTime.Now.Date.Year.ToString() + DateTime.Now.Date.Month.ToString() + DateTime.Now.Date.Day.ToString() + ".txt";
                StreamWriter writer = new StreamWriter(path, true);
                writer.WriteLine(DateTime.Now);
                string[] logLineParts = new string[] { DateTime.Now.Hour.ToString(), ":", DateTime.Now.Minute.ToString(), ":", DateTime.Now.Second.ToString(), "\tError\t", this.Phase, "\t", exception.Message.ToString(), "\n" };
                writer.Write(string.Concat(logLineParts));
                writer.Close();
            }
        }

        /// <summary>
        /// Same insert without a LogLevel check, taking the object key and the job instance id from
        /// the job object. The user name column gets the fixed module text.
        /// </summary>
        public void AddRowToLog(string logevent, string EventStatus, string EventDesc, ExecuteJob oExecuteJob)
        {
            this.Phase = "AddRowToLog";
            try
            {
                EventDesc = EventDesc.Replace("'", "''");
                logevent = logevent.Replace("'", "''");
                EventStatus = EventStatus.Replace("'", "''");
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.AppendLine("Insert into [AppLog](LogEntryTimestamp,ModuleName, Username, LogEvent, EventStatus, EventDescription, ObjectKey,ExecutionID)");
                stringBuilder.AppendLine("Values ( GETDATE(),'Obronia Executer', 'Obronia Executer','" + logevent + "','" + EventStatus + "','" + EventDesc + "'," + oExecuteJob.ObjectKey.ToString() + "," + oExecuteJob.JobInstanceID.ToString() + ")");
                using (OleDbConnection connection = new OleDbConnection(this.RepositoryConnectionString))
                {
                    connection.Open();
                    new OleDbCommand(stringBuilder.ToString(), connection).ExecuteNonQuery();
                    connection.Close();
                }
            }
            catch (Exception exception)
            {
                this.Phase = "Catch AddRowToLog:" + EventStatus + ":" + EventDesc;
                string path = "log" + DateTime.Now.Date.Year.ToString() + DateTime.Now.Date.Month.ToString() + DateTime.Now.Date.Day.ToString() + ".txt";
                StreamWriter writer = new StreamWriter(path, true);
                writer.WriteLine(DateTime.Now);
                string[] logLineParts = new string[] { DateTime.Now.Hour.ToString(), ":", DateTime.Now.Minute.ToString(), ":", DateTime.Now.Second.ToString(), "\tError\t", this.Phase, "\t", exception.Message.ToString(), "\n" };
                writer.Write(string.Concat(logLineParts));
                writer.Close();
            }
        }

        /// <summary>
        /// Writes only when the configured LogLevel is at least the LogLevel argument: a setting of
        /// 2 logs calls passing 0, 1 or 2 and skips calls passing 3. The ExecutionID column is left
        /// out of the insert.
        /// </summary>
        public void AddRowToProcessLog(string username, string logevent, string EventStatus, string EventDesc, int ObjectKey, int LogLevel)
        {
            this.Phase = "AddRowToLog";
            try
            {
                if (Convert.ToInt32(ConfigurationSettings.AppSettings["LogLevel"]) >= LogLevel)
                {
                    EventDesc = EventDesc.Replace("'", "''");
                    username = username.Replace("'", "''");
                    logevent = logevent.Replace("'", "''");
                    EventStatus = EventStatus.Replace("'", "''");
                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.AppendLine("Insert into [AppLog](LogEntryTimestamp,ModuleName, Username, LogEvent, EventStatus, EventDescription, ObjectKey)");
                    stringBuilder.AppendLine("Values ( GETDATE(),'Obronia Executer', '" + username + "','" + logevent + "','" + EventStatus + "','" + EventDesc + "'," + ObjectKey.ToString() + ")");
                    using (OleDbConnection connection = new OleDbConnection(this.RepositoryConnectionString))
                    {
                        connection.Open();
                        new OleDbCommand(stringBuilder.ToString(), connection).ExecuteNonQuery();
                        connection.Close();
                    }
                }
            }
            catch (Exception exception)
            {
                this.Phase = "Catch AddRowToLog:" + EventStatus + ":" + EventDesc;
                string path = "log" + DateTime.Now.Date.Year.ToString() + DateTime.Now.Date.Month.ToString() + DateTime.Now.Date.Day.ToString() + ".txt";
                StreamWriter writer = new StreamWriter(path, true);
                writer.WriteLine(DateTime.Now);
                string[] logLineParts = new string[] { DateTime.Now.Hour.ToString(), ":", DateTime.Now.Minute.ToString(), ":", DateTime.Now.Second.ToString(), "\tError\t", this.Phase, "\t", exception.Message.ToString(), "\n" };
                writer.Write(string.Concat(logLineParts));
                writer.Close();
            }
        }

        /// <summary>
        /// Inserts one PartitionProcessLog row describing a partition processing run. Its error
        /// handling matches the AddRowToLog methods.
        /// </summary>
        public void AddRowToProcessTasks(long MasterExecutionID, long ExecutionID, string ObjectKey, string EventStatus, DateTime ProcessStartTime, DateTime ProcessEndTime, string ServerConnection, string DatabaseID, string DatabaseName, string CubeID, string CubeName, string MeasureGroupID, string MeasureGroupName, string EventDescription, string Generator, string Processor, string GeneratedXMLA, int ProcessedPartitions)
        {
            this.Phase = "AddRowToProcessTasks";
            try
            {
                EventDescription = EventDescription.Replace("'", "''");
                GeneratedXMLA = GeneratedXMLA.Replace("'", "''");
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.AppendLine("Insert into [PartitionProcessLog] (MasterExecutionID,ExecutionID, ObjectKey, EventStatus,  ProcessStartTime, ProcessEndTime, ServerConnection, DatabaseID, DatabaseName, CubeID, CubeName, MeasureGroupID, MeasureGroupName, EventDescription, Generator, Processor,GeneratedXMLA,ProcessedPartitions)");
                // Both ids are sent as quoted text, and the times use the sortable "s" format
                // (yyyy-MM-ddTHH:mm:ss) so the server parses them the same way under any culture.
                // A null text argument passed through EscapeText becomes an empty literal ''.
                stringBuilder.AppendLine("Values ('" + MasterExecutionID.ToString() + "','" + ExecutionID.ToString() + "','" + EscapeText(ObjectKey) + "','" + EscapeText(EventStatus) + "','" + ProcessStartTime.ToString("s") + "','" + ProcessEndTime.ToString("s") + "','" + EscapeText(ServerConnection) + "','" + EscapeText(DatabaseID) + "','" + EscapeText(DatabaseName) + "','" + EscapeText(CubeID) + "','" + EscapeText(CubeName) + "','" + EscapeText(MeasureGroupID) + "','" + EscapeText(MeasureGroupName) + "','" + EventDescription + "','" + EscapeText(Generator) + "','" + EscapeText(Processor) + "','" + GeneratedXMLA + "'," + ProcessedPartitions.ToString() + ")");
                using (OleDbConnection connection = new OleDbConnection(this.RepositoryConnectionString))
                {
                    connection.Open();
                    new OleDbCommand(stringBuilder.ToString(), connection).ExecuteNonQuery();
                    connection.Close();
                }
            }
            catch (Exception exception)
            {
                this.Phase = "Catch AddRowToLog:" + EventStatus + ":" + EventDescription;
                // This method's fallback file uses the prefix "log_", so its errors go to a
                // different file from the other methods' "log" file.
                string path = "log_" + DateTime.Now.Date.Year.ToString() + DateTime.Now.Date.Month.ToString() + DateTime.Now.Date.Day.ToString() + ".txt";
                StreamWriter writer = new StreamWriter(path, true);
                writer.WriteLine(DateTime.Now);
                string[] logLineParts = new string[] { DateTime.Now.Hour.ToString(), ":", DateTime.Now.Minute.ToString(), ":", DateTime.Now.Second.ToString(), "\tError\t", this.Phase, "\t", exception.Message.ToString(), "\n" };
                writer.Write(string.Concat(logLineParts));
                writer.Close();
            }
        }

        /// <summary>
        /// Same as the first AddRowToLog, except that the row keeps the caller's EventTime, sent in
        /// "s" format, instead of the server time.
        /// </summary>
        public void AddRowToLog(DateTime EventTime, string username, string logevent, string EventStatus, string EventDesc, int ObjectKey, long ExecutionID)
        {
            this.Phase = "AddRowToLog";
            try
            {
                if (Convert.ToInt32(ConfigurationSettings.AppSettings["LogLevel"]) >= 0)
                {
                    EventDesc = EventDesc.Replace("'", "''");
                    username = username.Replace("'", "''");
                    logevent = logevent.Replace("'", "''");
                    EventStatus = EventStatus.Replace("'", "''");
                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.AppendLine("Insert into [AppLog](LogEntryTimestamp,ModuleName, Username, LogEvent, EventStatus, EventDescription, ObjectKey,ExecutionID)");
                    stringBuilder.AppendLine("Values ('" + EventTime.ToString("s") + "','Obronia Executer', '" + username + "','" + logevent + "','" + EventStatus + "','" + EventDesc + "'," + ObjectKey.ToString() + "," + ExecutionID.ToString() + ")");
                    using (OleDbConnection connection = new OleDbConnection(this.RepositoryConnectionString))
                    {
                        connection.Open();
                        new OleDbCommand(stringBuilder.ToString(), connection).ExecuteNonQuery();
                        connection.Close();
                    }
                }
            }
            catch (Exception exception)
            {
                this.Phase = "Catch AddRowToLog:" + EventStatus + ":" + EventDesc;
                string path = "log" + DateTime.Now.Date.Year.ToString() + DateTime.Now.Date.Month.ToString() + DateTime.Now.Date.Day.ToString() + ".txt";
                StreamWriter writer = new StreamWriter(path, true);
                writer.WriteLine(DateTime.Now);
                string[] logLineParts = new string[] { DateTime.Now.Hour.ToString(), ":", DateTime.Now.Minute.ToString(), ":", DateTime.Now.Second.ToString(), "\tError\t", this.Phase, "\t", exception.Message.ToString(), "\n" };
                writer.Write(string.Concat(logLineParts));
                writer.Close();
            }
        }

        /// <summary>
        /// Runs the stored procedure Sp_App_GetAllChildren with the object key and two type-filter
        /// strings, and returns whatever rows it produces.
        /// </summary>
        public DataTable GetAllChildrenTree(int ObjectKey, string FindObjectTypes, string ExceptObjectTypes)
        {
            OleDbConnection selectConnection = new OleDbConnection(this.RepositoryConnectionString);
            DataTable dataTable = new DataTable("ChildrenList");
            // Fill opens the closed connection itself and closes it again afterwards. The mapping
            // puts the rows into the table named ChildrenList.
            new OleDbDataAdapter("Exec Sp_App_GetAllChildren " + ObjectKey.ToString() + ", '" + EscapeText(FindObjectTypes) + "','" + EscapeText(ExceptObjectTypes) + "' ", selectConnection) { TableMappings = { { "Table", "ChildrenList" } } }.Fill(dataTable);
            return dataTable;
        }

        /// <summary>
        /// Looks up the 'Connection String' attribute of an object for one environment.
        /// GetPartitionsList uses it to reach a job's parameter data source.
        /// </summary>
        public string GetConnectionSettings(int ObjectKey, int EnvKey)
        {
            DataTable dataTable;
            OleDbConnection selectConnection = new OleDbConnection(this.RepositoryConnectionString);
            dataTable = new DataTable("ConnectionDt");
            new OleDbDataAdapter("Select ObjectAttrValue From ObjectAttributes where objectAttrName = 'Connection String' and EnvironmentKey = " + EnvKey.ToString() + " and objectkey = " + ObjectKey.ToString(), selectConnection) { TableMappings = { { "Table", "ConnectionDt" } } }.Fill(dataTable);
            if (dataTable != null)
            {
                // Only the first matching row is used; if there are no rows the result is an empty
                // string.
                if (dataTable.Rows.Count > 0) return dataTable.Rows[0][0].ToString();
                else return "";
            }
            return "";
        }

        /// <summary>
        /// Returns every attribute row for the object in environment -1, and adds the object's name
        /// and type as the TestName and TestType columns.
        /// </summary>
        public DataTable GetObjectAttributes(int ObjectKey)
        {
            DataTable dataTable;
            OleDbConnection selectConnection = new OleDbConnection(this.RepositoryConnectionString);
            dataTable = new DataTable("ObjectAttributes");
            new OleDbDataAdapter("Select a.ObjectName TestName ,a.ObjectTypeName TestType , b.* From dbo.Objects a inner join ObjectAttributes b on a.ObjectKey = b.ObjectKey and a.objectKey =  " + ObjectKey.ToString() + " and environmentKey =  -1 ", selectConnection) { TableMappings = { { "Table", "ObjectAttributes" } } }.Fill(dataTable);
            return dataTable;
        }

        /// <summary>
        /// Finds partition jobs for a key that may belong to an object, a measure group, a cube or
        /// an OLAP database. It tries those levels in that order and stops at the first query that
        /// returns rows. The ObjectKeyType column tells which level matched; the first two levels
        /// both report 'MeasureGroup'.
        /// </summary>
        public DataTable GetOlapCreatePartitionJobs(int ObjectKey, int EnvKey, string Param1, string Param2)
        {
            this.Phase = "GetOlapCreatePartitionJobs";
            new ManagePartition();
            try
            {
                OleDbConnection selectConnection = new OleDbConnection(this.RepositoryConnectionString);
                DataTable dataTable = new DataTable("CreatePartitionJobs");
                OleDbDataAdapter adapter = new OleDbDataAdapter("SELECT *, 'MeasureGroup' ObjectKeyType From OlapManagerJobs_v where  ObjectKey = " + ObjectKey.ToString() + " Order by ObjectTypeName, ObjectKey", selectConnection);
                adapter.TableMappings.Add("Table", "CreatePartitionJobs");
                adapter.Fill(dataTable);
                // Each later query fills the same table only while it is still empty, so rows from
                // different levels are never mixed.
                if (dataTable.Rows.Count == 0)
                {
                    adapter.SelectCommand.CommandText = "SELECT *, 'MeasureGroup' ObjectKeyType From OlapManagerJobs_v where  MeasureGroupKey = " + ObjectKey.ToString() + " Order by ObjectTypeName, ObjectKey";
                    adapter.SelectCommand.Connection = selectConnection;
                    adapter.Fill(dataTable);
                }
                if (dataTable.Rows.Count == 0)
                {
                    adapter.SelectCommand.CommandText = "SELECT *, 'Cube' ObjectKeyType From OlapManagerJobs_v where  CubeKey = " + ObjectKey.ToString() + " Order by ObjectTypeName, ObjectKey";
                    adapter.SelectCommand.Connection = selectConnection;
                    adapter.Fill(dataTable);
                }
                if (dataTable.Rows.Count == 0)
                {
                    adapter.SelectCommand.CommandText = "SELECT *, 'OlapDB' ObjectKeyType From OlapManagerJobs_v where  OlapDBKey = " + ObjectKey.ToString() + " Order by ObjectTypeName, ObjectKey";
                    adapter.SelectCommand.Connection = selectConnection;
                    adapter.Fill(dataTable);
                }
                return dataTable;
            }
            catch (Exception exception)
            {
                this.Phase = "Catch GetOlapCreatePartitionJobs";
                // The error is written to AppLog with execution id 0. An empty table is returned,
                // so callers see the same result as when nothing matched.
                this.AddRowToLog("OM_Executer", "OnError", this.Phase, exception.Message, ObjectKey, 0L);
                return new DataTable();
            }
        }

        /// <summary>
        /// Builds the job's parameter query and runs it against the job's own data source to get
        /// the list of partitions.
        /// </summary>
        public DataTable GetPartitionsList(ManagePartition oPartitionJob)
        {
            DataTable dataTable;
            string parameters = oPartitionJob.Parameters;
            // {External_P1} and {External_P2} in the query text are replaced by the job's Param1
            // and Param2. The finished text is stored back on the job, so the job object itself is
            // changed.
            parameters = parameters.Replace("{External_P1}", oPartitionJob.JobInfo.Param1);
            parameters = parameters.Replace("{External_P2}", oPartitionJob.JobInfo.Param2);
            oPartitionJob.Parameters = parameters;
            oPartitionJob.ReplaceSpecialCharacters();
            // The connection string comes from the ParametersDataSource object's attribute for the
            // job's environment. If that lookup finds nothing, the empty string makes Open below
            // throw, and the exception reaches the caller.
            OleDbConnection connection = new OleDbConnection(this.GetConnectionSettings(oPartitionJob.ParametersDataSource, oPartitionJob.JobInfo.EnvKey));
            dataTable = new DataTable("PartitionsList");
            // The connection is opened explicitly and closed in finally, so a failing query still
            // releases it; Fill's exception still propagates.
            connection.Open();
            try
            {
                new OleDbDataAdapter(oPartitionJob.Parameters, connection) { TableMappings = { { "Table", "PartitionsList" } } }.Fill(dataTable);
            }
            finally
            {
                connection.Close();
            }
            return dataTable;
        }

        /// <summary>
        /// Stores a table as an XML attribute value through SP_App_SetObject_Attribute. A null
        /// table is replaced by a one-cell placeholder table. Errors go to AppLog through
        /// AddRowToLog, tagged with execution id 3.
        /// </summary>
        public void SaveObjectAttributeToRepository(int ObjectKey, string AttribueName, DataTable dt)
        {
            OleDbConnection connection = new OleDbConnection(this.RepositoryConnectionString);
            if (dt == null)
            {
                // The placeholder has one column, NoColumns, whose single row holds "Empty".
                dt = this.Return_DatatableError("Empty", "NoColumns");
            }
            try
            {
                MemoryStream stream = new MemoryStream();
                StringWriter writer = new StringWriter();
                // Only the first MaxRowsInLog rows are kept. They are written as XML without the
                // schema, and the last argument leaves the table name out of the root.
                SelectTopFrom(dt, MaxRowsInLog).WriteXml(writer, XmlWriteMode.IgnoreSchema, false);
                string xml = TextReplace(writer.ToString(), "'", "''");
                // The XML is sent as an N'' literal so non-ASCII characters reach the procedure as
                // Unicode.
                OleDbCommand command = new OleDbCommand("exec [SP_App_SetObject_Attribute]  " + ObjectKey.ToString() + ", '" + EscapeText(AttribueName) + "',N'" + xml + "'", connection);
                connection.Open();
                command.ExecuteNonQuery();
            }
            catch (Exception exception)
            {
                this.AddRowToLog("QG_Executer", "OnError", "SaveObjectAttributeToRepository", exception.Message, ObjectKey, 3L);
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Builds a table named NoTable with one string column named ColumnName and one row holding
        /// ErrorMessage.
        /// </summary>
        private DataTable Return_DatatableError(string ErrorMessage, string ColumnName)
        {
            DataTable table = new DataTable("NoTable");
            table.Columns.Add(ColumnName, typeof(string));
            DataRow row = table.NewRow();
            row[ColumnName] = ErrorMessage;
            table.Rows.Add(row);
            return table;
        }

        /// <summary>
        /// Stores a plain text attribute value through the same stored procedure. Errors are logged
        /// to AppLog as in the table overload.
        /// </summary>
        public void SaveObjectAttributeToRepository(int ObjectKey, string AttribueName, string AttribueValue)
        {
            OleDbConnection connection = new OleDbConnection(this.RepositoryConnectionString);
            // A null value is turned into "" so the Replace below cannot throw.
            if ((AttribueValue == null) || (AttribueValue.Length == 0))
            {
                AttribueValue = "";
            }
            // Only the attribute name and value are escaped; the object key is an int, so it
            // cannot contain quotes.
            string sqlstring = "exec [SP_App_SetObject_Attribute]  " + ObjectKey.ToString() + ", '" + EscapeText(AttribueName) + "','" + AttribueValue.Replace("'", "''") + "'";
            OleDbCommand command = new OleDbCommand(sqlstring, connection);
            try
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
            catch (Exception exception)
            {
                this.AddRowToLog("QG_Executer", "OnError", "SaveObjectAttributeToRepository", exception.Message, ObjectKey, 3L);
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Copies the first rowCount rows of dt into a new table with the same schema. A null table
        /// is returned unchanged.
        /// </summary>
        private static DataTable SelectTopFrom(DataTable dt, string rowCount)
        {
            int rowsToTake = Convert.ToInt32(rowCount);
            // A missing setting converts to 0 and falls back to 5 rows. A non-numeric setting
            // throws a FormatException before this line is reached.
            if (rowsToTake <= 0)
            {
                rowsToTake = 5;
            }
            if (dt != null)
            {
                if (rowsToTake > dt.Rows.Count)
                {
                    rowsToTake = dt.Rows.Count;
                }
                // Clone copies only the columns, and ImportRow copies each row's values. With
                // rowCount "100" and 30 rows, all 30 are copied; with "0" and 30 rows, 5 are
                // copied.
                DataTable table = dt.Clone();
                for (int i = 0; i < rowsToTake; i++)
                {
                    table.ImportRow(dt.Rows[i]);
                }
                return table;
            }
            return dt;
        }

        /// <summary>
        /// Unlike EscapeText, this throws ArgumentNullException when the text is null instead of
        /// passing null through.
        /// </summary>
        private static string TextReplace(string txt, string Old, string New)
        {
            if (txt == null)
            {
                throw new ArgumentNullException("txt");
            }
            return txt.Replace(Old, New);
        }

        /// <summary>
        /// Returns null for null. Joined into SQL text, that null becomes nothing, so the literal
        /// ends up as ''.
        /// </summary>
        private static string EscapeText(string value)
        {
            if (value == null)
            {
                return null;
            }
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Updates every PartitionProcessLog row whose ExecutionID equals the job instance id. It
        /// sets the status, the description, LastUpdated and the four partition counts. Errors go
        /// to the fallback file.
        /// </summary>
        public void UpdateNewTask(string EventType, ExecuteJob oExecuteJob, string EventStatus, string EventDescription, int NewPartitions, int IgnoredPartitions, int OverwrittenPartitions, int TotalPartitions)
        {
            this.Phase = "ProcessStarted";
            try
            {
                EventDescription = EventDescription.Replace("'", "''");
                StringBuilder stringBuilder = new StringBuilder();
                // The partition counts are ints added to the text directly, and LastUpdated uses
                // the server clock.
                stringBuilder.AppendLine("Update [PartitionProcessLog] Set Processor = 'Vision.bi Executer',LastUpdated = GETDATE(),EventStatus = '" + EscapeText(EventStatus) + "',EventDescription = '" + EventDescription + "', NewPartitions = " + NewPartitions + ", IgnoredPartitions = " + IgnoredPartitions + ", overwrittenPartitions = " + OverwrittenPartitions + ", TotalPartitions = " + TotalPartitions + " Where ExecutionID = " + oExecuteJob.JobInstanceID.ToString());
                using (OleDbConnection connection = new OleDbConnection(this.RepositoryConnectionString))
                {
                    connection.Open();
                    new OleDbCommand(stringBuilder.ToString(), connection).ExecuteNonQuery();
                    connection.Close();
                }
            }
            catch (Exception exception)
            {
                this.Phase = "Catch AddRowToLog:" + EventStatus + ":" + EventDescription;
                string path = "log" + DateTime.Now.Date.Year.ToString() + DateTime.Now.Date.Month.ToString() + DateTime.Now.Date.Day.ToString() + ".txt";
                StreamWriter writer = new StreamWriter(path, true);
                writer.WriteLine(DateTime.Now);
                string[] logLineParts = new string[] { DateTime.Now.Hour.ToString(), ":", DateTime.Now.Minute.ToString(), ":", DateTime.Now.Second.ToString(), "\tError\t", this.Phase, "\t", exception.Message.ToString(), "\n" };
                writer.Write(string.Concat(logLineParts));
                writer.Close();
            }
        }

        /// <summary>
        /// Records the start or end of a processing run on the job's PartitionProcessLog rows.
        /// Errors go to the fallback file.
        /// </summary>
        public void UpdateProcessTask(string EventType, ExecuteJob oExecuteJob, string EventStatus, string EventDescription)
        {
            this.Phase = "ProcessStarted";
            try
            {
                EventDescription = EventDescription.Replace("'", "''");
                StringBuilder stringBuilder = new StringBuilder();
                // "Process Started" sets ProcessStartTime. "Process Ended" and "Process Failed"
                // both set ProcessEndTime. Both branches also update the status, the description
                // and LastUpdated.
                if (EventType == "Process Started")
                {
                    stringBuilder.AppendLine("Update [PartitionProcessLog] Set Processor = 'Vision.bi Executer',ProcessStartTime = GETDATE(),LastUpdated = GETDATE(),EventStatus = '" + EscapeText(EventStatus) + "',EventDescription = '" + EventDescription + "' Where ExecutionID = " + oExecuteJob.JobInstanceID.ToString());
                }
                else if ((EventType == "Process Ended") || (EventType == "Process Failed"))
                {
                    stringBuilder.AppendLine("Update [PartitionProcessLog] Set Processor = 'Vision.bi Executer',ProcessEndTime = GETDATE(),LastUpdated = GETDATE(),EventStatus = '" + EscapeText(EventStatus) + "',EventDescription = '" + EventDescription + "' Where ExecutionID = " + oExecuteJob.JobInstanceID.ToString());
                }
                // Any other EventType leaves the statement empty, so ExecuteNonQuery fails. That
                // failure is written to the fallback file and no row changes.
                using (OleDbConnection connection = new OleDbConnection(this.RepositoryConnectionString))
                {
                    connection.Open();
                    new OleDbCommand(stringBuilder.ToString(), connection).ExecuteNonQuery();
                    connection.Close();
                }
            }
            catch (Exception exception)
            {
                this.Phase = "Catch AddRowToLog:" + EventStatus + ":" + EventDescription;
                string path = "log" + DateTime.Now.Date.Year.ToString() + DateTime.Now.Date.Month.ToString() + DateTime.Now.Date.Day.ToString() + ".txt";
                StreamWriter writer = new StreamWriter(path, true);
                writer.WriteLine(DateTime.Now);
                string[] logLineParts = new string[] { DateTime.Now.Hour.ToString(), ":", DateTime.Now.Minute.ToString(), ":", DateTime.Now.Second.ToString(), "\tError\t", this.Phase, "\t", exception.Message.ToString(), "\n" };
                writer.Write(string.Concat(logLineParts));
                writer.Close();
            }
        }
    }
}
