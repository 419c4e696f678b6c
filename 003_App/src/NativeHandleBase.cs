/*
 * Base for SafeHandle wrappers that start with a zero handle, treat zero as invalid, and own the
 * handle so it is released.
 */
using System;
using System.Runtime.InteropServices;

internal abstract class NativeHandleBase : SafeHandle {

    protected NativeHandleBase() : base(IntPtr.Zero, true) { }

    public override bool IsInvalid {
        get { return this.handle == IntPtr.Zero; }
    }
}
