/*
 * Each query returns the wrapped source's answer unchanged, with no caching or defaults, so a null
 * answer from Inner reaches callers as null.
 */
using System;

internal sealed class ForwardingAdapter : BaseSource, IOptionalSettings, IDescribable, IScopedHost, IAnnotated
{
    /// <summary>
    /// Inner is inherited rather than declared here; the constructor only hands catalog and inner
    /// on to BaseSource.
    /// </summary>
    public ForwardingAdapter(PageCatalog catalog, InnerSource inner) : base(catalog, inner)
    {
    }

    public Nullable<bool> GetIsEnabledOrNull()
    {
        return this.Inner.GetIsEnabledOrNull();
    }

    public bool IsHidden()
    {
        return this.Inner.IsHidden();
    }

    public Nullable<int> GetOrderOrNull()
    {
        return this.Inner.GetOrderOrNull();
    }

    public Nullable<bool> GetIsPinnedOrNull()
    {
        return this.Inner.GetIsPinnedOrNull();
    }

    public string GetDescription()
    {
        return this.Inner.GetDescription();
    }
}
