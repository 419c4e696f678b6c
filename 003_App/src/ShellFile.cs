/// <summary>
/// Reads and writes the link, title, comment and a raw path value of a shell shortcut through its
/// property store, which is touched only when the access call returns non-null. Parsing name, link,
/// title and comment are cached in fields after the first successful read. A link write updates
/// both the cached field and the stored property.
/// </summary>
[global::System.Runtime.InteropServices.ComVisible(false)]
public sealed class ShellFile : global::Microsoft.WindowsAPICodePack.Shell.ShellObject
{

    string parsingName;
    string link;
    string title;
    string comment;

    internal ShellFile(
        IShellItemAccess shortcut)
    {
        this.abts = shortcut;
    }

    public string GetParsingName()
    {
        // Only a non-null parsing name is kept; if the base returns null, the field stays null and
        // the next call asks again.
        if (this.parsingName == null && this.__nb644605b14deaa838b1911da() != null)
        {
            this.parsingName = base.ParsingName;
        }

        return this.parsingName;
    }

    protected void SetParsingName(string parsingName)
    {
        this.parsingName = parsingName;
    }
    public string GetLink()
    {
        // An empty cached link counts as unread, so an empty stored value is fetched again on
        // every call.
        if (string.IsNullOrEmpty(this.link) && this.__ndf0786a8d23a2250b6c469df() != null)
        {
            this.link = Properties.cwk().Link.dps().Value;
        }

        return this.link;
    }

    public void SetLink(string link)
    {
        // A null link is ignored entirely, leaving both the cached field and the stored property
        // unchanged.
        if (link == null)
        {
            return;
        }

        this.link = link;

        if (this.__ndf0786a8d23a2250b6c469df() != null)
        {
            Properties.cwk().Link.dps().Value = this.link;
        }
    }

    public global::Microsoft.WindowsAPICodePack.Shell.ShellObject GetLinkTarget()
    {
        return btl.uhc(this.GetLink());
    }
    public string GetRawValue()
    {
        if (this.__ndf0786a8d23a2250b6c469df() != null)
        {
            return Properties.cwk().dwf().Value;
        }

        return null;
    }
    public void SetRawValue(string path)
    {
        if (null == path)
        {
            throw new global::System.ArgumentNullException(ResourceLookup.con(-925653048));
        }

        if (this.__ndf0786a8d23a2250b6c469df() != null)
        {
            Properties.cwk().dwf().Value = path;
        }
    }

    public string GetTitle()
    {
        if (string.IsNullOrEmpty(this.title) && this.__ndf0786a8d23a2250b6c469df() != null)
        {
            this.title = Properties.cwk().Link.dpm().Value;
        }

        return this.title;
    }
    public string GetComment()
    {
        if (string.IsNullOrEmpty(this.comment) && this.__ndf0786a8d23a2250b6c469df() != null)
        {
            this.comment = Properties.cwk().drz().Value;
        }

        return this.comment;
    }
}
