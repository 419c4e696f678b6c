/*
 * Exception for cache failures, derived from ParseException; every public constructor chains down
 * to the one taking a message and an inner exception.
 */
using System;
using System.Runtime.Serialization;

[Serializable]
internal sealed class CacheException : ParseException
{
    public CacheException() : this(ErrorMessages.wjl())
    {
    }

    public CacheException(string message) : this(message, null)
    {
    }

    public CacheException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Rebuilds the exception during serialization.
    /// </summary>
    private CacheException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}
