using System;
using System.Globalization;
using System.Windows.Data;

namespace App.Ui
{
    [ValueConversion(typeof(double), typeof(double))]
    public sealed class OffsetConverter : IValueConverter
    {
        public OffsetConverter()
        {
        }

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                return ((double)value) - 13;
            }
            catch
            {
                return 100;
            }
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                return ((double)value) + 13;
            }
            catch
            {
                return 100;
            }
        }
    }
}
