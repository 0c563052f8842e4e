/*
 * Formats a progress value for WPF binding as a localized title followed by the percentage in
 * parentheses; non-double values give an empty string.
 */
using DLLErrorSetup.Help;
using System;
using System.Globalization;
using System.Windows.Data;

namespace DLLErrorSetup.Converts
{
    public class ProgressConverts : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double val)
            {
                // Below 10 one integer digit is kept, so 7.4 gives "(7.4%)"; otherwise at least
                // two, so 45 gives "(45.0%)".
                if (val < 10)
                {
                    return string.Format("{0}({1:0.0}%)", LanguageHelper.GetValue("Title_trip10"), val);
                }
                else
                {
                    return string.Format("{0}({1:00.0}%)", LanguageHelper.GetValue("Title_trip10"), val);
                }
            }
            else
            {
                return string.Empty;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
