/*
 * Turns delimited text into a DataSet with one table named by the caller. The first line gives the
 * column names and each later non-empty line becomes a row. A row that fails to load is logged and
 * skipped, so one bad line does not stop the rest.
 */
using System;
using System.Linq;
using System.Data;

namespace QlikControl9
{
    public class StringToDataSet
    {
        public StringToDataSet()
        {
        }

        public static DataSet Convert(string str, string TableName, string delimiter)
        {
            var wtl = new WriteToLog();
            DataSet aDataSet = new DataSet();
            System.IO.StringReader aStringReader = new System.IO.StringReader(str);

            // Each character of the delimiter is its own separator, so ",;" splits on either.
            string[] columns = (aStringReader.ReadLine() ?? "").Split(delimiter.ToCharArray());
            aDataSet.Tables.Add(TableName);
            foreach (string column in columns)
            {
                bool added = false;
                string suffix = "";
                int suffixCounter = 0;
                // Duplicate headers get a numeric suffix: "A", "A", "A" become A, A_1, A_2. The
                // check runs after '#', quote and '&' are removed, so "A#" also collides with "A".
                while (!added)
                {
                    string colName = column + suffix;
                    colName = colName.Replace("#", "");
                    colName = colName.Replace("'", "");
                    colName = colName.Replace("&", "");
                    if (!aDataSet.Tables[TableName].Columns.Contains(colName))
                    {
                        aDataSet.Tables[TableName].Columns.Add(colName);
                        added = true;
                    }
                    else
                    {
                        suffixCounter++;
                        suffix = "_" + suffixCounter.ToString();
                    }
                }
            }

            string sAllRows = aStringReader.ReadToEnd();
            // Splitting on both '\r' and '\n' with empty entries removed handles CRLF and LF and
            // drops blank lines. This means rowNum counts data rows, not source lines.
            string[] sRows = sAllRows.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            int rowNum = 0;
            foreach (string sRow in sRows)
            {
                try
                {
                    rowNum += 1;
                    // Empty fields are kept so later values stay in their columns; a row with more
                    // values than columns throws and is logged below.
                    string[] itemArray = sRow.Split(delimiter.ToCharArray());
                    aDataSet.Tables[TableName].Rows.Add(itemArray);
                }
                catch (Exception e)
                {
                    wtl.AddRowToLog("QlikView API", "OnError", "Load table " + TableName, "Row number " + rowNum.ToString() + " failed to load. error:" + e.Message, -1, 3);
                }
            }
            return aDataSet;
        }
    }
}
