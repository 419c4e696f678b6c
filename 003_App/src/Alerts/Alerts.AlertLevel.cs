/*
 * Alert kinds as fixed numeric codes, counting down from 65535.
 */
using System.Windows;
using System.Windows.Automation;

namespace Alerts
{
	internal enum AlertLevel
	{
		/// <summary>
		/// Implicitly zero, so an unset AlertLevel reads as None.
		/// </summary>
		None,
		Warning = 65535,
		Error = 65534,
		Information = 65533,
		Shield = 65532
	}
}
