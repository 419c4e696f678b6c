/*
 * Maps a Logger.logType value to one of two string-table texts for a WPF binding. Normal entries
 * get one text, and every other type gets the second text. A value that fails the cast falls back
 * to the Normal text.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using CommonLogic.Components;

namespace App.LogViewer
{
	public sealed class LogTypeNoneTextConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				Logger.logType type = (Logger.logType)value;
				if(type != Logger.logType.Normal)
				{
					return StringTable.GetString(-925659130);
				}
				return StringTable.GetString(-925659127);
			}
			catch
			{
				return StringTable.GetString(-925659127);
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// This is one-way only, because converting back always yields an empty string.
			return string.Empty;
		}
	}
}
