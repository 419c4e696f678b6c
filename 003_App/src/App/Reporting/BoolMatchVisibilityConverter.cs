using System;
using System.Windows.Data;
using System.Windows;

namespace App.Reporting
{
   public sealed class BoolMatchVisibilityConverter : IValueConverter {




        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            var expected = (bool)Boolean.Parse(parameter as string);
            var actual = (bool)value;
            return actual == expected ? Visibility.Visible : Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
}
