using Newtonsoft.Json;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EvraTor.ScriptLibrary.Models
{
    public sealed class LibraryScript
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// A script whose saved entry omits a category keeps General, because Newtonsoft leaves
        /// initializer values in place for absent keys.
        /// </summary>
        public string Category { get; set; } = "General";
        public string Description { get; set; } = "";
        public string Body { get; set; } = "";

        // Files baked into the product carry this in-memory flag; it is never written
        // to the user's library file.
        [JsonIgnore]
        public bool IsBuiltIn { get; set; }
    }
}
