/*
 * Loads the create- and process-partition jobs set up for one object and environment, then runs
 * them in turn through one shared ManagePartition worker, logging each start, end and failure.
 * ExecuteJob stamps the run with a clock-based MasterExecutionID, copies each job row and its XML
 * attributes into the worker, and dispatches on ObjectTypeName and JobActionType. Under an OlapDB
 * or Cube master type, process jobs only generate XMLA, and a single parallel run follows the
 * loop. Callers set ObjectKey, EnvKey, both parameters and JobActionType before calling.
 */
using System;
using System.Data.SqlClient;
using System.Data;

namespace Olap_Manager
{
    class MasterPartitionManagement
    {
        /// <summary>
        /// Phase is the log category for per-job errors. The outer catch overwrites it, and nothing
        /// resets it between calls.
        /// </summary>
        public string Phase;
        public int ObjectKey;
        public int EnvKey;
        public string Param1;
        public string Param2;
        /// <summary>
        /// "ProcessOnly" skips create jobs, and "CreateOnly" skips process jobs and the closing
        /// parallel run. Any other value, null included, runs both.
        /// </summary>
        public string JobActionType;
        /// <summary>
        /// Set anew on each ExecuteJob call and copied into every job's JobInfo, so all jobs of one
        /// run share it.
        /// </summary>
        public long MasterExecutionID = 0;
        /// <summary>
        /// Sum of JobInfo.ProcessedPartitions over process jobs. As a field, it carries over if
        /// ExecuteJob runs again on the same object.
        /// </summary>
        public int MasterProcessedPartitions = 0;
        /// <summary>
        /// Filled only while empty, so it keeps the first non-empty ObjectKeyType across rows and
        /// across later calls.
        /// </summary>
        public string MasterJobType = "";
        public string MasterParallelXmlaHeader = "";
        public string MasterParallelXmlaDetails = "";
        public string MasterParallelXmlaIncremental = "";
        RepositoryRW Repository = new RepositoryRW();
        /// <summary>
        /// One worker serves every row and the closing parallel run. Its JobInfo.JobInstanceID also
        /// tags log rows written before and after the loop.
        /// </summary>
        ManagePartition oPartitionJob = new ManagePartition();
        DataTable ParitionJobs = new DataTable();

        public void ExecuteByThread()
        {
        }

