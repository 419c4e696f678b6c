/*
 * Declares a COM interface with a single GetData call, which returns its native result as
 * LockResult rather than throwing.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("4FDEF69C-DBC9-454e-9910-B34F3C64B510")]
internal interface IDataSource
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    LockResult GetData();
}
