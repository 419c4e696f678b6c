/// <summary>
/// Holds one shared zero-length array for each element type T.
/// </summary>
internal static class EmptyArrayHolder<T>
{
  public static readonly T[] Empty = new T[0];
}
