/*
 * Runs one query through ADOMD.NET against the stored connection string and returns the rows as a
 * DataTable whose column names are flattened from bracketed member paths.
 */
using System;
using System.Data;
using Microsoft.AnalysisServices.AdomdClient;

namespace DatasetCompare
{
    internal class OlapExecuter
    {
        private readonly string ConnectionString;
        private readonly string Query;

        public OlapExecuter(string oConnectionString, string oQuery)
        {
            ConnectionString = oConnectionString;
            Query = oQuery;
        }

        public DataTable GetOLAPData()
        {
            var olapdt = new DataTable();
            var con = new AdomdConnection(ConnectionString);
            var da = new AdomdDataAdapter(Query, ConnectionString);
            da.SelectCommand = new AdomdCommand(Query, con);
            da.SelectCommand.CommandTimeout = 0;
            da.Fill(olapdt);
            for (var i = 0; i < olapdt.Columns.Count; i++)
            {
                // E.g. [Date].[Calendar Year] becomes [Date_Calendar Year], then Date_Calendar
                // Year, then Date_CalendarYear; names with no brackets only lose their spaces.
                olapdt.Columns[i].ColumnName = olapdt.Columns[i].ColumnName.Replace("].[", "_").Replace("[", "").Replace("]", "").Replace(" ", "");
            }
            return olapdt;
        }
    }
}
