/*
 * Looks up localized text for the key given as ConverterParameter, in the binding culture's
 * three-letter Windows language name. The multi-binding form uses the looked-up text as a format
 * string for the bound values. The split subclass ignores localization and returns one
 * "{#}"-separated segment of the bound value.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace WelleNia
{
    public class LocalizationConverter : IValueConverter, IMultiValueConverter
    {
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Localization.Localization.GetLocalization(culture.ThreeLetterWindowsLanguageName, parameter.ToString());
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The bound values fill the numbered placeholders of the localized text, so values[0]
            // replaces {0}.
            return string.Format(Localization.Localization.GetLocalization(culture.ThreeLetterWindowsLanguageName, parameter.ToString()), values);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class SplitLocalizationConverter : LocalizationConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter is the segment index; for example, "A{#}B" with parameter 1 returns
            // "B".
            return value.ToString().Split(new string[] { "{#}" }, StringSplitOptions.None)[int.Parse(parameter.ToString())];
        }
    }
}
