/*
 * Writes entries to the repository's AppLog table and runs repository stored procedures, using the
 * connection string from the RepConnectionString app setting. AddRowToLog derives a level from the
 * event name and inserts a parameterized row only when the LogLevel app setting allows it. The
 * stored-procedure methods each open their own connection and report failures back through
 * AddRowToLog with level 3, so none of them throws to its caller.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Text;

namespace DatasetCompare
{
    internal class WriteToLog
    {
        /// <summary>
        /// Read once when the instance is created; every method opens a fresh connection with it.
        /// </summary>
        private readonly string RepositoryConnectionString = ConfigurationSettings.AppSettings["RepConnectionString"];

        public void AddRowToLog(string username, string logevent, string EventStatus, string EventDesc, int ObjectKey)
        {
            int LogLevel;
            // Only OnError maps to level 0; every other event, e.g. OnInformation, maps to 3. With
            // the LogLevel setting at 1, errors are written and information rows are not.
            if (logevent == "OnError") LogLevel = 0;
            else
            {
                LogLevel = 3;
            }
            AddRowToLog(username, logevent, EventStatus, EventDesc, ObjectKey, LogLevel);
        }

        public void AddRowToLog(string username, string logevent, string EventStatus, string EventDesc, int ObjectKey,
            int LogLevel)
        {
            try
            {
                // A row is written only when the configured level is at least the entry's level. A
                // missing setting converts to 0, so only level-0 entries pass; a non-numeric
                // setting or any database failure is swallowed by the empty catch, so logging
                // never throws to the caller.
                if (Convert.ToInt32(ConfigurationSettings.AppSettings["LogLevel"]) >= LogLevel)
                {
                    StringBuilder SQLStr = new StringBuilder();
                    SQLStr.AppendLine(
                        "Insert into [AppLog](LogEntryTimestamp,ModuleName, Username, LogEvent, EventStatus, EventDescription, ObjectKey)");
                    SQLStr.AppendLine(
                        "Values ( GETDATE(),'QualityGates', @Username, @LogEvent, @EventStatus, @EventDesc, @ObjectKey)");


                    // The using declaration disposes the connection at the end of the if block, so
                    // it is released even when ExecuteNonQuery throws.
                    using var conn = new SqlConnection(RepositoryConnectionString);
                    conn.Open();
                    var cmd = new SqlCommand(SQLStr.ToString(), conn);
                    cmd.Parameters.AddWithValue("@Username", username);
                    cmd.Parameters.AddWithValue("@LogEvent", logevent);
                    cmd.Parameters.AddWithValue("@EventStatus", EventStatus);
                    cmd.Parameters.AddWithValue("@EventDesc", EventDesc);
                    cmd.Parameters.AddWithValue("@ObjectKey", ObjectKey);
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }
            }
            catch (Exception)
            {
            }
        }
        public void SaveTestToLogHistory(int ObjectKey)
        {
            try
            {
          
                StringBuilder SQLStr = new StringBuilder();
                // ObjectKey is an int, so the concatenated procedure call holds only its digits.
                SQLStr.AppendLine("Sp_QualityGates_Save_To_Log " + ObjectKey);

                using var conn = new SqlConnection(RepositoryConnectionString);
                conn.Open();
                var cmd = new SqlCommand(SQLStr.ToString(), conn);
                cmd.ExecuteNonQuery();
                conn.Close();

            }
            catch (Exception error)
            {
                // Errors here pass level 3 explicitly, overriding the OnError-to-0 mapping, so
                // they are recorded only when the LogLevel setting is 3 or more.
                AddRowToLog("QG_Executer", "OnError", "SaveTestToLogHistory", error.Message,-1, LogLevel: 3);
            }
        }


        public void SaveObjectAttributeToRepository(int ObjectKey, string AttribueName, string AttribueValue)
        {
            try
            {
                StringBuilder SQLStr = new StringBuilder();
                SQLStr.AppendLine("exec [SP_App_SetObject_Attribute]  @ObjectKey, @AttribueName, @AttribueValue");

                using var conn = new SqlConnection(RepositoryConnectionString);
                conn.Open();
                var cmd = new SqlCommand(SQLStr.ToString(), conn);
                cmd.Parameters.AddWithValue("@ObjectKey", ObjectKey);
                cmd.Parameters.AddWithValue("@AttribueName", AttribueName);
                cmd.Parameters.AddWithValue("@AttribueValue", AttribueValue);
                cmd.ExecuteNonQuery();
                conn.Close();
            }
            catch (Exception error)
            {
                AddRowToLog("QG_Executer", "OnError", "SaveObjectAttributeToRepository", error.Message,-1, LogLevel: 3);
            }
        }

        public void CompareToPreviousResult(int ObjectKey)
        {
            try
            {
                StringBuilder SQLStr = new StringBuilder();
                SQLStr.AppendLine("exec [Sp_QualityGates_CompareResultToPreviousLog]  " + ObjectKey);

                using var conn = new SqlConnection(RepositoryConnectionString);
                conn.Open();
                var cmd = new SqlCommand(SQLStr.ToString(), conn);
                cmd.ExecuteNonQuery();
                conn.Close();
            }
            catch (Exception error)
            {
                AddRowToLog("QG_Executer", "OnError", "CompareToPreviousResult", error.Message, -1,LogLevel: 3);
            }
        }
    }
}
