/*
 * Turns Analysis Services trace events into flat EventDetails records and buffers them in an
 * EventCollection, which later writes each one to the console and to the repository log. The
 * EventDetails constructor derives a task type and a Begin, End or Current state from the event
 * class name, copies object and text fields when they are present, and builds EventKey from type,
 * subclass and object path. Events must be added before Save; Save drains the event list but
 * leaves the key list as it is.
 */
using System;
using System.Collections.Generic;
using Microsoft.AnalysisServices;

namespace Olap_Manager
{
    class EventDetails
    {
        public int ObjectKey = 0;
        public string SpID;
        public string EventKey;
        public string SessionID;
        public string Category;
        public string SubCategory;
        public string TaskType;
        public string TaskState;
        public string TaskMessage;
        public string ObjectID;
        public string ObjectName;
        public string ObjectPath;
        public string ObjectTypeName;
        public string ObjectTypeFullName;
        public string Success;
        public DateTime StartTime = DateTime.Now;
        public DateTime EndTime = DateTime.MaxValue;
        public long DurationSec = 0;
        public int NumberOfUpdates = 0;

        /// <summary>
        /// TaskType strips every Begin, End, Start and Current substring from the class name, and
        /// TaskState checks Begin, then End, then Current. For example, ProgressReportBegin gives
        /// TaskType ProgressReport and TaskState Begin. The test is IndexOf &gt; 0, so a word found
        /// at position 0 does not count.
        /// </summary>
        public EventDetails(TraceEventArgs e)
        {
            SpID = e.Spid;
            Success = e.Success.ToString();
            Category = e.EventClass.ToString();
            TaskType = e.EventClass.ToString().Replace("Begin", "").Replace("End", "").Replace("Start", "").Replace("Current", "");
            SubCategory = e.EventSubclass.ToString();
            if (e.EventClass.ToString().IndexOf("Begin") > 0) TaskState = "Begin";
            else if (e.EventClass.ToString().IndexOf("End") > 0) TaskState = "End";
            else if (e.EventClass.ToString().IndexOf("Current") > 0) TaskState = "Current";
            else TaskState = "Unknown";
            // If reading the start time throws, StartTime keeps the DateTime.Now value taken when
            // the object was built.
            try { StartTime = e.StartTime; }
            catch { }
            SessionID = e.SessionID;
            // Only End events copy an end time and duration. Other states, and End events whose
            // read throws, keep EndTime at DateTime.MaxValue and DurationSec at 0.
            if (TaskState == "End")
            {
                try
                {
                    EndTime = e.EndTime;
                    DurationSec = e.Duration;
                }
                catch
                { }
            }
            if (e.ObjectID != null) ObjectID = e.ObjectID;
            if (e.ObjectName != null) ObjectName = e.ObjectName;
            if (e.ObjectPath != null) ObjectPath = e.ObjectPath;
            if (e.ObjectType != null)
            {
                ObjectTypeName = e.ObjectType.Name;
                if (ObjectTypeName.IndexOf("group") > 0 || ObjectTypeName.IndexOf("partition") > 0 || ObjectTypeName.IndexOf("command") > 0)
                {
                    Console.WriteLine(e.Spid + "," + e.ClientProcessID + "," + e.Success);
                }
            }
            if (e.ObjectType != null) ObjectTypeFullName = e.ObjectType.FullName;
            if (e.TextData != null) TaskMessage = e.TextData;
            // A null ObjectPath leaves the key ending in a trailing dot after the subclass.
            EventKey = TaskType + "." + SubCategory + "." + ObjectPath;


        }


    }

    class EventCollection
    {
        /// <summary>
        /// oEvents and oEventsKeys are parallel lists that Add fills together. Save clears only
        /// oEvents, so oEventsKeys keeps every key added over the object's life.
        /// </summary>
        List<EventDetails> oEvents = new List<EventDetails>() { };
        List<string> oEventsKeys = new List<string>() { };
        RepositoryRW WritetoLog = new RepositoryRW();

        public void Add(EventDetails oEvent)
        {
            oEventsKeys.Add(oEvent.EventKey);
            oEvents.Add(oEvent);
        }

        public void Save()
        {
            // An empty buffer still writes one log row, with -1 where other calls pass an object
            // key.
            if (oEvents.Count == 0)
            {
                WritetoLog.AddRowToLog("OM_Executer", "Write events to log", "No events were found", "Nothing was done", -1, 0);
            }
            else
            {
                foreach (EventDetails oEvent in oEvents)
                {
                    Console.WriteLine(oEvent.StartTime + "|" + oEvent.TaskType + "|" + oEvent.Category + "|" + oEvent.TaskState + "|" + oEvent.SubCategory + "|" + oEvent.EndTime + "|" + oEvent.ObjectID + "|" + oEvent.ObjectName + "|" + oEvent.ObjectPath + "|" + oEvent.ObjectTypeName + "|" + oEvent.ObjectTypeFullName + "|" + oEvent.TaskMessage);
                    // The log row packs sub-category, end time, object fields and message into one
                    // pipe-separated string.
                    WritetoLog.AddRowToLog(oEvent.StartTime, "Process Application", oEvent.TaskType, oEvent.TaskState, oEvent.SubCategory + "|" + oEvent.EndTime + "|" + oEvent.ObjectID + "|" + oEvent.ObjectName + "|" + oEvent.ObjectPath + "|" + oEvent.ObjectTypeName + "|" + oEvent.ObjectTypeFullName + "|" + oEvent.TaskMessage, oEvent.ObjectKey, 0);
                }
            }
            oEvents.Clear();
        }


    }
}
