/*
 * Exception carrying a numeric error code, whose constructor can log that code with the message.
 */
using System;
using CommonLogic;

public sealed class VimException : ApplicationException
{
	public int ErrorCode;

	public VimException(int errorCode, string message, bool writeLog = true) : base(message)
	{
		ErrorCode = errorCode;
		// Replacement changes only the logged text; the Message passed to base stays the original.
		if (message.Contains(StringTable.Get(-651281099)))
		{
			message = StringTable.Get(-651281122);
		}
		if (writeLog)
		{
			ConsoleFileLogger.WriteLogLine(StringTable.Get(-651281266) + errorCode.ToString() + StringTable.Get(-651281275) + message);
		}
	}
}
