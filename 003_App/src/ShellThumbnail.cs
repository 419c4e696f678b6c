/*
 * Produces the thumbnail or icon of a shell item as a GDI+ Bitmap, a WPF BitmapSource or an Icon.
 * Callers set size, format, options and the cache flag first. Each request builds a flag set from
 * that state, asks the native item's GetImage for an HBITMAP of the chosen size, copies it into a
 * managed image and then passes the handle to ShellNativeMethods.nth. The getters for named sizes
 * pick one of two preset sizes depending on whether the format is IconOnly, and native failure
 * codes become .NET exceptions.
 */
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;


[ComVisible(false)]
public sealed class ShellThumbnail
{
    private NativeShellItem shellItem;
    
    /// <summary>
    /// The default request is 256 by 256; only SetSize replaces it, and SetFormat may shrink it.
    /// </summary>
    private System.Windows.Size size = new System.Windows.Size(256,256);
    
    private cfo format;
    
    private ci options;
    
    private bool cacheOnly;
    
    internal ShellThumbnail(ShellObject shellObject)
    {
        // Both a null object and an object whose native item is null raise ArgumentNullException;
        // the accessor is then called a second time to store the item.
        if ((shellObject == null) 
                    || (shellObject.__nb644605b14deaa838b1911da() == null))
        {
            throw new ArgumentNullException(ResourceLookup.con(-925653154));
        }
        shellItem = shellObject.__nb644605b14deaa838b1911da();
    }
    
    public System.Windows.Size GetSize()
    {
        return size;
    }

    public void SetSize(System.Windows.Size value)
    {
        // A zero in either dimension is rejected before the maximum check, so 0 by 64 fails here.
        if ((value.Height == 0) 
                    || (value.Width == 0))
        {
            throw new ArgumentOutOfRangeException(ResourceLookup.con(-925653151), ArgumentMessages.GetZeroThumbnailSizeMessage());
        }
        // The limit is oa.ihj while the format is IconOnly and ta.jix otherwise, taken from the
        // format at the time of the call. Each dimension is compared with the limit on its own.
        System.Windows.Size maximum = ((this.GetFormat() == cfo.IconOnly) ? oa.ihj : ta.jix);
        if ((value.Height > maximum.Height) 
                    || (value.Width > maximum.Width))
        {
            throw new ArgumentOutOfRangeException(ResourceLookup.con(-925653132), string.Format(System.Globalization.CultureInfo.InvariantCulture, ArgumentMessages.GetThumbnailSizeRangeMessage(), maximum.ToString()));
        }
        size = value;
    }
    
    public Bitmap GetBitmap()
    {
        return this.GetBitmap(this.GetSize());
    }
    
    public BitmapSource GetBitmapSource()
    {
        return this.GetBitmapSource(this.GetSize());
    }
    
    public Icon Icon
    {
        get
        {
            // Builds the icon through GetHicon from a bitmap at the current size, so it follows
            // the same size and format rules as GetBitmap.
            return ToOwnedIcon(GetBitmap());
        }
    }
    
    public Bitmap GetSmallBitmap()
    {
        return this.GetBitmap(oa.ihf, ta.jit);
    }
    
    public BitmapSource GetSmallBitmapSource()
    {
        return this.GetBitmapSource(oa.ihf, ta.jit);
    }
    
    public Icon GetSmallIcon()
    {
        return ToOwnedIcon(GetSmallBitmap());
    }
    
    public Bitmap GetMediumBitmap()
    {
        return this.GetBitmap(oa.ihg, ta.jiu);
    }
    
    public BitmapSource GetMediumBitmapSource()
    {
        return this.GetBitmapSource(oa.ihg, ta.jiu);
    }
    
    public Icon GetMediumIcon()
    {
        return ToOwnedIcon(GetMediumBitmap());
    }
    
    public Bitmap GetLargeBitmap()
    {
        return this.GetBitmap(oa.ihh, ta.jiv);
    }
    
    public BitmapSource GetLargeBitmapSource()
    {
        return this.GetBitmapSource(oa.ihh, ta.jiv);
    }
    
    public Icon GetLargeIcon()
    {
        return ToOwnedIcon(GetLargeBitmap());
    }
    
    public Bitmap GetExtraLargeBitmap()
    {
        return this.GetBitmap(oa.ihi, ta.jiw);
    }
    
    public BitmapSource GetExtraLargeBitmapSource()
    {
        return this.GetBitmapSource(oa.ihi, ta.jiw);
    }
    
