/*
 * Names notification severities, each fixed to a numeric value.
 */
namespace App.Diagnostics
{
    internal enum NotificationSeverity
    {
        /// <summary>
        /// Zero, so an unset severity defaults to None.
        /// </summary>
        None = 0,
        Warning = 65535,
        Error = 65534,
        Information = 65533,
        Shield = 65532,
    }
}
