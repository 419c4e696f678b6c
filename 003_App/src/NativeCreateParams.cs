/*
 * Holds plain settings (mode, count, limit, owner, enabled flag, inputs, outputs and codes)
 * together with one xu.ye instance that the constructor creates and fills. Apart from that
 * instance, every field starts at its default value and changes only through its setter. The xu.ye
 * instance has no public setter, and since its fields are assigned through GetNative's return
 * value, it is a reference type whose fields are edited through that reference.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal sealed class NativeCreateParams
{
    private int mode;

    private int count;

    private int limit;

    private bwb owner;

    private bool enabled;

    private xu.ye native;

    private xu.xx[] inputs;

    private xu.xx[] outputs;

    /// <summary>
    /// Stays null until SetCodes is called; owner, inputs and outputs likewise stay null until
    /// their setters run.
    /// </summary>
    private List<int> codes;

    internal NativeCreateParams()
    {
        this.SetNative(new xu.ye());
        // The size field comes from Marshal.SizeOf on the instance just created, so it matches the
        // unmanaged layout of that type.
        this.GetNative().kgr = (uint)Marshal.SizeOf(this.GetNative());
        this.GetNative().kgs = System.IntPtr.Zero;
        this.GetNative().kgt = System.IntPtr.Zero;
        this.GetNative().kgu = (xu.yc)8;
        this.GetNative().kgv = (xu.yg)1;
        this.GetNative().kgx = new xu.yb(0);
        this.GetNative().khk = new xu.yb(0);
        this.GetNative().kho = 0u;
        this.GetNative().kha = 0u;
        this.GetNative().khd = 0u;
        this.GetNative().khb = System.IntPtr.Zero;
        this.GetNative().khe = System.IntPtr.Zero;
        this.GetNative().khc = 0;
        this.GetNative().khf = 0;
        // Unlike the constants around them, these three fields take their values from bnv at
        // construction time, so each instance gets whatever bnv returns at that moment.
        this.GetNative().kgw = bnv.tec();
        this.GetNative().kgy = bnv.ted();
        this.GetNative().kgz = bnv.tee();
        this.GetNative().khg = null;
        this.GetNative().khh = null;
        this.GetNative().khi = null;
        this.GetNative().khj = null;
        this.GetNative().khl = null;
    }

    public int GetMode()
    {
        return this.mode;
    }

    public void SetMode(int value)
    {
        this.mode = value;
    }

    public int GetCount()
    {
        return this.count;
    }

    public void SetCount(int value)
    {
        this.count = value;
    }

    public int GetLimit()
    {
        return this.limit;
    }

    public void SetLimit(int value)
    {
        this.limit = value;
    }

    public bwb GetOwner()
    {
        return this.owner;
    }

    public void SetOwner(bwb value)
    {
        this.owner = value;
    }

    public bool IsEnabled()
    {
        return this.enabled;
    }

    public void SetEnabled(bool value)
    {
        this.enabled = value;
    }

    public xu.ye GetNative()
    {
        return this.native;
    }

    private void SetNative(xu.ye value)
    {
        this.native = value;
    }

    public xu.xx[] GetInputs()
    {
        return this.inputs;
    }

    public void SetInputs(xu.xx[] value)
    {
        this.inputs = value;
    }

    public xu.xx[] GetOutputs()
    {
        return this.outputs;
    }

    public void SetOutputs(xu.xx[] value)
    {
        this.outputs = value;
    }

    public List<int> GetCodes()
    {
        return this.codes;
    }

    public void SetCodes(List<int> value)
    {
        this.codes = value;
    }
}
