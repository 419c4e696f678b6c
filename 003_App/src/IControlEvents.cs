/*
 * Declares a COM callback that a file dialog raises when one of its added controls acts: an item
 * is selected, a button is clicked, a check button is toggled, or a control is about to activate.
 * Each call names the control by controlId and passes the TextSink customization object.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// No method uses PreserveSig, so an exception thrown by a handler reaches the native caller as a
/// failure code.
/// </summary>
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("36116642-D713-4B97-9B83-7484A9D00433")]
internal interface IControlEvents
{
    [MethodImpl(MethodImplOptions.InternalCall)]
    void OnItemSelected([In][MarshalAs(UnmanagedType.Interface)] TextSink customize, [In] int controlId, [In] int itemId);
    [MethodImpl(MethodImplOptions.InternalCall)]
    void OnButtonClicked([In][MarshalAs(UnmanagedType.Interface)] TextSink customize, [In] int controlId);
    [MethodImpl(MethodImplOptions.InternalCall)]
    void OnCheckButtonToggled([In][MarshalAs(UnmanagedType.Interface)] TextSink customize, [In] int controlId, [In] bool isChecked);
    [MethodImpl(MethodImplOptions.InternalCall)]
    void OnControlActivating([In][MarshalAs(UnmanagedType.Interface)] TextSink customize, [In] int controlId);
}
