/*
 * Status levels: None is zero and the other four count down from 65535.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Animation;
namespace DiskSelection.Ui
{
    internal enum StatusLevel { None = 0, Warning = 65535, Error = 65534, Information = 65533, Shield = 65532 }
}
