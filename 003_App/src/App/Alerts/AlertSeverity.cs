/*
 * Defines an integer-backed severity enum whose nonzero values count down from 65535.
 */
namespace App.Alerts
{
    enum AlertSeverity : int
    {
         None = 0,
         Warning = 65535,
         Error = 65534,
         Information = 65533,
         Shield = 65532,
     }
}
