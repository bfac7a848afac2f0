/*
 * Turns a sequence of objects into a DataTable by reflection. The first record's runtime type
 * supplies the public properties, with one string column per property named a0, a1, a2 and so on.
 * Every record then becomes a row, with cells matched to columns by the same counter. An empty
 * sequence yields a table with no columns and no rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace DatasetCompare
{
    public static class ConvertDataTable
    {
        public delegate object[] CreateRowDelegate<T>(T t);

        public static DataTable ToADOTable<T>(this IEnumerable<T> varlist, CreateRowDelegate<T> fn)
        {
            System.Data.DataTable dtsample = new System.Data.DataTable();
            PropertyInfo[] columns = null;
            foreach (T Record in varlist)
            {

                if (columns == null)
                {
                    // Later records are read through this same property list, so they must be of
                    // the first record's type or one derived from it.
                    columns = Record.GetType().GetProperties();
                    int columnIndex = -1;
                    foreach (PropertyInfo property in columns)
                    {
                        columnIndex = columnIndex + 1;
                        dtsample.Columns.Add(new DataColumn("a" + columnIndex, Type.GetType("System.String")));
                    }
                }

                int cellIndex = -1;
                DataRow dr = dtsample.NewRow();
                foreach (PropertyInfo pinfo in columns)
                {
                    cellIndex = cellIndex + 1;
                    dr["a" + cellIndex] = pinfo.GetValue(Record, null) == null ? DBNull.Value : pinfo.GetValue(Record, null);
                }

                dtsample.Rows.Add(dr);
            }
            return dtsample;
        }
    }
}
