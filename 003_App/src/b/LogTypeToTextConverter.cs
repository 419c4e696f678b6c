/*
 * Maps a Logger.logType to one of two strings from blg.ubt for a WPF binding: ERROR_LOW gets one
 * string, and anything else gets the other.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using CommonLogic.Components;

namespace b
{
    public sealed class LogTypeToTextConverter : IValueConverter
    {
        public LogTypeToTextConverter()
        {
        }

        public object Convert(object me, Type type, object parameter, CultureInfo culture)
        {
            try
            {
                // Unboxing throws when the value is null or not a Logger.logType.
                var e = ((Logger.logType)me);
                if (e != Logger.logType.ERROR_LOW)
                    return blg.ubt(802176406);

                return blg.ubt(802176410);
            }
            catch (Exception)
            {
                // A failed cast ends here, so it yields the same string as any level other than
                // ERROR_LOW.
                return blg.ubt(802176406);
            }
        }

        public object ConvertBack(object me, Type type, object parameter, CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
