/*
 * Maps culture names to their translated units for one catalog string.
 */
using System.Collections.Generic;

namespace WelleNia.Localization
{
    public class LocalizationUnit
    {
        public Dictionary<string, LangUnit> localizations { get; set; }
    }
}
