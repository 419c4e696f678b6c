/*
 * Connects LoggerBase to XML: a writer is wrapped in an XmlWriterAdapter inside an XmlWriterSink,
 * and reading a whole element or only its content each goes through a new XmlReaderHandler bound
 * to the target.
 */
using System.Xml;

internal sealed class ProfileXmlSerializer : LoggerBase
{
    internal ProfileXmlSerializer(ProviderFactory factory)
        : base(factory)
    {
    }

    public override SchedulerBase CreateWriter(XmlWriter writer)
    {
        return new XmlWriterSink((SchedulerBase)new XmlWriterAdapter(writer));
    }

    protected override void ReadXml(XmlReader reader, SchedulerBase target)
    {
        new XmlReaderHandler(target).ReadElement(reader);
    }

    protected override void ReadXmlContent(XmlReader reader, SchedulerBase target)
    {
        new XmlReaderHandler(target).ReadContent(reader);
    }
}
