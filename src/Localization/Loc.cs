/*
 * Holds the application's UI strings, loaded from JSON resources embedded in the assembly. The
 * first read of Instance runs the constructor, which maps the UI culture to English or Simplified
 * Chinese. It then loads the English table as the fallback and the chosen language as the current
 * table. Lookups try the current table, then the fallback, then return the key itself. FromEnglish
 * builds and caches a reverse map from English text to the current translation, and LocExtension
 * exposes the indexer to XAML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Markup;
using Newtonsoft.Json;

namespace EvraTor.Localization
{
    public sealed class Loc
    {
        public const string English = "en";
        public const string SimplifiedChinese = "zh-CN";

        private const string ResourcePrefix = "EvraTor.Localization.";

        /// <summary>
        /// Lazy creates the single instance on first access to Instance, and by default only one
        /// thread runs the factory.
        /// </summary>
        private static readonly Lazy<Loc> LazyInstance = new Lazy<Loc>(() => new Loc());

        /// <summary>
        /// Both tables are replaced by LoadLanguage during construction, before any lookup can run.
        /// </summary>
        private Dictionary<string, string> _current = new Dictionary<string, string>(StringComparer.Ordinal);

        private Dictionary<string, string> _fallback = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Built on the first FromEnglish call and then reused for the life of the instance.
        /// </summary>
        private Dictionary<string, string> _fromEnglish;

        private Loc()
        {
            LoadLanguage(ResolveInitialLanguage());
        }

        public static Loc Instance
        {
            get { return LazyInstance.Value; }
        }

        public string Language { get; private set; } = English;

        public string this[string key]
        {
            get
            {
                if (string.IsNullOrEmpty(key))
                    return string.Empty;

                string value;
                if (_current.TryGetValue(key, out value))
                    return value;

                if (_fallback.TryGetValue(key, out value))
                    return value;

                // Returning the key makes a missing entry show up as its raw key instead of blank
                // text.
                return key;
            }
        }

        public string Format(string key, params object[] args)
        {
            var template = this[key];
            // With no arguments the template is returned as is, so literal braces in it are not
            // parsed as format items.
            return args.Length == 0 ? template : string.Format(CultureInfo.CurrentCulture, template, args);
        }

        public string FromEnglish(string english)
        {
            if (string.IsNullOrEmpty(english))
                return string.Empty;

            if (_fromEnglish == null)
            {
                var map = new Dictionary<string, string>(StringComparer.Ordinal);
                // Each English value maps to the current language's entry for the same key, or to
                // itself if there is none. With fallback {k: "Save"} and current {k: "X"}, the map
                // holds "Save" to "X". If two keys share the same English value, the first one
                // enumerated wins.
                foreach (var pair in _fallback)
                {
                    string localized;
                    var target = _current.TryGetValue(pair.Key, out localized) ? localized : pair.Value;
                    if (!map.ContainsKey(pair.Value))
                        map[pair.Value] = target;
                }

                _fromEnglish = map;
            }

            string result;
            // Text with no English entry is returned unchanged.
            return _fromEnglish.TryGetValue(english, out result) ? result : english;
        }

        private void LoadLanguage(string language)
        {
            _fallback = TryReadStrings(English);
            // For English, current and fallback are the same dictionary object.
            _current = language == English ? _fallback : TryReadStrings(language);
            Language = language;
        }

        private static Dictionary<string, string> TryReadStrings(string language)
        {
            // Any failure, such as a missing resource or invalid JSON, yields an empty table, so
            // lookups fall through to English or to the key.
            try
            {
                return ReadStrings(language);
            }
            catch (Exception)
            {
                return new Dictionary<string, string>(StringComparer.Ordinal);
            }
        }

        internal static Dictionary<string, string> ReadStrings(string language)
        {
            var assembly = typeof(Loc).Assembly;
            // For example, "zh-CN" gives "EvraTor.Localization.zh-CN.json".
            var resourceName = ResourcePrefix + language + ".json";
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                // The exception lists every embedded resource name. When ReadStrings is called
                // through TryReadStrings, the exception is caught there.
                if (stream == null)
                {
                    var available = string.Join(", ", assembly.GetManifestResourceNames());
                    throw new InvalidOperationException("Localization resource '" + resourceName + "' not found. Available: " + available);
                }

                using (var reader = new StreamReader(stream))
                {
                    // A JSON document containing only null deserializes to null, which is replaced
                    // by an empty table.
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd())
                        ?? new Dictionary<string, string>(StringComparer.Ordinal);
                }
            }
        }

        private static string ResolveInitialLanguage()
        {
            // The invariant culture has an empty Name, so it falls through to the current culture
            // and then the installed UI culture.
            var current = CultureInfo.CurrentUICulture;
            if (current != null && !string.IsNullOrEmpty(current.Name))
                return Normalize(current.Name);

            var candidates = new[]
            {
                CultureInfo.CurrentCulture,
                CultureInfo.InstalledUICulture
            };

            foreach (var candidate in candidates)
            {
                if (candidate != null && !string.IsNullOrEmpty(candidate.Name))
                    return Normalize(candidate.Name);
            }

            return English;
        }

        internal static string Normalize(string language)
        {
            if (string.IsNullOrWhiteSpace(language))
                return English;

            var value = language.Trim();
            // A tag matches when it equals an entry or starts with the entry plus "-". So
            // "zh-Hans-CN" and "zh-CN" both give zh-CN, while "zh-TW" and "fr-FR" give English.
            var simplifiedTags = new[] { "zh-Hans", SimplifiedChinese, "zh-SG", "zh-CHS" };
            foreach (var tag in simplifiedTags)
            {
                if (value.Equals(tag, StringComparison.OrdinalIgnoreCase) ||
                    value.StartsWith(tag + "-", StringComparison.OrdinalIgnoreCase))
                {
                    return SimplifiedChinese;
                }
            }

            return English;
        }
    }

    [MarkupExtensionReturnType(typeof(string))]
    public sealed class LocExtension : MarkupExtension
    {
        public LocExtension() { }
        public LocExtension(string key) { Key = key; }

        [ConstructorArgument("key")]
        public string Key { get; set; }

        /// <summary>
        /// Used in XAML as a Loc markup extension with a key. The string is looked up once when the
        /// markup is applied and does not change afterwards. An empty key yields an empty string.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return string.IsNullOrEmpty(Key) ? string.Empty : Loc.Instance[Key];
        }
    }
}
