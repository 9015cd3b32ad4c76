/*
 * Three severities a diagnostic can carry, from Info up to Error.
 */
namespace EvraTor.Diagnostics
{
    internal enum DiagnosticLevel
    {
        Info,
        Warning,
        Error
    }
}
