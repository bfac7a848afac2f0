/*
 * Writes rows to the AppLog table and runs quality-gate stored procedures on SQL Server, using a
 * connection string taken from app settings. Each method opens and disposes its own connection,
 * and the only state they share is that string. The three procedure wrappers catch any exception
 * and record it through the six-argument AddRowToLog. A failure inside that logging call is not
 * caught, so it leaves the wrapper.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Text;

namespace QlikControl9
{
    class WriteToLog
    {
        /// <summary>
        /// Read from the RepConnectionString app setting once, when the instance is created, and
        /// used by every method.
        /// </summary>
        string RepositoryConnectionString = System.Configuration.ConfigurationSettings.AppSettings["RepConnectionString"];
        #region methods

        /// <summary>
        /// "OnError" maps to level 0 and any other event to 3, so "OnStart" gives 3. The level is
        /// then handed to the six-argument overload.
        /// </summary>
        public void AddRowToLog(string username, string logevent, string EventStatus, 
            string EventDesc, int ObjectKey)
        {
           int LogLevel;
           if (logevent == "OnError")
               LogLevel = 0;
           else
               LogLevel = 3;
           AddRowToLog(username, logevent, EventStatus, EventDesc, ObjectKey, LogLevel);   
        }

        /// <summary>
        /// Inserts one AppLog row. The text values are bound as parameters, so quotes in EventDesc
        /// reach the table unchanged.
        /// </summary>
        public void AddRowToLog(string username, string logevent, string EventStatus, 
            string EventDesc, int ObjectKey, int LogLevel)
        {
            StringBuilder str = new StringBuilder();
            // ModuleName is fixed to 'QualityGates', and the timestamp comes from the database
            // server's GETDATE() rather than the caller's clock.
            str.AppendLine("Insert into [AppLog](LogEntryTimestamp,ModuleName, Username, LogEvent, EventStatus, EventDescription, ObjectKey)");
            str.AppendLine("Values ( GETDATE(),'QualityGates', @Username, @LogEvent, @EventStatus, @EventDesc, @ObjectKey)");

            // The connection is disposed whether or not the insert succeeds; an exception from
            // Open or ExecuteNonQuery propagates, since this overload has no catch.
            using SqlConnection cnn = new SqlConnection(RepositoryConnectionString);
            cnn.Open();
            SqlCommand cmd = new SqlCommand(str.ToString(), cnn);
            cmd.Parameters.AddWithValue("@Username", username);
            cmd.Parameters.AddWithValue("@LogEvent", logevent);
            cmd.Parameters.AddWithValue("@EventStatus", EventStatus);
            cmd.Parameters.AddWithValue("@EventDesc", EventDesc);
            cmd.Parameters.AddWithValue("@ObjectKey", ObjectKey);
            cmd.ExecuteNonQuery();
            cnn.Close();

        }


        public void SaveTestToLogHistory(int ObjectKey)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // The int key is appended as digits, so 42 yields "Sp_QualityGates_Save_To_Log 42"
                // followed by a newline. The command runs as a text batch.
                sb.AppendLine("Sp_QualityGates_Save_To_Log " + ObjectKey.ToString());
                using SqlConnection cnn = new SqlConnection(RepositoryConnectionString);
                cnn.Open();
                SqlCommand cmd = new SqlCommand(sb.ToString(), cnn);
                cmd.ExecuteNonQuery();
                cnn.Close();

            }
            catch (Exception ex)
            {

                // The error row uses the user "QlikView API", the method name as EventStatus and
                // ObjectKey -1. The explicit level 3 replaces the 0 that the five-argument
                // overload would choose for "OnError".
                AddRowToLog("QlikView API", "OnError", "SaveTestToLogHistory", ex.Message, -1, 3);
            }

        }

        public void SaveObjectAttributeToRepository(int ObjectKey, string AttribueName, string AttribueValue)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // Here the key and the attribute name and value are bound as parameters instead of
                // being written into the command text.
                sb.AppendLine("exec [SP_App_SetObject_Attribute]  @ObjectKey, @AttributeName, @AttributeValue");
                using SqlConnection cnn = new SqlConnection(RepositoryConnectionString);
                cnn.Open();
                SqlCommand cmd = new SqlCommand(sb.ToString(), cnn);
                cmd.Parameters.AddWithValue("@ObjectKey", ObjectKey);
                cmd.Parameters.AddWithValue("@AttributeName", AttribueName);
                cmd.Parameters.AddWithValue("@AttributeValue", AttribueValue);
                cmd.ExecuteNonQuery();
                cnn.Close();

            }
            catch (Exception ex)
            {

                AddRowToLog("QlikView API", "OnError", "SaveObjectAttributeToRepository", ex.Message, -1, 3);
            }

        }

        public void CompareToPreviousResult(int ObjectKey)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // The key is placed inline, as in SaveTestToLogHistory. ExecuteNonQuery returns
                // only an affected-row count, so any result set from the procedure is discarded.
                sb.AppendLine("exec [Sp_QualityGates_CompareResultToPreviousLog]  " +
                              ObjectKey.ToString());
                using SqlConnection cnn = new SqlConnection(RepositoryConnectionString);
                cnn.Open();
                SqlCommand cmd = new SqlCommand(sb.ToString(), cnn);
                cmd.ExecuteNonQuery();
                cnn.Close();

            }
            catch (Exception ex)
            {

                // Same error path as the other wrappers, with this method's name as the
                // EventStatus.
                AddRowToLog("QlikView API", "OnError", "CompareToPreviousResult", ex.Message, -1, 3);
            }

        }
        #endregion
    }
}
