/*
 * Holds the outcome of reading from a data source: the returned table, timing, size counts, a
 * filter string and any error text.
 */
namespace Olap_Manager.Platform.QualityGates
{
    using Olap_Manager;
    using System;
    using System.Data;

    internal class DatasourceResult
    {
        public DataTable Data = new DataTable();
        public DateTime StartTime;
        public DateTime EndTime;
        public string TopFilter;
        public double msDuration;
        public int NumberOfRows;
        public int NumberOfColumns;
        public bool HasError;
        public string ErrorMessage;
    }
}
