/*
 * Data holders: a finding records kind, target, line and snippet; a result collects findings and
 * flags whether parsing failed.
 */
using System.Collections.Generic;

namespace EvraTor.Safety
{
    internal sealed class UnsafeDmlFinding
    {
        public string Kind { get; set; }
        public string Target { get; set; }
        public int Line { get; set; }
        public string Snippet { get; set; }
    }

    internal sealed class UnsafeDmlResult
    {
        public bool ParseFailed { get; set; }
        public List<UnsafeDmlFinding> Findings { get; } = new List<UnsafeDmlFinding>();
    }
}
