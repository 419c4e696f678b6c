using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CommonLogic;
using CommonLogic.Components;

namespace App.Reporting
{
    public sealed class LogTypeConverter : IValueConverter
    {
        public LogTypeConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                Logger.logType logType = (Logger.logType)value;
                if (logType != Logger.logType.error)
                {
                    return StringTable.afot(1499648978);

                }

                return StringTable.afot(1499648990);
            }
            catch
            {
                return StringTable.afot(1499648978);
            }


        }



        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
