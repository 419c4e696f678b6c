/// <summary>
/// Pairs a stored value with a FieldInfo. The copy overload takes both from another item that
/// reports 3, and Clone builds a new item with the same value, field and adv.
/// </summary>
internal sealed class FieldValueItem : SpecialMemberBase
{
  private object value;

  private System.Reflection.FieldInfo field;

  public FieldValueItem()
  {
    return;
  }

  public object GetValue()
  {
    return this.value;
  }

  public void SetValue(object newValue)
  {
    this.value = newValue;
  }

  public System.Reflection.FieldInfo GetField()
  {
    return this.field;
  }

  public void SetField(System.Reflection.FieldInfo fieldInfo)
  {
    this.field = fieldInfo;
  }

  [System.Runtime.CompilerServices.SpecialName]
  public override int __nac0169d51c961bdbe0f803bc()
  {
    // Every FieldValueItem reports 3, and the copy overload checks the source for that number.
    return 3;
  }

  public override MemberBase2 __nac0169d51c961bdbe0f803bc(MemberBase2 other)
  {
    this.adv(other.adv());
    int num = other.__nac0169d51c961bdbe0f803bc();
    // Any source not reporting 3 throws ArgumentOutOfRangeException; the casts below treat a
    // source reporting 3 as a FieldValueItem.
    if (num != 3)
    {
      throw new System.ArgumentOutOfRangeException();
    }
    else
    {
      this.SetValue(((FieldValueItem)other).GetValue());
      this.SetField(((FieldValueItem)other).GetField());
    }
    return this;
  }

  public override MemberBase2 Clone()
  {
    // The copy gets the same value object and FieldInfo reference, not duplicates of them.
    FieldValueItem copy = new FieldValueItem();
    copy.SetValue(this.value);
    copy.SetField(this.field);
    copy.adv(this.adv());
    return copy;
  }
}
