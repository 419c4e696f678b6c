/*
 * Declares a writer for structured values. Callers open a document, nest objects and arrays, write
 * names and typed values, and end the document, pairing each Start call with its matching End call
 * so the nesting stays balanced.
 */
using System;

internal interface IPropertyWriter
{
    void WriteStartDocument();
    void WriteEndDocument();
    void WriteStartObject();
    void WriteEndObject();
    void WriteStartArray();
    void WriteEndArray();
    void WriteNull();
    void WriteFlush();
    void WriteString(string value);
    void WriteName(string name);
    void WriteBoolean(bool value);
    void WriteInt32(int value);
    void WriteSingle(float value);
    void WriteInt16(short value);
    void WriteInt64(long value);
    void WriteDouble(double value);
    void WriteGuid(System.Guid value);
    void WriteDecimal(decimal value);
    /// <summary>
    /// Date and time values take a Mode that selects how they are written.
    /// </summary>
    void WriteDateTime(System.DateTime value, Mode mode);
    void WriteDateTimeOffset(System.DateTimeOffset value, Mode mode);
    void WriteTimeSpan(System.TimeSpan value);
    void WriteByte(byte value);
    void WriteSByte(sbyte value);
    void WriteText(string value);
    void WriteEndElement();
    void WriteComment();
    void WriteToken(qu.qw token);
}
