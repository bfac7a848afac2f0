/*
 * Loads one test's settings from the repository, runs its queries and decides pass or fail from
 * the row count. Execute drives the order. LoadTest parses the stored XML into the two Datasource
 * objects and the alert rules. FillSources runs query A and, for two-dataset tests, query B. The
 * result rows are taken from A, merged with B for Row By Row. ValidateTestResult then compares the
 * row count with the alert threshold. Progress, the fail flag and an HTML result message are
 * written back to the repository under the test's key.
 */
using System;
using System.Data;
using System.Linq;

namespace Olap_Manager.Platform.QualityGates
{
    class QualityGatesTest
    {
        /// <summary>
        /// Both sides are always created; B is filled only when CompareToSecondDataset is true.
        /// </summary>
        public Datasource DatasourceA = new Datasource();
        public Datasource DatasourceB = new Datasource();

        private RepositoryRW RepositoryAction = new RepositoryRW();

        /// <summary>
        /// Holds the parsed XML settings; only the first row of its first table is read.
        /// </summary>
        private DataSet ObjectValueAttributes = new DataSet();
        private TestAlert TestAlerts = new TestAlert();
        private TestResults TestResults = new TestResults();

        private DateTime StartTime;
        /// <summary>
        /// Only LoadTest sets this flag, and only to true.
        /// </summary>
        private bool CompareToSecondDataset = false;
        private int NumberOfJoins = 0;
        /// <summary>
        /// Percentage read from QG_CS_Ratio and shown in the Check Sum message.
        /// </summary>
        private double CompareRatio = 0;
        private DataTable ObjectAttributes;


        //public class members.
        public int Key;
        public String Name;
        public String ObjectType;
        public Boolean Disabled;
        

