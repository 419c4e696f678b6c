/*
 * Resolves the URIs, path, key segment, data source and entries for one ResolutionContext, with
 * overrides in the context always taking precedence. Without overrides, the default URI is the
 * service root plus the model's root segment plus target and scope; the base URI adds a scope
 * segment when the scope differs from the model default; the resolved URI falls back to the base
 * URI. Computed values are cached in fields on first use, while overrides are checked on every
 * call. ExcludeName must be called before the pending items it should hide are reached through
 * MoveNextPending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

internal sealed class UriResolver2 : UriResolverBase
{
    private readonly UriService uriService;
    private readonly ResolutionContext context;
    private readonly ResolverSettings settings;
    /// <summary>
    /// Names are matched ordinally, so exclusion is case sensitive.
    /// </summary>
    private readonly HashSet<string> excludedNames;
    private Uri baseUri;
    private Uri resolvedUri;
    private string keySegment;
    /// <summary>
    /// Separate flag because keySegment stays null when there are no key values, so null cannot
    /// mark the segment as not yet built.
    /// </summary>
    private bool keySegmentBuilt;
    private string defaultPath;
    private Uri defaultUri;
    private DataSourceNode dataSource;
    private List<ResultEntry> extraEntries;
    private IEnumerator<PendingItem> pendingItems;
    private ResolutionBuilder builder;

    internal UriResolver2(ResolutionContext context, ResolverSettings settings, UriService uriService)
    {
        this.context = context;
        this.uriService = uriService;
        this.settings = settings;
        excludedNames = new HashSet<string>(StringComparer.Ordinal);
    }

    private string GetDefaultPath()
    {
        EnsureDefaultUri();
        return defaultPath;
    }

    private Uri GetDefaultUri()
    {
        EnsureDefaultUri();
        return defaultUri;
    }

    private ResolutionBuilder GetBuilder()
    {
        return builder ?? (builder = new ResolutionBuilder(context, settings));
    }

    internal override Uri GetBaseUri()
    {
        if (context.GetOverrides().HasBaseUri())
            return context.GetOverrides().GetBaseUri();

        // The override is checked before the cache on every call, so an override present later
        // still wins; only the computed value is cached.
        return baseUri ?? (baseUri = ComputeBaseUri());
    }

    internal override Uri GetResolvedUri()
    {
        if (context.GetOverrides().HasResolvedUri())
            return context.GetOverrides().GetResolvedUri();

        // Without an override, the resolved URI is the base URI.
        return resolvedUri ?? (resolvedUri = GetBaseUri());
    }

    /// <summary>
    /// Precedence: path override, then resolved URI override, then a non-null base URI override,
    /// then defaultPath, which formats the default URI without the scope segment added by
    /// ComputeBaseUri.
    /// </summary>
    internal override string GetPathString()
    {
        if (context.GetOverrides().HasPath())
            return context.GetOverrides().GetPath();

        if (context.GetOverrides().HasResolvedUri())
            return UriFormatter.Format(context.GetOverrides().GetResolvedUri());

        if (context.GetOverrides().GetBaseUri() != null)
            return UriFormatter.Format(context.GetOverrides().GetBaseUri());

        return GetDefaultPath();
    }

    internal override string GetKeySegment()
    {
        if (context.GetOverrides().HasKeyString())
            return context.GetOverrides().GetKeyString();

        // Key values are joined with commas, the first prefixed by one resource string, null
        // values written as another resource string and others through ValueFormatter4; a closing
        // quote is added only if at least one value exists. Two values a and b give prefix, a,
        // comma, b, quote; with no values the result stays null.
        if (!keySegmentBuilt)
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, object> keyValue in context.GetKeyValues())
            {
                if (text.Length > 0)
                    text.Append(',');
                else
                    text.Append(ResourceLookup.GetString(-925753574));

                string formatted = keyValue.Value == null
                    ? ResourceLookup.GetString(-925751987)
                    : ValueFormatter4.Instance().Format(keyValue.Value);
                text.Append(formatted);
            }

            if (text.Length > 0)
            {
                text.Append('"');
                keySegment = text.ToString();
            }

            keySegmentBuilt = true;
        }

        return keySegment;
    }

    internal override DataSourceNode GetDataSource()
    {
        if (context.GetOverrides().GetDataSource() != null)
            return context.GetOverrides().GetDataSource();

        // A data source with no name is created only when the model has one, and is then reused on
        // later calls.
        if (dataSource == null && context.GetModel().HasDataSource())
        {
            dataSource = new DataSourceNode();
            dataSource.Initialize(this, null);
        }

        return dataSource;
    }

    internal override IEnumerable<ResultEntry> FilterEntries(IEnumerable<ResultEntry> entries)
    {
        // Extra entries are appended after the supplied ones.
        return SequenceHelper.Concat<ResultEntry>(entries, GetExtraEntries(entries));
    }

    internal override IEnumerable<TypeLink> GetAliasList()
    {
        return SequenceHelper.Concat<TypeLink>(context.GetOverrides().GetAliases(), GetBuilder().GetAliases());
    }

    internal override IEnumerable<TagInfo> GetTagList()
    {
        return SequenceHelper.Concat<TagInfo>(context.GetOverrides().GetTags(), GetBuilder().GetTags());
    }

    internal override void ExcludeName(string name)
    {
        excludedNames.Add(name);
    }

    internal override PendingItem MoveNextPending()
    {
        if (pendingItems == null)
        {
            // The query is lazy, so names excluded after this enumerator is created still filter
            // items not yet reached; once exhausted, null is returned.
            pendingItems = context.GetNodes()
                .Where(node => !excludedNames.Contains(node.Name))
                .Select<Node, PendingItem>(PendingItem.FromNode)
                .GetEnumerator();
        }

        return pendingItems.MoveNext() ? pendingItems.Current : null;
    }

    internal override Uri ResolveRelative(string relativePath)
    {
        ArgumentChecks.CheckStringNotNullOrEmpty(relativePath, ResourceLookup.GetString(-925753556));
        // Relative paths resolve against the base URI, while ResolveSibling uses the resolved URI.
        return uriService.ResolveRelative(GetBaseUri(), relativePath);
    }

    internal override Uri ResolveSibling(string relativePath)
    {
        ArgumentChecks.CheckStringNotNullOrEmpty(relativePath, ResourceLookup.GetString(-925753556));
        return uriService.ResolveSibling(GetResolvedUri(), relativePath);
    }

    internal override Uri ResolveOptional(string name, Uri explicitUri, bool useExplicitUri)
    {
        ArgumentChecks.CheckStringNotNull(name, ResourceLookup.GetString(-925753531));
        // With useExplicitUri true the explicit URI is returned unchanged, even if null, and the
        // name only has to be non-null.
        if (!useExplicitUri)
            return uriService.ResolveOptional(GetBaseUri(), name);

        return explicitUri;
    }

    internal override Uri ResolveOptionalAlternate(string name, Uri explicitUri, bool useExplicitUri)
    {
        ArgumentChecks.CheckStringNotNull(name, ResourceLookup.GetString(-925753531));
        if (!useExplicitUri)
            return uriService.ResolveOptionalAlternate(GetBaseUri(), name);

        return explicitUri;
    }

    internal override Uri ResolveNamed(string name, string suffix)
    {
        ArgumentChecks.CheckStringNotNull(name, ResourceLookup.GetString(-925753510));

        // The base URI is used when the suffix is empty or a base override exists; otherwise the
        // default URI, which lacks the scope segment. For example suffix x with no base override
        // resolves under the default URI.
        Uri root = string.IsNullOrEmpty(suffix) || context.GetOverrides().GetBaseUri() != null
            ? GetBaseUri()
            : GetDefaultUri();

        return uriService.ResolveNamed(root, name, suffix);
    }

    internal override string NormalizeString(string value)
    {
        ArgumentChecks.CheckStringNotNull(value, ResourceLookup.GetString(-925753510));
        // Returns the value unchanged after the null check; empty strings pass.
        return value;
    }

    private Uri ComputeBaseUri()
    {
        Uri uri = GetDefaultUri();
        // The scope is appended only when it differs from the model's default scope.
        if (context.GetScope() != context.GetModel().GetDefaultScope())
            uri = uriService.AppendScope(uri, context.GetScope());

        return uri;
    }

    private void EnsureDefaultUri()
    {
        // Runs once; defaultUri and defaultPath are always set together so they stay consistent.
        if (defaultUri == null)
        {
            Uri uri = uriService.GetRootUri();
            uri = uriService.AppendSegment(uri, context.GetModel().GetRootSegment());
            uri = uriService.AppendTarget(uri, context.GetTarget(), context.GetScope());
            defaultUri = uri;
            defaultPath = UriFormatter.Format(uri);
        }
    }

    private IEnumerable<ResultEntry> GetExtraEntries(IEnumerable<ResultEntry> entries)
    {
        if (extraEntries == null)
        {
            // Names present in the supplied entries are removed from the dictionary returned by
            // GetValueSources, and each remaining name gets its own DataSourceNode and entry. The
            // result is cached, so later calls with different entries return the first list.
            IDictionary<string, ValueSource2> sources = context.GetValueSources();

            if (entries != null)
            {
                foreach (ResultEntry entry in entries)
                    sources.Remove(entry.Name);
            }

            extraEntries = new List<ResultEntry>();
            foreach (string name in sources.Keys)
            {
                DataSourceNode node = new DataSourceNode();
                node.Initialize(this, name);

                ResultEntry extraEntry = new ResultEntry();
                extraEntry.Name = name;
                extraEntry.SetSource(node);
                extraEntries.Add(extraEntry);
            }
        }

        return extraEntries;
    }
}
