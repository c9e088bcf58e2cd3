/*
 * Loads a JSON string catalog into one static table, keyed first by source text and then by
 * three-letter Windows language name, and answers lookups from it. The deserialized Localization
 * instance only carries sourceLanguage, strings and version into Load. GetLocalization returns the
 * key unchanged until Load has filled the table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace WelleNia.Localization
{
    public class Localization
    {
        static readonly Dictionary<string, Dictionary<string, string>> data = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// lang must match keys built in Load, e.g. "ENU" from culture "en-US"; a missing key or
        /// language returns value itself.
        /// </summary>
        public static string GetLocalization(string lang, string value)
        {
            if (data.TryGetValue(value, out var translations))
            {
                if (translations.TryGetValue(lang, out var text))
                {
                    return text;
                }
            }
            return value;
        }

        public static void Load(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            Localization loc = JSONParser.FromJson<Localization>(File.ReadAllText(path));

            if (loc is null)
            {
                return;
            }

            // The table is cleared only when the file holds strings, so a missing or empty catalog
            // keeps earlier data.
            if (loc.strings?.Count > 0)
            {
                data.Clear();
                foreach (var item in loc.strings)
                {
                    // Literal backslash-n sequences in the JSON become real line breaks, so
                    // callers pass real newlines.
                    var key = item.Key.Replace("\\n", "\n");

                    if (!data.TryGetValue(key, out var translations))
                    {
                        translations = new Dictionary<string, string>();
                        data.Add(key, translations);
                    }

                    // Without its own source-language entry, the key text serves as that
                    // language's translation.
                    if (item.Value is null || item.Value.localizations?.ContainsKey(loc.sourceLanguage) != true)
                    {
                        translations.Add(new CultureInfo(loc.sourceLanguage).ThreeLetterWindowsLanguageName, key);
                    }

                    if (item.Value?.localizations?.Count > 0)
                    {
                        foreach (var localization in item.Value.localizations)
                        {
                            // Empty values are skipped so lookups fall back to the key; Add throws
                            // if two cultures share a three-letter name.
                            if (!string.IsNullOrEmpty(localization.Value?.stringUnit?.value))
                            {
                                translations.Add(new CultureInfo(localization.Key).ThreeLetterWindowsLanguageName, localization.Value.stringUnit.value.Replace("\\n", "\n"));
                            }
                        }

                    }

                }
            }
        }
        public string sourceLanguage { get; set; }
        public Dictionary<string, LocalizationUnit> strings { get; set; }
        public string version { get; set; }
    }
}
