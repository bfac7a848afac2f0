using System;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using DatasetCompare;
using Microsoft.AnalysisServices.AdomdClient;

namespace QGExecuter.Functional_Modules
{
    /// <summary>
    /// Fills the test's datasets by provider, clears the cube cache before an OLAP query and reads
    /// a dataset back from the log that "Compare and save to log" writes beside the test file.
    /// </summary>
    internal class SsasOlapCompare
    {
        public DataTable Return_DatatableError(string ErrorMessage, int objectkey)
        {
            WriteToLog Logger = new WriteToLog();
            Logger.AddRowToLog("QG_Executer", "OnError", "Return_DatatableError", ErrorMessage, objectkey);
            DataTable dt = new DataTable();
            dt.Columns.Add("Error", typeof(string));
            DataRow row = dt.NewRow();
            row["Error"] = ErrorMessage;
            dt.Rows.Add(row);
            return dt;
        }

        /// <summary>
        /// ODBC when the connection string names MSDASQL.1, ADOMD for MSOLAP, SqlClient for
        /// SQLOLEDB, OLE DB for the others. A failure gives a one-row "Error" table.
        /// </summary>
        public DataTable FillGeneralDataset(string Query, string ConnectionString, string Provider, int objectkey)
        {
            WriteToLog Logger = new WriteToLog();
            DataTable dt_to_Return = new DataTable();
            try
            {
                Logger.AddRowToLog("QG_Executer", "OnQuery", "FillGeneralDataset " + Provider, Query, objectkey);
                if (ConnectionString.IndexOf("MSDASQL.1") >= 0)
                {
                    using (OdbcConnection cnnOdbc = new OdbcConnection(ConnectionString))
                    {
                        new OdbcDataAdapter(Query, cnnOdbc).Fill(dt_to_Return);
                    }
                }
                else if (Provider == "MSOLAP")
                {
                    dt_to_Return = new OlapExecuter(ConnectionString, Query).GetOLAPData();
                }
                else if (Provider == "SQLOLEDB")
                {
                    using (SqlConnection cnn = new SqlConnection(ConnectionString))
                    {
                        SqlDataAdapter da = new SqlDataAdapter();
                        da.SelectCommand = new SqlCommand(Query, cnn);
                        da.SelectCommand.CommandTimeout = 0;
                        da.Fill(dt_to_Return);
                    }
                }
                else
                {
                    using (OleDbConnection conn = new OleDbConnection(ConnectionString))
                    {
                        conn.Open();
                        OleDbDataAdapter da = new OleDbDataAdapter();
                        da.SelectCommand = new OleDbCommand(Query, conn);
                        da.SelectCommand.CommandTimeout = 0;
                        da.Fill(dt_to_Return);
                    }
                }
                Logger.AddRowToLog("QG_Executer", "OnInformation", "End Retrieve Data", Query, objectkey);
            }
            catch (Exception ex)
            {
                dt_to_Return = Return_DatatableError("Message 102: " + ex.Source + " - " + ex.Message + "-" + Query, objectkey);
            }
            return dt_to_Return;
        }

        /// <summary>Runs the cube's non-query (an XMLA ClearCache command) before the measured query; an empty one runs nothing.</summary>
        public void ClearCache(string ConnectionString, string Command)
        {
            if (Command.Trim().Length == 0) return;
            try
            {
                using (AdomdConnection conn = new AdomdConnection(ConnectionString))
                {
                    conn.Open();
                    new AdomdCommand(Command, conn).ExecuteNonQuery();
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                new WriteToLog().AddRowToLog("QG_Executer", "OnError", "ClearCache", ex.Message, -1);
            }
        }

        /// <summary>
        /// The log of test file Name (its path without extension) + ".log" holds the last run's
        /// tables named by LogResultTypes. Returns the logged "DatasetA", "DatasetB" or diff table
        /// under the name Previous; no log gives an empty table.
        /// </summary>
        public DataTable FillDatasetFromLog(string Name, string Dataset, string Previous)
        {
            LogResultTypes type = Dataset == "DatasetA" ? LogResultTypes.LastAResult : Dataset == "DatasetB" ? LogResultTypes.LastBResult : LogResultTypes.LastDiffResult;
            DataTable result = new DataTable(Previous);
            try
            {
                DataSet log = new DataSet("Log");
                if (File.Exists(Name + ".log"))
                {
                    log.ReadXml(Name + ".log", XmlReadMode.ReadSchema);
                }
                if (log.Tables.Contains(type.ToString()))
                {
                    result = log.Tables[type.ToString()].Copy();
                    result.TableName = Previous;
                }
            }
            catch (Exception ex)
            {
                new WriteToLog().AddRowToLog("QG_Executer", "OnError", "FillDatasetFromLog", ex.Message, -1);
            }
            return result;
        }

        public DataTable executeQuery(string Query, string ConnectionString)
        {
            DataTable dt = new DataTable();
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.SelectCommand = new SqlCommand(Query, new SqlConnection(ConnectionString));
            adapter.SelectCommand.CommandTimeout = 0;
            adapter.Fill(dt);
            return dt;
        }
    }
}
