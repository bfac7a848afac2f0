/*
 * Holds a test's outcome, including failure and stop flags, result codes, a message, a returned
 * row count and data.
 */
namespace Olap_Manager.Platform.QualityGates
{
    using Olap_Manager;
    using System.Data;

    internal class TestResults
    {
        public int TestFailed;
        public bool ProcessStopped;
        public string Result;
        public string TestType;
        public int TestResult;
        public string Message;
        public int NumberOfReturnRows;
        public DataTable Data = new DataTable();
    }
}
