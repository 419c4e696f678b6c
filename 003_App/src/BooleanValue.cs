/*
 * Holds a boolean inside the ValueNode hierarchy, identified by type code 22, and copies itself
 * from other value nodes by converting their payload to bool. CopyFrom always takes the other
 * node's state first, then selects the payload getter by the other node's type code and passes the
 * result through Convert.ToBoolean. Clone copies both the flag and the state into a new instance.
 */
using System;

internal sealed class BooleanValue : ValueNode {
    private bool value;

    public BooleanValue() {
    }

    public bool GetFlag() {
        return this.value;
    }

    public void SetFlag(bool flag) {
        this.value = flag;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object ValueAsObject() {
        return this.GetFlag();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValueFromObject(object source) {
        // Convert.ToBoolean gives false for null, reads strings only as True or False, maps
        // numbers to true when nonzero, and throws for other types.
        this.SetFlag(Convert.ToBoolean(source));
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override int TypeCode() {
        return 22;
    }

    public override ValueNode CopyFrom(ValueNode other) {
        // State is copied before the switch, so an unknown type code throws only after this node's
        // state has already been overwritten.
        this.SetState(other.GetState());
        switch (other.TypeCode()) {
        case 22:
            // Code 22 is this same class, so the flag is copied directly without conversion.
            this.SetFlag(((BooleanValue)(object)other).GetFlag());
            break;
        case 21:
            // Numeric payloads follow Convert.ToBoolean: 0 becomes false, and any other value,
            // such as -3, becomes true.
            this.SetFlag(Convert.ToBoolean(((Int32Variant)(object)other).GetIntValue()));
            break;
        case 17:
            this.SetFlag(Convert.ToBoolean(((EnumVariant)(object)other).GetEnumValue()));
            break;
        case 4:
            this.SetFlag(Convert.ToBoolean(((ShortVariant)(object)other).GetShortValue()));
            break;
        case 2:
            this.SetFlag(Convert.ToBoolean(((SingleVariant)(object)other).GetSingleValue()));
            break;
        case 18:
            this.SetFlag(Convert.ToBoolean(((DateVariant)(object)other).GetDateValue()));
            break;
        case 19:
            this.SetFlag(Convert.ToBoolean(((BoolVariant)(object)other).GetBoolValue()));
            break;
        case 13:
            this.SetFlag(Convert.ToBoolean((object)((IntPtrVariant)(object)other).GetIntPtrValue()));
            break;
        case 23:
            this.SetFlag(Convert.ToBoolean((object)((UIntPtrVariant)(object)other).GetUIntPtrValue()));
            break;
        case 8:
            this.SetFlag(Convert.ToBoolean(((TypedValue)(object)other).GetTypedValue()));
            break;
        case 15:
            this.SetFlag(Convert.ToBoolean(((DoubleVariant)(object)other).GetDoubleValue()));
            break;
        case 5:
            this.SetFlag(Convert.ToBoolean(((LongVariant)(object)other).GetLongValue()));
            break;
        case 7:
            this.SetFlag(Convert.ToBoolean((object)((DecimalVariant)(object)other).GetDecimalValue()));
            break;
        default:
            throw new ArgumentOutOfRangeException();
        }
        // Returns this node itself, not a copy, so calls can be chained on the updated instance.
        return this;
    }

    public override ValueNode Clone() {
        BooleanValue copy = new BooleanValue();
        copy.SetFlag(this.value);
        // State is copied alongside the flag, so the clone matches what CopyFrom from a code-22
        // node would produce.
        copy.SetState(this.GetState());
        return copy;
    }
}
