using System;
using System.Collections.Generic;
using System.IO;
using EvraTor.Definition;
using EvraTor.Diagnostics;
using EvraTor.Formatting;
using Newtonsoft.Json;

namespace EvraTor.Settings
{
    /// <summary>
    /// The package's own options, one JSON file per user, so every command and window reads the
    /// same values. Save raises Changed, so open windows can follow the new values.
    /// </summary>
    internal sealed class EvraTorSettings
    {
        public static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EvraTor", "settings.json");

        /// <summary>Lists read back replace the defaults rather than being added to them.</summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Formatting = Newtonsoft.Json.Formatting.Indented
        };

        private static EvraTorSettings _current;

        /// <summary>The last saved or loaded settings; loaded on first use.</summary>
        public static EvraTorSettings Current => _current ?? (_current = Load());

        public static event EventHandler Changed;

        public FormatterOptions FormatterOptions { get; set; } = new FormatterOptions();
        /// <summary>The presets saved from Format With...; empty until one is saved.</summary>
        public List<FormatPreset> FormatPresets { get; set; } = new List<FormatPreset>();
        public bool TabExpandsSelectStar { get; set; } = true;
        public bool ShiftTabPicksStarColumns { get; set; } = true;
        /// <summary>The column picker lists columns in table order rather than by name.</summary>
        public bool ColumnPickerTableOrder { get; set; }
        public DefinitionScriptMode DefinitionScriptMode { get; set; } = DefinitionScriptMode.CreateOrAlter;
        /// <summary>ScriptCast asks before casting an UPDATE or DELETE with no WHERE.</summary>
        public bool UnsafeDmlGuardEnabled { get; set; } = true;
        /// <summary>Empty means the Cast Lists folder under the user's documents.</summary>
        public string ScriptCastListFolder { get; set; } = "";
        /// <summary>ScriptCast accepts 10 to 86,400 seconds.</summary>
        public int ScriptCastTransactionTimeoutSeconds { get; set; } = 300;
        public int ScriptCastMaxParallelism { get; set; } = 8;
        /// <summary>0 waits with no limit, as in SqlClient.</summary>
        public int ScriptCastCommandTimeoutSeconds { get; set; }
        public int ScriptCastMaxRowsPerResultSet { get; set; } = 100000;

        /// <summary>The saved presets, else the two starting points; the list is the caller's to change.</summary>
        public List<FormatPreset> GetFormatPresets() =>
            FormatPresets != null && FormatPresets.Count > 0 ? FormatPresets : FormatPreset.Defaults();

        /// <summary>Any read or parse failure, or a file holding null, falls back to defaults.</summary>
        public static EvraTorSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    return JsonConvert.DeserializeObject<EvraTorSettings>(File.ReadAllText(FilePath), Json) ?? new EvraTorSettings();
                }
            }
            catch (Exception ex)
            {
                EvraTorLog.Warning("Settings", "Could not read " + FilePath + "; using defaults", ex);
            }
            return new EvraTorSettings();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Json));
            }
            catch (Exception ex)
            {
                EvraTorLog.Warning("Settings", "Could not write " + FilePath, ex);
            }
            _current = this;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