        public void LoadTest()
        {
            // Every attribute row named value holds XML and is processed; the other rows are
            // ignored.
            ObjectAttributes = RepositoryAction.GetObjectAttributes(this.Key);
            this.TestResults.TestType = this.ObjectType;

            // Reset on each load so that a test re-enabled in the repository runs on the next
            // Execute.
            Disabled = false;
            foreach (DataRow dr in ObjectAttributes.Rows)
            {
                if (dr["ObjectAttrName"].ToString() == "value")
                {
                    //First load attributes to dataset.
                    ObjectValueAttributes.ReadXml(new System.IO.StringReader(dr["ObjectAttrValue"].ToString()));

                    //Second fill class members with dataset results.
                    try
                    {
                        //Detect if needed to compare with second dataset.
                        if (!ObjectValueAttributes.Tables[0].Columns.Contains("mycheckbox"))
                        {
                            // The absence of the mycheckbox column is what turns on the second
                            // query; the column's value is never read.
                            CompareToSecondDataset = true;
                        }

                        //Number of Joins
                        if (ObjectValueAttributes.Tables[0].Columns.Contains("QG_Number_of_Joins"))
                        {
                            // A value containing Select gives zero joins. Any other non-numeric
                            // text throws and jumps to the catch, which skips all later settings.
                            if (ObjectValueAttributes.Tables[0].Rows[0]["QG_Number_of_Joins"].ToString().IndexOf("Select") >= 0)
                            { NumberOfJoins = 0; }
                            else
                            { NumberOfJoins = Convert.ToInt32(ObjectValueAttributes.Tables[0].Rows[0]["QG_Number_of_Joins"].ToString()); }
                        }


                        //Datasource A and B
                        DatasourceA.ParentName = "A";
                        DatasourceB.ParentName = "B";
                        // Every repository write from Fill is made under this test's key.
                        DatasourceA.TestKey = DatasourceB.TestKey = this.Key;



                        //Disable test attribute
                        if (
                            ObjectValueAttributes.Tables[0].Columns.Contains("disable") 
                            && ObjectValueAttributes.Tables[0].Rows[0]["disable"].ToString() == "on"
                            )
                        {
                            // Only the exact value on disables the test.
                            Disabled = true;
                        }


                        if (ObjectValueAttributes.Tables[0].Columns.Contains("QG_ConnectionString_DatasetA"))
                        {
                            DatasourceA.ConnectionString = ObjectValueAttributes.Tables[0].Rows[0]["QG_ConnectionString_DatasetA"].ToString();
                        }

                        if (ObjectValueAttributes.Tables[0].Columns.Contains("QG_ConnectionString_DatasetB"))
                        {
                            DatasourceB.ConnectionString = ObjectValueAttributes.Tables[0].Rows[0]["QG_ConnectionString_DatasetB"].ToString();
                        } 

                        if (ObjectValueAttributes.Tables[0].Columns.Contains("QG_GeneratedQuery_DatasetA"))
                        {
                            DatasourceA.Query = ObjectValueAttributes.Tables[0].Rows[0]["QG_GeneratedQuery_DatasetA"].ToString();
                        }

                        if (ObjectValueAttributes.Tables[0].Columns.Contains("QG_GeneratedQuery_DatasetB"))
                        {
                            DatasourceB.Query = ObjectValueAttributes.Tables[0].Rows[0]["QG_GeneratedQuery_DatasetB"].ToString();
                        }

                        if (ObjectValueAttributes.Tables[0].Columns.Contains("QG_BeforeGeneratedQuery_DatasetA"))
                        {
                            DatasourceA.QueryBeforeGenerate = ObjectValueAttributes.Tables[0].Rows[0]["QG_BeforeGeneratedQuery_DatasetA"].ToString();
                        }

                        if (ObjectValueAttributes.Tables[0].Columns.Contains("QG_BeforeGeneratedQuery_DatasetB"))
                        {
                            DatasourceB.QueryBeforeGenerate = ObjectValueAttributes.Tables[0].Rows[0]["QG_BeforeGeneratedQuery_DatasetB"].ToString();
                        } 

                        if (ObjectValueAttributes.Tables[0].Columns.Contains("QG_ConnectionObjectKey_DatasetA"))
                        {
                            // An empty key becomes -1; a non-numeric key throws into the catch.
                            if (ObjectValueAttributes.Tables[0].Rows[0]["QG_ConnectionObjectKey_DatasetA"].ToString().Length ==0)
                            { DatasourceA.Key = -1; }
                            else
                            { DatasourceA.Key = Convert.ToInt32(ObjectValueAttributes.Tables[0].Rows[0]["QG_ConnectionObjectKey_DatasetA"].ToString()); }
                        }

                        if (ObjectValueAttributes.Tables[0].Columns.Contains("QG_ConnectionObjectKey_DatasetB"))
                        {
                            if (ObjectValueAttributes.Tables[0].Rows[0]["QG_ConnectionObjectKey_DatasetB"].ToString().Length ==0)
                            { DatasourceB.Key = -1; }
                            else
                            { DatasourceB.Key = Convert.ToInt32(ObjectValueAttributes.Tables[0].Rows[0]["QG_ConnectionObjectKey_DatasetB"].ToString()); }
                        }

                        if (ObjectValueAttributes.Tables[0].Columns.Contains("QG_ConnectionStringName_DatasetA"))
                        {
                            DatasourceA.Name = ObjectValueAttributes.Tables[0].Rows[0]["QG_ConnectionStringName_DatasetA"].ToString();
                        }

                        if (ObjectValueAttributes.Tables[0].Columns.Contains("QG_ConnectionStringName_DatasetB"))
                        {
                            DatasourceB.Name = ObjectValueAttributes.Tables[0].Rows[0]["QG_ConnectionStringName_DatasetB"].ToString();
                        }

                        if (ObjectValueAttributes.Tables[0].Columns.Contains("QG_TopFilter_DatasetA"))
                        {
                            // The top filter is stored on each side's result object, not on the
                            // Datasource.
                            DatasourceA.Result.TopFilter = ObjectValueAttributes.Tables[0].Rows[0]["QG_TopFilter_DatasetA"].ToString();
                        }

                        if (ObjectValueAttributes.Tables[0].Columns.Contains("QG_TopFilter_DatasetB"))
                        {
                            DatasourceB.Result.TopFilter = ObjectValueAttributes.Tables[0].Rows[0]["QG_TopFilter_DatasetB"].ToString();
                        }


                        //Alerts Section
                        if (ObjectValueAttributes.Tables[0].Columns.Contains("failWhen"))
                        {
                            TestAlerts.FailWhen = ObjectValueAttributes.Tables[0].Rows[0]["failWhen"].ToString();
                        }

                        if (ObjectValueAttributes.Tables[0].Columns.Contains("failThan"))
                        {
                            TestAlerts.FailThan = ObjectValueAttributes.Tables[0].Rows[0]["failThan"].ToString();
                        }

                        if (ObjectValueAttributes.Tables[0].Columns.Contains("OnFailure"))
                        {
                            TestAlerts.OnFailure = ObjectValueAttributes.Tables[0].Rows[0]["OnFailure"].ToString();
                        }

                        if (ObjectValueAttributes.Tables[0].Columns.Contains("QG_CS_Ratio"))
                        {
                            CompareRatio = Convert.ToDouble(ObjectValueAttributes.Tables[0].Rows[0]["QG_CS_Ratio"].ToString());
                        }


                        //Count Joins
                        string GroupJoins = "";
                        int curIndex = 0;
                        int Indexes = 0;

                        if (ObjectValueAttributes.Tables[0].Columns.Contains("groupByGridStoreCheckSumHidden"))
                        {
                            GroupJoins = ObjectValueAttributes.Tables[0].Rows[0]["groupByGridStoreCheckSumHidden"].ToString();
                            // Counts occurrences of name, including inside longer words, and
                            // overrides QG_Number_of_Joins. For example, a value with three name
                            // entries gives 3. Moving one position past each match stops the
                            // search from finding the same match again.
                            while ((curIndex = GroupJoins.IndexOf("name", curIndex)) != -1)
                            {
                                Indexes++;
                                curIndex++;
                            }
                            NumberOfJoins = Indexes;
                        }

                        //Complete Datasource providers
                        DatasourceA.CompleteProvider();
                        DatasourceB.CompleteProvider();
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and swallowed. The test still runs with whatever
                        // settings were read before the failure.
                        RepositoryAction.AddRowToLog("QG_Executer", "OnError", "LoadTestIntoGUI", ex.Message, -1, 3);
                    }

                    //For Microsoft Analysis services
                    if (DatasourceA.Provider == "MSOLAP" || DatasourceB.Provider == "MSOLAP")
                    {
                        DatasourceA.Query = DatasourceA.QueryBeforeGenerate;
                        DatasourceB.Query = DatasourceB.QueryBeforeGenerate;
                    }

                }
            }

        }

