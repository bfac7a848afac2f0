/*
 * Holds one QualityGatesTest as the private state of a quality gates job.
 */
namespace DatasetCompare.QualityGates
{
    class QualityGatesJob
    {
        private QualityGatesTest QGTest;
    }
}
