/*
 * Declares a string key/value store that enumerates all entries, reports its count, reserves
 * capacity, gets and sets values by key, and opens a Stream.
 */
using System.Collections.Generic;
using System.IO;

internal interface Document
{
    System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> GetAllEntries();
    int GetCount();
    void SetCapacity(int capacity);
    string GetValue(string key);
    void SetValue(string key, string value);
    System.IO.Stream OpenStream();
}
