/*
 * Declares a COM interface over a shell item. It binds the item to handlers, walks to its parent,
 * reads its display name and attributes, and compares it with other items. It also reaches the
 * item's property stores and reads single properties by LockToken key as typed values. Some
 * methods return their native result for the caller to check, while the rest throw on failure.
 * Callers must therefore handle both styles depending on the member.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

/// <summary>
/// Methods must stay in native vtable order. The first five repeat the base NativeShellItem's slots
/// so that later methods land at the right offsets, and reordering or dropping any of them shifts
/// every call after it.
/// </summary>
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("7E9FB0D3-919F-4307-AB2E-9B1860310C93")]
internal interface IShellItemAccess : NativeShellItem
{
    /// <summary>
    /// PreserveSig members return the native result as LockResult or int and do not throw for it.
    /// Members without PreserveSig turn a failure result into an exception.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    LockResult BindToHandler([In] System.IntPtr bindContext, [In] ref System.Guid handlerId, [In] ref System.Guid interfaceId, [MarshalAs(UnmanagedType.Interface)] out chd handler);
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    LockResult GetParent([MarshalAs(UnmanagedType.Interface)] out NativeShellItem parent);
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    LockResult GetDisplayName([In] ShellNativeMethods.apx nameType, [MarshalAs(UnmanagedType.LPWStr)] out string name);
    [MethodImpl(MethodImplOptions.InternalCall)]
    void GetAttributes([In] ShellNativeMethods.apq mask, out ShellNativeMethods.apq attributes);
    [MethodImpl(MethodImplOptions.InternalCall)]
    void Compare([In][MarshalAs(UnmanagedType.Interface)] NativeShellItem other, [In] uint hint, out int order);
    /// <summary>
    /// Returns the raw result as an int, not as LockResult, and hands the store back typed as
    /// IPersistFile.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    int GetPropertyStore([In] ShellNativeMethods.app flags, [In] ref System.Guid interfaceId, [MarshalAs(UnmanagedType.Interface)] out IPersistFile store);
    [MethodImpl(MethodImplOptions.InternalCall)]
    void GetPropertyStoreWithCreateObject([In] ShellNativeMethods.app flags, [In][MarshalAs(UnmanagedType.IUnknown)] object createObject, [In] ref System.Guid interfaceId, out System.IntPtr store);
    [MethodImpl(MethodImplOptions.InternalCall)]
    void GetPropertyStoreForKeys([In] ref LockToken keys, [In] uint keyCount, [In] ShellNativeMethods.app flags, [In] ref System.Guid interfaceId, [MarshalAs(UnmanagedType.IUnknown)] out IPersistFile store);
    [MethodImpl(MethodImplOptions.InternalCall)]
    void GetPropertyDescriptionList([In] ref LockToken keyType, [In] ref System.Guid interfaceId, out System.IntPtr list);
    [MethodImpl(MethodImplOptions.InternalCall)]
    LockResult Update([In][MarshalAs(UnmanagedType.Interface)] System.Runtime.InteropServices.ComTypes.IBindCtx bindContext);
    [MethodImpl(MethodImplOptions.InternalCall)]
    void GetProperty([In] ref LockToken key, [Out] LockRequest value);
    [MethodImpl(MethodImplOptions.InternalCall)]
    void GetCLSID([In] ref LockToken key, out System.Guid clsid);
    [MethodImpl(MethodImplOptions.InternalCall)]
    void GetFileTime([In] ref LockToken key, out System.Runtime.InteropServices.ComTypes.FILETIME fileTime);
    [MethodImpl(MethodImplOptions.InternalCall)]
    void GetInt32([In] ref LockToken key, out int value);
    /// <summary>
    /// GetString is the only typed getter that keeps its result code, so a failed lookup comes back
    /// as LockResult instead of throwing.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    LockResult GetString([In] ref LockToken key, [MarshalAs(UnmanagedType.LPWStr)] out string value);
    [MethodImpl(MethodImplOptions.InternalCall)]
    void GetUInt32([In] ref LockToken key, out uint value);
    [MethodImpl(MethodImplOptions.InternalCall)]
    void GetUInt64([In] ref LockToken key, out ulong value);
    /// <summary>
    /// The boolean arrives as an int, so treat any non-zero value as true.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    void GetBool([In] ref LockToken key, out int value);
}
