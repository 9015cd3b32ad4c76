using System.Collections.Generic;

namespace EvraTor.SchemaCompare.Engine
{
    /// <summary>The choices a change script is written with.</summary>
    public sealed class ScriptOptions
    {
        /// <summary>True makes the right side like the left; false the other way round.</summary>
        public bool LeftToRight { get; set; } = true;
        /// <summary>Drop objects only the target has.</summary>
        public bool IncludeDrops { get; set; }
        public bool UseTransaction { get; set; } = true;
        public string LeftName { get; set; } = "";
        public string RightName { get; set; } = "";
    }

    /// <summary>A written change script and what it does.</summary>
    public sealed class ChangeScript
    {
        public List<string> Warnings { get; } = new List<string>();
        /// <summary>Objects only on the target that were left in place, as "Type name".</summary>
        public List<string> NotDropped { get; } = new List<string>();
        public int Created { get; set; }
        public int Altered { get; set; }
        public int Dropped { get; set; }
        public string Text { get; set; } = "";
    }
}
