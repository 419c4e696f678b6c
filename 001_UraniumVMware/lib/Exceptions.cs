using System;

public sealed class ConfigException : Exception
{
    public enum Reason { NotCompatible, CompatibilityUnknown }

    public Reason Kind;

    public ConfigException(Reason kind, string message) : base(message)
    {
        Kind = kind;
    }
}

/// <summary>Thrown when the job is aborted.</summary>
public sealed class ConfigurationFailureException : Exception
{
}

/// <summary>Thrown when changed-block tracking can't be used.</summary>
public sealed class ApplicationFailure : Exception
{
}
