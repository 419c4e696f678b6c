/*
 * Holds one 32-bit integer as a ValueNode of kind 21 and fills it from boxed values or from other
 * nodes. SetBoxedValue picks an explicit cast by runtime type and sends every other type through
 * Convert.ToInt32. CopyFrom switches on the source node's GetKind code and reads that node's own
 * accessor. Clone and CopyFrom both carry over the mxv() value through mxw.
 */
using System;

internal sealed class Int32Variant : ValueNode
{
    private int mI;

    public Int32Variant()
    {
    }

    public int GetIntValue()
    {
        return mI;
    }

    public void SetIntValue(int a)
    {
        mI = a;
    }

    public override object GetBoxedValue()
    {
        return GetIntValue();
    }

    /// <summary>
    /// The float and double casts drop the fraction toward zero, so 2.9 gives 2 and -2.9 gives -2.
    /// A ushort always fits. Unlisted types such as short, decimal or string go through
    /// Convert.ToInt32, which throws OverflowException for out-of-range numbers.
    /// </summary>
    public override void SetBoxedValue(object a)
    {
        if (a is long)
            SetIntValue((int)(long)a);
        else if (a is ushort)
            SetIntValue((ushort)a);
        else if (a is uint)
            SetIntValue((int)(uint)a);
        else if (a is ulong)
            SetIntValue((int)(ulong)a);
        else if (a is float)
            SetIntValue((int)(float)a);
        else if (a is double)
            SetIntValue((int)(double)a);
        else
            SetIntValue(Convert.ToInt32(a));
    }

    public override ValueNode Clone()
    {
        Int32Variant aPooled = new Int32Variant();
        aPooled.SetIntValue(mI);
        aPooled.mxw(mxv());
        return aPooled;
    }

    public override int GetKind()
    {
        return 21;
    }

    public override ValueNode CopyFrom(ValueNode a)
    {
        // mxw runs before the switch, so it has already been applied when an unsupported kind
        // reaches the default case and throws ArgumentOutOfRangeException.
        mxw(a.mxv());
        switch (a.GetKind())
        {
            case 22:
                SetIntValue(Convert.ToByte(((BooleanValue)a).GetFlag()));
                break;
            case 5:
                SetIntValue(((LongVariant)a).hhg());
                break;
            case 4:
                SetIntValue(((ShortVariant)a).ppe());
                break;
            case 21:
                SetIntValue(((Int32Variant)a).GetIntValue());
                break;
            case 15:
                SetIntValue(((DoubleVariant)a).rpn());
                break;
            case 19:
                SetIntValue(((BoolVariant)a).urs());
                break;
            case 17:
                SetIntValue(Convert.ToInt32(((EnumVariant)a).mns()));
                break;
            case 7:
                SetIntValue(Convert.ToInt32(((DecimalVariant)a).jhh()));
                break;
            case 8:
                SetIntValue(Convert.ToInt32(((TypedValue)a).teo()));
                break;
            case 13:
                SetIntValue((int)(IntPtr)((IntPtrVariant)a).wdf());
                break;
            case 23:
                SetIntValue((int)(uint)(UIntPtr)((UIntPtrVariant)a).kia());
                break;
            case 20:
                SetIntValue((int)((ULongVariant)a).ykt());
                break;
            case 24:
                SetIntValue((int)((FloatVariant)a).eke());
                break;
            case 18:
                SetIntValue((int)((DateVariant)a).oji());
                break;
            case 2:
                SetIntValue((int)((SingleVariant)a).jhk());
                break;
            default:
                {
                    throw new ArgumentOutOfRangeException();
                }
        }
        return this;
    }
}
