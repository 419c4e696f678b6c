using System.Collections.Generic;

/// <summary>The stack of array/by-ref/pointer modifiers TypeInfoHelper builds.</summary>
internal sealed class ModifierStack<T> : Stack<T>
{
}

/// <summary>A modifier: Start is its kind, End the array rank.</summary>
internal struct Range
{
    public int Start;
    public int End;
}
