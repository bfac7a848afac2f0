/*
 * Plain holder of one job's keys, two free parameters, execution IDs, a processed-partition count
 * and XMLA text, with counters starting at zero and XMLA strings empty.
 */
namespace Olap_Manager
{
    class ExecuteJob
    {
        public int ObjectKey = 0;
        public string ObjectType;
        public int EnvKey;
        public string Param1;
        public string Param2;
        public long MasterExecutionID = 0;
        public long JobInstanceID = 0;
        public int ProcessedPartitions = 0;
        public string ParallelXmlaHeader = "";
        public string ParallelXmlaDetails = "";
        public string ParallelXmlaIncremental = "";


    }
}
