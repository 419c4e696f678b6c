using System;

internal static class ExpressionEvaluator2
{
    public static object EvaluateExpression(string expression, Mode mode)
    {
        return EvaluateExpressionWithContext(expression, mode, null, null);
    }

    public static object EvaluateExpressionWithContext(string expression, Mode mode, Filter filter, IScopedHost host)
    {
        ArgumentChecks.NotNull<string>(expression, ResourceLookup.GetString(-925733002));

        if (host != null && filter == null)
            throw new ParseException(ErrorMessages.HostRequiresFilter());

        if (filter == null)
            filter = FilterDefaults.Default;

        ExpressionScanner scanner = new ExpressionScanner(expression, false, false);

        ExpressionHeader header;
        Exception expressionException;
        scanner.ReadHeader(out header, out expressionException);

        if (header.Dialect == ExpressionDialect.BracketedExpression)
            return ExpressionEngine.EvaluateBracketed(expression, mode, filter, host);

        object value = ExpressionParser.Parse(scanner);

        if (host != null)
            value = ExpressionEngine.ApplyHost(value, filter, host, mode);

        if (value is WriteOptions)
            ArgumentGuards.RequireAtLeastTwoIndex(mode);

        return value;
    }

    public static string FormatValue(object target, Mode mode)
    {
        return FormatValueWithCulture(target, mode, null);
    }

    public static string FormatValueWithCulture(object target, Mode mode, Filter filter)
    {
        return FormatValueWithOptions(target, mode, filter, ReaderBase.GetDefault());
    }

    public static string FormatValueWithOptions(object target, Mode mode, Filter filter, ReaderBase reader)
    {
        if (target == null)
            target = new NullValue();

        if (filter == null)
            filter = FilterDefaults.Default;

        NullValue nullValue = target as NullValue;
        if (nullValue != null)
            return ExpressionEngine.FormatNull(nullValue);

        ValueList list = target as ValueList;
        if (list != null)
            return ExpressionEngine.FormatList(list, filter, mode, reader);

        ValueRecord record = target as ValueRecord;
        if (record != null)
            return ExpressionEngine.FormatRecord(record, filter, mode, reader);

        return ExpressionEngine.FormatStandard(target, mode);
    }
}
