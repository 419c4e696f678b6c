/// <summary>
/// Cache limits with defaults of 100 initial entries, 1000 maximum, growth of 100, 1048576 bytes,
/// which is 1024 times 1024, and 100 retries. The copy constructor duplicates every field of a
/// non-null source, and each setter validates its value before storing it.
/// </summary>
internal sealed class CacheOptions
{
    private int initialCapacity;
    private int maxCapacity;
    private int growthStep;
    private long maxBytes;
    private int retryCount;

    public CacheOptions()
    {
        initialCapacity = 100;
        maxCapacity = 1000;
        growthStep = 100;
        maxBytes = 1048576L;
        retryCount = 100;
    }

    public CacheOptions(CacheOptions other)
    {
        ArgumentChecks.CheckArgumentNotNull<CacheOptions>(other, ResourceLookup.GetString(-925752030));
        initialCapacity = other.initialCapacity;
        maxCapacity = other.maxCapacity;
        growthStep = other.growthStep;
        maxBytes = other.maxBytes;
        retryCount = other.retryCount;
    }

    public int GetInitialCapacity()
    {
        return initialCapacity;
    }

    public void SetInitialCapacity(int value)
    {
        ArgumentChecks.CheckPositive(value, ResourceLookup.GetString(-925757612));
        initialCapacity = value;
    }

    public int GetMaxCapacity()
    {
        return maxCapacity;
    }

    public void SetMaxCapacity(int value)
    {
        ArgumentChecks.CheckPositive(value, ResourceLookup.GetString(-925757597));
        maxCapacity = value;
    }

    public int GetGrowthStep()
    {
        return growthStep;
    }

    public void SetGrowthStep(int value)
    {
        // Unlike the other counts, a growth step of zero is accepted.
        ArgumentChecks.CheckNonNegative(value, ResourceLookup.GetString(-925757821));
        growthStep = value;
    }

    public long GetMaxBytes()
    {
        return maxBytes;
    }

    public void SetMaxBytes(long value)
    {
        // The byte limit uses a long check, so values above int range are allowed.
        ArgumentChecks.CheckPositiveLong(value, ResourceLookup.GetString(-925757799));
        maxBytes = value;
    }

    public int GetRetryCount()
    {
        return retryCount;
    }

    public void SetRetryCount(int value)
    {
        ArgumentChecks.CheckPositive(value, ResourceLookup.GetString(-925757762));
        retryCount = value;
    }
}
