/*
 * Declares a COM interface that creates a query parser loaded with keywords for a language,
 * initializes that parser's options, and sets single options. CreateLoadedParser has to run first
 * because InitializeOptions acts on the parser it returns. Every method gives back its native
 * result as LockResult instead of throwing.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("A879E3C4-AF77-44fb-8F37-EBD1487CF920")]
internal interface IParserFactory
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    LockResult CreateLoadedParser([In][MarshalAs(UnmanagedType.LPWStr)] string keywords, [In] ushort languageId, [In] ref System.Guid interfaceId, out ahj parser);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    LockResult InitializeOptions([In] bool reset, [In] bool applyDefaults, [In] ahj parser);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    LockResult SetOption([In] cku option, [In] LockRequest value);
}
