/*
 * Holds one translation's text; Load reads value and ignores state.
 */
namespace WelleNia.Localization
{
    public class StringUnit
    {
        public string state { get; set; }
        public string value { get; set; }
    }
}
