namespace App.Reporting {
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    
    [System.Windows.Data.ValueConversionAttribute(typeof(System.DateTime), typeof(string))]
    public sealed class DateTimeToStringConverter : System.Windows.Data.IValueConverter {
        /// <summary>
        /// Converts a date into its formated string representation. 0 is converted into "Never".
        /// </summary>
        /// <param name="value"> The date to convert</param>
        /// <param name="targetType"> N/A </param>
        /// <param name="parameter"> N/A </param>
        /// <param name="culture"> N/A </param>
        /// <returns> A string. </returns>
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            System.DateTime input = ((System.DateTime)(value));
            if ((input.Ticks == 0)) {
                return "Never";
            }
            return input.ToLocalTime().ToString();
        }
        
        /// <summary>
        /// Converts back a formated string representation of a date into its date.
        /// </summary>
        /// <param name="value"> The formated string representation of a date.</param>
        /// <param name="targetType"> N/A </param>
        /// <param name="parameter"> N/A </param>
        /// <param name="culture"> N/A </param>
        /// <returns> A date or {DependencyProperty.UnsetValue} if any issue. </returns>
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            string charterDateTime = value as string;
            System.DateTime dateTime;
            if (System.DateTime.TryParse(charterDateTime, out dateTime)) {
                return dateTime;
            }
            return System.Windows.DependencyProperty.UnsetValue;
        }
    }
}
