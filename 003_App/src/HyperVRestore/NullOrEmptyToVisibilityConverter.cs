/*
 * WPF binding converter that collapses an element when its bound value is null or its text is
 * empty, and shows it otherwise; converting back always yields null.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Controls;

using System.Resources;
using System.Globalization;


namespace HyperVRestore
{
    public sealed class NullOrEmptyToVisibilityConverter : IValueConverter
    {
        public NullOrEmptyToVisibilityConverter()
        {
        }

        public object Convert(object value,System.Type targetType,object parameter,System.Globalization.CultureInfo culture)
        {
            // The test uses ToString, so any object whose text is empty also collapses: "" gives
            // Collapsed, but " " gives Visible.
            if (value == null || value.ToString().Length == 0)
            {
				return Visibility.Collapsed;
            }
            return Visibility.Visible;
        }

        public object ConvertBack(object value,System.Type targetType,object parameter,System.Globalization.CultureInfo culture)
        {
			return null;
        }
    }
}
