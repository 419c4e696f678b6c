/*
 * Wraps a MethodBase in a ValueNode, exposing it as an object and as a native entry point from its
 * method handle. Type tag 9 marks this kind.
 */
using System;
using System.Reflection;

internal sealed class MethodBaseValue : ValueNode
{
   private MethodBase method;

   public MethodBaseValue()
   {
   }

   public MethodBase GetMethod()
   {
      return method;
   }

   public void SetMethod(MethodBase value)
   {
      method = value;
   }

   public IntPtr GetMethodPointer()
   {
      return GetMethod().MethodHandle.GetFunctionPointer();
   }

   public override object GetValue()
   {
      return GetMethod();
   }

   public override void SetValue(object value)
   {
      SetMethod((MethodBase)value);
   }

   public override int GetTypeTag()
   {
      return 9;
   }

   public override ValueNode CopyFrom(ValueNode cloneFrom)
   {
      SetFlags(cloneFrom.GetFlags());

      int typeCode = cloneFrom.GetTypeTag();
      // Flags are copied before this check, so a source with another tag still overwrites this
      // node's flags before the throw.
      if (typeCode == 9)
      {
         SetMethod(((MethodBaseValue)cloneFrom).GetMethod());
      }
      else
      {
         throw new ArgumentOutOfRangeException();
      }

      return this;
   }

   public override ValueNode Duplicate()
   {
      MethodBaseValue result = new MethodBaseValue();
      // The duplicate shares the same MethodBase reference.
      result.SetMethod(method);
      result.SetFlags(GetFlags());

      return result;
   }
}
