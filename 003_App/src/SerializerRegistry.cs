/*
 * Maps value types to one of two shared XML formatters and sends read and write requests through
 * that mapping. A static constructor builds the single registry from a fixed table, and
 * GetInstance hands it out. Each operation resolves a type through TryGetFormatter and forwards to
 * the matching method on the formatter it finds. For reads the type is given, and for writes it is
 * the value's runtime type.
 */
using System;
using System.Collections.Generic;
using System.Xml;

internal sealed class SerializerRegistry
{
    /// <summary>
    /// Copies the pairs into the lookup dictionary. A type listed twice makes Dictionary.Add throw
    /// ArgumentException.
    /// </summary>
    internal SerializerRegistry(KeyValuePair<Type, XmlFormatter>[] xmlSerializers)
    {
        this.m_xmlSerializers = new Dictionary<Type, XmlFormatter>();

        foreach (KeyValuePair<Type, XmlFormatter> serializer in xmlSerializers)
        {
            this.m_xmlSerializers.Add(serializer.Key, serializer.Value);
        }
    }

    /// <summary>
    /// Runs once before the first use of the class, so every caller of GetInstance shares one
    /// registry and the two formatter objects.
    /// </summary>
    static SerializerRegistry()
    {
        SerializerRegistry.s_simpleFormatter = new SimpleValueFormatter();

        SerializerRegistry.s_complexFormatter = new ComplexValueFormatter();

        // The first eight types map to the simple formatter and the last eight to the complex one.
        // The array length must match the sixteen entries filled in below.
        KeyValuePair<Type, XmlFormatter>[] array = new KeyValuePair<Type, XmlFormatter>[16];
        array[0] = new KeyValuePair<Type, XmlFormatter>(typeof(PlotPoint), SerializerRegistry.s_simpleFormatter);
        array[1] = new KeyValuePair<Type, XmlFormatter>(typeof(SequenceEquatable), SerializerRegistry.s_simpleFormatter);
        array[2] = new KeyValuePair<Type, XmlFormatter>(typeof(DateTimeTypeMarker), SerializerRegistry.s_simpleFormatter);
        array[3] = new KeyValuePair<Type, XmlFormatter>(typeof(NodeWithChildren), SerializerRegistry.s_simpleFormatter);
        array[4] = new KeyValuePair<Type, XmlFormatter>(typeof(ComparableSequence), SerializerRegistry.s_simpleFormatter);
        array[5] = new KeyValuePair<Type, XmlFormatter>(typeof(UriTypeMarker), SerializerRegistry.s_simpleFormatter);
        array[6] = new KeyValuePair<Type, XmlFormatter>(typeof(StringTypeMarker), SerializerRegistry.s_simpleFormatter);
        array[7] = new KeyValuePair<Type, XmlFormatter>(typeof(HashHelper), SerializerRegistry.s_simpleFormatter);
        array[8] = new KeyValuePair<Type, XmlFormatter>(typeof(PointGeometry), SerializerRegistry.s_complexFormatter);
        array[9] = new KeyValuePair<Type, XmlFormatter>(typeof(DictionaryTypeMarker), SerializerRegistry.s_complexFormatter);
        array[10] = new KeyValuePair<Type, XmlFormatter>(typeof(ArrayTypeMarker), SerializerRegistry.s_complexFormatter);
        array[11] = new KeyValuePair<Type, XmlFormatter>(typeof(CollectionTypeMarker), SerializerRegistry.s_complexFormatter);
        array[12] = new KeyValuePair<Type, XmlFormatter>(typeof(SetTypeMarker), SerializerRegistry.s_complexFormatter);
        array[13] = new KeyValuePair<Type, XmlFormatter>(typeof(TupleTypeMarker), SerializerRegistry.s_complexFormatter);
        array[14] = new KeyValuePair<Type, XmlFormatter>(typeof(NullableTypeMarker), SerializerRegistry.s_complexFormatter);
        array[15] = new KeyValuePair<Type, XmlFormatter>(typeof(CacheNode), SerializerRegistry.s_complexFormatter);
        SerializerRegistry.s_instance = new SerializerRegistry(array);
    }

    internal static SerializerRegistry GetInstance()
    {
        return SerializerRegistry.s_instance;
    }

    /// <summary>
    /// On success obj holds whatever the formatter read. On failure obj stays null and the reader
    /// is not touched.
    /// </summary>
    internal bool TryReadObject(XmlReader reader, Type type, out object obj)
    {
        obj = null;
        XmlFormatter serializer;
        if (this.TryGetFormatter(type, out serializer))
        {
            obj = serializer.ReadObject(reader);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns false without writing anything when no formatter is found for the value's runtime
    /// type.
    /// </summary>
    internal bool WriteObject(object obj, XmlWriter writer)
    {
        return this.TryWithFormatter(obj, delegate (XmlFormatter serializer)
        {
            serializer.WriteObject(obj, writer);
        });
    }

    /// <summary>
    /// Uses the runtime type of graph, not its declared type, to choose the formatter. A null graph
    /// throws when GetType is called.
    /// </summary>
    internal void WriteMember(object graph, IPropertyWriter writer, string name, Mode mode)
    {
        Type type = graph.GetType();
        XmlFormatter serializer;
        this.TryGetFormatter(type, out serializer);
        serializer.ModifySerializationFormat(graph, writer, name, mode);
    }

    /// <summary>
    /// Unlike WriteObject, this returns nothing and does not report whether a formatter was found.
    /// </summary>
    internal void WriteContents(object obj, IPropertyWriter writer, Mode mode)
    {
        Type type = obj.GetType();
        XmlFormatter serializer;
        this.TryGetFormatter(type, out serializer);
        serializer.WriteObjectContent(obj, writer, mode);
    }

    /// <summary>
    /// Shared by the write paths that must report whether a formatter was found. The action runs
    /// only when the lookup succeeds.
    /// </summary>
    private bool TryWithFormatter(object obj, Action<XmlFormatter> action)
    {
        Type type = obj.GetType();
        XmlFormatter serializer;
        if (this.TryGetFormatter(type, out serializer))
        {
            action(serializer);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Types not assignable to WriteOptions are rejected before the table is searched.
    /// </summary>
    private bool TryGetFormatter(Type type, out XmlFormatter serializer)
    {
        if (typeof(WriteOptions).IsAssignableFrom(type))
        {
            // Starts from object with no formatter, so any matching entry replaces it, and an
            // unmatched type ends with a null formatter.
            KeyValuePair<Type, XmlFormatter> pair = new KeyValuePair<Type, XmlFormatter>(typeof(object), null);
            foreach (KeyValuePair<Type, XmlFormatter> serializer2 in this.m_xmlSerializers)
            {
                // Keeps a candidate only if it is at least as derived as the current best. For
                // example, if registered D derives from registered B and the value is a D, D wins
                // whichever is enumerated first. Between two unrelated matches, the one enumerated
                // first stays.
                if (serializer2.Key.IsAssignableFrom(type) && pair.Key.IsAssignableFrom(serializer2.Key))
                {
                    pair = serializer2;
                }
            }
            serializer = pair.Value;
            // The result is true only when some registered type matched, because the starting pair
            // holds null.
            return pair.Value != null;
        }
        serializer = null;
        return false;
    }

    private static readonly XmlFormatter s_simpleFormatter;

    private static readonly XmlFormatter s_complexFormatter;

    private static readonly SerializerRegistry s_instance;

    /// <summary>
    /// Filled only by the constructor and never changed afterwards.
    /// </summary>
    private readonly Dictionary<Type, XmlFormatter> m_xmlSerializers;
}
