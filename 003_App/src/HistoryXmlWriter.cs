/*
 * Serialises the tree held by a ResourceRegistry as XML. Each child of the root is written as an
 * element, its attribute-children as attributes, and then either formatted raw content or its
 * nested element children. Values come from keys resolved against the writer state and feature set
 * and are formatted to strings. A string passed by reference through each top-level subtree makes
 * sure the namespace declaration attribute for a prefixed node is written at most once within that
 * subtree.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml.XPath;

internal sealed class HistoryXmlWriter : XmlWriterBase
{
    HistoryXmlWriter(ContentTransformer transformer) : base(transformer) 
    {

    }

    internal static void WriteHistory(System.Xml.XmlWriter writer, ResourceRegistry registry, XmlWriterState state, IFeatureSet features, ContentTransformer transformer)
    {
        var instance = new HistoryXmlWriter(transformer);
        instance.WriteRootChildren(writer, registry, state, features);
    }

    /// <summary>
    /// Once nsspace holds a prefix, later prefixed nodes in the same subtree write nothing; the
    /// attribute's name and namespace are taken from ResourceLookup.
    /// </summary>
    private static void WriteNamespace(System.Xml.XmlWriter pen, HistoryItemNode node, ref string nsspace)
    {
        if (nsspace != null) return;

        pen.WriteAttributeString(ResourceLookup.GetString(-925733541), node.GetPrefix(), ResourceLookup.GetString(-925751305), node.GetNamespaceUri());
        nsspace = node.GetPrefix();
    }

    void WriteRootChildren(System.Xml.XmlWriter pen, ResourceRegistry registry, XmlWriterState state, IFeatureSet features)
    {
        HistoryItemNode root = registry.GetRoot();

        if (root.GetChildren().Count == 0) return;

        foreach (HistoryItemNode node in root.GetChildren())
        {
            // The tracker is reset for each top-level element, so each one gets its own
            // declaration.
            string nsspace = null;
            WriteNode(pen, node, state, features, ref nsspace);
        }
    }

    private void WriteNode(System.Xml.XmlWriter pen, HistoryItemNode node, XmlWriterState state, IFeatureSet features, ref string nsspace)
    {
        string nsprefix = node.GetPrefix() ?? string.Empty;

        pen.WriteStartElement(nsprefix, node.GetElementName(), node.GetNamespaceUri());

        if (nsprefix.Length > 0) WriteNamespace(pen, node, ref nsspace);
  
        // Attribute-children are written before any content, because an XmlWriter accepts
        // attributes only while the start tag is still open.
        foreach (HistoryItemNode child in node.GetChildren())
        {
            if (child.IsAttribute())
            {
                WriteAttribute(pen, child, state, features, ref nsspace);
            }
        }

        {
            string text;

            // Raw content replaces nested elements entirely: the non-attribute children of such a
            // node are never written.
            if (node.HasRawContent())
            {
                text = GetNodeText(node, state, features);

                XmlHelper.WriteRaw(pen, text);
            }
            else
            {
                foreach (HistoryItemNode child in node.GetChildren())
                {
                    if (!child.IsAttribute()) WriteNode(pen, child, state, features, ref nsspace);
                }
            }

            pen.WriteEndElement();
        }
    }

    private void WriteAttribute(System.Xml.XmlWriter pen, HistoryItemNode node, XmlWriterState state, IFeatureSet features, ref string nsspace)
    {
        string text = GetNodeText(node, state, features);
        string nsprefix = node.GetPrefix() ?? string.Empty;

        pen.WriteAttributeString(nsprefix, node.GetAttributeName(), node.GetNamespaceUri(), text);

        if (nsprefix.Length > 0) WriteNamespace(pen, node, ref nsspace);
    }

    private string GetNodeText(HistoryItemNode node, XmlWriterState state, IFeatureSet features)
    {
        object value = ResolveValue(node.GetValueKey(), state, features);

        // A key that resolves to null yields an empty string, and no formatting call is made.
        if (value == null)
        {
            return string.Empty;
        }

        return ValueFormatter3.Format(value);
    }
}
