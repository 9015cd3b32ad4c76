using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EvraTor.SchemaCompare.Engine;

namespace EvraTor.SchemaCompare.UI
{
    /// <summary>Remembered between sessions, so the window opens the way it was left.</summary>
    public class CompareSettings
    {
        public CompareSettings()
        {
        }

        /// <summary>
        /// Per-user roaming settings, one file shared by every settings type loaded through Load.
        /// </summary>
        public static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EvraTor", "SchemaCompare", "settings.json");

        /// <summary>Lists read back replace the defaults rather than being added to them.</summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Formatting = Newtonsoft.Json.Formatting.Indented
        };

        /// <summary>
        /// Any read or parse failure, or a file holding null, falls back to defaults.
        /// </summary>
        public static T Load<T>() where T : CompareSettings, new()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var loaded = JsonConvert.DeserializeObject<T>(File.ReadAllText(FilePath), Json);
                    return loaded ?? new T();
                }
            }
            catch
            {
                // An unreadable settings file isn't worth a dialog at startup.
            }

            return new T();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Serialized as the runtime type, so a derived settings class saves its own
                // properties too.
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, GetType(), Json));
            }
            catch
            {
                // Nor is a settings file that can't be written.
            }
        }

        /// <summary>Most recent first, without repeats, kept short enough to be worth reading.</summary>
        public static void Remember(List<string> history, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            // Case is ignored when removing repeats, matching Windows paths; the new spelling
            // wins.
            history.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            history.Insert(0, path);
            // With 13 entries after inserting, the oldest one is dropped to keep 12.
            if (history.Count > MaxHistory)
            {
                history.RemoveRange(MaxHistory, history.Count - MaxHistory);
            }
        }

        private const int MaxHistory = 12;

        public CompareOptions Options { get; set; } = new CompareOptions();

        public List<string> LeftHistory { get; set; } = new List<string>();
        public List<string> RightHistory { get; set; } = new List<string>();

        public bool OptionsPanelOpen { get; set; } = true;

        public bool ScriptIncludeDrops { get; set; }

        public bool ScriptLeftToRight { get; set; } = true;

        public bool ScriptUseTransaction { get; set; } = true;

        public bool ShowIdentical { get; set; }

        public bool ShowOriginal { get; set; }

        /// <summary>The folder scripts are written to.</summary>
        public string ScriptFolder { get; set; }

        /// <summary>Settings written by a later version stay where they are,
        /// rather than silently vanishing on the first save from this one.</summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Extra { get; set; } = new Dictionary<string, JToken>();
    }
}
