/*
 * Turns a Logger.logType into a colour string for a binding: Normal gives "#323232" and every
 * other level gives "#ff0e00". A value that cannot be unboxed to the enum, such as null, lands in
 * the catch and gets the Normal colour. ConvertBack only returns an empty string.
 */
using System;
using System.Windows.Data;
using CommonLogic.Components;

namespace HyperVRestore
{
    public sealed class LogLevelColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                Logger.logType itemLevel = (Logger.logType)value;
                if (itemLevel == Logger.logType.Normal)
                {
                    return "#323232";
                }
                else
                {
                    return "#ff0e00";
                }
            }
            catch
            {
                return "#323232";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
