/*
 * Runs one query against one data source and stores the rows, timing, row and column counts and
 * error state in Result. Fill uses ODBC when the connection string contains "MSDASQL.1". Otherwise
 * it compares Provider with MSOLAP, SQLOLEDB and OLEDB. A provider that matches none of these
 * leaves the table empty and still reports success. Any exception goes to Return_DatatableError,
 * which logs it and writes it into the table, and Fill then marks the result as failed.
 */
using System;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Data.SqlClient;
using Microsoft.AnalysisServices.AdomdClient;
using System.Windows.Forms;
using DatasetCompare.DataQuality;


namespace DatasetCompare.QualityGates
{
    class Datasource
    {
        public int Key;
        public string Name;

        public string Provider;
        public string ConnectionString;
        public string Query;

        /// <summary>
        /// Created once for each Datasource, so Fill adds to the same DataTable on every call.
        /// </summary>
        public DatasourceResult Result = new DatasourceResult();


        public void Fill()
        {
            // Taken before any connection opens, so msDuration includes connect time.
            Result.StartTime = DateTime.Now;

            try
            {
                // This check comes before Provider, so it wins: Provider "OLEDB" with "MSDASQL.1"
                // in the string still uses ODBC. A null ConnectionString throws here and takes the
                // error path.
                if (ConnectionString.IndexOf("MSDASQL.1") >= 0)
                {
                    using OdbcConnection Conn = new OdbcConnection(ConnectionString);
                    Conn.Open();

                    OdbcDataAdapter DatasetCommand = new OdbcDataAdapter(Query, Conn);
                    DatasetCommand.Fill(Result.Data);
                }
                else
                {
                    // These ifs are separate blocks, but Provider holds one value, so at most one
                    // of them runs.
                    if (Provider == "MSOLAP")
                    {
                        AdomdConnection Conn = new AdomdConnection(ConnectionString);

                        // Given the connection string rather than Conn, the adapter opens and
                        // closes its own connection.
                        AdomdDataAdapter DatasetCommand = new AdomdDataAdapter(Query, ConnectionString);
                        DatasetCommand.Fill(Result.Data);

                        for (int i = 0; i < Result.Data.Columns.Count; i++)
                        {
                            // Flattens MDX column names, for example "[Measures].[Sales Amount]"
                            // becomes "[Measures_Sales Amount]", then "Measures_Sales Amount",
                            // then "Measures_SalesAmount".
                            Result.Data.Columns[i].ColumnName = Result.Data.Columns[i].ColumnName.Replace("].[", "_").Replace("[", "").Replace("]", "").Replace(" ", "");
                        }
                    }

                    if (Provider == "SQLOLEDB")
                    {
                        // The adapter opens the closed connection itself and closes it after
                        // filling.
                        using (SqlConnection conn = new SqlConnection(ConnectionString))
                        {
                            SqlCommand cmd = new SqlCommand(Query, conn);
                            SqlDataAdapter da = new SqlDataAdapter();
                            da.SelectCommand = cmd;
                            da.Fill(Result.Data);
                        }
                    }

                    if (Provider == "OLEDB")
                    {
                        using OleDbConnection Conn = new OleDbConnection();
                        Conn.ConnectionString = ConnectionString;
                        Conn.Open();

                        OleDbDataAdapter DatasetCommand = new OleDbDataAdapter();
                        DatasetCommand.SelectCommand = new OleDbCommand(Query, Conn);
                        DatasetCommand.Fill(Result.Data);
                    }
                }
            }
            catch(Exception x)
            {
                // Writes the logged message into the table before the metrics are set.
                Return_DatatableError("Message 102: " + x.Source + " - " + x.Message);

                Result.EndTime = DateTime.Now;
                TimeSpan elapsedSpan = Result.EndTime.Subtract(Result.StartTime);
                Result.msDuration = elapsedSpan.TotalMilliseconds;
                // Set to zero even though the table now holds the one error row.
                Result.NumberOfRows = 0;
                Result.NumberOfColumns = 0;
                Result.HasError = true;
                Result.ErrorMessage = x.Message;

                return;
            }

            Result.EndTime = DateTime.Now;
            TimeSpan elapsedSpan2 = Result.EndTime.Subtract(Result.StartTime);
            Result.msDuration = elapsedSpan2.TotalMilliseconds;
            // Counts come from the filled table, so a provider that matched no branch reports zero
            // rows and zero columns.
            Result.NumberOfColumns = Result.Data.Columns.Count;
            Result.NumberOfRows = Result.Data.Rows.Count;

            Result.HasError = false;
            Result.ErrorMessage = "";
        }

        /// <summary>
        /// Logs the message, then adds an "Error" string column and one row holding the message.
        /// </summary>
        private void Return_DatatableError(string ErrorMessage)
        {
            WriteToLog Logger = new WriteToLog();
            Logger.AddRowToLog("QG_Executer", "OnError", "Return_DatatableError", ErrorMessage, -1);

            Result.Data.Columns.Add("Error", typeof(string));
            var Row = Result.Data.NewRow();
            Row["Error"] = ErrorMessage;
            Result.Data.Rows.Add(Row);
        }
    }
}
