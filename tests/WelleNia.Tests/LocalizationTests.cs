/*
 * Loads a small xcstrings catalog from a temporary file and checks translation, fallback, and what
 * a later load of a missing file leaves.
 */
using System.IO;
using Xunit;

namespace WelleNia.Tests
{
    public class LocalizationTests
    {
        /// <summary>
        /// The verbatim string's \\n reaches the JSON as an escaped newline, so parsed keys and
        /// values hold real newlines, matching "\n" in the literals below.
        /// </summary>
        const string Catalog = @"{
  ""sourceLanguage"" : ""en"",
  ""strings"" : {
    ""Scan"" : {
      ""localizations"" : {
        ""de"" : { ""stringUnit"" : { ""state"" : ""translated"", ""value"" : ""Suchen"" } }
      }
    },
    ""Line one\\nline two"" : {
      ""localizations"" : {
        ""en"" : { ""stringUnit"" : { ""state"" : ""translated"", ""value"" : ""First\\nsecond"" } },
        ""de-DE"" : { ""stringUnit"" : { ""state"" : ""translated"", ""value"" : ""Eins\\nzwei"" } }
      }
    }
  },
  ""version"" : ""1.0""
}";

        /// <summary>
        /// The converter looks up by the culture's three-letter Windows language name.
        /// </summary>
        static string Get(string culture, string key)
            => Localization.Localization.GetLocalization(new System.Globalization.CultureInfo(culture).ThreeLetterWindowsLanguageName, key);

        [Fact]
        public void LoadedCatalogTranslatesAndFallsBack()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, Catalog);
            Localization.Localization.Load(path);
            // The file is deleted right after loading, so the second Load below meets a missing
            // path.
            File.Delete(path);

            Assert.Equal("Suchen", Get("de-DE", "Scan"));
            // Without a source language entry the key stands for it.
            Assert.Equal("Scan", Get("en-US", "Scan"));
            // The cultures de and de-DE both give the three-letter name DEU, so the catalog's
            // de-DE entry answers a de lookup.
            Assert.Equal("Eins\nzwei", Get("de", "Line one\nline two"));
            Assert.Equal("First\nsecond", Get("en-US", "Line one\nline two"));
            Assert.Equal("Scan", Get("fr-FR", "Scan"));
            Assert.Equal("Not in the catalog", Get("de-DE", "Not in the catalog"));

            // A missing catalog keeps what is loaded.
            Localization.Localization.Load(path);
            Assert.Equal("Suchen", Get("de-DE", "Scan"));
        }
    }
}
