/*
 * Declares a COM callback through which a shell view asks its host about the default command,
 * state changes, whether to include an item, menu text, view flags, notifications, the current
 * filter, column clicks and view creation.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Every method keeps its native return as LockResult, so the host signals acceptance or refusal
/// through the value it returns rather than by throwing. The declaration order must match the
/// native vtable.
/// </summary>
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("c8ad25a1-3294-41ee-8165-71174bd01c57")]
internal interface IExplorerCommandHandler
{
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    LockResult OnDefaultCommand(System.IntPtr view);
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    LockResult OnStateChange(System.IntPtr view, aoj change);
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    LockResult IncludeObject(System.IntPtr view, System.IntPtr itemId);
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    LockResult GetDefaultMenuText(cfe view, System.IntPtr text, int length);
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    LockResult GetViewFlags(out uint flags);
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    LockResult Notify(System.IntPtr view, zr notification);
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    LockResult GetCurrentFilter(StringBuilder filter, int length);
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    LockResult OnColumnClicked(cfe view, int column);
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
    LockResult OnPreViewCreated(cfe view);
}
