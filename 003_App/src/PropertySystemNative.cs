/*
 * Imports propsys.dll functions that translate between property keys and their canonical names and
 * fetch property descriptions, either for one key or as a list parsed from a string. All of them
 * use Unicode strings and set the last error.
 */
using System.Runtime.InteropServices;

internal static class PropertySystemNative
{
    /// <summary>
    /// Returns the native result as an int, where a non-negative value means success, so check it
    /// before using name.
    /// </summary>
    [DllImport("propsys.dll", CharSet = CharSet.Unicode, EntryPoint = "PSGetNameFromPropertyKey", SetLastError = true)]
    internal static extern int GetNameFromPropertyKey(ref LockToken key, [MarshalAs(UnmanagedType.LPWStr)] out string name);
    /// <summary>
    /// The only import here that returns LockResult instead of a raw int.
    /// </summary>
    [DllImport("propsys.dll", CharSet = CharSet.Unicode, EntryPoint = "PSGetPropertyDescription", SetLastError = true)]
    internal static extern LockResult GetPropertyDescription(ref LockToken key, ref System.Guid interfaceId, [MarshalAs(UnmanagedType.Interface)] out ahu description);
    [DllImport("propsys.dll", CharSet = CharSet.Unicode, EntryPoint = "PSGetPropertyKeyFromName", SetLastError = true)]
    internal static extern int GetPropertyKeyFromName([In][MarshalAs(UnmanagedType.LPWStr)] string name, out LockToken key);
    [DllImport("propsys.dll", CharSet = CharSet.Unicode, EntryPoint = "PSGetPropertyDescriptionListFromString", SetLastError = true)]
    internal static extern int GetPropertyDescriptionListFromString([In][MarshalAs(UnmanagedType.LPWStr)] string propertyList, [In] ref System.Guid interfaceId, out adi list);
}
