/*
 * Turns a Logger.logType into display text for WPF bindings: info gives the info text, any other
 * type gives the warning text, and a value that is not a logType falls back to the info text.
 * ConvertBack always returns an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using CommonLogic.Components;

namespace App.RemoteDisks
{
    public sealed class LogTypeConverter : IValueConverter
    {
        public object Convert(object value, Type type, object parameter, CultureInfo culture)
        {
            try
            {
                var logType = (Logger.logType) value;
                if (logType != Logger.logType.info)
                {
                    return misc.txt_warning_small;
                }

                return misc.txt_info_small;
            }
            catch
            {
                return misc.txt_info_small;
            }
        }

        public object ConvertBack(object value, Type type, object parameter, CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
