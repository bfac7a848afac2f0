/*
 * Writes rows to the AppLog table and runs repository stored procedures, using the connection
 * string from the RepConnectionString app setting. Each method opens its own connection and closes
 * it in finally. AddRowToLog writes only when the configured LogLevel setting is at least the
 * entry's level, and it drops any exception of its own. The other methods report their failures
 * through AddRowToLog at level 3, so those reports appear only when the configured level is 3 or
 * higher.
 */
using System;
using System.Data;
using System.Text;
using System.Configuration;
using System.Data.SqlClient;

namespace DatasetCompare
{
    class WriteToLog
    {
        /// <summary>
        /// This is read once per instance when the object is constructed.
        /// </summary>
        string RepositoryConnectionString = ConfigurationSettings.AppSettings["RepConnectionString"];

        /// <summary>
        /// Maps OnError to level 0 and every other event to 3. With a configured LogLevel of 0,
        /// only OnError entries from this overload are written; with 3 or more, all of them are.
        /// </summary>
        public void AddRowToLog(string username, string logevent, string EventStatus, string EventDesc, int ObjectKey)
        {
            int LogLevel;
            if (logevent == "OnError")
                LogLevel = 0;
            else
                LogLevel = 3;
            AddRowToLog(username, logevent, EventStatus, EventDesc, ObjectKey, LogLevel);
        }

        public void AddRowToLog(string username, string logevent, string EventStatus, string EventDesc, int ObjectKey, int LogLevel)
        {
            System.Data.SqlClient.SqlConnection RepositoryConn = null;
            try
            {
                // Convert.ToInt32 of a missing setting returns 0, so only level 0 entries get
                // through. A non-numeric value throws and is caught, so nothing is written.
                if (Convert.ToInt32(ConfigurationSettings.AppSettings["LogLevel"]) >= LogLevel)
                {
                    StringBuilder SB = new StringBuilder();
                    // ModuleName is fixed, and the timestamp comes from the database server's
                    // GETDATE.
                    SB.AppendLine("Insert into [AppLog](LogEntryTimestamp,ModuleName, Username, LogEvent, EventStatus, EventDescription, ObjectKey)");
                    SB.AppendLine("Values ( GETDATE(),'QualityGates', @Username, @LogEvent, @EventStatus, @EventDesc, @ObjectKey)");

                    RepositoryConn = new SqlConnection(RepositoryConnectionString);
                    RepositoryConn.Open();
                    SqlCommand QC = new System.Data.SqlClient.SqlCommand(SB.ToString(), RepositoryConn);
                    QC.Parameters.AddWithValue("@Username", (object)username ?? DBNull.Value);
                    QC.Parameters.AddWithValue("@LogEvent", (object)logevent ?? DBNull.Value);
                    QC.Parameters.AddWithValue("@EventStatus", (object)EventStatus ?? DBNull.Value);
                    QC.Parameters.AddWithValue("@EventDesc", (object)EventDesc ?? DBNull.Value);
                    QC.Parameters.AddWithValue("@ObjectKey", ObjectKey);
                    QC.ExecuteNonQuery();
                }
            }
            catch(Exception Exp)
            { }
            finally
            {
                // The connection exists only if the level check passed, hence the null test.
                if (RepositoryConn != null) RepositoryConn.Close();
            }
        }

        public void SaveTestToLogHistory(int ObjectKey)
        { 
            System.Data.SqlClient.SqlConnection RepositoryConn = null;
            try
            {
                StringBuilder SB = new StringBuilder();
                // The procedure name leads the batch, which lets SQL Server run it without exec;
                // ObjectKey is an int, so it is inserted as a plain number.
                SB.AppendLine("Sp_QualityGates_Save_To_Log " + ObjectKey.ToString());
                RepositoryConn = new SqlConnection(RepositoryConnectionString);
                RepositoryConn.Open();
                SqlCommand QC = new System.Data.SqlClient.SqlCommand(SB.ToString(), RepositoryConn);
                QC.ExecuteNonQuery();
            }
            catch (Exception Ex)
            {
                this.AddRowToLog("QG_Executer", "OnError", "SaveTestToLogHistory", Ex.Message, -1, 3);
            }
            finally
            {
                if (RepositoryConn != null) RepositoryConn.Close();
            }
        }

        /// <summary>
        /// This is the WriteToLog counterpart of the CheckEncry attribute save. It types the value
        /// as varchar(max) instead of nvarchar and logs any exception at level 3.
        /// </summary>
        public void SaveObjectAttributeToRepository(int ObjectKey, string AttribueName, string AttribueValue)
        {
            System.Data.SqlClient.SqlConnection RepositoryConn = null;
            try
            {
                StringBuilder SB = new StringBuilder();
                SB.AppendLine("exec [SP_App_SetObject_Attribute]  @ObjectKey, @AttribueName, @AttribueValue");
                RepositoryConn = new SqlConnection(RepositoryConnectionString);
                RepositoryConn.Open();
                SqlCommand QC = new System.Data.SqlClient.SqlCommand(SB.ToString(), RepositoryConn);
                QC.Parameters.AddWithValue("@ObjectKey", ObjectKey);
                QC.Parameters.AddWithValue("@AttribueName", (object)AttribueName ?? DBNull.Value);
                QC.Parameters.Add("@AttribueValue", SqlDbType.VarChar, -1).Value = (object)AttribueValue ?? DBNull.Value;
                QC.ExecuteNonQuery();
            }
            catch (Exception Ex)
            {
                this.AddRowToLog("QG_Executer", "OnError", "SaveObjectAttributeToRepository", Ex.Message, -1, 3);
            }
            finally
            {
                if (RepositoryConn != null) RepositoryConn.Close();
            }
        }

        public void CompareToPreviousResult(int ObjectKey)    
        {
            System.Data.SqlClient.SqlConnection RepositoryConn = null;
            try
            {
                StringBuilder SB = new StringBuilder();
                // As in SaveTestToLogHistory, the integer key is inserted as text; errors are
                // logged at level 3 and not rethrown.
                SB.AppendLine("exec [Sp_QualityGates_CompareResultToPreviousLog]  " + ObjectKey.ToString() );
                RepositoryConn = new SqlConnection(RepositoryConnectionString);
                RepositoryConn.Open();
                SqlCommand QC = new System.Data.SqlClient.SqlCommand(SB.ToString(), RepositoryConn);
                QC.ExecuteNonQuery();
            }
            catch (Exception Ex)
            {
                this.AddRowToLog("QG_Executer", "OnError", "CompareToPreviousResult", Ex.Message, -1, 3);
            }
            finally
            {
                if (RepositoryConn != null) RepositoryConn.Close();
            }
        }
    }
}
