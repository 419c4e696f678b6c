/*
 * Reads a JSON value into an entity object. A null primitive is handled through cek.yqc and yields
 * null. An object is read recursively into string-keyed dictionaries, lists and primitive values
 * and then handed to the active provider's writer factory. ReadObject and ReadArray call each
 * other for nesting and share the reader's position. A result that stays null, from a non-object
 * token or a failed conversion, ends in a ParseException.
 */
using System.Collections.Generic;

internal static class JsonValueReader
{
    internal static WriteOptions ReadEntityValue(bqq reader, bool alreadyInside, Record record, IDescribable expectedType, bool validateNullValue, int recursionDepth, string propertyName)
    {
        ArgumentGuards.RequireAtLeastTwoIndex(record.ctx());
        // With alreadyInside set, the object's start has already been passed, so the null check is
        // skipped.
        if (!alreadyInside && TryReadNullPrimitive(reader, record, expectedType, validateNullValue, propertyName))
        {
            return null;
        }
        WriteOptions result = null;
        if (alreadyInside || reader.__n43f337b159153a893c8c3b27() == cba.StartObject)
        {
            IDictionary<string, object> values = ReadObject(reader, alreadyInside, record, recursionDepth);
            WriterFactory factory = ProviderFactory.GetActive().Writer();
            // The flag from NameFormatter.rjf on the expected type picks the type argument, zy or
            // brl, for the factory conversion.
            if (NameFormatter.rjf(expectedType))
            {
                result = factory.__n2e3bc7b15d89ff6be00ae8f4<zy>(values);
            }
            else
            {
                result = factory.__n2e3bc7b15d89ff6be00ae8f4<brl>(values);
            }
        }
        if (result == null)
        {
            throw new ParseException(ErrorMessages.xew());
        }

        return result;
    }

    internal static bool TryReadNullPrimitive(bqq reader, Record record, IScopedHost expectedType, bool validateNullValue, string propertyName)
    {
        if (reader.__n43f337b159153a893c8c3b27() == cba.PrimitiveValue && reader.__nd74469cd8bb8049223867d9b() == null)
        {
            byl.vvk(reader);
            cek.yqc(record.cua(), expectedType, record.ctw(), validateNullValue, record.ctx(), propertyName);
            return true;
        }

        return false;
    }

    private static IDictionary<string, object> ReadObject(bxr reader, bool alreadyInside, Record record, int recursionDepth)
    {
        // recursionDepth is a by-value parameter, so the ref update here reaches only this call
        // and the nested calls it starts, never the caller's count.
        xb.kdf(ref recursionDepth, record.ctw().__n15ee2a06eb9762f0bef0e6eb().lzf());
        IDictionary<string, object> values = new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.Ordinal);
        if (!alreadyInside)
        {
            byl.vvk(reader);
        }

        while (reader.__n43f337b159153a893c8c3b27() != cba.EndObject)
        {
            string name = byl.vve(reader);
            object value = null;
            switch (reader.__n43f337b159153a893c8c3b27())
            {
                case cba.PrimitiveValue:
                    value = byl.vvf(reader);
                    break;
                case cba.StartArray:
                    value = ReadArray(reader, record, recursionDepth);
                    break;
                case cba.StartObject:
                    value = ReadObject(reader, false, record, recursionDepth);
                    break;
                case cba.EndObject:
                // A token that cannot start a value, including EndObject right after a name,
                // abandons the object and returns null to the caller.
                default:
                    return null;
            }

            // Names compare ordinally, so differing case counts as distinct. A repeated name makes
            // Dictionary.Add throw ArgumentException.
            values.Add(name, value);
        }

        byl.vva(reader);
        return values;
    }

    private static IEnumerable<object> ReadArray(bxr reader, Record record, int recursionDepth)
    {
        xb.kdf(ref recursionDepth, record.ctw().__n15ee2a06eb9762f0bef0e6eb().lzf());
        List<object> items = new System.Collections.Generic.List<object>();
        byl.vvk(reader);
        while (reader.__n43f337b159153a893c8c3b27() != cba.EndArray)
        {
            switch (reader.__n43f337b159153a893c8c3b27())
            {
                case cba.PrimitiveValue:
                    items.Add(byl.vvf(reader));
                    break;
                case cba.StartObject:
                    items.Add(ReadObject(reader, false, record, recursionDepth));
                    break;
                case cba.StartArray:
                    items.Add(ReadArray(reader, record, recursionDepth));
                    break;
                case cba.EndObject:
                default:
                    // An unexpected token returns null for the whole array, which the enclosing
                    // object or array then stores as that element's value.
                    return null;
            }
        }

        byl.vvc(reader);
        return items;
    }
}
