/*
 * Declares the shell link COM interface, which reads and writes a shortcut's target path, item ID
 * list, description, working directory, arguments, hot key, show command and icon, and resolves
 * the link against a window. Getters fill a StringBuilder that the caller supplies, up to the
 * length passed beside it, so the buffer's capacity should match that length.
 */
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Method order mirrors the native vtable. No method uses PreserveSig, so a failed call throws
/// instead of returning a code.
/// </summary>
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("000214F9-0000-0000-C000-000000000046")]
internal interface IShellLink
{
    void GetPath([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, System.IntPtr findData, uint flags);
    void GetIDList(out System.IntPtr idList);
    void SetIDList(System.IntPtr idList);
    void GetDescription([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
    void GetWorkingDirectory([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int maxPath);
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
    void GetArguments([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int maxPath);
    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
    void GetHotKey(out short hotKey);
    void SetHotKey(short hotKey);
    void GetShowCmd(out uint showCommand);
    void SetShowCmd(uint showCommand);
    void GetIconLocation([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maxPath, out int iconIndex);
    void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
    void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved);
    void Resolve(System.IntPtr window, uint flags);
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
}
