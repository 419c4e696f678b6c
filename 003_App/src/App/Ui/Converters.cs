using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Ink;

namespace App.Ui
{
    #region Conversores

    /// <summary>
    /// Muestra u oculta un elemento
    /// </summary>
    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        public BoolToVisibilityConverter()
        {

        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool expected = bool.Parse(parameter as string);
            return (bool)value == expected ? Visibility.Visible : Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Devuelve el color deseado para cada tipo de mensaje de log
    /// </summary>
    public sealed class LogLevelConverter : IValueConverter
    {

        public LogLevelConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if ((CommonLogic.Components.Logger.logType)value != CommonLogic.Components.Logger.logType.Normal)
                {
                    return StringLookup.yss(-884013345);
                }
                else
                {
                    return StringLookup.yss(-884013374);
                }
            }
            catch
            {
                return StringLookup.yss(-884013374);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return "";
        }
    }

    /// <summary>
    /// Devuelve la fecha en hora local o un texto de fecha desconocida si no se proporciona
    /// </summary>
    [ValueConversion(typeof(DateTime), typeof(String))]
    public sealed class DateTimeToLocalStringConverter : IValueConverter
    {
        public DateTimeToLocalStringConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            DateTime date = (DateTime)value;
            if (date.Ticks == 0)
            {
                return StringLookup.yss(-884136803);
            }
            else
            {
                return date.ToLocalTime().ToString();
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            DateTime date;
            if (DateTime.TryParse(value as String, out date))
                return date;
            else
                return DependencyProperty.UnsetValue;
        }
    }
    #endregion
}
