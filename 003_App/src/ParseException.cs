using System;
using System.Runtime.Serialization;

/// <summary>Base of the parse and cache errors of the merged fragments (CacheException derives from it).</summary>
[Serializable]
internal class ParseException : Exception
{
    public ParseException() { }
    public ParseException(string message) : base(message) { }
    public ParseException(string message, Exception innerException) : base(message, innerException) { }
    protected ParseException(SerializationInfo info, StreamingContext context) : base(info, context) { }
}
