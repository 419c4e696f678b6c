using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CommonLogic.Components
{
    /// <summary>Shell icons of a file extension and of a folder (Windows SHGetFileInfo).</summary>
    public static partial class iconHelper
    {
        public enum SystemIconSize { Large = 0x0, Small = 0x1 }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }

        private const uint SHGFI_ICON = 0x100;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        public static Icon IconFromExtensionShell(string extension, SystemIconSize size)
        {
            return shellIcon("*" + extension, FILE_ATTRIBUTE_NORMAL, size);
        }

        public static Icon GetDefaultFolderIcon(SystemIconSize size)
        {
            return shellIcon("folder", FILE_ATTRIBUTE_DIRECTORY, size);
        }

        private static Icon shellIcon(string path, uint attributes, SystemIconSize size)
        {
            SHFILEINFO info = new SHFILEINFO();
            SHGetFileInfo(path, attributes, ref info, (uint)Marshal.SizeOf(info), SHGFI_ICON | SHGFI_USEFILEATTRIBUTES | (uint)size);
            if (info.hIcon == IntPtr.Zero)
                return SystemIcons.WinLogo;
            Icon icon = (Icon)Icon.FromHandle(info.hIcon).Clone();
            DestroyIcon(info.hIcon);
            return icon;
        }
    }

    public static partial class IconUtilities
    {
        public static ImageSource ToImageSource(Icon icon)
        {
            return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
    }
}
