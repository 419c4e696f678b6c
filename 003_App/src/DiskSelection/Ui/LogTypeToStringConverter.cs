/*
 * Maps a Logger.logType value to a visibility name for WPF bindings. Every type except All yields
 * "Visible", while All, or a value that cannot be cast (null or another type), yields "Hidden".
 * ConvertBack ignores its input and returns an empty string.
 */
using CommonLogic.Components;
using System;
using System.Windows.Data;

namespace DiskSelection.Ui
{
    public sealed class LogTypeToStringConverter : IValueConverter
    {
        public LogTypeToStringConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                Logger.logType logType = (Logger.logType)value;
                if (logType != Logger.logType.All)
                {
                    return "Visible";
                }
                return "Hidden";
            }
            catch
            {
                return "Hidden";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
