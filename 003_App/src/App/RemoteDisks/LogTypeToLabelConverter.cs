using System;
using System.Globalization;
using System.Windows.Data;
using CommonLogic.Components;

namespace App.RemoteDisks
{
	public sealed class LogTypeToLabelConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				// A null or non-logType value makes this cast throw, and the catch below then
				// returns the non-error label.
				switch ((Logger.logType)value)
				{
				case Logger.logType.error:
					return StringLookup.vrc(1400702269);
				default:
					return StringLookup.vrc(1400702241);
				}
			}
			catch
			{
				return StringLookup.vrc(1400702241);
			}
		}

		/// <summary>
		/// One-way binding only; ConvertBack always returns an empty string.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return string.Empty;
		}

		public LogTypeToLabelConverter()
			: base()
		{
		}
	}
}
