using Olap_Manager.Platform.QualityGates;

namespace Olap_Manager
{
    /// <summary>
    /// Runs the partition jobs under an object key for one action, then the quality gates under
    /// QualityGateKey when one is given.
    /// </summary>
    class OlapManager
    {
        public int Execute(int ObjectKey, int QualityGateKey, string ApplicationName, string ExecutionID, string JobActionType)
        {
            RepositoryRW Repository = new RepositoryRW();
            Repository.AddRowToLog("OM_Executer", "OnInformation", "OlapManager Started", JobActionType + " Application = " + ApplicationName + " ExecutionID = " + ExecutionID, ObjectKey, 0);
            MasterPartitionManagement oMaster = new MasterPartitionManagement();
            oMaster.ObjectKey = ObjectKey;
            oMaster.EnvKey = -1;
            oMaster.JobActionType = JobActionType;
            int Result = oMaster.ExecuteJob();
            if (QualityGateKey > 0)
            {
                QualityGatesJob job = new QualityGatesJob(QualityGateKey, "", "All");
            }
            return Result;
        }
    }
}
