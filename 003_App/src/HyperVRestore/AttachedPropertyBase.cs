using System;
using System.Windows;

namespace HyperVRestore
{
    /// <summary>Base of the attached-property holders (ColumnWidth): whether a value is set, and the value as nullable.</summary>
    internal abstract class AttachedPropertyBase
    {
        protected static bool HasLocalValue(DependencyObject o, DependencyProperty property)
        {
            return o.ReadLocalValue(property) != DependencyProperty.UnsetValue;
        }

        protected static Nullable<double> GetNullableValue(DependencyObject o, DependencyProperty property)
        {
            if (o == null || !HasLocalValue(o, property))
                return null;
            return (double)o.GetValue(property);
        }
    }
}
