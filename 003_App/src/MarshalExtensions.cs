/*
 * Reads a T from unmanaged memory at a pointer using Marshal.PtrToStructure.
 */
using System;
using System.Runtime.InteropServices;

internal static class MarshalExtensions
{
    public static T ReadStructure<T>(this IntPtr that)
    {
        return (T) Marshal.PtrToStructure(that, typeof (T));
    }
}
