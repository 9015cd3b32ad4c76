/*
 * Query metrics: average and total CPU, duration and logical reads, plus execution count, numbered
 * 0 to 6.
 */
namespace EvraTor.Monitoring.Performance
{
    internal enum PerfQueryMetric
    {
        AvgCpu          = 0,
        TotalCpu        = 1,
        AvgDuration     = 2,
        TotalDuration   = 3,
        AvgLogicalReads = 4,
        TotalLogicalReads = 5,
        ExecutionCount  = 6
    }
}
