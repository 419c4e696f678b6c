using System.Windows.Controls;
using System.Windows.Input;

namespace App.Reporting
{
    /// <summary>Item container of ContainerListView: a click on an item that is already selected keeps the
    /// selection until the button is released, so several selected files can be dragged together.</summary>
    public sealed class ListItemContainer : ListViewItem
    {
        private bool deferSelection;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (e.ClickCount == 1 && IsSelected)
            {
                deferSelection = true;
                e.Handled = true;
                return;
            }
            base.OnMouseLeftButtonDown(e);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (deferSelection)
            {
                deferSelection = false;
                base.OnMouseLeftButtonDown(e);
            }
            base.OnMouseLeftButtonUp(e);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            deferSelection = false;
            base.OnMouseLeave(e);
        }
    }
}
