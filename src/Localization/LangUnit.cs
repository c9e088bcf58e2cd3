/*
 * Holds one language's translated string unit from the localization catalog.
 */
namespace WelleNia.Localization
{
    public class LangUnit
    {
        public StringUnit stringUnit { get; set; }
    }
}
