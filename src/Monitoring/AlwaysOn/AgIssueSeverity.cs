/*
 * Three issue severities, ordered from Critical down to Information.
 */
namespace EvraTor.Monitoring.AlwaysOn
{
    internal enum AgIssueSeverity
    {
        Critical,
        Warning,
        Information
    }
}
