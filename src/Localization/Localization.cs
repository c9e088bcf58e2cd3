using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace WelleNia.Localization
{
    public class Localization
    {
        /// <summary>
        /// Keyed by source text, then by three-letter Windows language name.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> data = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Looks up by source text, then by three-letter Windows language name; returns the text
        /// itself when either lookup misses.
        /// </summary>
        public static string GetLocalization(string lang, string value)
        {
            if (data.TryGetValue(value, out var val))
            {
                if (val.TryGetValue(lang, out var val2))
                {
                    return val2;
                }
            }
            return value;
        }

        /// <summary>
        /// A missing file or a null parse result leaves the current strings untouched.
        /// </summary>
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

            // An empty or missing catalog keeps the strings loaded earlier rather than clearing
            // them.
            if (loc.strings?.Count > 0)
            {
                data.Clear();
                foreach (var item in loc.strings)
                {
                    // Literal backslash-n in keys becomes a real newline, so callers must look up
                    // with real newlines.
                    var key = item.Key.Replace("\\n", "\n");

                    if (!data.TryGetValue(key, out var dic))
                    {
                        dic = new Dictionary<string, string>();
                        data.Add(key, dic);
                    }

                    // The key text stands in as the source-language value when that language has
                    // no entry of its own.
                    if (item.Value is null || item.Value.localizations?.ContainsKey(loc.sourceLanguage) != true)
                    {
                        dic.Add(new CultureInfo(loc.sourceLanguage).ThreeLetterWindowsLanguageName, key);
                    }

                    if (item.Value?.localizations?.Count > 0)
                    {
                        foreach (var item2 in item.Value.localizations)
                        {
                            if (!string.IsNullOrEmpty(item2.Value?.stringUnit?.value))
                            {
                                // Add throws if two culture codes share a three-letter name, or a
                                // key repeats after newline conversion; an unknown culture name
                                // also throws.
                                dic.Add(new CultureInfo(item2.Key).ThreeLetterWindowsLanguageName, item2.Value.stringUnit.value.Replace("\\n", "\n"));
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
