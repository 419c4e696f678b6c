using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Automation;

namespace HyperVRestore
{
    /// <summary>
    /// Provides an attached Width property that can be set on a GridViewColumn.
    /// </summary>
    internal sealed class ColumnWidth : AttachedPropertyBase
    {
        private ColumnWidth()
        {
        }

        public static readonly DependencyProperty WidthProperty =
                               DependencyProperty.RegisterAttached("Width", typeof(double), typeof(ColumnWidth));

        public static double GetWidth(DependencyObject o)
        {
            return (double)o.GetValue(WidthProperty);
        }

        public static void SetWidth(DependencyObject o, double value)
        {
            o.SetValue(WidthProperty, value);
        }

        //
        // Summary:
        //     Returns true if a Width value is set for the given GridViewColumn.
        //
        // Parameters:
        //   column:
        //     The GridViewColumn to query for the Width attached property.
        //
        // Returns:
        //     A Boolean indicating whether or not the Width attached property has been set
        //     for the given column.
        public static bool HasWidth(GridViewColumn column)
        {
            if (column == null)
                return false;

            return HasLocalValue(column, WidthProperty);
        }
        //
        // Summary:
        //     Returns a nullable double indicating the Width value of the given GridViewColumn.
        //
        // Parameters:
        //   column:
        //     The GridViewColumn to query for the Width attached property.
        //
        // Returns:
        //     A nullable double representing the Width of the given column, or null if the
        //     Width attached property is not set for the given column.
        public static Nullable<double> GetNullableWidth(GridViewColumn column)
        {
            return GetNullableValue(column, WidthProperty);
        }
        //
        // Summary:
        //     A convenience method for setting the Width attached property on the given GridViewColumn
        //     in a fluid manner.
        //
        // Parameters:
        //   column:
        //     The column on which to set the Width attached property to the given width value.
        //
        //   width:
        //     The width of the column.
        //
        // Returns:
        //     The column given.
        public static GridViewColumn WithWidth(GridViewColumn column, double width)
        {
            SetWidth(column, width);
            return column;
        }
    }
}