        public void FillSources()
        {
            // A is always filled, even for single-dataset tests.
            DatasourceA.Fill();
            if (CompareToSecondDataset)
            {
                DatasourceB.Fill();
            }
        }

        public void Execute()
        {
            this.StartTime = DateTime.Now;


            // A disabled test writes only this status; Test Ended and the fail flag are never
            // written for it.
            RepositoryAction.SaveObjectAttributeToRepository(Key, "Result", "Test Started");

            // Settings are reloaded on every call, so repository changes take effect on the next
            // Execute.
            this.LoadTest();

            if (!this.Disabled)
            {
                this.FillSources();

                if (this.CompareToSecondDataset)
                {
                    this.ExecuteCompare(); 
                }
                else
                {
                    // Single-dataset tests judge A's rows directly.
                    this.TestResults.Data = this.DatasourceA.Result.Data;
                    this.TestResults.NumberOfReturnRows = this.DatasourceA.Result.Data.Rows.Count;
                }

                this.ValidateTestResult();
                // Stores 1 only for a failed test; a pass and an undefined result both store 0.
                RepositoryAction.SaveObjectAttributeToRepository(Key, "TestFailed", this.TestResults.TestFailed == (int)ReturnBoolResult.True ? "1" : "0");
                RepositoryAction.SaveObjectAttributeToRepository(Key, "ResultMessage", this.TestResults.Message);

                RepositoryAction.SaveObjectAttributeToRepository(Key, "Result", "Test Ended");

            }
        }

        public void ExecuteCompare()
        {
            // Only Row By Row combines the tables. For other types, B is filled but its rows do
            // not reach the result.
            switch (this.ObjectType)
            {
                case "Row By Row": this.CompareDatatables(); break;
                default: break;
            }
            // The compared table (A, with B's rows merged in for Row By Row) is the test's result.
            this.TestResults.Data = this.DatasourceA.Result.Data;
            this.TestResults.NumberOfReturnRows = this.DatasourceA.Result.Data.Rows.Count;
        }

        private void CompareDatatables()
        {
            // Merge adds B's rows to A with matching column names; B columns missing from A are
            // dropped. ExecuteCompare then takes A as the result.
            this.DatasourceA.Result.Data.Merge(this.DatasourceB.Result.Data, false, MissingSchemaAction.Ignore);
            // Marks the merged rows as unchanged, so the table carries no pending edits.
            this.DatasourceA.Result.Data.AcceptChanges();
        }

