using System;
using System.Collections;

/// <summary>Argument guards the settings fragments (CacheOptions, NameSettings, Cookie) call; the name argument is the parameter's name.</summary>
internal static class ArgumentChecks
{
    public static void NotNull<T>(T value, string name) where T : class
    {
        if (value == null)
            throw new ArgumentNullException(name);
    }

    public static void CheckArgumentNotNull<T>(T value, string name) where T : class
    {
        if (value == null)
            throw new ArgumentNullException(name);
    }

    public static void NotNullOrEmpty(string value, string name)
    {
        if (value == null)
            throw new ArgumentNullException(name);
        if (value.Length == 0)
            throw new ArgumentException(name);
    }

    public static void NotEmpty(string value, string name)
    {
        if (value != null && value.Length == 0)
            throw new ArgumentException(name);
    }

    public static void CheckPositive(int value, string name)
    {
        if (value <= 0)
            throw new ArgumentOutOfRangeException(name);
    }

    public static void CheckPositiveLong(long value, string name)
    {
        if (value <= 0)
            throw new ArgumentOutOfRangeException(name);
    }

    public static void CheckNonNegative(int value, string name)
    {
        if (value < 0)
            throw new ArgumentOutOfRangeException(name);
    }
}
