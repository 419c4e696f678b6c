using System;
using System.Windows;
using System.Windows.Data;

namespace App.RemoteDisks {
    /// <summary>
    /// Converts a boolean value to a visibility value.
    /// </summary>
    public sealed class BoolToVisibilityConverter : IValueConverter {
        /// <summary>
        /// Converts boolean value to a visibility value.
        /// </summary>
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture
            ) {
            bool valueBool = Boolean.Parse(parameter as string);
            bool myData = (bool)value;

            return myData == valueBool ? Visibility.Visible : Visibility.Hidden;
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture
            ) {
            throw new NotSupportedException();
        }
    }
}
