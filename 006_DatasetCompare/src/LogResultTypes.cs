/*
 * Declares three result labels: last B, last A and last difference.
 */
namespace DatasetCompare
{
    public enum LogResultTypes { LastBResult, LastAResult, LastDiffResult }
}
