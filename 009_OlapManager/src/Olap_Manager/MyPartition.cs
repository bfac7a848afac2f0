/*
 * Holds the names, IDs, source and incremental queries, data sources, aggregation design, storage
 * location and slice of one partition, plus an Analysis Services MeasureGroup in oMG. ExecuteJob
 * in MasterPartitionManagement fills most of these text fields from each job row.
 */
using Microsoft.AnalysisServices;

namespace Olap_Manager
{
    class MyPartition
    {
        public string Name;
        public string Query;
        public string DataSourceID;
        public string DatabaseName ;
        public string DatabaseID ;
        public string CubeName ;
        public string CubeID ;
        public string MeasureGroupName ;
        public string MeasureGroupID ;
        public string SourceMolapPartition;
        public string IncrementalQuery;
        public string IncrementalDataSourceID ;
        public string AggregationDesignID;
        public string StorageLocation;
        public string Slice;
        public MeasureGroup oMG;


    }


}
