/// <summary>An array/by-ref/pointer modifier of a type, as TypeInfoHelper builds them: its kind and, for an array, its rank.</summary>
internal struct TypeModifier
{
    public int Kind;
    public int Rank;
}
