/*
 * Maps a Logger.logType value to one of two string-table texts for a WPF binding. Error entries
 * get one text, and every other type gets the second text, as does any value that cannot be cast.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using CommonLogic.Components;

namespace App.LogViewer
{
	public sealed class LogTypeCodeTextConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				Logger.logType type = (Logger.logType)value;
				if(type != Logger.logType.error)
				{
					return StringTable.GetString(-925657811);
				}
				return StringTable.GetString(-925657807);
			}
			catch
			{
				return StringTable.GetString(-925657811);
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// This is one-way only, because converting back always yields an empty string.
			return string.Empty;
		}
	}
}
