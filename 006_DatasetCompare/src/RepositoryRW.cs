/*
 * Reads and writes a repository database that is reached through one connection string from the
 * application settings. It can look up a stored connection string, insert audit rows into AppLog,
 * and call stored procedures that save, compare or set object attributes. Lookups and AppLog
 * inserts go through OleDb, while the stored-procedure calls go through SqlClient with the same
 * string. The stored-procedure methods never throw; they pass failures to AddRowToLog, and
 * AddRowToLog falls back to a daily text file when its own insert fails.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.Text;
using System.IO;
using System.Data.SqlClient;

namespace DatasetCompare
{
    class RepositoryRW
    {
        /// <summary>
        /// Read once per instance; both the OleDb and SqlClient code paths use this value.
        /// </summary>
        public string RepositoryConnectionString = System.Configuration.ConfigurationSettings.AppSettings["RepConnectionString"];

        public string GetConnectionSettings(int ObjectKey, double EnvKey)
        { 
            DataTable dt;
            OleDbConnection Conn;
            OleDbDataAdapter dadpt;

            Conn = new OleDbConnection(this.RepositoryConnectionString);

            dt = new DataTable("ConnectionDt");
            // Both keys are concatenated into the query text, so a double EnvKey of 2 appears as
            // "2".
            dadpt = new OleDbDataAdapter("Select ObjectAttrValue From ObjectAttributes where objectAttrName = 'Connection String' and EnvironmentKey = " + EnvKey + " and objectkey = " + ObjectKey, Conn);
            // Maps the adapter's default "Table" result name onto the ConnectionDt table filled
            // below.
            dadpt.TableMappings.Add("Table", "ConnectionDt");
            dadpt.Fill(dt);

            // Returns the first column of the first matching row; no matching rows gives an empty
            // string.
            if (dt != null)
            { if (dt.Rows.Count > 0) 
                {return dt.Rows[0][0].ToString(); }
                else 
                { return ""; }
            }
            else { return ""; }
        }


        /// <summary>
        /// Adding information to AppLog
        /// </summary>
        /// <param name="username"></param>
        /// <param name="logevent"></param>
        /// <param name="EventStatus"></param>
        /// <param name="EventDesc"></param>
        /// <param name="ObjectKey"></param>
        /// <param name="LogLevel"></param>
        public void AddRowToLog(string username, string logevent, string EventStatus, string EventDesc, int ObjectKey, int LogLevel)
        {
            try
            {
                // A row is written only when the configured LogLevel is at least the requested
                // level. A missing setting converts to 0, so only calls with level 0 or lower are
                // logged.
                if (Convert.ToInt32(ConfigurationSettings.AppSettings["LogLevel"]) >= LogLevel)
                {
                    // A null argument is turned into an exception so that the catch block records
                    // it in the text file instead.
                    if (EventDesc == null || username == null || logevent == null || EventStatus == null)
                        throw new NullReferenceException();
                    StringBuilder sqlComm = new StringBuilder();
                    sqlComm.AppendLine("Insert into [AppLog](LogEntryTimestamp,ModuleName, Username, LogEvent, EventStatus, EventDescription, ObjectKey)");
                    // OleDb binds "?" placeholders by position, so the four parameters below must
                    // stay in this order. ObjectKey is inlined rather than bound.
                    sqlComm.AppendLine("Values ( GETDATE(),'QualityGates', ?, ?, ?, ?, " + ObjectKey + ")");

                    using OleDbConnection conn = new OleDbConnection(RepositoryConnectionString);
                    conn.Open();
                    OleDbCommand comm = new OleDbCommand(sqlComm.ToString(), conn);
                    comm.Parameters.AddWithValue("?", username);
                    comm.Parameters.AddWithValue("?", logevent);
                    comm.Parameters.AddWithValue("?", EventStatus);
                    comm.Parameters.AddWithValue("?", EventDesc);
                    comm.ExecuteNonQuery();

                    conn.Close();
                }
            }
            catch (Exception errMsg)
            {
                // Hour, minute and second are not zero-padded, so 14:05:09 is written as "14:5:9".
                // The file path is relative to the current directory and the file is appended to.
                string lines = DateTime.Now.Hour + ":" + DateTime.Now.Minute + ":" + DateTime.Now.Second + "\tError\t" + errMsg.Message.ToString() + "\n";
                TextWriter writer = new StreamWriter("Log Files\\log" + DateTime.Now.ToString("yyyyMMdd") + ".txt", true);
                writer.WriteLine(DateTime.Now);
                writer.Write(lines);
                writer.Close();
            }

        }

        public void SaveTestToLogHistory(int ObjectKey)
        {
            try
            {
                StringBuilder sqlComm = new StringBuilder();
                // With the default text command type, this runs as a batch such as
                // "Sp_QualityGates_Save_To_Log 42".
                sqlComm.AppendLine("Sp_QualityGates_Save_To_Log " + ObjectKey);

                using SqlConnection conn = new SqlConnection(RepositoryConnectionString);
                conn.Open();
                SqlCommand comm = new SqlCommand(sqlComm.ToString(), conn);

                comm.ExecuteNonQuery();
                
                conn.Close();
            }
            catch (Exception errMsg)
            {
                // Errors are logged at level 3 with ObjectKey -1, so they reach AppLog only when
                // the configured LogLevel is 3 or more.
                this.AddRowToLog("QG_Executer", "OnError", "SaveTestToLogHistory", errMsg.Message,-1,3);
            }
        }
        public void SaveObjectAttributeToRepository(int ObjectKey, string AttribueName, string AttribueValue)
        {
            try
            {
                StringBuilder sb = new StringBuilder();

                // A null value ends up logged as an error; a null name is sent as an empty string.
                if (AttribueValue == null)
                    throw new NullReferenceException();
                sb.AppendLine("exec [SP_App_SetObject_Attribute]  " + ObjectKey + ", @AttribueName, @AttribueValue");

                using SqlConnection conn = new SqlConnection(RepositoryConnectionString);
                conn.Open();

                SqlCommand comm = new SqlCommand(sb.ToString(), conn);
                comm.Parameters.AddWithValue("@AttribueName", AttribueName ?? "");
                comm.Parameters.AddWithValue("@AttribueValue", AttribueValue);
                comm.ExecuteNonQuery();

                conn.Close();
            }
            catch (Exception errMsg)
            {
                this.AddRowToLog("QG_Executer", "OnError", "SaveObjectAttributeToRepository", errMsg.Message, -1, 3);
            }
        }
        public void CompareToPreviousResult(int ObjectKey)
        {
            try
            {
                StringBuilder sb = new StringBuilder();

                // The comparison runs entirely in the stored procedure; no result is read back
                // here.
                sb.AppendLine("exec [Sp_QualityGates_CompareResultToPreviousLog]  " + ObjectKey);

                using SqlConnection conn = new SqlConnection(RepositoryConnectionString);
                conn.Open();

                SqlCommand comm = new SqlCommand(sb.ToString(), conn);
                comm.ExecuteNonQuery();

                conn.Close();
            }
            catch (Exception errMsg)
            {
                this.AddRowToLog("QG_Executer", "OnError", "CompareToPreviousResult", errMsg.Message, -1, 3);
            }
        }
    }
}
