/// <summary>
/// A value node of kind 12 whose payload is either null or a boxed value type. The constructor and
/// WriteBoxed reject any reference-type object with ArgumentException. MergeFrom copies the tag
/// from another node and then takes that node's value in a way chosen by its kind.
/// </summary>
internal sealed class ValueBox : ValueNode
{
  private object value;
  
  public ValueBox( object value )
  {
    if( value != null && !( value is System.ValueType ) )
    {
      throw new System.ArgumentException();
    }
    
    this.value = value;
  }
  
  public object ReadBoxed()
  {
    return value;
  }
  
  public void WriteBoxed( object value )
  {
    if( value != null && !( value is System.ValueType ) )
    {
      throw new System.ArgumentException();
    }
    
    this.value = value;
  }
  
  [System.Runtime.CompilerServices.SpecialName]
  public override object Payload()
  {
    return ReadBoxed();
  }
  
  [System.Runtime.CompilerServices.SpecialName]
  public override void AssignPayload( object value )
  {
    WriteBoxed( value );
  }
  
  [System.Runtime.CompilerServices.SpecialName]
  public override int Kind()
  {
    return 12;
  }
  
  public override ValueNode MergeFrom( ValueNode source )
  {
    SetTag( source.GetTag() );
    switch( source.Kind() )
    {
      case 8:
        WriteBoxed( ( ( TypedValue )source ).GetValue() );
        break;
      case 12:
        // When both boxes hold values and the source value fits the current non-primitive,
        // non-enum struct type, each instance field is copied onto a copy of the current box.
        // Example: a box holding int 5 that merges a long 9 skips this step because int is
        // primitive, so it ends up holding the long 9.
        if( ReadBoxed() != null )
        {
          object obj = ( ( ValueBox )source ).ReadBoxed();
          System.Type type = ReadBoxed().GetType();
          if( obj != null && !type.IsPrimitive && !type.IsEnum && type.IsAssignableFrom( obj.GetType() ) )
          {
            object target = System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue( ReadBoxed() );
            foreach( System.Reflection.FieldInfo field in type.GetFields( System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.SetField | System.Reflection.BindingFlags.FlattenHierarchy ) )
            {
              field.SetValue( target, field.GetValue( obj ) );
            }
            
            WriteBoxed( target );
            break;
          }
          
          WriteBoxed( obj );
        }
        else
        {
          WriteBoxed( ( ( ValueBox )source ).ReadBoxed() );
        }
        
        break;
      // Any other kind goes through Payload, so a reference-type payload throws here.
      default:
        WriteBoxed( source.Payload() );
        break;
    }
    
    return this;
  }
  
  public override ValueNode CloneValue()
  {
    ValueBox clone = new ValueBox( value );
    clone.SetTag( GetTag() );
    return clone;
  }
}
