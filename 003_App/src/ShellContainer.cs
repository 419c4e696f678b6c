/*
 * Binds a shell item to its folder handler on demand and enumerates the folder's children through
 * ShellFolderItems. GetBoundFolder caches the bound IShellFolder in a field. A failed bind throws
 * unless the item's parsing name is null or equals the desktop path; in that case GetEnumerator
 * substitutes the desktop folder obtained from the shell. Dispose releases both COM folder
 * references.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.WindowsAPICodePack.Shell;

/// <summary>
/// Shell object containing other shell objects
/// </summary>
[ComVisible(false)]
public abstract class ShellContainer : ShellObject, IEnumerable<ShellObject>, IEnumerable, IDisposable {
    private IShellFolder desktopFolder;
    private IShellFolder boundFolder;

    internal ShellContainer() {
    }

    internal ShellContainer(IShellItemAccess item) : base(item) {
    }

    internal IShellFolder GetBoundFolder() {
        // The bind runs only while no folder is cached, so later calls return the stored
        // reference.
        if (boundFolder == null) {
            Guid handlerId = new Guid(ResourceLookup.GetString(-925653609));
            Guid interfaceId = new Guid(ResourceLookup.GetString(-925653574));
            LockResult result = this.GetNativeShellItem().BindToHandler(IntPtr.Zero, ref interfaceId, ref handlerId, out this.boundFolder);
            // Failure is tolerated only for the desktop itself or for an item without a parsing
            // name; any other item throws with the bind result.
            if (LockStatus.Failed(result)) {
                string path = PathConverter.GetParsingName(this.GetNativeShellItem());
                if (path != null && path != Environment.GetFolderPath(Environment.SpecialFolder.Desktop)) {
                    throw new LockException(result);
                }
            }
        }
        return this.boundFolder;
    }

    protected override void Dispose(bool disposing) {
        if (this.boundFolder != null) {
            // Each field is set to null after release, so a second Dispose skips it; a bound
            // field that shares the desktop folder is released through the desktop field.
            if (this.boundFolder != this.desktopFolder) {
                Marshal.ReleaseComObject(this.boundFolder);
            }
            this.boundFolder = null;
        }
        if (this.desktopFolder != null) {
            Marshal.ReleaseComObject(this.desktopFolder);
            this.desktopFolder = null;
        }
        base.Dispose(disposing);
    }

    public IEnumerator<ShellObject> GetEnumerator() {
        if (this.GetBoundFolder() == null) {
            // The desktop folder is fetched once and reused on later enumerations.
            if (this.desktopFolder == null) {
                ShellNativeMethods.GetDesktopFolder(out this.desktopFolder);
            }
            this.boundFolder = this.desktopFolder;
        }
        return new ShellFolderItems(this);
    }

    IEnumerator IEnumerable.GetEnumerator() {
        return new ShellFolderItems(this);
    }
}
