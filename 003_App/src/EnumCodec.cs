/*
 * Converts between text and the Toggle and RecordPart enums, reading every accepted spelling from
 * ResourceLookup by numeric key. ParseRecordPart and FormatRecordPart use the same key for each
 * RecordPart member, so a key change must be made in both together.
 */
using System;

internal static class EnumCodec
{
    internal static Toggle? ParseToggle(string value)
    {
        // A null input yields null, whereas non-null text that matches neither value throws.
        if (value == null)
            return null;

        // Ordinal case-insensitive matching accepts the looked-up text in any letter case.
        if (string.Equals(value, ResourceLookup.GetString(-925759688), StringComparison.OrdinalIgnoreCase))
            return Toggle.On;
        if (string.Equals(value, ResourceLookup.GetString(-925759691), StringComparison.OrdinalIgnoreCase))
            return Toggle.Off;

        // The message lists both accepted values, joined by a separator also taken from
        // ResourceLookup.
        throw new ParseException(ErrorMessages.InvalidValue(value, string.Join(ResourceLookup.GetString(-925730178), new[] { ResourceLookup.GetString(-925759691), ResourceLookup.GetString(-925759688) })));
    }
    internal static RecordPart? ParseRecordPart(string recordPart)
    {
        if (recordPart == null)
            return null;

        // Matching here is exact and case-sensitive; unknown text falls through to null rather
        // than throwing.
        if (recordPart == ResourceLookup.GetString(-925761229))
            return RecordPart.Metadata;
        if (recordPart == ResourceLookup.GetString(-925761234))
            return RecordPart.Count;
        if (recordPart == ResourceLookup.GetString(-925753726))
            return RecordPart.Value;
        if (recordPart == ResourceLookup.GetString(-925761213))
            return RecordPart.Batch;
        if (recordPart == ResourceLookup.GetString(-925755702))
            return RecordPart.Links;

        return null;
    }
    internal static string FormatRecordPart(RecordPart element)
    {
        switch (element)
        {
            case RecordPart.Batch:
                return ResourceLookup.GetString(-925761213);
            case RecordPart.Count:
                return ResourceLookup.GetString(-925761234);
            case RecordPart.Links:
                return ResourceLookup.GetString(-925755702);
            case RecordPart.Metadata:
                return ResourceLookup.GetString(-925761229);
            case RecordPart.Value:
                return ResourceLookup.GetString(-925753726);
        }

        // Reached for values outside the five cases, such as an integer cast to RecordPart.
        throw new InvalidOperationException(ResourceLookup.GetString(-925761014) + element);
    }
}
