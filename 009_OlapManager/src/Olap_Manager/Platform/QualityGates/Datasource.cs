/*
 * Runs one query against one connection and keeps the rows, the timing and any error in Result,
 * reporting progress to the repository under the owning test's key. CompleteProvider sorts the
 * connection string into a provider tag. Fill then picks ODBC, ADOMD, SqlClient or OLE DB from
 * that tag and from the connection string, so CompleteProvider has to run before Fill. When the
 * query fails, Fill does not let the exception escape: the error text becomes a row in a
 * one-column result table.
 */
using Microsoft.AnalysisServices.AdomdClient;
using System;
using System.Data;
using System.Data.Odbc;
using System.Windows.Forms;
using System.Data.OleDb;
using System.Data.SqlClient;

namespace Olap_Manager.Platform.QualityGates
{
    class Datasource
    {
        /// <summary>
        /// Connection object key read from the test's settings; it is set to -1 when the stored key
        /// is empty.
        /// </summary>
        public int Key;
        /// <summary>
        /// Key of the owning test; every repository write from Fill is stored under this key, not
        /// under Key.
        /// </summary>
        public int TestKey;
        public string Name;
        public string ParentName;
        public string Provider;
        public string ConnectionString;
        public string Query;
        /// <summary>
        /// Replaces Query when either side of the test is an Analysis Services source.
        /// </summary>
        public string QueryBeforeGenerate;

        public DatasourceResult Result = new DatasourceResult();
        private RepositoryRW RepositoryAction = new RepositoryRW();

        public void Fill()
        {
            RepositoryAction.SaveObjectAttributeToRepository(TestKey, "Result", "Loading Datasource " + ParentName);
            this.Result.StartTime = DateTime.Now;
            bool failed = false;

            try
            {
                // A connection string containing MSDASQL.1 always goes through ODBC, whatever
                // Provider says. The check is case-sensitive, so other spellings fall through to
                // the provider branches.
                if (ConnectionString.IndexOf("MSDASQL.1") >= 0)
                {
                    using (OdbcConnection myConnection = new OdbcConnection(ConnectionString))
                    {
                        myConnection.Open();
                        OdbcDataAdapter myCommand = new OdbcDataAdapter(Query, myConnection);
                        myCommand.Fill(this.Result.Data);
                    }
                }
                else
                {
                    // Provider comes from CompleteProvider. If it is null or any other value, no
                    // branch runs and no error is raised, so the table stays empty and the row
                    // count is zero.
                    if (Provider == "MSOLAP")
                    {
                        AdomdConnection myConnection = new AdomdConnection(ConnectionString);
                        AdomdDataAdapter myCommand = new AdomdDataAdapter(Query, ConnectionString);
                        myCommand.Fill(this.Result.Data);

                        //Customize header column name to be in line with relational naming convention
                        for (int col=0; col < Result.Data.Columns.Count; col++)
                        {
                            // Strips cube-style brackets so the names match relational columns.
                            // For example, [Measures].[Sales Amount] becomes Measures_Sales Amount
                            // after the first three replaces, and Measures_SalesAmount once the
                            // spaces are removed.
                            Result.Data.Columns[col].ColumnName = Result.Data.Columns[col].ColumnName.Replace("].[", "_").Replace("[", "").Replace("]", "").Replace(" ", "");
                        }
                    }

                    if (Provider == "SQLOLEDB")
                    {
                        // SqlDataAdapter.Fill opens and closes the connection itself, so no
                        // explicit Open is needed here.
                        using (SqlConnection Conn = new SqlConnection(ConnectionString))
                        {
                            SqlDataAdapter SqlDM = new SqlDataAdapter();
                            SqlDM.SelectCommand = new SqlCommand(Query, Conn);
                            SqlDM.Fill(this.Result.Data);
                        }
                    }

                    if (Provider == "OLEDB")
                    {
                        OleDbConnection Conn;
                        OleDbDataAdapter SqlDM = new OleDbDataAdapter();
                        Conn = new OleDbConnection();
                        using (Conn)
                        {
                            Conn.ConnectionString = ConnectionString;
                            Conn.Open();

                            SqlDM.SelectCommand = new OleDbCommand(Query, Conn);
                            // Zero removes the command time limit, so a long query waits until it
                            // finishes.
                            SqlDM.SelectCommand.CommandTimeout = 0;
                            SqlDM.Fill(this.Result.Data);
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                // Adds an Error column and an error row to the table. After a failure, the row
                // count computed below is therefore at least one, not the zero set here.
                Return_DatatableError("Message 102: " + ex.Source + " - " + ex.Message);
                Result.EndTime = DateTime.Now;
                TimeSpan span = this.Result.StartTime - Result.EndTime;
                Result.msDuration = span.TotalMilliseconds;
                Result.NumberOfRows = 0;
                Result.NumberOfColumns = 0;
                Result.HasError = true;
                Result.ErrorMessage = ex.Message;
                failed = true;
            }

            // Runs on success and failure alike, and overwrites the timing and counts set in the
            // catch.
            this.Result.EndTime = DateTime.Now;
            TimeSpan before = this.Result.EndTime - this.Result.StartTime;
            this.Result.msDuration = before.TotalMilliseconds;
            this.Result.NumberOfRows = this.Result.Data.Rows.Count;
            this.Result.NumberOfColumns = this.Result.Data.Columns.Count;
            // The failed flag keeps the error state recorded in the catch.
            if (!failed)
            {
                this.Result.HasError = false;
                this.Result.ErrorMessage = "";
            }
            
            RepositoryAction.SaveObjectAttributeToRepository(TestKey, "Result", "Datasource " + ParentName + " Loaded");
            // The attribute names carry the side, for example SourceA_RowCount and
            // SourceB_Duration.
            RepositoryAction.SaveObjectAttributeToRepository(TestKey, "Source" + ParentName + "_RowCount", Result.NumberOfRows.ToString());
            RepositoryAction.SaveObjectAttributeToRepository(TestKey, "Source" + ParentName +"_Duration", Result.msDuration.ToString());
            
        }
        /// <summary>
        /// The order of checks matters. A string naming MSOLAP is tagged MSOLAP even if it also has
        /// a Provider keyword. A string with no Provider keyword is treated as a SqlClient string,
        /// and anything else is OLE DB. Matching is case-sensitive, so provider in lower case
        /// counts as absent. A null ConnectionString throws.
        /// </summary>
        public void CompleteProvider()
        {
            if (ConnectionString.IndexOf("MSOLAP") >= 0)
            { 
                Provider = "MSOLAP";
                return;       
            }

            if (ConnectionString.IndexOf("Provider") == -1)
            {
                Provider = "SQLOLEDB";
                return;            
            }

            Provider = "OLEDB";
        }



        /// <summary>
        /// Logs the message and appends it as a row in a new Error column of the result table, so
        /// callers see the failure as data.
        /// </summary>
        private void Return_DatatableError(String ErrorMessage)
        {
            RepositoryRW RepositoryAction = new RepositoryRW();
            RepositoryAction.AddRowToLog("QG_Executer", "OnError", "Return_DatatableError", ErrorMessage, -1, 3);

            this.Result.Data.Columns.Add("Error", typeof(String));

            DataRow dr = this.Result.Data.NewRow();
            dr["Error"] = ErrorMessage;
            this.Result.Data.Rows.Add(dr);
        }


    }
}
