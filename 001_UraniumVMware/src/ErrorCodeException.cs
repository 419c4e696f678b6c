/*
 * Exception that carries a numeric error code. Constructing one also writes the code and message
 * to the log.
 */
using System;

public sealed class ErrorCodeException : ApplicationException
{
	public int ErrorCode;

	public ErrorCodeException(int code, string message) : base(message)
	{
		this.ErrorCode = code;
		ConsoleFileLogger.WriteLogLine(StringTable.ni(-651281266) + code.ToString() + StringTable.ni(-651281275) + message);
	}
}
