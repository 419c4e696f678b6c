using System.Collections.Generic;
using System.Xml;

internal sealed class XmlDataReader : XmlDataReaderBase
{
    readonly string rootNamespace;
    readonly string listNamespace;
    readonly string nameAttribute;
    readonly string itemNamespace;
    readonly string firstValueNamespace;
    readonly string secondValueNamespace;
    readonly string elementName;
    readonly string metadataElementName;
    readonly string metadataNamespace;
    readonly string emptyNamespace;
    MetadataReader metadataReader;

    internal XmlDataReader(XmlReaderContext context)
        : base(context)
    {
        XmlNameTable xmlTable = GetReader().NameTable;

        rootNamespace = xmlTable.Add(ResourceLookup.GetString(-925752713));
        listNamespace = xmlTable.Add(ResourceLookup.GetString(-925751450));
        itemNamespace = xmlTable.Add(ResourceLookup.GetString(-925751434));
        secondValueNamespace = xmlTable.Add(ResourceLookup.GetString(-925753871));
        firstValueNamespace = xmlTable.Add(ResourceLookup.GetString(-925754106));
        nameAttribute = xmlTable.Add(ResourceLookup.GetString(-925751685));
        elementName = xmlTable.Add(ResourceLookup.GetString(-925752746));
        metadataElementName = xmlTable.Add(ResourceLookup.GetString(-925751791));
        metadataNamespace = xmlTable.Add(ResourceLookup.GetString(-925752877));
        emptyNamespace = xmlTable.Add(string.Empty);
    }

    MetadataReader GetMetadataReader()
    {
        if (this.metadataReader == null)
        {
            this.metadataReader = new MetadataReader(GetContext());
        }
        return this.metadataReader;
    }

    internal DataDocument ReadRoot()
    {
        BeginRead();

        XmlReader reader = GetReader();
        if (!XmlNodeHelper.IsLocalName(reader, elementName) || !XmlNodeHelper.IsNamespace(reader, rootNamespace))
            throw new ParseException(ErrorMessages.InvalidRootElement(reader.LocalName, reader.NamespaceURI));

        DataDocument document = null;

        if (!reader.IsEmptyElement)
        {
            reader.Read();
            document = ReadList();
        }

        if (document == null)
            throw new ParseException(ErrorMessages.MissingList());

        SkipToElement();

        if (reader.NodeType == XmlNodeType.Element)
        {
            if (XmlNodeHelper.IsNamespace(reader, listNamespace))
                throw new ParseException(ErrorMessages.DuplicateList());

            throw new ParseException(ErrorMessages.UnexpectedElement(reader.LocalName));
        }

        reader.Read();
        EndRead();
        return document;
    }

    DataDocument ReadList()
    {
        bool hasMetadata = GetContext().GetSettings().ReadsMetadata();
        SkipToElement();

        XmlReader reader = GetReader();
        if (reader.NodeType == XmlNodeType.EndElement)
            return null;

        if (!XmlNodeHelper.IsNamespace(reader, listNamespace))
            throw new ParseException(ErrorMessages.UnexpectedElement(reader.LocalName));

        List<DataItem> items = new List<DataItem>();
        DocumentMetadata metadata = null;

        if (hasMetadata)
        {
            metadata = new DocumentMetadata();
        }

        if (!reader.IsEmptyElement)
        {
            reader.ReadStartElement();
            do
            {
                XmlNodeHelper.MoveToContent(reader);
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        if (XmlNodeHelper.IsLocalName(reader, elementName))
                        {
                            if (XmlNodeHelper.IsNamespace(reader, itemNamespace))
                            {
                                DataItem item = ReadItem();
                                items.Add(item);
                                break;
                            }
                            throw new ParseException(ErrorMessages.UnexpectedItemElement(reader.LocalName));
                        }
                        if (hasMetadata && XmlNodeHelper.IsLocalName(reader, metadataElementName))
                        {
                            if (XmlNodeHelper.IsNamespace(reader, metadataNamespace))
                            {
                                GetMetadataReader().ReadDocumentMetadata(metadata);
                                break;
                            }
                            reader.Skip();
                            break;
                        }
                        reader.Skip();
                        break;
                    case XmlNodeType.EndElement:
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            } while (reader.NodeType != XmlNodeType.EndElement);
        }
        reader.Read();

        DataDocument document = new DataDocument();
        document.SetItems(new InstanceProvider<DataItem>((IList<DataItem>)items));
        DataDocument retValue = document;
        if (hasMetadata)
        {
            retValue.SetAnnotation<DocumentMetadata>(metadata);
        }
        return retValue;
    }

    DataItem ReadItem()
    {
        XmlReader reader = GetReader();
        DataItem item = new DataItem();
        string name = reader.GetAttribute(nameAttribute, emptyNamespace);
        Guard.AgainstNull(name);
        item.SetName(ResolveName(name, reader.GetNamespaceScope()));

        bool hasMetadata = GetSettings().ReadsMetadata();
        ItemMetadata metadata = null;
        if (hasMetadata)
        {
            metadata = new ItemMetadata();
        }

        if (!reader.IsEmptyElement)
        {
            reader.ReadStartElement();
            do
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        if (XmlNodeHelper.IsLocalName(reader, elementName))
                        {
                            if (XmlNodeHelper.IsNamespace(reader, firstValueNamespace))
                            {
                                if (hasMetadata)
                                {
                                    GetMetadataReader().ReadFirstValue(metadata);
                                    break;
                                }
                                reader.Skip();
                                break;
                            }
                            if (XmlNodeHelper.IsNamespace(reader, secondValueNamespace))
                            {
                                if (hasMetadata)
                                {
                                    GetMetadataReader().ReadSecondValue(metadata);
                                    break;
                                }
                                reader.Skip();
                                break;
                            }
                            throw new ParseException(ErrorMessages.UnexpectedValueElement(reader.LocalName));
                        }
                        if (XmlNodeHelper.IsLocalName(reader, metadataElementName))
                        {
                            if (XmlNodeHelper.IsNamespace(reader, metadataNamespace))
                            {
                                GetMetadataReader().ReadItemMetadata(metadata, item);
                                break;
                            }
                            reader.Skip();
                            break;
                        }
                        reader.Skip();
                        break;
                    case XmlNodeType.EndElement:
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            } while (reader.NodeType != XmlNodeType.EndElement);
        }
        reader.Read();
        if (hasMetadata)
        {
            item.SetAnnotation<ItemMetadata>(metadata);
        }
        return item;
    }

    void SkipToElement()
    {
        XmlReader reader = GetReader();
        while (true)
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    if (XmlNodeHelper.IsLocalName(reader, elementName))
                    {
                        return;
                    }
                    reader.Skip();
                    continue;
                case XmlNodeType.EndElement:
                    return;
            }
            reader.Skip();
        }
    }
}
