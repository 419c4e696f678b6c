/// <summary>
/// Holds one ValueNode alongside base state read by mxv and written by mxw; Clone and MergeFrom
/// both copy that state and the held value.
/// </summary>
internal sealed class CloneableValue :
    amn
{

    ValueNode value;

    public CloneableValue()
    {
    }

    public ValueNode GetValue()
    {
        return this.value;
    }

    public void SetValue(ValueNode value)
    {
        this.value = value;
    }

    [global::System.Runtime.CompilerServices.SpecialName()]
    public override int GetTag()
    {
        return 0;
    }
    public override ValueNode MergeFrom(
        ValueNode other)
    {
        this.mxw(other.mxv());

        var tag = other.GetTag();

        // Only tag 0, which this class always reports, is accepted. Any other tag throws after mxw
        // has already overwritten this node's base state.
        if (tag == 0)
        {
            this.SetValue(((CloneableValue)other).GetValue());
        }
        else
        {
            throw new global::System.ArgumentOutOfRangeException();
        }

        return this;
    }

    public override ValueNode Clone()
    {
        var clone = new CloneableValue();

        clone.SetValue(this.GetValue());
        clone.mxw(this.mxv());

        return clone;
    }
}