        private void ValidateTestResult()
        {
            String AddRatioToMessage = "";

            // Check Sum tests get a default rule below: fail when more than 0 rows come back. For
            // example, one mismatching row fails the test.
            if (ObjectType == "Check Sum")
            {
                AddRatioToMessage = "The compare ratio is set to " + CompareRatio.ToString() + "%";
            }

            if (ObjectType == "Check Sum" && TestAlerts.FailThan.Length == 0)
            {
                TestAlerts.FailThan = "0";
            }

                if (ObjectType == "Check Sum" && TestAlerts.FailWhen.Length == 0)
            {
                TestAlerts.FailWhen = "Greater";
            }


            // FailThan must be an integer string. Other text makes Convert.ToInt32 throw out of
            // Execute, and because nothing catches it here, the job's loop stops before the
            // remaining tests. Example: Greater with 5 fails on 7 rows and passes on 5.
            if (this.TestAlerts.FailWhen == "Greater" &&  this.TestAlerts.FailThan.Length > 0)
            {
                if (this.TestResults.NumberOfReturnRows > Convert.ToInt32(this.TestAlerts.FailThan))
                {
                    this.TestResults.TestFailed = (int)ReturnBoolResult.True;
                    this.TestResults.TestResult = (int)ReturnBoolResult.False;
                }
                else if(this.TestResults.NumberOfReturnRows <= Convert.ToInt32(this.TestAlerts.FailThan))
                {
                    this.TestResults.TestFailed = (int)ReturnBoolResult.False;                    
                }
            }

            // Example: Lower with 1 fails on 0 rows and passes on 1 or more.
            if (this.TestAlerts.FailWhen == "Lower" && this.TestAlerts.FailThan.Length > 0)
            {
                if (this.TestResults.NumberOfReturnRows < Convert.ToInt32(this.TestAlerts.FailThan))
                {
                    this.TestResults.TestFailed = (int)ReturnBoolResult.True;
                    this.TestResults.TestResult = (int)ReturnBoolResult.False;
                }
                else if (this.TestResults.NumberOfReturnRows >= Convert.ToInt32(this.TestAlerts.FailThan))
                {
                    this.TestResults.TestFailed = (int)ReturnBoolResult.False;
                }
            }


            // Example: Equal with 0 fails exactly when no rows come back.
            if (this.TestAlerts.FailWhen == "Equal" && this.TestAlerts.FailThan.Length > 0)
            {
                if (this.TestResults.NumberOfReturnRows == Convert.ToInt32(this.TestAlerts.FailThan))
                {
                    this.TestResults.TestFailed = (int)ReturnBoolResult.True;
                    this.TestResults.TestResult = (int)ReturnBoolResult.False;
                }
                else if (this.TestResults.NumberOfReturnRows != Convert.ToInt32(this.TestAlerts.FailThan))
                {
                    this.TestResults.TestFailed = (int)ReturnBoolResult.False;
                }
            }

            // The stop flag is set only when the test failed and OnFailure is Alert and Stop.
            if (this.TestResults.TestFailed == (int)ReturnBoolResult.True && this.TestAlerts.OnFailure == "Alert and Stop")
            {
                this.TestResults.ProcessStopped = true; 
            }


            // None of the three rules changes TestFailed when FailWhen has some other value or
            // FailThan is empty, so it keeps its previous value. Empty leads to the not-defined
            // message.
            if (this.TestResults.TestFailed == (int)ReturnBoolResult.Empty)
            {
                this.TestResults.Message = "<font size=2px>Test result is not defined.</font><br><font size=1px>(Go to Alert tab for more definitions...)</font>";
            }
            else if (this.TestResults.TestFailed == (int)ReturnBoolResult.True)
            {
                // The message is HTML with font tags and is saved as the ResultMessage attribute;
                // the ratio text appears only for Check Sum.
                this.TestResults.Message = "<font size=2px>The test failed!</font><br><font size=1px>Number of return rows is " + this.TestResults.NumberOfReturnRows.ToString() 
                    + ".<br>The test defined to fail when return rows [" + this.TestAlerts.FailWhen 
                    + "] Than [" + this.TestAlerts.FailThan + "]. " + AddRatioToMessage + "(Go to Alert tab for more definitions...) </font>";
            }
            else if (this.TestResults.TestFailed == (int)ReturnBoolResult.False)
            {
                this.TestResults.Message = "<font size=2px>Test finished Successfully!</font><br><font size=1px>Number of return rows is " + this.TestResults.NumberOfReturnRows.ToString()
                    + ".<br>The test defined to fail when return rows [" + this.TestAlerts.FailWhen
                    + "] Than [" + this.TestAlerts.FailThan + "]. " + AddRatioToMessage + "(Go to Alert tab for more definitions...) </font>";
            }
        }

    }
}
