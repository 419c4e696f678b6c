/*
 * Maps a log entry's kind to an image string for a WPF binding, choosing between two values
 * fetched through xc.ifv.
 */
namespace b {
    using System;
    using System.Windows.Data;
    using CommonLogic.Components;

    public sealed class LogTypeToImageConverter : IValueConverter {
        /// <summary>
        /// Converts a Log Type to the expected Log image
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            try {
                var logType = (Logger.logType)value;

                // Every kind but Normal takes this branch.
                if (logType != Logger.logType.Normal) {
                    return (string)xc.ifv(730606149);
                }
                return (string)xc.ifv(730606168);
            } catch {
                // A null or non-logType value makes the cast throw, so it gets Normal's image.
                return (string)xc.ifv(730606168);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // The binding is one-way, so a log kind is never recovered from an image.
            return string.Empty;
        }
    }
}
