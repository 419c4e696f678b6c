/*
 * Provides shared reading helpers for feed parsers that walk the XML reader returned by yaf().
 * They read child elements named name, title and uri into a Channel2, parse timestamps with
 * fallbacks, and read typed text constructs. The constructor stores the empty and Atom namespace
 * strings once for the namespace checks. TryFindChildElement combines a parent HistoryItemNode
 * with ShouldReadContent to decide which children ReadEntityElement reads and which it skips.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

internal abstract class SyndicationReaderBase : FeedParserBase
{
    private readonly string emptyNamespace;

    private readonly string atomNamespace;

    internal SyndicationReaderBase(XmlReaderContext context) : base(context)
    {
        XmlNameTable nameTable = yaf().NameTable;
        // Adding the strings to the reader's name table keeps the same instances that table hands
        // out for names.
        emptyNamespace = nameTable.Add(string.Empty);
        atomNamespace = nameTable.Add("http://www.w3.org/2005/Atom");
    }

    protected bool ShouldReadContent()
    {
        return yag().ctw().__nefa4f476be321dd94a8b431f();
    }

    /// <summary>
    /// Reads the current element's children into a new Channel2 and moves past the element; an
    /// empty element yields an empty Channel2.
    /// </summary>
    protected Channel2 ReadEntityElement(HistoryItemNode parentNode)
    {
        Channel2 channel = new Channel2();
        if (!yaf().IsEmptyElement)
        {
            yaf().Read();
            do
            {
                XmlNodeType nodeType = yaf().NodeType;
                if (nodeType == XmlNodeType.EndElement)
                {
                    // An end element ends the loop, because continue jumps to the while test,
                    // which sees EndElement.
                    continue;
                }
                HistoryItemNode childNode;
                // Only Atom-namespace elements that TryFindChildElement accepts are read; any
                // other node, including text and whitespace, is skipped.
                if (nodeType == XmlNodeType.Element && XmlNodeHelper.iki(yaf(), atomNamespace) && TryFindChildElement(parentNode, yaf().LocalName, out childNode))
                {
                    string localName = yaf().LocalName;
                    if (localName == "name")
                    {
                        channel.Name = this.ReadTextContent();
                        continue;
                    }
                    if (localName == "title")
                    {
                        // The Uri is taken before the text is read, while the reader is still on
                        // the title element.
                        Uri uri = this.yaf().tkx();
                        string text = this.ReadTextContent();
                        if (childNode != null)
                        {
                            channel.ijf(text);
                        }
                        if (this.ShouldReadContent())
                        {
                            channel.ijb(this.yaj(text, uri));
                        }
                        continue;
                    }
                    if (localName == "uri")
                    {
                        channel.ijd(this.ReadTextContent());
                        continue;
                    }
                }
                yaf().Skip();
            } while (yaf().NodeType != XmlNodeType.EndElement);
        }
        // Consumes the closing tag, or the empty element itself.
        yaf().Read();
        return channel;
    }

    /// <summary>
    /// Drops fractional seconds, then tries an explicit-offset pattern, then a trailing-Z pattern
    /// assumed and adjusted to UTC, and finally falls back to DateParser.ogu. Text shorter than 20
    /// characters goes straight to the fallback. For example, a 19-character date-time followed by
    /// ".123Z" becomes the same 19 characters plus "Z", which the second pattern accepts.
    /// </summary>
    protected DateTimeOffset? ReadDateTimeOffset()
    {
        string text = this.ReadTextContent();
        text = text.Trim();
        if (text.Length >= 20)
        {
            if (text[19] == '.')
            {
                int num = 20;
                while (text.Length > num && char.IsDigit(text[num]))
                {
                    num++;
                }
                text = text.Substring(0, 19) + text.Substring(num);
            }
            DateTimeOffset value;
            if (DateTimeOffset.TryParseExact(text, "yyyy-MM-dd\\THH:mm:sszzzzzz", CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.None, out value))
            {
                return value;
            }
            if (DateTimeOffset.TryParseExact(text, "yyyy-MM-dd\\THH:mm:ss\\Z", CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
            {
                return value;
            }
        }
        return DateParser.ogu(text);
    }

    protected string ReadStringValue()
    {
        string result = this.ReadTextContent();
        return result;
    }

    /// <summary>
    /// Takes the format from an unqualified type attribute, where the last one wins if repeated,
    /// and defaults to text. Values are matched case-sensitively and any other value throws
    /// ParseException. Xhtml content is kept as inner markup; the other formats are read as text.
    /// </summary>
    protected TextConstruct ReadTextConstruct()
    {
        TextConstruct textConstruct = new TextConstruct();
        string text = null;
        while (yaf().MoveToNextAttribute())
        {
            if (XmlNodeHelper.iki(yaf(), emptyNamespace) && string.CompareOrdinal(yaf().LocalName, "type") == 0)
            {
                text = yaf().Value;
            }
        }
        // Moves back from the attributes to the element, so content is read from the element
        // itself.
        yaf().MoveToElement();
        if (text == null)
        {
            textConstruct.lte(TextFormat.Text);
        }
        else
        {
            if (text == "text")
            {
                textConstruct.lte(TextFormat.Text);
            }
            else
            {
                if (text == "html")
                {
                    textConstruct.lte(TextFormat.Html);
                }
                else
                {
                    if (text != "xhtml")
                    {
                        throw new ParseException(ErrorMessages.xbw(text, yaf().LocalName));
                    }
                    textConstruct.lte(TextFormat.Xhtml);
                }
            }
        }
        if (textConstruct.ltd() == TextFormat.Xhtml)
        {
            textConstruct.ltg(yaf().ReadInnerXml());
        }
        else
        {
            textConstruct.ltg(this.ReadTextContent());
        }
        return textConstruct;
    }

    protected string ReadTextContent()
    {
        if (yef())
        {
            return XmlNodeHelper.ikc(yaf());
        }
        return XmlNodeHelper.ikb(yaf());
    }

    protected TextConstruct ReadTextConstructElement()
    {
        return this.ReadTextConstruct();
    }

    /// <summary>
    /// Sets childNode to the first child of parentNode whose fyh() equals name ordinally. When that
    /// child's fyl().lzq().mnq() is true, the result is ShouldReadContent() alone; otherwise it is
    /// true if a child was found or ShouldReadContent() is true. With a null parentNode, only
    /// ShouldReadContent() decides.
    /// </summary>
    protected bool TryFindChildElement(HistoryItemNode parentNode, string name, out HistoryItemNode childNode)
    {
        SyndicationReaderBase.ElementNameMatcher matcher = new SyndicationReaderBase.ElementNameMatcher();
        matcher.elementName = name;
        childNode = null;
        if (parentNode != null)
        {
            List<HistoryItemNode> children = parentNode.fyq();
            childNode = children.FirstOrDefault(new Func<HistoryItemNode, bool>(matcher.MatchesElementName));
            if (childNode != null && childNode.fyl() != null && childNode.fyl().lzq().mnq())
            {
                return this.ShouldReadContent();
            }
        }
        return childNode != null || this.ShouldReadContent();
    }

    /// <summary>
    /// Holds the name for the FirstOrDefault predicate; the ordinal comparison makes the match
    /// case-sensitive.
    /// </summary>
    private sealed class ElementNameMatcher
    {
        public string elementName;

        public ElementNameMatcher()
        {
        }

        public bool MatchesElementName(HistoryItemNode node)
        {
            return string.CompareOrdinal(node.fyh(), elementName) == 0;
        }
    }
}
