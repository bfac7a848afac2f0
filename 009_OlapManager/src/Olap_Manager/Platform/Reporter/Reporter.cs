using System;
using System.Data;

namespace Olap_Manager.Platform.Reporter
{
    /// <summary>
    /// Reports the quality gate tests under ObjectKey: a line per test with its name, type,
    /// TestFailed and ResultMessage, written to the console and the log. The constructor does the
    /// whole report.
    /// </summary>
    class Reporter
    {
        private RepositoryRW RepositoryAction = new RepositoryRW();

        public Reporter(string ObjectKey)
        {
            int Key = Convert.ToInt32(ObjectKey);
            DataTable oTests = RepositoryAction.GetAllChildrenTree(Key, "Compare Tables,Check Sum,Duplicate Key,Row By Row,Referential Integrity,Column Statistics", "QualityGates Folder,QualityGates Management");
            foreach (DataRow oTest in oTests.Rows)
            {
                string TestFailed = "", ResultMessage = "";
                foreach (DataRow dr in RepositoryAction.GetObjectAttributes(Convert.ToInt32(oTest[0].ToString())).Rows)
                {
                    if (dr["ObjectAttrName"].ToString() == "TestFailed") TestFailed = dr["ObjectAttrValue"].ToString();
                    if (dr["ObjectAttrName"].ToString() == "ResultMessage") ResultMessage = dr["ObjectAttrValue"].ToString();
                }
                string Line = oTest[1] + " | " + oTest[3] + " | TestFailed = " + TestFailed + " | " + ResultMessage;
                Console.WriteLine(Line);
                RepositoryAction.AddRowToLog("QG_Reporter", "OnInformation", "Test Reported", Line, Key, 0);
            }
        }
    }
}
