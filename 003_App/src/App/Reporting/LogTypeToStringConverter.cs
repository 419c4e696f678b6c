namespace App.Reporting {
    
    
    public sealed class LogTypeToStringConverter : System.Windows.Data.IValueConverter {
        
        public LogTypeToStringConverter() {
        }
        
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            try {
                CommonLogic.Components.Logger.logType state = ((CommonLogic.Components.Logger.logType)(value));
                if ((state != CommonLogic.Components.Logger.logType.LOG_SYSTEM)) {
                    return StringTable.afot(1499637944);
                }
                return StringTable.afot(1499637927);
            }
            catch {
                return StringTable.afot(1499637927);
            }
        }
        
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return string.Empty;
        }
    }
}