        /// <summary>
        /// Returns 1 when no jobs load or an exception escapes the per-row handling. Otherwise it
        /// returns the sum of each job's result, plus 1 per failed row, plus the closing parallel
        /// run's result; it is 0 only when all of these are 0.
        /// </summary>
        public int ExecuteJob()
        {
            String strMonth, strDay, strHour, strMinute, strSecond, strMilliSecond;
            DateTime Now = DateTime.Now;
            // Each part is zero-padded by prepending zeros and keeping the right-hand digits.
            // Month 3 gives "03" and stays "03", month 12 gives "012" and becomes "12", and 45 ms
            // gives "000045" and becomes "0045". Two year digits plus six two-digit parts plus
            // four millisecond digits make a 16-digit number, which fits in a long.
            strMonth = "0" + Now.Month.ToString(); strMonth = strMonth.Substring(strMonth.Length - 2, 2);
            strDay = "0" + Now.Day.ToString(); strDay = strDay.Substring(strDay.Length - 2, 2);
            strHour = "0" + Now.Hour.ToString(); strHour = strHour.Substring(strHour.Length - 2, 2);
            strMinute = "0" + Now.Minute.ToString(); strMinute = strMinute.Substring(strMinute.Length - 2, 2);
            strSecond = "0" + Now.Second.ToString(); strSecond = strSecond.Substring(strSecond.Length - 2, 2);
            strMilliSecond = "0000" + Now.Millisecond.ToString(); strMilliSecond = strMilliSecond.Substring(strMilliSecond.Length - 4, 4);
            // All fields come from the one reading of the clock in Now.
            MasterExecutionID = Convert.ToInt64(Now.Year.ToString().Substring(2, 2) + strMonth + strDay + strHour + strMinute + strSecond + strMilliSecond);
            try
            {
                int ReturnValue = 0;
                // Null parameters become empty strings, so both the log text and the repository
                // query receive a string.
                if (Param1 == null) { Param1 = ""; }
                if (Param2 == null) { Param2 = ""; }
                Repository.AddRowToLog("OM_Executer", "OnInformation", "ExecuterStarted", "EnvKey = " + EnvKey.ToString() + " {External_P1} = " + Param1 + " {External_P2} = " + Param2, this.ObjectKey, oPartitionJob.JobInfo.JobInstanceID);
                ParitionJobs = Repository.GetOlapCreatePartitionJobs(this.ObjectKey, this.EnvKey, Param1, Param2);
                // A null table and an empty table both count as no jobs, return 1 and leave the
                // worker untouched.
                if (ParitionJobs == null)
                {
                    Repository.AddRowToLog("OM_Executer", "OnWarning", "ExecuterEnded", "Jobs were not found", this.ObjectKey, oPartitionJob.JobInfo.JobInstanceID);
                    return 1; //fatal error
                }
                else
                {
                    if (ParitionJobs.Rows.Count == 0)
                    {
                        Repository.AddRowToLog("OM_Executer", "OnWarning", "ExecuterEnded", "Jobs were not found", this.ObjectKey, oPartitionJob.JobInfo.JobInstanceID);
                        return 1; //fatal error
                    }
                    else
                    {
                        Repository.AddRowToLog("OM_Executer", "OnInformation", "Jobs Founded", "Number of job(s):" + ParitionJobs.Rows.Count.ToString(), this.ObjectKey, oPartitionJob.JobInfo.JobInstanceID);
                        // One oPartitionJob instance is reused for every row; each field below,
                        // the XMLA attributes too, is set again from this row.
                        foreach (DataRow Job in ParitionJobs.Rows)
                        {
                            try
                            {
                                // A fresh stamp is taken per row, in the same format as
                                // MasterExecutionID, to serve as this job's instance ID; it is kept
                                // above the previous row's ID, so rows within one millisecond differ.
                                Now = DateTime.Now;
                                strMonth = "0" + Now.Month.ToString(); strMonth = strMonth.Substring(strMonth.Length - 2, 2);
                                strDay = "0" + Now.Day.ToString(); strDay = strDay.Substring(strDay.Length - 2, 2);
                                strHour = "0" + Now.Hour.ToString(); strHour = strHour.Substring(strHour.Length - 2, 2);
                                strMinute = "0" + Now.Minute.ToString(); strMinute = strMinute.Substring(strMinute.Length - 2, 2);
                                strSecond = "0" + Now.Second.ToString(); strSecond = strSecond.Substring(strSecond.Length - 2, 2);
                                strMilliSecond = "0000" + Now.Millisecond.ToString(); strMilliSecond = strMilliSecond.Substring(strMilliSecond.Length - 4, 4);

                                // Only a result with an ObjectKeyType column can set the master
                                // type. Without that column MasterJobType stays empty, and every
                                // process job runs on its own with "Process".
                                if (MasterJobType.Length == 0 && ParitionJobs.Columns.Contains("ObjectKeyType"))
                                {
                                    MasterJobType = Job["ObjectKeyType"].ToString();
                                }

                                oPartitionJob.JobInfo.JobInstanceID = Math.Max(Convert.ToInt64(Now.Year.ToString().Substring(2, 2) + strMonth + strDay + strHour + strMinute + strSecond + strMilliSecond), oPartitionJob.JobInfo.JobInstanceID + 1);
                                oPartitionJob.JobInfo.MasterExecutionID = this.MasterExecutionID;
                                oPartitionJob.ObjectKey = Convert.ToInt32(Job["ObjectKey"].ToString());
                                oPartitionJob.JobInfo.ObjectType = Job["ObjectTypeName"].ToString();
                                Repository.AddRowToLog("OM_Executer", "OnInformation", oPartitionJob.JobInfo.ObjectType + " Task Started", "Task Started", oPartitionJob.ObjectKey, oPartitionJob.JobInfo.JobInstanceID);
                                // JobInfo.ObjectKey takes the master's key while
                                // oPartitionJob.ObjectKey keeps the row's key. Task Started and
                                // Task Ended rows log the row key; error rows log the master key.
                                oPartitionJob.JobInfo.ObjectKey = this.ObjectKey;
                                oPartitionJob.JobInfo.EnvKey = this.EnvKey;
                                oPartitionJob.JobInfo.Param1 = Param1;
                                oPartitionJob.JobInfo.Param2 = Param2;
                                oPartitionJob.PartitionPrefix = (Job["PartitionPrefix"].ToString());
                                oPartitionJob.PartitionSourceQueryTemplate = (Job["PartitionSourceQueryTemplate"].ToString());
                                oPartitionJob.ParametersDataSource = Convert.ToInt32(Job["ParametersDataSource"].ToString());
                                oPartitionJob.oMyPartition.DatabaseName = (Job["DatabaseName"].ToString());
                                oPartitionJob.oMyPartition.CubeName = (Job["CubeName"].ToString());
                                oPartitionJob.oMyPartition.MeasureGroupName = (Job["MeasureGroupName"].ToString());
                                oPartitionJob.oMyPartition.SourceMolapPartition = (Job["SourceMolapPartition"].ToString());
                                oPartitionJob.oMyPartition.AggregationDesignID = (Job["AggregationDesignID"].ToString());
                                oPartitionJob.oMyPartition.StorageLocation = Job["StorageLocation"].ToString();
                                oPartitionJob.oMyPartition.Slice = Job["Slice"].ToString();
                                oPartitionJob.oMyPartition.DataSourceID = (Job["DataSourceID"].ToString());
                                oPartitionJob.oMyPartition.IncrementalDataSourceID = (Job["IncrementalDataSourceID"].ToString());
                                oPartitionJob.oMyPartition.DataSourceID = (Job["DataSourceID"].ToString());
                                // Convert.ToBoolean accepts only True or False text, in any case.
                                // A DBNull cell turns into "" and throws, which sends the row to
                                // the per-row catch and adds 1; blank numeric cells behave the
                                // same way.
                                oPartitionJob.JobEnabled = Convert.ToBoolean(Job["JobEnabled"].ToString());
                                oPartitionJob.ClearPartitions = Convert.ToBoolean(Job["ClearPartitions"].ToString());
                                oPartitionJob.AllowOverwrite = Convert.ToBoolean(Job["AllowOverwrite"].ToString());
                                oPartitionJob.ProcessPartitions = Convert.ToBoolean(Job["ProcessPartitions"].ToString());
                                oPartitionJob.dropPartitions = Convert.ToBoolean(Job["dropPartitions"].ToString());
                                oPartitionJob.IncrementalProcess = Convert.ToBoolean(Job["IncrementalProcess"].ToString());
                                oPartitionJob.OlapDatasourceKey = Convert.ToInt32(Job["OlapDatasourceKey"].ToString());
                                // Runs after OlapDatasourceKey and JobInfo.EnvKey are set, since
                                // the lookup is keyed by both.
                                oPartitionJob.OlapConnection = Repository.GetConnectionSettings(oPartitionJob.OlapDatasourceKey, oPartitionJob.JobInfo.EnvKey);
                                System.Data.DataSet ds = new DataSet();
                                // A parse error from ReadXml is thrown outside the inner try, so
                                // it fails the whole row rather than only logging a warning.
                                ds.ReadXml(new System.IO.StringReader(Job["ObjectAttrValue"].ToString()));
                                // If the attribute XML lacks a table or row, only a warning is
                                // logged and the job goes on with these attributes empty.
                                oPartitionJob.XmlaHeader = oPartitionJob.XmlaDetails = oPartitionJob.IncrementalXmlaDetails = oPartitionJob.Parameters = "";
                                // IncrementalQuery stays null, not empty, when the XML has no
                                // IncrementalQuery column.
                                oPartitionJob.oMyPartition.IncrementalQuery = null;
                                try
                                {
                                    // Only the first row of the first table is read, and each
                                    // attribute column is optional.
                                    if (ds.Tables[0].Columns.Contains("XmlaHeader"))
                                    {
                                        oPartitionJob.XmlaHeader = ds.Tables[0].Rows[0]["XmlaHeader"].ToString();
                                    }
                                    if (ds.Tables[0].Columns.Contains("XmlaDetails"))
                                    {
                                        oPartitionJob.XmlaDetails = ds.Tables[0].Rows[0]["XmlaDetails"].ToString();
                                    }
                                    if (ds.Tables[0].Columns.Contains("IncrementalXmlaDetails"))
                                    {
                                        oPartitionJob.IncrementalXmlaDetails = ds.Tables[0].Rows[0]["IncrementalXmlaDetails"].ToString();
                                    }
                                    if (ds.Tables[0].Columns.Contains("IncrementalQuery"))
                                    {
                                        oPartitionJob.oMyPartition.IncrementalQuery = ds.Tables[0].Rows[0]["IncrementalQuery"].ToString();
                                    }
                                    if (ds.Tables[0].Columns.Contains("ParametersQuery"))
                                    {
                                        oPartitionJob.Parameters = ds.Tables[0].Rows[0]["ParametersQuery"].ToString();
                                    }
                                }
                                catch (Exception Ex)
                                {
                                    Repository.AddRowToLog("OM_Executer", "OnWarning", "ExecuterEnded", "Err:" + Ex.Message, this.ObjectKey, oPartitionJob.JobInfo.JobInstanceID);
                                }
                                // Runs after every row and attribute field is filled, because it
                                // is handed the whole worker.
                                oPartitionJob.ParametersTable = Repository.GetPartitionsList(oPartitionJob);
                                // A Create Partitions row runs unless JobActionType is
                                // ProcessOnly. A Process Partitions row runs unless JobActionType
                                // is CreateOnly or the row sets dropPartitions. Rows of any other
                                // type, or rows skipped by these tests, do nothing here but are
                                // still logged as ended.
                                if (oPartitionJob.JobInfo.ObjectType == "Create Partitions" && JobActionType!="ProcessOnly")
                                {
                                    ReturnValue = ReturnValue + oPartitionJob.ExecuteCreatePartitions();
                                }
                                else if (oPartitionJob.JobInfo.ObjectType == "Process Partitions" && JobActionType != "CreateOnly" && !oPartitionJob.dropPartitions)
                                {
                                    // Under an OlapDB or Cube master, the job only generates XMLA.
                                    // After each such job the master strings are replaced by
                                    // JobInfo's current ones, so they hold whatever the latest
                                    // Generate run left there.
                                    if (MasterJobType == "OlapDB" || MasterJobType == "Cube")
                                    {
                                        ReturnValue = ReturnValue + oPartitionJob.ExecuteProcessPartitions("Generate");
                                        MasterParallelXmlaDetails = oPartitionJob.JobInfo.ParallelXmlaDetails;
                                        MasterParallelXmlaIncremental = oPartitionJob.JobInfo.ParallelXmlaIncremental;
                                    }
                                    else
                                    {
                                        ReturnValue = ReturnValue + oPartitionJob.ExecuteProcessPartitions("Process");
                                    }
                                    // Counted for both Generate and Process runs.
                                    MasterProcessedPartitions = MasterProcessedPartitions + oPartitionJob.JobInfo.ProcessedPartitions;
                                }
                                Repository.AddRowToLog("OM_Executer", "OnInformation", oPartitionJob.JobInfo.ObjectType + "Task Ended", "Task ended successfully", oPartitionJob.ObjectKey, oPartitionJob.JobInfo.JobInstanceID);
                            }
                            catch (Exception Ex)
                            {
                                // A failing job is logged under the current Phase, counted in
                                // ReturnValue, and the loop moves on.
                                Repository.AddRowToLog("OM_Executer", "OnError", Phase, Ex.Message, this.ObjectKey, oPartitionJob.JobInfo.JobInstanceID);
                                ReturnValue = ReturnValue + 1;

                            }
                        }
                        // The closing run reuses the worker as the last row left it. Only the XMLA
                        // command, the details, the incremental details and the processed count
                        // are replaced, so the connection, flags and names still come from that
                        // last row.
                        if (MasterJobType == "OlapDB" || MasterJobType == "Cube")
                        {
                            if (JobActionType != "CreateOnly")
                            {
                                oPartitionJob.XmlaCommand = MasterParallelXmlaDetails;
                                oPartitionJob.XmlaDetails = MasterParallelXmlaDetails;
                                oPartitionJob.IncrementalXmlaDetails = MasterParallelXmlaIncremental;
                                oPartitionJob.JobInfo.ProcessedPartitions = MasterProcessedPartitions;
                                ReturnValue = ReturnValue + oPartitionJob.ExecuteProcessPartitions("ParallelProcess");
                            }
                        }
                        Repository.AddRowToLog("OM_Executer", "OnInformation", "Job Ended", ParitionJobs.Rows.Count.ToString() + " jobs run successfully", this.ObjectKey, oPartitionJob.JobInfo.JobInstanceID);
                        return ReturnValue;
                    }

                }
            }
            catch (Exception Ex)
            {
                // Reached for exceptions outside the per-row try, such as a failed job load or a
                // failed closing parallel run.
                Phase = "Catch GetOlapCreatePartitionJobs";
                Repository.AddRowToLog("OM_Executer", "OnError", Phase, Ex.Message, this.ObjectKey, oPartitionJob.JobInfo.JobInstanceID);
                return 1; //fatal error
            }
        }


    }
}
