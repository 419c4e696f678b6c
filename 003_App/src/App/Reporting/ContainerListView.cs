using System.Windows;
using System.Windows.Controls;

namespace App.Reporting
{
    public sealed class ContainerListView : ListView
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new ListItemContainer();
        }
    }
}
