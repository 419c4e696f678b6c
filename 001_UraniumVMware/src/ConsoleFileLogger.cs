/*
 * Appends timestamped messages to a log file in the application's base directory and echoes them
 * to the console. A failed file write is reported through Logger.error instead of being thrown.
 * Progress lines go to the console only.
 */
using CommonLogic.Components;
using CommonLogic.Const;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.IO;

public sealed class ConsoleFileLogger
{
	public static void WriteLogLine(string message)
	{
		string path = AppDomain.CurrentDomain.BaseDirectory + StringTable.ni(-651290613);
		try
		{
			// The file is opened in append mode and closed on every call. The console echo is
			// inside the try, so a failed file write also skips it.
			using (StreamWriter writer = new StreamWriter(path, true))
			{
				writer.Write(DateAndTime.Now.ToString(StringTable.ni(-651289616)) + StringTable.ni(-651281275));
				writer.WriteLine(message);
			}
			Console.Write(DateAndTime.Now.ToString(StringTable.ni(-651289616)) + StringTable.ni(-651281275));
			Console.WriteLine(message);
		}
		catch (Exception ex)
		{
			ProjectData.SetProjectError(ex);
			Logger.error(StringTable.ni(-651289635) + path + StringTable.ni(-651287021) + ex.Message, ServiceEvent.Unknown, string.Empty);
			ProjectData.ClearProjectError();
		}
	}

	public static void WriteProgress(string message, long current, long total)
	{
		if (total > 0L)
		{
			// Conversion.Int floors the percentage, so current 37 and total 200 give 18.5, which
			// becomes 18. The checked cast throws if the ratio overflows an int.
			int percent = checked((int)Math.Round(Conversion.Int((double)current / (double)total * 100.0)));
			Console.WriteLine(StringTable.ni(-651289675) + message + StringTable.ni(-651281275) + percent.ToString() + StringTable.ni(-651281275) + current.ToString() + StringTable.ni(-651281275) + total.ToString());
		}
		else
		{
			Console.WriteLine(StringTable.ni(-651289675) + message + StringTable.ni(-651289686));
		}
	}
}
