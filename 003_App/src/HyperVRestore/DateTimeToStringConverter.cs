/*
 * Turns a DateTime into local-time text for WPF bindings, showing a dash for the zero value, and
 * parses text back into a DateTime.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace HyperVRestore
{
    [ValueConversion(typeof(DateTime), typeof(string))]
    public sealed class DateTimeToStringConverter : IValueConverter
    {
        public DateTimeToStringConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            DateTime date = (DateTime)value;
            // Zero ticks is default(DateTime); it is shown as a dash rather than converted.
            if (date.Ticks == 0)
            {
                return "-";
            }
            return date.ToLocalTime().ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string text = value as string;
            DateTime result;
            if (DateTime.TryParse(text, out result))
            {
                return result;
            }
            // UnsetValue tells the binding that no value was produced, so the source is left
            // unchanged when the text does not parse.
            return DependencyProperty.UnsetValue;
        }
    }
}
