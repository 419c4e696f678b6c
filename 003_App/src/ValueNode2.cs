/*
 * Holds one int under type code 1 and carries it, together with the mxv value, into other nodes
 * through CopyFrom and into new ones through Clone.
 */
using System;


internal sealed class ValueNode2 : amn
{
    [System.Runtime.CompilerServices.SpecialName]
    public override int GetTypeCode()
    {
        return 1;
    }
    private int value;

    public ValueNode2()
    {
    }

    public int GetValue()
    {
        return value;
    }

    public void SetValue(int value)
    {
        this.value = value;
    }

    /// <summary>
    /// mxw runs before the type check, so a source whose code is not 1 still passes on its mxv
    /// value before ArgumentOutOfRangeException is thrown.
    /// </summary>
    public override ValueNode CopyFrom(ValueNode source)
    {
        this.mxw(source.mxv());
        int typeCode = source.GetTypeCode();
        if (typeCode == 1)
        {
            this.SetValue((((ValueNode2)(source))).GetValue());
        }
        else
        {
            throw new System.ArgumentOutOfRangeException();
        }
        return this;
    }

    public override ValueNode Clone()
    {
        ValueNode2 copy = new ValueNode2();
        copy.SetValue(this.value);
        copy.mxw(this.mxv());
        return copy;
    }
}
