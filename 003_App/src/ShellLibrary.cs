/*
 * Wraps a native shell library object so it can be created, opened, edited and enumerated as a
 * list of folders. Every constructor and factory first passes NetworkGuard.RequireWindows7, then
 * either loads an existing library (from a known folder, a name, a path or a native item) or saves
 * a new one. Two fields carry the shared state: nativeLibrary, used for every read and write, and
 * nativePerceivedTypeShellObject, returned as this object's own shell item. Each setter writes
 * through nativeLibrary and then calls Commit, so every change is persisted at once. The folder
 * list is never cached: Count, the indexer, Contains and enumeration each query the native folder
 * array again. After Dispose, nativeLibrary is null and any member that uses it throws
 * NullReferenceException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.WindowsAPICodePack.Shell;

/// <summary>
/// Describes a shell library, such as Documents, Pictures, etc.  A library
///  is essentially a standard shell container that points to children in
///  several known and custom locations.
/// </summary>
[ComVisible(false)]
public sealed class ShellLibrary :
    ShellContainer,
    IList<FolderItem>,
    ICollection<FolderItem>,
    IEnumerable<FolderItem>,
    System.Collections.IEnumerable
{
    #region private constructors

    /// <summary>
    /// Private constructor that ensures the native library implementation exists.
    /// </summary>
    private ShellLibrary()
    {
        // Every constructor chains to this one, so on anything older than Windows 7 a
        // PlatformNotSupportedException is thrown before any native object is created.
        NetworkGuard.RequireWindows7();
    }


    /// <summary>
    /// Private constructor for native implementation
    /// </summary>
    /// <param name="nativeLibrary">
    /// The native library object.
    /// </param>
    private ShellLibrary(INativeShellLibrary nativeLibrary) : this()
    {
        // The caller has already loaded the native library; this instance takes ownership of it
        // and releases it in Dispose.
        this.nativeLibrary = nativeLibrary;
    }


    /// <summary>
    /// Private constructor for specifying a library based on a library KnownFolder.
    /// </summary>
    /// <param name="knownFolder">
    /// Container that specifies a known library shell folder.
    /// </param>
    /// <param name="isReadOnly">Indicates whether to open the library in read only mode.</param>
    private ShellLibrary(FolderContainer knownFolder, bool isReadOnly) : this()
    {
        this.knownFolder = knownFolder;
        // A fresh native library object is created here and then filled by loading the known
        // folder's id below.
        nativeLibrary = (INativeShellLibrary)new NativeLibraryObject();
        LibraryLoadMode readOnly;

        // isReadOnly true maps to STGM_READ and false to STGM_READWRITE; the mode is fixed for the
        // life of the loaded object.
        readOnly = isReadOnly ? LibraryLoadMode.STGM_READ : LibraryLoadMode.STGM_READWRITE;

        // The known folder's own shell item becomes this library's item, so Name and
        // GetNativeShellItem resolve through the known folder.
        nativePerceivedTypeShellObject = ((ShellObject)knownFolder).GetShellObject();

        Guid knownFolderId = knownFolder.GetFolderId();

        try
        {
            // A known folder that is not a library makes the load throw InvalidCastException or
            // NotImplementedException; both are rethrown as ArgumentException naming knownFolder,
            // so callers handle a single exception type.
            nativeLibrary.LoadLibraryFromKnownFolder(ref knownFolderId, readOnly);
        }
        catch (InvalidCastException)
        {
            throw new ArgumentException(ArgumentMessages.ShellLibraryInvalidParameter(), "knownFolder");
        }
        catch (NotImplementedException)
        {
            throw new ArgumentException(ArgumentMessages.ShellLibraryInvalidParameter(), "knownFolder");
        }
    }

    #endregion

    #region Public constructors

    /// <summary>
    /// Creates a new library with the given name in the libraries known folder.
    /// </summary>
    /// <param name="libraryName">
    /// Name of the library.
    /// </param>
    /// <param name="overwrite">Indicates an existing library with the same name should be overwritten.</param>
    public ShellLibrary(string libraryName, bool overwrite) :
        this()
    {
        // An empty or null name is rejected before any native object exists.
        if(string.IsNullOrEmpty(libraryName))
            throw new ArgumentException(ArgumentMessages.ShellLibraryNullOrEmptyName(), ResourceLookup.GetString(-925653714));

        // The name is stored before saving; the Name getter falls back to the file name only while
        // base.Name is still null.
        Name = libraryName;

        // The same resource string is parsed in CreateDefaultLibrary, so this constructor saves
        // into the folder that method returns.
        Guid librariesFolderId = new Guid(ResourceLookup.GetString(-925653711));
        // overwrite true maps to OverrideExisting; false maps to FailIfThere, which makes the save
        // below fail when a library with this name already exists.
        ShellNativeMethods.LibrarySaveOptions saveOptions = overwrite ? ShellNativeMethods.LibrarySaveOptions.OverrideExisting : ShellNativeMethods.LibrarySaveOptions.FailIfThere;

        nativeLibrary = (INativeShellLibrary)new NativeLibraryObject();

        // SaveInKnownFolder writes the new library and hands back its shell item, which becomes
        // this object's item.
        nativeLibrary.SaveInKnownFolder(ref librariesFolderId, libraryName, saveOptions, out nativePerceivedTypeShellObject);
    }


    /// <summary>
    /// Creates a new library with the given name in the given known folder.
    /// </summary>
    /// <param name="libraryName">
    /// Name of the library.
    /// </param>
    /// <param name="sourceKnownFolder">
    /// The known folder that will hold the library.
    /// </param>
    /// <param name="overwrite">Indicates an existing library with the same name should be overwritten.</param>
    public ShellLibrary(string libraryName, FolderContainer sourceKnownFolder, bool overwrite) :
        this()
    {
        if (string.IsNullOrEmpty(libraryName))
            throw new ArgumentException(ArgumentMessages.ShellLibraryNullOrEmptyName(), ResourceLookup.GetString(-925653660));

        // The supplied known folder is stored, and its id decides where the library file is saved.
        knownFolder = sourceKnownFolder;

        Name = libraryName;

        Guid knownFolderId = knownFolder.GetFolderId();
        ShellNativeMethods.LibrarySaveOptions saveOptions = overwrite ? ShellNativeMethods.LibrarySaveOptions.OverrideExisting : ShellNativeMethods.LibrarySaveOptions.FailIfThere;

        nativeLibrary = (INativeShellLibrary)new NativeLibraryObject();

        nativeLibrary.SaveInKnownFolder(ref knownFolderId, libraryName, saveOptions, out nativePerceivedTypeShellObject);
    }


    /// <summary>
    /// Creates a new library with the given name in the given folder.
    /// </summary>
    /// <param name="libraryName">
    /// Name of the library. for example, Music.
    /// </param>
    /// <param name="folderPath">
    /// The folder that will hold the library.
    /// </param>
    /// <param name="overwrite">Indicates an existing library with the same name should be overwritten.</param>
    public ShellLibrary(string libraryName,
                                string folderPath,
                                bool overwrite) : this()
    {
        if (string.IsNullOrEmpty(libraryName))
            throw new ArgumentException(ArgumentMessages.ShellLibraryNullOrEmptyName(), ResourceLookup.GetString(-925653649));

        // The holding folder must already exist; the check runs before any native work, so nothing
        // is created for a missing path.
        if (!Directory.Exists(folderPath))
            throw new DirectoryNotFoundException(ArgumentMessages.ShellLibraryAddedFolderMustExist());

        Name = libraryName;

        ShellNativeMethods.LibrarySaveOptions saveOptions = overwrite ? ShellNativeMethods.LibrarySaveOptions.OverrideExisting : ShellNativeMethods.LibrarySaveOptions.FailIfThere;

        // folderPath is parsed into a native shell item that Save uses as the destination folder.
        Guid guidIShellItem = new Guid(ResourceLookup.GetString(-925653646));
        NativeShellItem shellItemIn;
        ShellNativeMethods.SHCreateItemFromParsingName(folderPath, IntPtr.Zero, ref guidIShellItem, out shellItemIn);

        nativeLibrary = (INativeShellLibrary)new NativeLibraryObject();

        // Save writes the library into the folder item and returns the library's own shell item.
        nativeLibrary.Save(shellItemIn, libraryName, saveOptions, out nativePerceivedTypeShellObject);
    }

    #endregion

    #region Local storage

    /// <summary>
    /// Array position must match the FolderKind values: SetFolderKind indexes by (int)value and
    /// GetLibraryFolderTypeFromGuid casts the matching index back, so reordering entries breaks
    /// both directions.
    /// </summary>
    private static Guid[] libraryFolderTypeGuids =
        {
        new Guid("5C4F28B5-F869-4E84-8E60-F11DB97C5CC7"), // GenericFolder
        new Guid("7D49D726-3C21-4F05-99AA-FDC2C9474656"), // Docs 
        new Guid("94D6DDCC-4A68-4175-A374-BD584A510B78"), // Music 
        new Guid("B3690E58-E961-423B-B687-386EBFD83239"), // Pictures 
        new Guid("5FA96407-7E77-483C-AC93-691D05850DE8"), // Videos
    };

    /// <summary>
    /// The name of the library. When no name was given, it is taken from
    /// the library file name.
    /// </summary>
    public override string Name
    {
        get
        {
            // The name is derived lazily from the parsing name without its extension, for example
            // a parsing name ending in Music.library-ms gives Music, and it is cached in base.Name
            // so the lookup runs once.
            if (base.Name == null && GetNativeShellItem() != null)
                base.Name = Path.GetFileNameWithoutExtension(
                    PathConverter.GetParsingName(GetNativeShellItem()));
            return base.Name;
        }
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Gets the icon for the library.
    /// </summary>
    public IconInfo GetIconReference()
    {
        string iconPath;
        // The native icon string is wrapped in IconInfo; SetIconReference writes the same text
        // form back.
        nativeLibrary.GetIcon(out iconPath);
        return new IconInfo(iconPath);
    }

    /// <summary>
    /// Sets the icon for the library.
    /// </summary>
    /// <remarks>If an invalid icon reference is provided, the shell will provide a default icon.</remarks>
    public void SetIconReference(IconInfo value)
    {
        nativeLibrary.SetIcon(value.GetText());
        // Commit persists the icon change immediately rather than waiting for Dispose.
        nativeLibrary.Commit();
    }

    /// <summary>
    /// Gets the file type of the library.  This controls the default icon associated with the library and
    ///  the list of commands that can be exectued on the library.
    /// </summary>
    public FolderKind GetFolderKind()
    {
        Guid folderType;

        nativeLibrary.GetFolderType(out folderType);

        // A folder type outside the five known GUIDs makes the helper throw
        // ArgumentOutOfRangeException; GetFolderTypeId returns the raw GUID without that check.
        return GetLibraryFolderTypeFromGuid(folderType);
    }

    /// <summary>
    /// Sets the file type of the library.
    /// </summary>
    public void SetFolderKind(FolderKind value)
    {
        // (int)value indexes the five-entry array, so a FolderKind outside 0 to 4 throws
        // IndexOutOfRangeException before anything is written.
        Guid folderType = libraryFolderTypeGuids[(int)value];
        nativeLibrary.SetFolderType(ref folderType);
        nativeLibrary.Commit();
    }

    /// <summary>
    /// Same as GetFolderKind, but returns the folder type guid as it is.
    /// </summary>
    public Guid GetFolderTypeId()
    {
        Guid folderType;

        nativeLibrary.GetFolderType(out folderType);

        return folderType;
    }

    /// <summary>
    /// Linear search over the five GUIDs; for example the Music GUID matches at index 2 and returns
    /// (FolderKind)2. No match throws rather than returning a default kind.
    /// </summary>
    private static FolderKind GetLibraryFolderTypeFromGuid(Guid guidLibraryFolder)
    {

        // Get library folder type and map it using the array that contains Guids for all folder types.
        // The index of the matching Guid in the array will be the index in to the Enumeration.

        for (int index = 0; index < libraryFolderTypeGuids.Length; index++)
        {

            if (guidLibraryFolder.Equals(libraryFolderTypeGuids[index]))
            {
                return (FolderKind)index;
            }
        }

        throw new ArgumentOutOfRangeException("guidLibraryFolder", ArgumentMessages.ShellLibraryUnknownGuidType());
    }


    /// <summary>
    /// Gets the default save location for a library.
    /// </summary>
    public string GetDefaultSaveFolder()
    {
        Guid id = new Guid(ResourceLookup.GetString(-925653646));
        NativeShellItem saveFolderItem;
        // Detect lets the native library choose which default save folder to report; the returned
        // item is turned into its parsing name.
        nativeLibrary.GetDefaultSaveFolder(
            ShellNativeMethods.DefaultSaveFolderType.Detect,
            ref id,
            out saveFolderItem);

        return PathConverter.GetParsingName(saveFolderItem);
    }

    /// <summary>
    /// Sets the default save location for a library.
    /// </summary>
    public void SetDefaultSaveFolder(string value)
    {
        // An empty string gets ArgumentNullException and a missing directory gets
        // DirectoryNotFoundException, both before any native call.
        if (string.IsNullOrEmpty(value))
            throw new ArgumentNullException("value");
        if (!Directory.Exists(value))
            throw new DirectoryNotFoundException(
                ArgumentMessages.ShellLibrarySaveLocationDoesNotExist());

        // A relative path is made absolute against the current directory first, so with current
        // directory C:\Work the value Docs becomes C:\Work\Docs.
        String fullPathValue = new DirectoryInfo(value).FullName;

        // Create an IShellItem
        Guid guidIShellItem = new Guid(ResourceLookup.GetString(-925653646));
        NativeShellItem shellSaveLocation;
        ShellNativeMethods.SHCreateItemFromParsingName(fullPathValue,
            IntPtr.Zero,
            ref guidIShellItem,
            out shellSaveLocation);

        // The parsed shell item is set as the default save folder, then committed.
        nativeLibrary.SetDefaultSaveFolder(ShellNativeMethods.DefaultSaveFolderType.Detect,
            shellSaveLocation);

        nativeLibrary.Commit();
    }


    /// <summary>
    /// Indicates whether a library is pinned for use in other common file dialogs, such as Open and Save As.
    /// </summary>
    public bool GetPinnedState()
    {
        ShellNativeMethods.ShellLibraryOptions options = ShellNativeMethods.ShellLibraryOptions.PinnedToNavigationPane;

        // GetOptions overwrites the initial value through its out parameter; only the
        // PinnedToNavigationPane bit is then tested.
        nativeLibrary.GetOptions(out options);

        return ((options & ShellNativeMethods.ShellLibraryOptions.PinnedToNavigationPane) == ShellNativeMethods.ShellLibraryOptions.PinnedToNavigationPane);
    }

    /// <summary>
    /// Pins or unpins the library for use in other common file dialogs.
    /// </summary>
    public void SetPinnedState(bool value)
    {
        // Only really setting one flag 
        ShellNativeMethods.ShellLibraryOptions optionsValue = ShellNativeMethods.ShellLibraryOptions.Default;
        if (value)
        {
            optionsValue |= ShellNativeMethods.ShellLibraryOptions.PinnedToNavigationPane;
        }
        else
        {
            optionsValue &= ~ShellNativeMethods.ShellLibraryOptions.PinnedToNavigationPane;
        }

        // The mask argument restricts the change to PinnedToNavigationPane, leaving other option
        // bits as they were, which is why optionsValue can start from Default.
        nativeLibrary.SetOptions(ShellNativeMethods.ShellLibraryOptions.PinnedToNavigationPane, optionsValue);
        nativeLibrary.Commit();
    }

    /// <summary>
    /// Closes the library.
    /// </summary>
    public void CloseLibrary()
    {
        // After this the instance cannot be used, because nativeLibrary is released and set to
        // null.
        Dispose();
    }

    #endregion

    #region ShellObject members

    internal override NativeShellItem GetNativeShellItem()
    {
        // Both the native item and the shell object are the one held in
        // nativePerceivedTypeShellObject, set by the constructors and factories.
        return GetShellObject();
    }

    internal override IShellItemAccess GetShellObject()
    {
        return nativePerceivedTypeShellObject;
    }

    #endregion

    #region Static methods

    /// <summary>
    /// Returns the known folder that holds the libraries.
    /// </summary>
    public static FolderContainer CreateDefaultLibrary()
    {
        NetworkGuard.RequireWindows7();

        // Returns the known folder that holds the libraries, not a library itself.
        return KnownFolderRegistry.FromKnownFolderId(new Guid(ResourceLookup.GetString(-925653711)));
    }

    /// <summary>
    /// Returns a library object given the name of the library.
    /// </summary>
    /// <param name="libraryName">
    /// Name of library.
    /// </param>
    /// <param name="isReadOnly">Indicates whether to open the library in read only mode.</param>
    /// <returns> An instance of ShellLibrary class.</returns>
    public static ShellLibrary CreateNamedLibrary(string libraryName, bool isReadOnly)
    {
        NetworkGuard.RequireWindows7();

        // If no libraries folder is found, librariesPath is empty and Path.Combine yields only the
        // file name, a relative path.
        FolderContainer librariesFolder = DefaultFolderProvider.GetLibrariesFolder();
        string librariesPath = librariesFolder != null ? librariesFolder.GetParsingName() : string.Empty;

        NativeShellItem shellItem;

        Guid guidIShellItem = new Guid(ResourceLookup.GetString(-925653646));
        // Create an IShellItem
        int hresult = ShellNativeMethods.SHCreateItemFromParsingName(Path.Combine(librariesPath, libraryName + ".library-ms"),
                            IntPtr.Zero,
                            ref guidIShellItem,
                            out shellItem);

        // A failed HRESULT is thrown as LockException before any native library object is created.
        if (!LockStatus.Succeeded(hresult))
            throw new LockException(hresult);

        INativeShellLibrary nativeLibrary = (INativeShellLibrary)new NativeLibraryObject();
        LibraryLoadMode readOnly = isReadOnly ? LibraryLoadMode.STGM_READ : LibraryLoadMode.STGM_READWRITE;

        nativeLibrary.LoadLibraryFromItem(shellItem, readOnly);

        ShellLibrary library = new ShellLibrary(nativeLibrary);

        // Once the native library is wrapped, any failure while attaching the item or name
        // disposes the wrapper so the COM object is released before the exception propagates.
        try
        {
            library.nativePerceivedTypeShellObject = (IShellItemAccess)shellItem;
            library.Name = libraryName;

            return library;
        }
        catch
        {
            library.Dispose();
            throw;
        }
    }


    /// <summary>
    /// Returns a library object given the name and the folder that holds it.
    /// </summary>
    /// <param name="libraryName">
    /// Name of library without the .library-ms extension.
    /// </param>
    /// <param name="folderPath">
    /// Folder that holds the library.
    /// </param>
    /// <param name="isReadOnly">Indicates whether to open the library in read only mode.</param>
    /// <returns> An instance of ShellLibrary class.</returns>
    public static ShellLibrary OpenLibraryFromPath(string libraryName,
                                                    string folderPath,
                                                    bool isReadOnly)
    {
        NetworkGuard.RequireWindows7();

        NativeShellItem shellItem;

        // The library file path is built as in CreateNamedLibrary, but under the caller's folder
        // instead of the libraries folder.
        string libPathName = Path.Combine(folderPath,
                (libraryName + ".library-ms"));

        // ShellItemLoader resolves the file path to the native item passed to LoadLibraryFromItem.
        ShellItemLoader shellFile = ShellItemLoader.FromFilePath(libPathName);

        shellItem = shellFile.GetNativeShellItem();

        INativeShellLibrary nativeLibrary = (INativeShellLibrary)new NativeLibraryObject();
        LibraryLoadMode readOnly = isReadOnly ? LibraryLoadMode.STGM_READ : LibraryLoadMode.STGM_READWRITE;

        nativeLibrary.LoadLibraryFromItem(shellItem, readOnly);

        ShellLibrary library = new ShellLibrary(nativeLibrary);

        try
        {
            library.nativePerceivedTypeShellObject = (IShellItemAccess)shellItem;
            library.Name = libraryName;

            return library;
        }
        catch
        {
            library.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns a library object given the native shell item of the library.
    /// </summary>
    /// <param name="nativeLibraryItem">
    /// Native shell item of library.
    /// </param>
    /// <param name="isReadOnly">Indicates whether to open the library in read only mode.</param>
    /// <returns> An instance of ShellLibrary class.</returns>
    internal static ShellLibrary FromNativeItem(
                NativeShellItem nativeLibraryItem, bool isReadOnly)
    {
        NetworkGuard.RequireWindows7();

        INativeShellLibrary nativeLibrary = (INativeShellLibrary)new NativeLibraryObject();

        LibraryLoadMode readOnly = isReadOnly ? LibraryLoadMode.STGM_READ : LibraryLoadMode.STGM_READWRITE;

        nativeLibrary.LoadLibraryFromItem(nativeLibraryItem, readOnly);
        
        ShellLibrary library = new ShellLibrary(nativeLibrary);
        // The caller's item becomes the library's own item; there is no cleanup block here, unlike
        // the public factories.
        library.nativePerceivedTypeShellObject = (IShellItemAccess)nativeLibraryItem;

        return library;
    }


    /// <summary>
    /// Returns a library object given a known library folder.
    /// </summary>
    /// <param name="knownFolder">
    /// Known library folder.
    /// </param>
    /// <param name="isReadOnly">Indicates whether to open the library in read only mode.</param>
    /// <returns> An instance of ShellLibrary class.</returns>
    public static ShellLibrary FromKnownFolder(FolderContainer knownFolder, bool isReadOnly)
    {
        NetworkGuard.RequireWindows7();

        return new ShellLibrary(knownFolder, isReadOnly);
    }

    /// <summary>
    /// SHShowManageLibraryUI runs on a new STA thread while the caller blocks on Join, so the
    /// dialog works even when the calling thread is MTA. resultCode is read only after Join, when
    /// the worker has finished writing it. allowAllLocations selects NonIndexableLocationWarning,
    /// otherwise Default, and a failing result is thrown as LockException.
    /// </summary>
    private static void ShowManageDialog(ShellLibrary library, IntPtr windowHandle, string title, string instruction, bool allowAllLocations)
    {
        int resultCode = 0;

        // The dialog needs a single threaded apartment.
        Thread staWorker = new Thread(() =>
        {
            resultCode = ShellNativeMethods.SHShowManageLibraryUI(
                library.GetNativeShellItem(),
                windowHandle,
                title,
                instruction,
                allowAllLocations ? ShellNativeMethods.LibraryManageDialogOptions.NonIndexableLocationWarning : ShellNativeMethods.LibraryManageDialogOptions.Default);
        });

        staWorker.SetApartmentState(ApartmentState.STA);
        staWorker.Start();
        staWorker.Join();

        if (!LockStatus.Succeeded(resultCode))
            throw new LockException(resultCode);
    }

    /// <summary>
    /// Shows the library management dialog for the library in the given folder.
    /// </summary>
    public static void ApplyToPath(string libraryName, string folderPath, IntPtr windowHandle, string title, string instruction, bool allowAllLocations)
    {
        // The library is opened read only and disposed when the dialog returns, on success or on
        // exception.
        using (ShellLibrary library = OpenLibraryFromPath(libraryName, folderPath, true))
        {
            ShowManageDialog(library, windowHandle, title, instruction, allowAllLocations);
        }
    }

    /// <summary>
    /// Shows the library management dialog for the named library.
    /// </summary>
    public static void ApplyToNamedLibrary(string libraryName, IntPtr windowHandle, string title, string instruction, bool allowAllLocations)
    {
        // CreateNamedLibrary opens an existing library by name; it does not create one.
        using (ShellLibrary library = CreateNamedLibrary(libraryName, true))
        {
            ShowManageDialog(library, windowHandle, title, instruction, allowAllLocations);
        }
    }

    /// <summary>
    /// Shows the library management dialog for a known library folder.
    /// </summary>
    public static void ApplyToKnownFolder(FolderContainer knownFolder, IntPtr windowHandle, string title, string instruction, bool allowAllLocations)
    {
        using (ShellLibrary library = FromKnownFolder(knownFolder, true))
        {
            ShowManageDialog(library, windowHandle, title, instruction, allowAllLocations);
        }
    }

    #endregion

    #region ICollection<FolderItem> Members

    /// <summary>
    /// Adds a folder to the library.
    /// </summary>
    /// <param name="item">The folder to be added.</param>
    public void Add(FolderItem item)
    {
        if (item == null)
            throw new ArgumentNullException("item");

        // The folder is added through its native item and committed immediately.
        nativeLibrary.AddFolder(item.GetNativeShellItem());
        nativeLibrary.Commit();
    }

    /// <summary>
    /// Adds a folder, identified by its file system path, to the library.
    /// </summary>
    /// <param name="item">The file system path to the folder.</param>
    public void AddFromPath(string item)
    {
        // Existence is checked first, so a missing path gives DirectoryNotFoundException instead
        // of a native error.
        if (!Directory.Exists(item))
            throw new DirectoryNotFoundException(ArgumentMessages.ShellLibraryAddedFolderMustExist());

        Add(FolderItem.FromFolderPath(item));
    }

    /// <summary>
    /// Removes all folders from the library.
    /// </summary>
    public void Clear()
    {
        // A snapshot of the folders is taken first, each is removed, and a single Commit persists
        // the result; an empty library simply commits.
        List<FolderItem> list = GetShellFileSystemFolders();
        foreach (FolderItem sfsf in list)
        {
            nativeLibrary.RemoveFolder(sfsf.GetNativeShellItem());
        }

        nativeLibrary.Commit();
    }

    /// <summary>
    /// Removes a folder from the library.
    /// </summary>
    /// <param name="item">The folder to be removed from the library.</param>
    /// <returns>Returns true if removed, otherwise, false, if the folder wasn't in the library to begin with.</returns>
    public bool Remove(FolderItem item)
    {
        if (item == null)
            throw new ArgumentNullException("item");

        // Any COMException from the removal or the commit is reported as false, so a folder absent
        // from the library returns false without throwing.
        try
        {
            nativeLibrary.RemoveFolder(item.GetNativeShellItem());
            nativeLibrary.Commit();
        }
        catch (COMException)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Removes a folder, identified by its file system path, from the library.
    /// </summary>
    /// <param name="path">The file system path to be removed from the library.</param>
    /// <returns>Returns true if removed, otherwise, false, if the folder wasn't in the library to begin with.</returns>
    public bool RemoveByPath(string path)
    {
        // The path is wrapped as a FolderItem and handled by Remove, with the same true or false
        // result.
        FolderItem sffSystemFolder = FolderItem.FromFolderPath(path);
        return Remove(sffSystemFolder);
    }

    #endregion

    #region Cleanup

    /// <summary>
    /// Disposes the native library object.
    /// </summary>
    /// <param name="disposing">True if the dispose method is being called from user code, false then the Dispose is being
    /// called by the finalizer.</param>
    protected override void Dispose(bool disposing)
    {
        // The COM object is released once and the field cleared, so a second Dispose or the
        // finalizer does not release it again.
        if (nativeLibrary != null)
        {
            Marshal.ReleaseComObject(nativeLibrary);
            nativeLibrary = null;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// A destructor that allows proper cleanup of the ShellLibrary
    /// prior to garbage collection.
    /// </summary>
    ~ShellLibrary()
    {
        // The finalizer passes false; the native release above still runs because it does not
        // depend on disposing.
        Dispose(false);
    }

    #endregion

    #region Private helpers

    List<FolderItem> GetShellFileSystemFolders()
    {
        // Every caller gets a new list built from the native array, so results always reflect the
        // library's current state.
        return GetFoldersFromArray();
    }

    List<FolderItem> GetFoldersFromArray()
    {
        ComItemCollection itemsArray;
        uint sisfin = 0;
        // The interface id requested for the returned item array comes from a resource string.
        Guid guid = new Guid(ResourceLookup.GetString(-925692431));

        List<FolderItem> folders = new List<FolderItem>();

        LockResult hr = nativeLibrary.GetFolders(
        ShellNativeMethods.LibraryFolderFilter.AllItems,
        ref guid,
        out itemsArray);

        // A failing HRESULT yields an empty list instead of an exception, so Count reads 0 and
        // enumeration is empty.
        if(!LockStatus.Succeeded(hr))
            return folders;

        itemsArray.GetCount(out sisfin);

        for (uint si = 0; si < sisfin; si++)
        {
            NativeShellItem shellItem;
            itemsArray.GetItemAt(
                si,
                out shellItem);

            // Each native item is wrapped in a new FolderItem; the array itself is released after
            // the loop.
            folders.Add(new FolderItem(shellItem as IShellItemAccess));
        }
        if (itemsArray != null)
        {
            Marshal.ReleaseComObject(itemsArray);
            itemsArray = null;
        }
        return folders;

    }

    #endregion

    #region IEnumerable<FolderItem> Members

    /// <summary>
    /// Enumerator for library folders. This property allows enumeration over the library's locations by default.
    /// </summary>
    /// <returns>An enumerator for library folders.</returns>
    public new IEnumerator<FolderItem> GetEnumerator()
    {
        // Enumeration walks a snapshot, so changes made to the library during a loop are not seen
        // by it.
        return GetShellFileSystemFolders().GetEnumerator();
    }

    #endregion

    #region IEnumerable Members

    /// <summary>
    /// Enumerator for the library folders. This property allows enumeration over the library's locations by default.
    /// </summary>
    /// <returns>An enumerator for library folders.</returns>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetShellFileSystemFolders().GetEnumerator();
    }


    #endregion

    #region contains

    /// <summary>
    /// Determines if an individual folder, identified by its file system path, is part of the library.
    /// </summary>
    /// <param name="path">The full file system path to be checked similar to "c:\users\public\documents".</param>
    /// <returns>If the folder is part of the library, it returns true, else false.</returns>
    public bool ContainsPath(string path)
    {
        if (string.IsNullOrEmpty(path))
            throw new ArgumentNullException("path");

       return GetShellFileSystemFolders().Any(fsf => string.Equals(path, fsf.GetParsingName(), StringComparison.OrdinalIgnoreCase));

    }

    /// <summary>
    /// Determines if an individual folder is part of the library.
    /// </summary>
    /// <param name="item">The folder to be checked.</param>
    /// <returns>If the folder is part of the library, it returns true, else false.</returns>
    public bool Contains(FolderItem item)
    {
        if (item == null)
            throw new ArgumentNullException("item");

        // Membership is decided by parsing name, not by object identity.
        return GetShellFileSystemFolders().Any(fsf => string.Equals(item.GetParsingName(), fsf.GetParsingName(), StringComparison.OrdinalIgnoreCase));
    }

    #endregion

    #region IList<FolderItem> Members

    /// <summary>
    /// Determines the index of a specific item in the IList`1.
    /// </summary>
    /// <param name="item">The interface to locate in the ShellLibrary.
    /// </param>
    /// <returns>The index of item if found in the ShellLibrary; otherwise, -1.
    /// </returns>
    public int IndexOf(FolderItem item)
    {
        // List.IndexOf uses FolderItem's own equality, unlike Contains, which compares parsing
        // names.
        return GetShellFileSystemFolders().IndexOf(item);
    }

    /// <summary>
    /// Not supported. This method is inherited from an interface implementation.
    /// </summary>
    void IList<FolderItem>.Insert(int index, FolderItem item)
    {
        // Folder order is controlled by the native library, so positional insert is refused.
        throw new NotSupportedException();
    }

    /// <summary>
    /// Not supported. This method is inherited from an interface implementation.
    /// </summary>
    void IList<FolderItem>.RemoveAt(int index)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Gets the folder at the specified index of the library. Setting is not supported.
    /// </summary>
    public FolderItem this[int index]
    {
        get
        {
            // Each access refetches the folder list; an index outside it throws
            // ArgumentOutOfRangeException from List.
            return GetShellFileSystemFolders()[index];
        }
        set
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Not supported. This method is inherited from an interface implementation.
    /// </summary>
    void ICollection<FolderItem>.CopyTo(FolderItem[] array, int arrayIndex)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// The number of folders in the library.
    /// </summary>
    public int Count
    {
        get
        {
            // Counting refetches the whole folder list on every read.
            return GetShellFileSystemFolders().Count;
        }
    }

    /// <summary>
    /// Always false.
    /// </summary>
    public bool IsReadOnly
    {
        get
        {
            return false;
        }
    }

    #endregion

    #region Internal members

    /// <summary>
    /// Owned native library object; set by every constructor or factory and cleared only in
    /// Dispose.
    /// </summary>
    private INativeShellLibrary nativeLibrary;

    /// <summary>
    /// Set only by the constructors that take a known folder; null for libraries opened by name,
    /// path or native item.
    /// </summary>
    private FolderContainer knownFolder;

    #endregion

    /// <summary>
    /// Determines if the Shell libraries are available.
    /// </summary>
    /// <returns>True if libraries are available.</returns>
    public static bool IsSupported()
    {
        // Libraries are a Windows 7 feature.
        return NetworkGuard.IsWindows7OrLater();
    }
}
