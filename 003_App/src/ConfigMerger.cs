/// <summary>
/// Merges two SettingsBuilder objects into storeItem. If either one is null, the other is returned
/// as it is. Otherwise each pair of values must agree or a ParseException is thrown, list values
/// are joined into storeItem's lists, and one value is copied from item without any check. When the
/// flags' oza() is aam.Reverse, item's dates are first rewritten through brr.tzi, and text fields
/// are compared in place of dates.
/// </summary>
internal static class ConfigMerger
{
    internal static SettingsBuilder MergeConfig(SettingsBuilder item, SettingsBuilder storeItem, awl responseBuilderFlags)
    {
        // This rewrite runs before the null check below, so item is changed even when storeItem is
        // null and item itself is returned.
        if (item != null && responseBuilderFlags.oza() == aam.Reverse)
        {
            global::System.Nullable<global::System.DateTimeOffset> modifiedDate = item.vlr();
            if (modifiedDate.HasValue)
            {
                SettingsBuilder target = item;
                global::System.Nullable<global::System.DateTimeOffset> modifiedDate2 = item.vlr();
                target.vlw(brr.tzi(modifiedDate2.Value));
            }
            global::System.Nullable<global::System.DateTimeOffset> createdDate = item.vlh();
            if (createdDate.HasValue)
            {
                SettingsBuilder target2 = item;
                global::System.Nullable<global::System.DateTimeOffset> createdDate2 = item.vlh();
                target2.vlu(brr.tzi(createdDate2.Value));
            }
        }
        SettingsBuilder merged;
        // If both are null the result is null; if one is null the result is the other, with no
        // checking or merging.
        if (ConfigMerger.TryTakeEither(item, storeItem, out merged))
        {
            return merged;
        }
        // From here on both objects are non-null, and each merged value is written back into
        // storeItem, which is changed in place and returned.
        storeItem.vlq(ConfigMerger.MergeValue(item.vlp(), storeItem.vlp(), ResourceLookup.con(-925754033)));
        storeItem.vlo(ConfigMerger.MergeValue(item.vln(), storeItem.vln(), ResourceLookup.con(-925731039)));
        storeItem.vlk(ConfigMerger.MergeValue(item.vlj(), storeItem.vlj(), ResourceLookup.con(-925754029)));
        // Only one pair is checked per call: the text values in reverse mode, the nullable dates
        // otherwise.
        if (responseBuilderFlags.oza() == aam.Reverse)
        {
            storeItem.vlu(ConfigMerger.MergeText(item.vlt(), storeItem.vlt(), ResourceLookup.con(-925754016)));
            storeItem.vlw(ConfigMerger.MergeText(item.vlv(), storeItem.vlv(), ResourceLookup.con(-925753986)));
        }
        else
        {
            storeItem.vli(ConfigMerger.MergeDate(item.vlh(), storeItem.vlh(), ResourceLookup.con(-925754230)));
            storeItem.vls(ConfigMerger.MergeDate(item.vlr(), storeItem.vlr(), ResourceLookup.con(-925754214)));
        }
        // List values build up: item's elements are appended after storeItem's, and duplicates are
        // kept.
        storeItem.vku(ConfigMerger.MergeLists<Channel2>(item.vkt(), storeItem.vkt()));
        storeItem.vla(ConfigMerger.MergeLists<Channel2>(item.vkz(), storeItem.vkz()));
        storeItem.vky(ConfigMerger.MergeLists<Batch>(item.vkx(), storeItem.vkx()));
        storeItem.vlg(ConfigMerger.MergeLists<Route>(item.vlf(), storeItem.vlf()));
        // item's value is passed to storeItem without any comparison or null check.
        storeItem.vlm(item.vll());
        return storeItem;
    }

    /// <summary>
    /// Appends source into target and returns target itself, so target [a, b] and source [c] give
    /// [a, b, c] in that same list object. A non-null target is cast to List&lt;T&gt;, so it has to
    /// be a List&lt;T&gt; instance.
    /// </summary>
    private static global::System.Collections.Generic.IEnumerable<T> MergeLists<T>(global::System.Collections.Generic.IEnumerable<T> source, global::System.Collections.Generic.IEnumerable<T> target)
    {
        global::System.Collections.Generic.IEnumerable<T> result;
        if (ConfigMerger.TryTakeEither<global::System.Collections.Generic.IEnumerable<T>>(source, target, out result))
        {
            return result;
        }
        global::System.Collections.Generic.List<T> list = (global::System.Collections.Generic.List<T>)target;
        foreach (T current in source)
        {
            list.Add(current);
        }
        return list;
    }

    /// <summary>
    /// Two non-null values conflict when their ltd results differ or when their ltf strings differ
    /// under ordinal comparison. The ltd check runs first and decides the error message. When both
    /// checks pass, target is kept.
    /// </summary>
    private static aew MergeValue(aew source, aew target, string name)
    {
        aew result;
        if (ConfigMerger.TryTakeEither<aew>(source, target, out result))
        {
            return result;
        }
        if (source.ltd() != target.ltd())
        {
            throw new ParseException(ErrorMessages.wkp(name, source.ltd().ToString(), target.ltd().ToString()));
        }
        if (string.CompareOrdinal(source.ltf(), target.ltf()) != 0)
        {
            throw new ParseException(ErrorMessages.wkq(name, source.ltf(), target.ltf()));
        }
        return target;
    }

    /// <summary>
    /// Ordinal comparison is case-sensitive, so "abc" against "ABC" throws, while a null on either
    /// side never does.
    /// </summary>
    private static string MergeText(string source, string target, string name)
    {
        string result;
        if (ConfigMerger.TryTakeEither<string>(source, target, out result))
        {
            return result;
        }
        if (string.CompareOrdinal(source, target) != 0)
        {
            throw new ParseException(ErrorMessages.wkq(name, source, target));
        }
        return target;
    }

    /// <summary>
    /// Nullable DateTimeOffset comparison goes by the UTC instant, so 10:00+02:00 and 08:00+00:00
    /// count as equal, and the offset kept is target's.
    /// </summary>
    private static global::System.Nullable<global::System.DateTimeOffset> MergeDate(global::System.Nullable<global::System.DateTimeOffset> source, global::System.Nullable<global::System.DateTimeOffset> target, string name)
    {
        global::System.Nullable<global::System.DateTimeOffset> result;
        if (ConfigMerger.TryTakeEitherValue<global::System.DateTimeOffset>(source, target, out result))
        {
            return result;
        }
        if (source != target)
        {
            throw new ParseException(ErrorMessages.wkq(name, source.ToString(), target.ToString()));
        }
        return target;
    }

    /// <summary>
    /// Returns true whenever at least one argument is null and gives back the other one, which is
    /// null if both are. It returns false with a default result only when both are non-null, and
    /// callers take that as the signal to compare.
    /// </summary>
    private static bool TryTakeEither<T>(T first, T second, out T result) where T : class
    {
        if (((object)first) == null)
        {
            result = second;
            return true;
        }
        if (((object)second) == null)
        {
            result = first;
            return true;
        }
        result = default(T);
        return false;
    }

    /// <summary>
    /// Applies the same rule as TryTakeEither to nullable value types, with HasValue taking the
    /// place of the null check.
    /// </summary>
    private static bool TryTakeEitherValue<T>(global::System.Nullable<T> first, global::System.Nullable<T> second, out global::System.Nullable<T> result) where T : struct
    {
        if (!first.HasValue)
        {
            result = second;
            return true;
        }
        if (!second.HasValue)
        {
            result = first;
            return true;
        }
        result = default(global::System.Nullable<T>);
        return false;
    }
}