    public Icon GetExtraLargeIcon()
    {
        return ToOwnedIcon(GetExtraLargeBitmap());
    }
    
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr hIcon);
    
    private static Icon ToOwnedIcon(Bitmap bitmap)
    {
        using (bitmap)
        {
            IntPtr hIcon = bitmap.GetHicon();
            try
            {
                using (Icon temp = Icon.FromHandle(hIcon))
                {
                    return (Icon)temp.Clone();
                }
            }
            finally
            {
                DestroyIcon(hIcon);
            }
        }
    }
    
    public ci GetOptions()
    {
        return options;
    }
    
    public void SetOptions(ci value)
    {
        options = value;
    }
    
    public cfo GetFormat()
    {
        return format;
    }
    
    public void SetFormat(cfo value)
    {
        format = value;
        // Switching to IconOnly replaces an oversized request with oa.ihj as a whole, changing
        // both dimensions even when only one of them was too large. Leaving IconOnly later does
        // not bring back the former size.
        if (this.GetFormat() == cfo.IconOnly)
        {
            if (this.GetSize().Height > oa.ihj.Height
                        || this.GetSize().Width > oa.ihj.Width)
            {
                this.SetSize(oa.ihj);
            }
        }
    }
    
    public bool GetCacheOnly()
    {
        return cacheOnly;
    }
    
    public void SetCacheOnly(bool value)
    {
        cacheOnly = value;
    }
    
    private ShellNativeMethods.apz GetFlags()
    {
        // ResizeToFit is always set and the rest comes from state. For example, cache-only true,
        // options InMemoryOnly and format ThumbnailOnly give ResizeToFit, BiggerSizeOk, MemoryOnly
        // and ThumbnailOnly.
        ShellNativeMethods.apz flags = ShellNativeMethods.apz.ResizeToFit;
        if (this.GetCacheOnly())
        {
            flags |= (ShellNativeMethods.apz.BiggerSizeOk);
        }
        // Options other than InCacheOnly and InMemoryOnly add no flag.
        if (this.GetOptions() == ci.InCacheOnly)
        {
            flags |= ShellNativeMethods.apz.InCacheOnly;
        }
        else if (this.GetOptions() == ci.InMemoryOnly)
        {
            flags |= (ShellNativeMethods.apz.MemoryOnly);
        }
        if (this.GetFormat() == cfo.IconOnly)
        {
            flags |= ShellNativeMethods.apz.IconOnly;
        }
        else if (this.GetFormat() == cfo.ThumbnailOnly)
        {
            flags |= (ShellNativeMethods.apz.ThumbnailOnly);
        }
        return flags;
    }
    
    private IntPtr GetHBitmap(System.Windows.Size requestedSize)
    {
        IntPtr hBitmap = IntPtr.Zero;
        NativeMethods2.ano nativeSize;
        nativeSize = new NativeMethods2.ano();
        // Convert.ToInt32 rounds to the nearest integer and rounds halves to even, so a width of
        // 32.5 is requested as 32 and a width of 33.5 as 34.
        nativeSize.nik(Convert.ToInt32(requestedSize.Width));
        nativeSize.nim(Convert.ToInt32(requestedSize.Height));
        LockResult result = ((yo)shellItem).GetImage(nativeSize, this.GetFlags(), out hBitmap);
        // Only Ok returns a handle. ExtractionFailed becomes InvalidOperationException only under
        // ThumbnailOnly, and ClassNotRegistered always becomes NotSupportedException. Every other
        // result, including ExtractionFailed under the other formats, becomes LockException.
        if (result == LockResult.Ok)
        {
            return hBitmap;
        }
        else if ((result == LockResult.ExtractionFailed)
                    && (this.GetFormat() == cfo.ThumbnailOnly))
        {
            throw new System.InvalidOperationException(ArgumentMessages.GetThumbnailExtractionFailedMessage(), System.Runtime.InteropServices.Marshal.GetExceptionForHR(((int)(result))));
        }
        else if (result == LockResult.ClassNotRegistered)
        {
            throw new System.NotSupportedException(ArgumentMessages.GetNoThumbnailHandlerMessage(), System.Runtime.InteropServices.Marshal.GetExceptionForHR(((int)(result))));
        }
        throw new LockException(result);
    }
    
    private Bitmap GetBitmap(System.Windows.Size iconSize, System.Windows.Size thumbnailSize)
    {
        // Takes the first size under IconOnly and the second otherwise, so each named size has
        // separate icon and thumbnail presets.
        return this.GetBitmap((this.GetFormat() == cfo.IconOnly ? iconSize : thumbnailSize));
    }
    
    private Bitmap GetBitmap(System.Windows.Size requestedSize)
    {
        IntPtr hBitmap = this.GetHBitmap(requestedSize);
        // Bitmap.FromHbitmap copies the image into a new GDI+ bitmap, so the returned bitmap stays
        // usable after the handle is passed to ShellNativeMethods.nth.
        Bitmap bitmap = Bitmap.FromHbitmap(hBitmap);
        ShellNativeMethods.nth(hBitmap);
        return bitmap;
    }
    
    private BitmapSource GetBitmapSource(System.Windows.Size iconSize, System.Windows.Size thumbnailSize)
    {
        return this.GetBitmapSource((this.GetFormat() == cfo.IconOnly ? iconSize : thumbnailSize));
    }
    
    private BitmapSource GetBitmapSource(System.Windows.Size requestedSize)
    {
        IntPtr hBitmap = this.GetHBitmap(requestedSize);
        // The copy uses no palette and the full source rectangle (Int32Rect.Empty), with empty
        // size options, so it keeps the native image size. As in GetBitmap, the handle goes to nth
        // only after the copy exists.
        BitmapSource bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        ShellNativeMethods.nth(hBitmap);
        return bitmapSource;
    }
}
