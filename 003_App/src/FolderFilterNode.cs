/*
 * Immutable node that adds compact, sorted and hidden flags plus a label and caption to the name,
 * tags, options, scope type and context kind kept by DescribedNode. All five extra values are set
 * once in the constructor and only read afterwards.
 */
using System.Collections.Generic;

internal sealed class FolderFilterNode : DescribedNode
{
    private readonly bool isCompact;
    private readonly bool isSorted;
    private readonly bool isHidden;
    private readonly string label;
    private readonly string caption;

    public FolderFilterNode(string name, bool isCompact, bool isSorted, bool isHidden, string label, string caption, IEnumerable<TagItem> tags, ScopeOptions options, ScopeType scopeType, ContextKind contextKind)
        : base(name, tags, options, scopeType, contextKind)
    {
        this.isCompact = isCompact;
        this.isSorted = isSorted;
        this.isHidden = isHidden;
        this.label = label;
        this.caption = caption;
    }

    public bool IsCompact()
    {
        return isCompact;
    }

    public bool IsSorted()
    {
        return isSorted;
    }

    public bool IsHidden()
    {
        return isHidden;
    }

    public string GetLabel()
    {
        return label;
    }

    public string GetCaption()
    {
        return caption;
    }
}
