namespace QualityGatesAPIs
{
    /// <summary>
    /// The strings QlikViewAPI.ExecuteAPI and its actions return.
    /// </summary>
    public static class ResultMesseges
    {
        public const string Success = "Success";
        public const string ObjectKeyFailedToParse = "ObjectKeyFailedToParse";
        public const string CallMethodFailedToParse = "CallMethodFailedToParse";
        public const string FunctionFailedToRun = "FunctionFailedToRun";
    }

    /// <summary>
    /// Log levels passed to WriteToLog.AddRowToLog; Error is the level WriteToLog gives "OnError" events.
    /// </summary>
    public static class Event_Type_Enum
    {
        public const int Error = 0;
    }
}
