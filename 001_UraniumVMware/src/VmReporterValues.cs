using System;

internal sealed class UnsignedIntValue : MemberBase2
{
    private uint value;

    public UnsignedIntValue()
    {
    }

    public uint GetValue()
    {
        return value;
    }

    public void SetValue(uint a)
    {
        value = a;
    }

    public override object GetBoxedValue()
    {
        return GetValue();
    }

    public override void SetBoxedValue(object a)
    {
        if (a is short)
        {
            SetValue((uint) ((short) a));
            return;
        }

        if (a is int)
        {
            SetValue((uint) ((int) a));
            return;
        }

        if (a is long)
        {
            SetValue((uint) ((long) a));
            return;
        }

        if (a is ulong)
        {
            SetValue((uint) ((ulong) a));
            return;
        }

        if (a is float)
        {
            SetValue((uint) ((float) a));
            return;
        }

        if (a is double)
        {
            SetValue((uint) ((double) a));
            return;
        }

        SetValue(System.Convert.ToUInt32(a));
    }

    public override MemberBase2 Clone()
    {
        UnsignedIntValue a = new UnsignedIntValue();
        a.SetValue(value);
        a.adv(adv());
        return a;
    }

    public override int GetKind()
    {
        return 9;
    }

    public override MemberBase2 CopyFrom(MemberBase2 a)
    {
        adv(a.adv());
        switch (a.GetKind())
        {
            case 24:
                SetValue(System.Convert.ToByte(((ByteValue) (object) a).aou()));
                break;
            case 22:
                SetValue((uint) ((DecimalValue) (object) a).adx());
                break;
            case 2:
                SetValue((uint) ((Int32Value) (object) a).xx());
                break;
            case 11:
                SetValue((uint) ((LongValue) (object) a).aow());
                break;
            case 8:
                SetValue((uint) ((Int16Value) (object) a).gg());
                break;
            case 1:
                SetValue((uint) ((UShortValue) (object) a).Value());
                break;
            case 9:
                SetValue(((UnsignedIntValue) (object) a).GetValue());
                break;
            case 7:
                SetValue((uint) ((SingleValue2) (object) a).ase());
                break;
            case 23:
                SetValue((uint) ((DateValue) (object) a).aea());
                break;
            case 14:
                SetValue(System.Convert.ToUInt32((object) ((ArrayValue) (object) a).gc()));
                break;
            case 10:
                SetValue(System.Convert.ToUInt32(((ObjectValue) (object) a).Value()));
                break;
            case 19:
                SetValue((uint) (int) ((IntPtrValue) (object) a).aoy());
                break;
            case 13:
                SetValue((uint) (UIntPtr) ((UIntPtrValue) (object) a).asg());
                break;
            case 21:
                SetValue((uint) ((SingleValue) (object) a).Value());
                break;
            case 18:
                SetValue((uint) ((DoubleValue) (object) a).Value());
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }
}

internal sealed class ArrayElementAccessor : ComplexValueBase
{
    private Array array;
    private long index;

    public ArrayElementAccessor()
    {
    }

    public Array GetArray()
    {
        return array;
    }

    public void SetArray(Array a)
    {
        array = a;
    }

    public long GetIndex()
    {
        return index;
    }

    public void SetIndex(long a)
    {
        index = a;
    }

    public override object GetElementValue()
    {
        return array.GetValue(index);
    }

    public override void SetElementValue(object a)
    {
        array.SetValue(a, index);
    }

    public override int GetKind()
    {
        return 12;
    }

    public override MemberBase2 CopyFrom(MemberBase2 a)
    {
        adv(a.adv());
        int @as = a.GetKind();
        if (@as == 12)
        {
            ArrayElementAccessor by = (ArrayElementAccessor) (object) a;
            SetArray(by.GetArray());
            SetIndex(by.GetIndex());
            hg(by.hg());
        }
        else
        {
            throw new ArgumentOutOfRangeException();
        }

        return this;
    }

    public override MemberBase2 Clone()
    {
        ArrayElementAccessor a = new ArrayElementAccessor();
        a.SetArray(array);
        a.SetIndex(index);
        a.hg(hg());
        a.adv(adv());
        return a;
    }

    public override bool IsEqualTo(ComplexValueBase a)
    {
        ArrayElementAccessor @as = (ArrayElementAccessor) (object) a;
        return GetIndex() == @as.GetIndex() && ReferenceEquals(GetArray(), @as.GetArray());
    }
}

