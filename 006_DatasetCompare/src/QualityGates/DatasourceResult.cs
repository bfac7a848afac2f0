/*
 * Stores one query run's output: the DataTable, start and end times, milliseconds taken, row and
 * column counts, and error state.
 */
using System;
using System.Data;

namespace DatasetCompare.QualityGates
{
    class DatasourceResult
    {
        public DateTime StartTime;
        public DateTime EndTime;
        public int TopFilter;
        public DataTable Data = new DataTable();

        public double msDuration;
        public int NumberOfRows;
        public int NumberOfColumns;
        public bool HasError;
        public string ErrorMessage;
    }
}
