/// <summary>
/// Holds two values of independent types; both are set through private setters in the constructor,
/// so a pair cannot change after creation.
/// </summary>
internal sealed class Pair<TFirst, TSecond>
{
    private TFirst first;
    private TSecond second;

    public Pair(TFirst first, TSecond second)
    {
        SetFirst(first);
        SetSecond(second);
    }

    public TFirst GetFirst()
    {
        return first;
    }

    private void SetFirst(TFirst value)
    {
        first = value;
    }

    public TSecond GetSecond()
    {
        return second;
    }

    private void SetSecond(TSecond value)
    {
        second = value;
    }
}
