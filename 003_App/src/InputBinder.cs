/*
 * Checks a target window, given as a handle or a WPF element, and an optional array of touch
 * points before passing both to NativeInterop. Both public methods test their target first and
 * then share one array check, so invalid input throws an ArgumentException before any native call.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Runtime.InteropServices;

[System.Runtime.InteropServices.ComVisible(false)]
public sealed class InputBinder
{
    // Do not allow any code outside this library to instantiate this class.
    internal InputBinder() { }

    /// <summary>
    /// IntPtr.Zero is rejected before the array is checked, so a bad handle is reported even when
    /// the array is also invalid.
    /// </summary>
    public void AttachToHandle(IntPtr parentWindowHandle, TouchPoint[] buttonOptions)
    {
        // Verify the argument.
        if (parentWindowHandle == IntPtr.Zero)
        {
            throw new ArgumentException(ArgumentMessages.ParentWindowHandleZero(), "parentWindowHandle");
        }

        // Validate the rest of the arguments.
        ValidateButtonOptionsArray(buttonOptions);

        NativeInterop.AttachToHandle(parentWindowHandle, buttonOptions);
    }

    public void AttachToElement(System.Windows.UIElement parentWindow, TouchPoint[] buttonOptions)
    {
        // Verify the argument.
        if (parentWindow == null)
        {
            throw new ArgumentNullException("parentWindow");
        }

        // Validate the rest of the arguments.
        ValidateButtonOptionsArray(buttonOptions);

        NativeInterop.AttachToElement(parentWindow, buttonOptions);
    }

    /// <summary>
    /// A null array passes; a non-null one must hold 1 to 7 entries, so 0 or 8 items throw while 7
    /// pass.
    /// </summary>
    private static void ValidateButtonOptionsArray(TouchPoint[] buttonOptions)
    {
        if (buttonOptions != null && buttonOptions.Length == 0)
        {
            throw new ArgumentException(ArgumentMessages.ButtonArrayEmpty(), "buttonOptions");
        }

        const int maxButtonsSupported = 7;
        if (buttonOptions != null && buttonOptions.Length > maxButtonsSupported)
        {
            throw new ArgumentException(ArgumentMessages.ButtonArrayTooLong(), "buttonOptions");
        }
    }
}
