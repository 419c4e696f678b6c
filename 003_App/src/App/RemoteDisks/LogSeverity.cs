namespace App.RemoteDisks
{
	internal enum LogSeverity
	{
		None,
		/// <summary>
		/// Warning through Shield count down from 65535; None stays 0.
		/// </summary>
		Warning = 65535,
		Error = 65534,
		Information = 65533,
		Shield = 65532
	}
}
