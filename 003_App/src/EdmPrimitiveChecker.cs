/*
 * Decides whether a value fits the primitive kind that bcp.qsz reports for a type. Boolean, Int32
 * and String kinds always pass, Double passes only when finite, and every other kind fails.
 */
using System;
using Microsoft.Data.Edm;

internal static class EdmPrimitiveChecker
{
    internal static bool IsNonFiniteDouble(double value)
    {
        return double.IsInfinity(value) || double.IsNaN(value);
    }

    internal static bool IsValidPrimitive(sh value, IDescribable type)
    {
        EdmPrimitiveTypeKind kind = bcp.qsz(type);
        switch (kind)
        {
            case EdmPrimitiveTypeKind.Boolean:
            case EdmPrimitiveTypeKind.Int32:
            case EdmPrimitiveTypeKind.String:
                return true;
            case EdmPrimitiveTypeKind.Double:
                // NaN or either infinity fails, for example the result of 1.0 / 0.0.
                double number = (double) value.jcw();
                return !IsNonFiniteDouble(number);
            default:
                return false;
        }
    }
}
