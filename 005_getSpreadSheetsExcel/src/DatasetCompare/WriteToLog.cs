/*
 * Writes application log rows and runs repository stored procedures on SQL Server, using the
 * RepConnectionString app setting read when the object is created. Each public method opens its
 * own connection, runs one command and closes the connection in finally, so calls share no open
 * state and can come in any order. The three procedure-calling methods report their own failures
 * through AddRowToLog. AddRowToLog discards any exception of its own, so a failed log write never
 * reaches the caller.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
namespace DatasetCompare
{
    class WriteToLog
        
    {
        string RepositoryConnectionString = System.Configuration.ConfigurationSettings.AppSettings["RepConnectionString"];
         /// <summary>
         /// Picks the level from the event name alone: "OnError" maps to 0 and anything else to 3.
         /// With a configured LogLevel of 2, errors are written and other events are dropped.
         /// </summary>
         public void AddRowToLog(string username, string logevent, string EventStatus, string EventDesc, int ObjectKey)
        {
           int LocalLogLevel;
            if (logevent == "OnError") LocalLogLevel = 0;
            else LocalLogLevel = 3;

            AddRowToLog(username, logevent, EventStatus, EventDesc, ObjectKey,LocalLogLevel);
        }

        /// <summary>
        /// Builds a parameterized INSERT into AppLog, using the database clock for the timestamp
        /// and a fixed module name. Any failure, such as a non-numeric LogLevel setting or an
        /// unreachable server, is caught and dropped, so no row is written and nothing is thrown. A
        /// missing LogLevel setting converts to 0, which lets only level-0 rows through.
        /// </summary>
        public void AddRowToLog(string username, string logevent, string EventStatus, string EventDesc, int ObjectKey , int LogLevel)
        {
            SqlConnection cnn = null;
            try
            {
                // A row is written only when LogLevel is at most the configured LogLevel.
                if (Convert.ToInt32(System.Configuration.ConfigurationSettings.AppSettings["LogLevel"]) < LogLevel) return;
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Insert into [AppLog](LogEntryTimestamp,ModuleName, Username, LogEvent, EventStatus, EventDescription, ObjectKey)");
                // ObjectKey goes into the statement text as an integer literal; the four string
                // values are sent as parameters.
                sb.AppendLine("Values ( GETDATE(),'QualityGates', @Username, @LogEvent, @EventStatus, @EventDescription," + ObjectKey + ")");
                cnn = new SqlConnection(RepositoryConnectionString);
                cnn.Open();
                SqlCommand cmd = new SqlCommand(sb.ToString(), cnn);
                cmd.Parameters.AddWithValue("@Username", username);
                cmd.Parameters.AddWithValue("@LogEvent", logevent);
                cmd.Parameters.AddWithValue("@EventStatus", EventStatus);
                cmd.Parameters.AddWithValue("@EventDescription", EventDesc);
                cmd.ExecuteNonQuery();
            }
            catch (Exception) { }
            finally
            {
                if (cnn != null) cnn.Close();
            }
        }

        /// <summary>
        /// Runs Sp_QualityGates_Save_To_Log with ObjectKey as its only argument. A failure is
        /// logged as OnError at level 3, so that row appears only when the configured LogLevel is 3
        /// or more. The row records -1 as its key and the method name as its status.
        /// </summary>
        public void SaveTestToLogHistory(int ObjectKey)
        {
            SqlConnection cnn = null;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Sp_QualityGates_Save_To_Log "+ ObjectKey.ToString());
                cnn = new SqlConnection(RepositoryConnectionString);
                cnn.Open();
                SqlCommand cmd = new SqlCommand(sb.ToString(), cnn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) 
            {
                this.AddRowToLog("QG_Executer", "OnError", "SaveTestToLogHistory", ex.Message, -1, 3);
           
            }
            finally
            {
                if (cnn != null) cnn.Close();
            }
           
        }


        /// <summary>
        /// Stores one named attribute for ObjectKey through SP_App_SetObject_Attribute. The value
        /// is sent as NVARCHAR with size -1, which SqlClient treats as NVARCHAR(MAX), so long
        /// values are not cut to an inferred length.
        /// </summary>
        public void SaveObjectAttributeToRepository(int ObjectKey, string AttribueName, string AttribueValue)
        {
            SqlConnection cnn = null;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("exec [SP_App_SetObject_Attribute]  " + ObjectKey.ToString() + ", @AttributeName, @AttributeValue");
         
                cnn = new SqlConnection(RepositoryConnectionString);
                cnn.Open();
                SqlCommand cmd = new SqlCommand(sb.ToString(), cnn);
                cmd.Parameters.AddWithValue("@AttributeName", AttribueName);
                cmd.Parameters.Add("@AttributeValue", SqlDbType.NVarChar, -1).Value = AttribueValue;
                cmd.ExecuteNonQuery();

            }
            catch (Exception ex) 
            {
                this.AddRowToLog("QG_Executer", "OnError", "SaveObjectAttributeToRepository", ex.Message, -1, 3);
            }
            finally
            {
                if (cnn != null) cnn.Close();
            }
           

        }

        /// <summary>
        /// Runs Sp_QualityGates_CompareResultToPreviousLog for ObjectKey and reads nothing back.
        /// Failures are logged at level 3, the same way as in the other procedure calls.
        /// </summary>
        public void CompareToPreviousResult(int ObjectKey)
        {
            SqlConnection cnn = null;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("exec [Sp_QualityGates_CompareResultToPreviousLog]  " + ObjectKey.ToString());
                cnn = new SqlConnection(RepositoryConnectionString);
                cnn.Open();
                SqlCommand cmd = new SqlCommand(sb.ToString(), cnn);
                cmd.ExecuteNonQuery();

            }

            catch (Exception ex)
            {
                this.AddRowToLog("QG_Executer", "OnError", "CompareToPreviousResult", ex.Message, -1, 3);
            }
            finally
            {
                if (cnn != null) cnn.Close();
            }
        
        }


   

    }

}
