/*
 * Job actions and run outcomes; outcomes use fixed numbers, with Unknown at 99.
 */
namespace EvraTor.Monitoring.Jobs
{
    internal enum JobAction { Start, Stop, Enable, Disable }

    internal enum JobRunOutcome
    {
        Failed      = 0,
        Succeeded   = 1,
        Retry       = 2,
        Cancelled   = 3,
        InProgress  = 4,
        Unknown     = 99
    }
}
