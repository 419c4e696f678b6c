/// <summary>
/// Builds error message texts. Each method fetches a format string from ResourceLookup.con using
/// its own fixed key and hands it to TextFormatter: iht when there is nothing to insert, and ihs
/// with an object array when there are arguments. Method names record only how many arguments the
/// text takes, numbered in order of appearance. Callers therefore choose a message by method, not
/// by any name that states its meaning.
/// </summary>
internal static class ExceptionMessages
{
    /// <summary>
    /// The argument becomes the only element of a new array, so a null arg0 still gives a
    /// one-element array rather than a null array.
    /// </summary>
    internal static string FormatOneArg01(object arg0)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925654193), new object[] { arg0 });
    }

    /// <summary>
    /// No-argument texts skip the array and pass only the looked-up string to iht.
    /// </summary>
    internal static string GetNoArgText01()
    {
        return TextFormatter.iht(ResourceLookup.con(-925654155));
    }

    internal static string GetNoArgText02()
    {
        return TextFormatter.iht(ResourceLookup.con(-925654362));
    }

    internal static string GetNoArgText03()
    {
        return TextFormatter.iht(ResourceLookup.con(-925654327));
    }

    /// <summary>
    /// Arguments keep parameter order in the array: arg0 is element 0 and arg1 is element 1.
    /// </summary>
    internal static string FormatTwoArgs01(object arg0, object arg1)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925654524), new object[] { arg0, arg1 });
    }

    internal static string GetNoArgText04()
    {
        return TextFormatter.iht(ResourceLookup.con(-925654503));
    }

    internal static string GetNoArgText05()
    {
        return TextFormatter.iht(ResourceLookup.con(-925654457));
    }

    internal static string FormatOneArg02(object arg0)
    {
        // As with every one-argument message, a fresh single-element array is built on each call
        // and nothing is shared between calls.
        return TextFormatter.ihs(ResourceLookup.con(-925654412), new object[] { arg0 });
    }

    internal static string GetNoArgText06()
    {
        return TextFormatter.iht(ResourceLookup.con(-925655658));
    }

    internal static string FormatOneArg03(object arg0)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925655620), new object[] { arg0 });
    }

    internal static string GetNoArgText07()
    {
        return TextFormatter.iht(ResourceLookup.con(-925655585));
    }

    internal static string GetNoArgText08()
    {
        return TextFormatter.iht(ResourceLookup.con(-925655804));
    }

    internal static string GetNoArgText09()
    {
        return TextFormatter.iht(ResourceLookup.con(-925655770));
    }

    internal static string FormatOneArg04(object arg0)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925655732), new object[] { arg0 });
    }

    internal static string FormatTwoArgs02(object arg0, object arg1)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925655709), new object[] { arg0, arg1 });
    }

    /// <summary>
    /// The three values fill elements 0, 1 and 2 in parameter order. Passing them in a different
    /// order changes which slot each one lands in.
    /// </summary>
    internal static string FormatThreeArgs01(object arg0, object arg1, object arg2)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925655924), new object[] { arg0, arg1, arg2 });
    }

    internal static string FormatOneArg05(object arg0)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925655896), new object[] { arg0 });
    }

    internal static string FormatOneArg06(object arg0)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925655856), new object[] { arg0 });
    }

    internal static string GetNoArgText10()
    {
        return TextFormatter.iht(ResourceLookup.con(-925655810));
    }

    internal static string GetNoArgText11()
    {
        return TextFormatter.iht(ResourceLookup.con(-925656028));
    }

    internal static string FormatOneArg07(object arg0)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925656007), new object[] { arg0 });
    }

    internal static string GetNoArgText12()
    {
        return TextFormatter.iht(ResourceLookup.con(-925655971));
    }

    internal static string GetNoArgText13()
    {
        return TextFormatter.iht(ResourceLookup.con(-925655941));
    }

    internal static string GetNoArgText14()
    {
        return TextFormatter.iht(ResourceLookup.con(-925655124));
    }

    internal static string FormatOneArg08(object arg0)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925655088), new object[] { arg0 });
    }

    /// <summary>
    /// The only message here that takes four values. They go to ihs as elements 0 through 3, in
    /// parameter order.
    /// </summary>
    internal static string FormatFourArgs01(object arg0, object arg1, object arg2, object arg3)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925655056), new object[] { arg0, arg1, arg2, arg3 });
    }

    internal static string FormatTwoArgs03(object arg0, object arg1)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925655265), new object[] { arg0, arg1 });
    }

    internal static string FormatThreeArgs02(object arg0, object arg1, object arg2)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925655234), new object[] { arg0, arg1, arg2 });
    }

    /// <summary>
    /// Takes no arguments, so the looked-up text goes to iht exactly as returned, with nothing
    /// inserted.
    /// </summary>
    internal static string GetNoArgText15()
    {
        return TextFormatter.iht(ResourceLookup.con(-925655202));
    }

    internal static string FormatOneArg09(object arg0)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925655173), new object[] { arg0 });
    }

    internal static string FormatOneArg10(object arg0)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925655379), new object[] { arg0 });
    }

    internal static string GetNoArgText16()
    {
        return TextFormatter.iht(ResourceLookup.con(-925655344));
    }

    internal static string GetNoArgText17()
    {
        return TextFormatter.iht(ResourceLookup.con(-925655300));
    }

    internal static string FormatOneArg11(object arg0)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925655521), new object[] { arg0 });
    }

    internal static string GetNoArgText18()
    {
        return TextFormatter.iht(ResourceLookup.con(-925655487));
    }

    internal static string FormatOneArg12(object arg0)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925655443), new object[] { arg0 });
    }

    internal static string GetNoArgText19()
    {
        return TextFormatter.iht(ResourceLookup.con(-925656695));
    }

    internal static string GetNoArgText20()
    {
        return TextFormatter.iht(ResourceLookup.con(-925656656));
    }

    internal static string GetNoArgText21()
    {
        return TextFormatter.iht(ResourceLookup.con(-925656612));
    }

    internal static string FormatOneArg13(object arg0)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925656578), new object[] { arg0 });
    }

    internal static string FormatOneArg14(object arg0)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925656807), new object[] { arg0 });
    }

    /// <summary>
    /// Both arguments are passed through unchanged, including nulls, and their formatting is left
    /// to ihs.
    /// </summary>
    internal static string FormatTwoArgs04(object arg0, object arg1)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925689289), new object[] { arg0, arg1 });
    }

    /// <summary>
    /// Like every method in this class, it reads its text through ResourceLookup.con at call time
    /// rather than holding it in a field.
    /// </summary>
    internal static string FormatOneArg15(object arg0)
    {
        return TextFormatter.ihs(ResourceLookup.con(-925656764), new object[] { arg0 });
    }
}
