/*
 * Writes rows to an application log table and runs repository stored procedures on SQL Server, all
 * with the connection string from the RepConnectionString app setting. Each call opens its own
 * connection, runs one command and then closes it. Log rows pass a level filter set by the
 * LogLevel app setting. The other three methods report their own failures back through that same
 * logging path.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Configuration;

namespace DatasetCompare
{
    class WriteToLog
    {
        /// <summary>
        /// Read once per instance when it is constructed, and every method here opens a fresh
        /// connection with it.
        /// </summary>
        private string RepositoryConnectionString = ConfigurationSettings.AppSettings["RepConnectionString"];

        /// <summary>
        /// Picks a level from the event name: "OnError" gets 0 and anything else gets 3. It then
        /// defers to the six-argument overload, where a lower level passes more filter settings.
        /// </summary>
        public void AddRowToLog(string username, string logevent, string EventStatus, string EventDesc, int ObjectKey)
        {
            int level;

            if (logevent == "OnError") level = 0;
            else level = 3;
            AddRowToLog( username, logevent, EventStatus, EventDesc, ObjectKey, level);
        }

        // TXTToSQL names its arguments: the same four values as above, with no object key.
        public void AddRowToLog(string subject, string status, string source, string description)
        {
            AddRowToLog(subject, status, source, description, -1);
        }

        /// <summary>
        /// A row is written only when the configured LogLevel is at least the given level; for
        /// example, with LogLevel 2 a level-0 error is stored and a level-3 row is dropped. Any
        /// failure, including an unparsable setting, is swallowed, so the caller never learns
        /// whether the row was written.
        /// </summary>
        public void AddRowToLog(string username, string logevent, string EventStatus, string EventDesc, int ObjectKey,int LogLevel)
        {
            try
            {

                // A missing setting converts to 0, which lets through only level-0 rows.
                if (Convert.ToInt32(ConfigurationSettings.AppSettings["LogLevel"]) < LogLevel) return;

                StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("Insert into [AppLog](LogEntryTimestamp,ModuleName, Username, LogEvent, EventStatus, EventDescription, ObjectKey)");
                // The timestamp comes from the database server clock, and the module column is
                // always the fixed text 'QualityGates'.
                sb.AppendLine("Values ( GETDATE(),'QualityGates', @Username, @LogEvent, @EventStatus, @EventDesc, @ObjectKey)");
                SqlConnection sqlconn = new SqlConnection(RepositoryConnectionString);
                sqlconn.Open();
                SqlCommand sqlcmd = new SqlCommand(sb.ToString(), sqlconn);
                sqlcmd.Parameters.AddWithValue("@Username", username);
                sqlcmd.Parameters.AddWithValue("@LogEvent", logevent);
                sqlcmd.Parameters.AddWithValue("@EventStatus", EventStatus);
                sqlcmd.Parameters.AddWithValue("@EventDesc", EventDesc);
                sqlcmd.Parameters.AddWithValue("@ObjectKey", ObjectKey);
                sqlcmd.ExecuteNonQuery();
                sqlconn.Close();
            }
            catch (Exception)
            {
                
            }
        }

        public void SaveTestToLogHistory(int ObjectKey)
        {
            try
            {
                StringBuilder sb = new System.Text.StringBuilder();
                // ObjectKey is an int, so its text is only digits with an optional minus sign.
                sb.AppendLine("Sp_QualityGates_Save_To_Log "+ObjectKey.ToString());
                SqlConnection sqlconn = new SqlConnection(RepositoryConnectionString);
                sqlconn.Open();
                SqlCommand sqlcmd = new SqlCommand(sb.ToString(), sqlconn);
                sqlcmd.ExecuteNonQuery();
                sqlconn.Close();
            }
            catch (Exception e)
            {
                // The failure is logged at level 3 despite the OnError event, so it appears only
                // when LogLevel is 3 or higher. The object key is recorded as -1 rather than as
                // the key that failed.
                AddRowToLog("QG_Executer", "OnError", "SaveTestToLogHistory", e.Message, -1,3);
            }
        }

        public void SaveObjectAttributeToRepository(int ObjectKey,string AttribueName,string AttribueValue)
        {
            try
            {
                StringBuilder sb = new System.Text.StringBuilder();
                // Names and values go to the procedure as parameters, so they are passed as data
                // rather than pasted into the command text.
                sb.AppendLine("exec [SP_App_SetObject_Attribute]  @ObjectKey, @AttribueName, @AttribueValue");
                SqlConnection sqlconn = new SqlConnection(RepositoryConnectionString);
                sqlconn.Open();
                SqlCommand sqlcmd = new SqlCommand(sb.ToString(), sqlconn);
                sqlcmd.Parameters.AddWithValue("@ObjectKey", ObjectKey);
                sqlcmd.Parameters.AddWithValue("@AttribueName", AttribueName);
                sqlcmd.Parameters.AddWithValue("@AttribueValue", AttribueValue);
                sqlcmd.ExecuteNonQuery();
                sqlconn.Close();
            }
            catch (Exception e)
            {
                AddRowToLog("QG_Executer", "OnError", "SaveObjectAttributeToRepository", e.Message, -1,3);
            }
        }


        public void CompareToPreviousResult(int ObjectKey)
        {
            try
            {
                StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("exec [Sp_QualityGates_CompareResultToPreviousLog]  " + ObjectKey.ToString());
                SqlConnection sqlconn = new SqlConnection(RepositoryConnectionString);
                sqlconn.Open();
                SqlCommand sqlcmd = new SqlCommand(sb.ToString(), sqlconn);
                sqlcmd.ExecuteNonQuery();
                sqlconn.Close();
            }
            catch (Exception e)
            {
                // Same reporting as the other procedure callers: level 3, object key -1, with the
                // method name in the status column.
                AddRowToLog("QG_Executer", "OnError", "CompareToPreviousResult", e.Message, -1,3);
            }
        }
      


    }
}
