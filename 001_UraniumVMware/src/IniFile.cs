/*
 * Reads and writes named values in an INI file through the Windows private-profile API. The file
 * sits in the application base directory under a name taken from StringTable. Reading returns an
 * empty string when nothing is found. Writing first creates the file with one header line if it is
 * missing, then writes the value, logging any exception instead of throwing it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using CommonLogic.Components;
using CommonLogic.Const;
using Microsoft.VisualBasic.CompilerServices;

public sealed class IniFile
{
	[DllImport("kernel32", EntryPoint = "GetPrivateProfileStringW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
	private static extern int GetPrivateProfileString([MarshalAs(UnmanagedType.VBByRefStr)] ref string section, [MarshalAs(UnmanagedType.VBByRefStr)] ref string key, [MarshalAs(UnmanagedType.VBByRefStr)] ref string defaultValue, [MarshalAs(UnmanagedType.VBByRefStr)] ref string buffer, int size, [MarshalAs(UnmanagedType.VBByRefStr)] ref string fileName);

	[DllImport("kernel32", EntryPoint = "WritePrivateProfileStringW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
	private static extern long WritePrivateProfileString([MarshalAs(UnmanagedType.VBByRefStr)] ref string section, [MarshalAs(UnmanagedType.VBByRefStr)] ref string key, [MarshalAs(UnmanagedType.VBByRefStr)] ref string value, [MarshalAs(UnmanagedType.VBByRefStr)] ref string fileName);

	public static string FilePath = AppDomain.CurrentDomain.BaseDirectory + StringTable.ni(-651286947);

	public static string ReadValue(string section, string key)
	{
		int length;
		string buffer;
		string result = string.Empty;
		// Filling with 255 characters sets the capacity passed to the API, so one slot is left for
		// the terminator and longer values come back cut short.
		buffer = new string(' ', 255);
		string defaultValue = string.Empty;
		// The API returns the number of characters copied, not counting the terminator; for a
		// stored "abc" it returns 3, and Substring(0, 3) drops the leftover padding.
		length = GetPrivateProfileString(ref section, ref key, ref defaultValue, ref buffer, buffer.Length, ref FilePath);
		// A missing key and an empty value both return 0, so both give an empty string.
		if (length > 0)
		{
			result = buffer.Substring(0, length);
		}
		return result;
	}

	public static void WriteValue(string section, string key, string value)
	{
		if (!File.Exists(FilePath))
		{
			// The file is created as UTF-16 so that later wide-character writes keep it in
			// Unicode.
			StreamWriter writer = new StreamWriter(FilePath, false, Encoding.Unicode);
			try
			{
				writer.WriteLine(StringTable.ni(-651286963));
			}
			finally
			{
				writer.Dispose();
			}
		}
		try
		{
			// The API's return value is ignored, so only a thrown exception reaches the log.
			WritePrivateProfileString(ref section, ref key, ref value, ref FilePath);
		}
		catch (Exception ex)
		{
			ProjectData.SetProjectError(ex);
			Logger.error(StringTable.ni(-651286988) + FilePath + StringTable.ni(-651287021) + ex.Message, ServiceEvent.Unknown, string.Empty);
			ProjectData.ClearProjectError();
		}
	}
}
