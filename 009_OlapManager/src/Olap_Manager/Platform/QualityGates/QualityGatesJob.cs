/*
 * Runs a batch of quality-gate tests found under one repository object. The constructor does all
 * the work: it sets the type filter from the mode, then ExecuteQGJob stamps an instance ID, Load
 * reads the child test objects into the list, and each selected test runs in list order. Tests
 * added through Add after construction are not run unless ExecuteQGJob is called again.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Olap_Manager.Platform.QualityGates
{
    class QualityGatesJob
    {
        public int ObjectKey;

        public double JobInstanceID;

        public String ObjectType = "";
        public String ExecutionMode;

        public DateTime StartTime;
        public DateTime EndTime;
        public String ExecuterName;

        /// <summary>
        /// Filled by Load and never cleared, so each ExecuteQGJob call appends another copy of the
        /// loaded tests and runs the earlier ones again too.
        /// </summary>
        private List<QualityGatesTest> oQGTests = new List<QualityGatesTest>();

        public QualityGatesJob(int oObjectKey, String oParam1, String oExecutionMode)
        {
            this.StartTime = DateTime.Now;
            this.ObjectKey = oObjectKey;
            this.ExecutionMode = oExecutionMode;

            // Only FilterByType uses the second parameter; any other mode ignores it.
            if (this.ExecutionMode == "FilterByType")
            {
                this.ObjectType = oParam1;
            }
            else
            {
                this.ObjectType = "All";
            }

            ExecuteQGJob();
            this.EndTime = DateTime.Now;
        }

        public void Add(QualityGatesTest oQGTest)
        {
            oQGTests.Add(oQGTest);
        }

        public int ExecuteQGJob()
        {
            this.StartTime = DateTime.Now;
            // A number built from yyMMddHHmmss and the three digits of the milliseconds, all from
            // one reading of the clock; e.g. 7 ms gives "007", 345 ms gives "345".
            DateTime Now = DateTime.Now;
            // The ID has at most fifteen digits, which a double holds exactly.
            this.JobInstanceID = Convert.ToInt64(
                           Now.Year.ToString().Substring(2, 2)
                         + Now.Month.ToString("00")
                         + Now.Day.ToString("00")
                         + Now.Hour.ToString("00")
                         + Now.Minute.ToString("00")
                         + Now.Second.ToString("00")
                         + Now.Millisecond.ToString("000")
                                    );

            this.Load();

            foreach (QualityGatesTest oQualityGate in oQGTests)
            {
                // Tests run only under the modes All and FilterByType; with any other mode the
                // loop executes nothing. Under FilterByType, a test runs only when its type equals
                // the requested type exactly.
                if (this.ExecutionMode == "All"
                    || this.ExecutionMode == "All"
                    || (this.ExecutionMode == "FilterByType" && this.ObjectType == oQualityGate.ObjectType)
                    )
                {
                    oQualityGate.Execute();
                }
            }

            return 1;
        }

        public void Load()
        {
                DataTable oObjects;
                RepositoryRW oRepositoryAction = new RepositoryRW();
                oObjects = oRepositoryAction.GetAllChildrenTree(this.ObjectKey,"Compare Tables,Check Sum,Duplicate Key,Row By Row,Referential Integrity,Column Statistics,QualityGates Folder,QualityGates Management", "QualityGates Folder,QualityGates Management");

                for (int i = 0; i < oObjects.Rows.Count; i++)
                {
                    QualityGatesTest oObject = new QualityGatesTest();
                    // Column 0 holds the key, column 1 the name and column 3 the object type. A
                    // non-numeric key throws and stops the load.
                    oObject.Key = Convert.ToInt32(oObjects.Rows[i][0].ToString());
                    oObject.Name = oObjects.Rows[i][1].ToString();
                    oObject.ObjectType = oObjects.Rows[i][3].ToString();

                    this.Add(oObject);
                }

        }
    }
}
