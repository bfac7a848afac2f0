/*
 * Creates, overwrites, removes and processes partitions of one Analysis Services measure group,
 * one partition per row of ParametersTable. ExecuteCreatePartitions clones new partitions from a
 * source partition, binds each to its filled query and slice, and sends all changes in one Update.
 * ExecuteProcessPartitions builds a per-partition XMLA command from the templates and either
 * appends it to JobInfo ("Generate"), runs it at once ("Process"), or runs this object's stored
 * detail strings ("ParallelProcess"). Both methods log to the repository, return 0 or 1 rather
 * than throw, and disconnect the server in finally.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.AnalysisServices;

namespace Olap_Manager
{
    /// <summary>
    /// One partition job (a "Create Partitions" or "Process Partitions" object) of a measure
    /// group. ParametersTable holds a row per partition: the partition is named PartitionPrefix
    /// plus the row's values, and "{column}" in the query, slice and XMLA templates takes the
    /// row's value of that column ({External_P1} and {External_P2} the run's parameters).
    /// </summary>
    class ManagePartition
    {
        /// <summary>
        /// Carries the run's ids, Param1 and Param2, the ProcessedPartitions count and the parallel
        /// XMLA strings that "Generate" calls append to.
        /// </summary>
        public ExecuteJob JobInfo = new ExecuteJob();
        /// <summary>
        /// Holds the measure group's names and templates; FindMeasureGroup fills its IDs and oMG,
        /// and Name and Query are overwritten for each row.
        /// </summary>
        public MyPartition oMyPartition = new MyPartition();
        public int ObjectKey;
        public string PartitionPrefix;
        public string PartitionSourceQueryTemplate;
        public int ParametersDataSource;
        public bool JobEnabled;
        public bool ClearPartitions;
        public bool AllowOverwrite;
        public bool ProcessPartitions;
        public bool dropPartitions;
        public bool IncrementalProcess;
        public int OlapDatasourceKey;
        public string OlapConnection;
        /// <summary>
        /// XmlaHeader is the batch, with "{XmlaDetails}" where the per-partition commands go;
        /// XmlaDetails and IncrementalXmlaDetails are a partition's command, with {DatabaseID},
        /// {CubeID}, {MeasureGroupID} and {PartitionID} beside the row's columns, and the
        /// incremental one also {IncrementalQuery} and {IncrementalDataSourceID}.
        /// </summary>
        public string XmlaHeader = "";
        public string XmlaDetails = "";
        public string IncrementalXmlaDetails = "";
        /// <summary>
        /// Set only when a batch is built, and kept as the last batch run.
        /// </summary>
        public string XmlaCommand = "";
        public string Parameters = "";
        /// <summary>
        /// Each row is one partition; its column names are the placeholders FillTemplate replaces.
        /// </summary>
        public DataTable ParametersTable = new DataTable();
        private RepositoryRW Repository = new RepositoryRW();
        /// <summary>
        /// Collects the server trace events while a batch runs and is saved after it.
        /// </summary>
        private EventCollection Events = new EventCollection();

        /// <summary>
        /// The SQL texts come from the repository HTML-encoded; decode them before they are run.
        /// </summary>
        public void ReplaceSpecialCharacters()
        {
            Parameters = System.Net.WebUtility.HtmlDecode(Parameters);
            PartitionSourceQueryTemplate = System.Net.WebUtility.HtmlDecode(PartitionSourceQueryTemplate);
            oMyPartition.IncrementalQuery = System.Net.WebUtility.HtmlDecode(oMyPartition.IncrementalQuery);
        }

        /// <summary>
        /// Column placeholders are replaced first, then the external ones. Example: column Year =
        /// 2020 turns "WHERE y = {Year}" into "WHERE y = 2020". A placeholder with no matching
        /// column stays in the text as written.
        /// </summary>
        private string FillTemplate(string Template, DataRow Row)
        {
            foreach (DataColumn Column in Row.Table.Columns)
            {
                Template = Template.Replace("{" + Column.ColumnName + "}", Row[Column].ToString());
            }
            return Template.Replace("{External_P1}", JobInfo.Param1).Replace("{External_P2}", JobInfo.Param2);
        }

        /// <summary>
        /// Example: prefix "Sales_" and row (2020, 3) give "Sales_2020_3". Create and Process both
        /// find partitions by this name, so they must see the same columns in the same order.
        /// </summary>
        private string PartitionName(DataRow Row)
        {
            return PartitionPrefix + string.Join("_", Row.ItemArray);
        }

        /// <summary>
        /// FindByName gives null for an unknown name, so the next member access throws and the
        /// caller's catch logs the failure.
        /// </summary>
        private void FindMeasureGroup(Server oServer)
        {
            oServer.Connect(OlapConnection);
            Database oDatabase = oServer.Databases.FindByName(oMyPartition.DatabaseName);
            Cube oCube = oDatabase.Cubes.FindByName(oMyPartition.CubeName);
            oMyPartition.oMG = oCube.MeasureGroups.FindByName(oMyPartition.MeasureGroupName);
            oMyPartition.DatabaseID = oDatabase.ID;
            oMyPartition.CubeID = oCube.ID;
            oMyPartition.MeasureGroupID = oMyPartition.oMG.ID;
        }

        /// <summary>
        /// Start and end are both stamped with the current time.
        /// </summary>
        private void AddProcessTask(string EventStatus, string Generator, string GeneratedXMLA, int Partitions)
        {
            Repository.AddRowToProcessTasks(JobInfo.MasterExecutionID, JobInfo.JobInstanceID, ObjectKey.ToString(), EventStatus, DateTime.Now, DateTime.Now, OlapConnection, oMyPartition.DatabaseID, oMyPartition.DatabaseName, oMyPartition.CubeID, oMyPartition.CubeName, oMyPartition.MeasureGroupID, oMyPartition.MeasureGroupName, JobInfo.ObjectType, Generator, "", GeneratedXMLA, Partitions);
        }

        /// <summary>
        /// Makes a partition per ParametersTable row in the measure group, after
        /// SourceMolapPartition. An existing one is overwritten with AllowOverwrite, else ignored;
        /// ClearPartitions removes the prefixed partitions that the list no longer has. Returns 0
        /// when done, 1 when the run failed.
        /// </summary>
        public int ExecuteCreatePartitions()
        {
            if (!JobEnabled)
            {
                Repository.AddRowToLog("OM_Executer", "OnWarning", "Create Partitions", "The job is disabled", ObjectKey, JobInfo.JobInstanceID);
                return 0;
            }
            // Declared outside the try so a failed run still reports how far it got.
            int NewPartitions = 0, IgnoredPartitions = 0, OverwrittenPartitions = 0;
            Server oServer = new Server();
            try
            {
                FindMeasureGroup(oServer);
                AddProcessTask("Create Started", "Create Partitions", "", 0);
                // Needed only for new partitions; if the source is not found, Clone throws on the
                // first new one.
                Partition oSource = oMyPartition.oMG.Partitions.FindByName(oMyPartition.SourceMolapPartition);
                List<string> Names = new List<string>();
                foreach (DataRow Row in ParametersTable.Rows)
                {
                    oMyPartition.Name = PartitionName(Row);
                    oMyPartition.Query = FillTemplate(PartitionSourceQueryTemplate, Row);
                    // Ignored names are added too, so ClearPartitions keeps partitions that were
                    // skipped.
                    Names.Add(oMyPartition.Name);
                    Partition oPartition = oMyPartition.oMG.Partitions.FindByName(oMyPartition.Name);
                    if (oPartition != null && !AllowOverwrite)
                    {
                        IgnoredPartitions++;
                        continue;
                    }
                    if (oPartition != null)
                    {
                        OverwrittenPartitions++;
                    }
                    else
                    {
                        NewPartitions++;
                        // The clone carries the source partition's settings; its name also becomes
                        // its ID.
                        oPartition = oSource.Clone();
                        oPartition.ID = oMyPartition.Name;
                        oPartition.Name = oMyPartition.Name;
                        oMyPartition.oMG.Partitions.Add(oPartition);
                    }
                    // Existing partitions that are overwritten get the new binding and slice as
                    // well.
                    oPartition.Source = new QueryBinding(oMyPartition.DataSourceID, oMyPartition.Query);
                    oPartition.Slice = FillTemplate(oMyPartition.Slice, Row);
                    // An empty storage location or aggregation design keeps the cloned or existing
                    // value.
                    if (oMyPartition.StorageLocation.Length > 0) oPartition.StorageLocation = FillTemplate(oMyPartition.StorageLocation, Row);
                    if (oMyPartition.AggregationDesignID.Length > 0) oPartition.AggregationDesignID = oMyPartition.AggregationDesignID;
                }
                if (ClearPartitions)
                {
                    // Iterates a copied list, since removing from the collection while enumerating
                    // it would break the loop.
                    foreach (Partition oPartition in oMyPartition.oMG.Partitions.Cast<Partition>().ToList())
                    {
                        // Any partition whose name starts with the prefix counts, except the
                        // source partition, which is kept even when it matches.
                        if (oPartition.Name.StartsWith(PartitionPrefix) && !Names.Contains(oPartition.Name) && oPartition.Name != oMyPartition.SourceMolapPartition)
                        {
                            oMyPartition.oMG.Partitions.Remove(oPartition);
                        }
                    }
                }
                // Nothing reaches the server before this call; a failure earlier in the loop sends
                // none of the local changes.
                oMyPartition.oMG.Update(UpdateOptions.ExpandFull);
                Repository.UpdateNewTask("Create Ended", JobInfo, "Succeeded", "Partitions were created", NewPartitions, IgnoredPartitions, OverwrittenPartitions, ParametersTable.Rows.Count);
                return 0;
            }
            catch (Exception Ex)
            {
                Repository.AddRowToLog("OM_Executer", "OnError", "ExecuteCreatePartitions", Ex.Message, ObjectKey, JobInfo.JobInstanceID);
                Repository.UpdateNewTask("Create Failed", JobInfo, "Failed", Ex.Message, NewPartitions, IgnoredPartitions, OverwrittenPartitions, ParametersTable.Rows.Count);
                return 1;
            }
            finally
            {
                // Runs on every path, including the early returns inside the try.
                if (oServer.Connected) oServer.Disconnect();
            }
        }

        /// <summary>
        /// "Generate" adds the partitions' XMLA to JobInfo's parallel strings, "Process" runs this
        /// job's batch and "ParallelProcess" runs the collected XmlaDetails and
        /// IncrementalXmlaDetails in one batch. Returns 0 when done, 1 when the run failed.
        /// </summary>
        public int ExecuteProcessPartitions(string Mode)
        {
            // "ParallelProcess" ignores JobEnabled and runs the collected commands.
            if (!JobEnabled && Mode != "ParallelProcess")
            {
                Repository.AddRowToLog("OM_Executer", "OnWarning", "Process Partitions", "The job is disabled", ObjectKey, JobInfo.JobInstanceID);
                return 0;
            }
            Server oServer = new Server();
            try
            {
                // Only "ParallelProcess" uses these stored strings; the other modes rebuild them
                // below.
                string Details = XmlaDetails, Incremental = IncrementalXmlaDetails;
                if (Mode == "ParallelProcess")
                {
                    // No measure group lookup is done here, so oMyPartition's IDs are not
                    // refreshed, and ProcessedPartitions keeps the value it already has.
                    oServer.Connect(OlapConnection);
                }
                else
                {
                    FindMeasureGroup(oServer);
                    Details = "";
                    Incremental = "";
                    // Reset so the count covers only the partitions of this call.
                    JobInfo.ProcessedPartitions = 0;
                    foreach (DataRow Row in ParametersTable.Rows)
                    {
                        string Name = PartitionName(Row);
                        Partition oPartition = oMyPartition.oMG.Partitions.FindByName(Name);
                        if (oPartition == null)
                        {
                            Repository.AddRowToLog("OM_Executer", "OnWarning", "Process Partitions", "Partition " + Name + " was not found", ObjectKey, JobInfo.JobInstanceID);
                            continue;
                        }
                        // Row columns are filled before the ID placeholders, so a column named
                        // DatabaseID, CubeID, MeasureGroupID or PartitionID takes their place.
                        string Xmla = FillTemplate(IncrementalProcess ? IncrementalXmlaDetails : XmlaDetails, Row).Replace("{DatabaseID}", oMyPartition.DatabaseID).Replace("{CubeID}", oMyPartition.CubeID).Replace("{MeasureGroupID}", oMyPartition.MeasureGroupID).Replace("{PartitionID}", oPartition.ID);
                        if (IncrementalProcess)
                        {
                            // The filled incremental query is XML-escaped so characters such as <
                            // and & do not break the XMLA; "a < b" becomes "a &lt; b".
                            Incremental += Xmla.Replace("{IncrementalQuery}", System.Security.SecurityElement.Escape(FillTemplate(oMyPartition.IncrementalQuery, Row))).Replace("{IncrementalDataSourceID}", oMyPartition.IncrementalDataSourceID);
                        }
                        else
                        {
                            Details += Xmla;
                        }
                        JobInfo.ProcessedPartitions++;
                    }
                    // Fragments are appended, so several jobs can collect theirs into JobInfo
                    // before one "ParallelProcess" call; the connection opened by FindMeasureGroup
                    // is closed in finally.
                    if (Mode == "Generate")
                    {
                        JobInfo.ParallelXmlaDetails += Details;
                        JobInfo.ParallelXmlaIncremental += Incremental;
                        return 0;
                    }
                }
                // When no partition was found, nothing is sent and the run still returns 0.
                if (Details.Length + Incremental.Length == 0)
                {
                    Repository.AddRowToLog("OM_Executer", "OnInformation", "Process Partitions", "No partitions to process", ObjectKey, JobInfo.JobInstanceID);
                    return 0;
                }
                // Full-process commands come before the incremental ones in the batch.
                XmlaCommand = XmlaHeader.Replace("{XmlaDetails}", Details + Incremental);
                AddProcessTask("Process Started", "Process Partitions", XmlaCommand, JobInfo.ProcessedPartitions);
                Repository.UpdateProcessTask("Process Started", JobInfo, "Processing", Mode);
                // A new handler is added on each call; every event is tagged with this job's
                // ObjectKey.
                oServer.SessionTrace.OnEvent += (sender, e) => Events.Add(new EventDetails(e) { ObjectKey = ObjectKey });
                oServer.SessionTrace.Start();
                // Errors in the batch come back as result messages, not exceptions, so the trace
                // is stopped and the events saved first.
                XmlaResultCollection Results = oServer.Execute(XmlaCommand);
                oServer.SessionTrace.Stop();
                Events.Save();
                // Joins the descriptions of every error message in all results with spaces;
                // throwing them sends the run to the catch, which logs it and marks the task
                // Failed.
                string Errors = string.Join(" ", Results.Cast<XmlaResult>().SelectMany(r => r.Messages.Cast<XmlaMessage>()).OfType<XmlaError>().Select(m => m.Description));
                if (Errors.Length > 0)
                {
                    throw new Exception(Errors);
                }
                Repository.UpdateProcessTask("Process Ended", JobInfo, "Succeeded", JobInfo.ProcessedPartitions.ToString() + " partitions processed");
                return 0;
            }
            catch (Exception Ex)
            {
                Repository.AddRowToLog("OM_Executer", "OnError", "ExecuteProcessPartitions", Ex.Message, ObjectKey, JobInfo.JobInstanceID);
                Repository.UpdateProcessTask("Process Failed", JobInfo, "Failed", Ex.Message);
                return 1;
            }
            finally
            {
                if (oServer.Connected) oServer.Disconnect();
            }
        }
    }
}
