/// <summary>
/// Presents one schema object, together with its DescriptorInfo, as a catalog of wrapped members
/// and as a name resolver. Entries, blocks, items, models and records come from the schema's lists
/// through the Build methods, which are reached through per-instance LazyCache fields and static
/// factory delegates. A qualified name is rewritten by swapping the schema's own prefix, or an
/// alias prefix from ixn, for the matching full name before one of the bcp lookups runs against the
/// descriptor. A label map gathered from annotation expressions backs FindSymbol, which hands out
/// steps cached per label or per group of labels sharing a name. GetDiagnostics reports the first
/// repeated alias.
/// </summary>
internal sealed class PageCatalog : AttributeOwner, bdw
{
    private readonly DescriptorInfo descriptor;

    private readonly rl schema;

    /// <summary>
    /// Each cache field is paired with a static factory below; the factories are set in the static
    /// constructor and call the matching Build method on the instance passed in.
    /// </summary>
    private readonly LazyCache<PageCatalog, System.Collections.Generic.IEnumerable<acf>> entriesCache = new LazyCache<PageCatalog, System.Collections.Generic.IEnumerable<acf>>();

    private static readonly System.Func<PageCatalog, System.Collections.Generic.IEnumerable<acf>> entriesFactory;

    private readonly LazyCache<PageCatalog, System.Collections.Generic.IEnumerable<bla>> blocksCache = new LazyCache<PageCatalog, System.Collections.Generic.IEnumerable<bla>>();

    private static readonly System.Func<PageCatalog, System.Collections.Generic.IEnumerable<bla>> blocksFactory;

    private readonly LazyCache<PageCatalog, System.Collections.Generic.IEnumerable<INamedItem>> itemsCache = new LazyCache<PageCatalog, System.Collections.Generic.IEnumerable<INamedItem>>();

    private static readonly System.Func<PageCatalog, System.Collections.Generic.IEnumerable<INamedItem>> itemsFactory;

    private readonly LazyCache<PageCatalog, System.Collections.Generic.IEnumerable<Group>> modelsCache = new LazyCache<PageCatalog, System.Collections.Generic.IEnumerable<Group>>();

    private static readonly System.Func<PageCatalog, System.Collections.Generic.IEnumerable<Group>> modelsFactory;

    private readonly LazyCache<PageCatalog, System.Collections.Generic.IEnumerable<ek>> recordsCache = new LazyCache<PageCatalog, System.Collections.Generic.IEnumerable<ek>>();

    private static readonly System.Func<PageCatalog, System.Collections.Generic.IEnumerable<ek>> recordsFactory;

    private readonly LazyCache<PageCatalog, System.Collections.Generic.Dictionary<string, object>> labelMapCache = new LazyCache<PageCatalog, System.Collections.Generic.Dictionary<string, object>>();

    private static readonly System.Func<PageCatalog, System.Collections.Generic.Dictionary<string, object>> labelMapFactory;

    /// <summary>
    /// Holds the steps already made for single labels; GetOrCreateStep fills it so a repeated
    /// lookup of the same label returns the same step object.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<bfj, yx> stepsByLabel = new System.Collections.Generic.Dictionary<bfj, yx>();

    /// <summary>
    /// The key is a List&lt;bfj&gt;, which compares by reference, so a hit needs the very list
    /// stored in the label map and not an equal copy.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<System.Collections.Generic.List<bfj>, yx> stepsByLabelList = new System.Collections.Generic.Dictionary<System.Collections.Generic.List<bfj>, yx>();

    public PageCatalog(DescriptorInfo descriptor, rl schema) : base(schema)
    {
        this.descriptor = descriptor;
        this.schema = schema;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override DescriptorInfo GetAssembly()
    {
        return this.descriptor;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override IOwnerScope GetParent()
    {
        return this.schema;
    }

    public System.Collections.Generic.IEnumerable<acf> GetEntries()
    {
        return this.entriesCache.ntw(this, PageCatalog.entriesFactory, null);
    }

    public System.Collections.Generic.IEnumerable<bla> GetBlocks()
    {
        return this.blocksCache.ntw(this, PageCatalog.blocksFactory, null);
    }

    public System.Collections.Generic.IEnumerable<INamedItem> GetItems()
    {
        return this.itemsCache.ntw(this, PageCatalog.itemsFactory, null);
    }

    public System.Collections.Generic.IEnumerable<ek> GetRecords()
    {
        return this.recordsCache.ntw(this, PageCatalog.recordsFactory, null);
    }

    public System.Collections.Generic.IEnumerable<Group> GetModels()
    {
        return this.modelsCache.ntw(this, PageCatalog.modelsFactory, null);
    }

    public string GetRootName()
    {
        // The root name is the schema's ixw value, and it is the replacement used when the
        // schema's own prefix matches.
        return this.schema.ixw();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public System.Collections.Generic.IEnumerable<EdmError> GetDiagnostics()
    {
        // The set is seeded with the schema's own ixv value when there is one, so an alias equal
        // to it also makes rlj return false.
        bfh<string> aliases = new bfh<string>();
        if (this.schema.ixv() != null)
        {
            aliases.rlj(this.schema.ixv());
        }
        foreach (dl current in this.schema.ixn())
        {
            // Stops at the first alias for which rlj returns false and reports only that one, as a
            // one-element array; any later repeats are not listed.
            if (!aliases.rlj(current.efj()))
            {
                return new EdmError[] { new EdmError(this.GetContext(), PrimitiveTypeErrors.DuplicateAlias, ErrorMessages2.fhz(this.GetRootName(), current.efj())) };
            }
        }
        return System.Linq.Enumerable.Empty<EdmError>();
    }

    private System.Collections.Generic.Dictionary<string, object> GetLabelMap()
    {
        return this.labelMapCache.ntw(this, PageCatalog.labelMapFactory, null);
    }

    public vq LookupNamespace(string name)
    {
        return this.ResolveWith<vq>(name, new System.Func<Filter, string, vq>(PageCatalog.FindNamespace));
    }

    public System.Collections.Generic.IEnumerable<INamedItem> LookupItems(string name)
    {
        return this.ResolveWith<System.Collections.Generic.IEnumerable<INamedItem>>(name, new System.Func<Filter, string, System.Collections.Generic.IEnumerable<INamedItem>>(PageCatalog.FindItems));
    }

    public acf LookupEntry(string name)
    {
        return this.ResolveWith<acf>(name, new System.Func<Filter, string, acf>(PageCatalog.FindEntry));
    }

    public ek LookupRecord(string name)
    {
        return this.ResolveWith<ek>(name, new System.Func<Filter, string, ek>(PageCatalog.FindRecord));
    }

    public Group LookupModel(string name)
    {
        return this.ResolveWith<Group>(name, new System.Func<Filter, string, Group>(PageCatalog.FindModel));
    }

    public T ResolveWith<T>(string name, System.Func<Filter, string, T> lookup)
    {
        // A null from ResolveAlias means no prefix matched, so the name is looked up unchanged.
        string text = this.ResolveAlias(name);
        if (text == null)
        {
            text = name;
        }
        // The descriptor is cast to Filter for the lookup, and FindNamespace casts it back to
        // DescriptorInfo.
        return lookup((Filter)this.descriptor, text);
    }

    public string ResolveAlias(string name)
    {
        // The schema's own prefix (ixv) is tried first and maps to the root name. Only when it
        // fails are the ixn entries tried, in order, and the first match wins.
        string text = PageCatalog.ReplacePrefix(this.GetRootName(), this.schema.ixv(), name);
        if (text == null)
        {
            foreach (dl current in this.schema.ixn())
            {
                text = PageCatalog.ReplacePrefix(current.efk(), current.efj(), name);
                if (text != null)
                {
                    break;
                }
            }
        }
        return text;
    }

    public string ResolveName(string name)
    {
        if (name == null)
        {
            return null;
        }
        // A null input returns null before ResolveAlias runs; any other name with no matching
        // prefix comes back as it was.
        return this.ResolveAlias(name) ?? name;
    }

    public yx FindSymbol(string name, IdentifierToken token)
    {
        object obj;
        // A map value is a single bfj when only one label has this name, or a List<bfj> once a
        // second label with the same name has been collected.
        if (this.GetLabelMap().TryGetValue(name, out obj))
        {
            bfj label = obj as bfj;
            if (label == null)
            {
                return this.GetOrCreateCombinedStep((System.Collections.Generic.List<bfj>)obj, token);
            }
            return this.GetOrCreateStep(label, token);
        }
        return null;
    }

    public yx GetOrCreateStep(bfj label, IdentifierToken token)
    {
        yx step;
        // The token is used only when the step is first created; later calls for the same label
        // return the cached step with its original token.
        if (!this.stepsByLabel.TryGetValue(label, out step))
        {
            step = new cas(label.rmb(), label.rmc(), token, this);
            this.stepsByLabel[label] = step;
        }
        return step;
    }

    static PageCatalog()
    {
        // These are assigned once per type, so every instance shares the same delegates, and the
        // instance reaches each factory as its argument.
        PageCatalog.entriesFactory = new System.Func<PageCatalog, System.Collections.Generic.IEnumerable<acf>>((PageCatalog catalog) => catalog.BuildEntries());
        PageCatalog.blocksFactory = new System.Func<PageCatalog, System.Collections.Generic.IEnumerable<bla>>(delegate(PageCatalog catalog)
        {
            return catalog.BuildBlocks();
        });
        PageCatalog.itemsFactory = new System.Func<PageCatalog, System.Collections.Generic.IEnumerable<INamedItem>>(delegate(PageCatalog catalog)
        {
            return catalog.BuildItems();
        });
        PageCatalog.modelsFactory = new System.Func<PageCatalog, System.Collections.Generic.IEnumerable<Group>>((PageCatalog catalog) => catalog.BuildModels());
        PageCatalog.recordsFactory = new System.Func<PageCatalog, System.Collections.Generic.IEnumerable<ek>>((PageCatalog catalog) => catalog.BuildRecords());
        PageCatalog.labelMapFactory = new System.Func<PageCatalog, System.Collections.Generic.Dictionary<string, object>>((PageCatalog catalog) => catalog.BuildLabelMap());
    }

    private static string ReplacePrefix(string replacement, string prefix, string name)
    {
        // A match needs the prefix at the start under ordinal comparison, followed at once by a
        // dot. With prefix "A" and replacement "Ns", "A.Foo" gives "Ns.Foo", while "AB.Foo", "A"
        // and "a.Foo" all give null.
        if (prefix != null && name.Length > prefix.Length && name.StartsWith(prefix, System.StringComparison.Ordinal) && name[prefix.Length] == '.')
        {
            // The dot is taken from name, so with a null replacement "A.Foo" becomes ".Foo".
            return (replacement ?? string.Empty) + name.Substring(prefix.Length);
        }
        return null;
    }

    private static vq FindNamespace(Filter filter, string name)
    {
        return ((DescriptorInfo)(object)filter).njs(name);
    }

    private static System.Collections.Generic.IEnumerable<INamedItem> FindItems(Filter filter, string name)
    {
        return bcp.qrd(filter, name);
    }

    private static acf FindEntry(Filter filter, string name)
    {
        return bcp.qrb(filter, name);
    }

    private static ek FindRecord(Filter filter, string name)
    {
        return bcp.qrc(filter, name);
    }

    private static Group FindModel(Filter filter, string name)
    {
        return bcp.qre(filter, name);
    }

    /// <summary>
    /// Walks an expression tree and records each labeled expression under its rmb name. A null
    /// expression ends the walk, and kinds not listed below add nothing.
    /// </summary>
    private static void CollectLabels(en expression, System.Collections.Generic.Dictionary<string, object> labels)
    {
        if (expression == null)
        {
            return;
        }
        switch (expression.__nb1a603eb10f7c1402a13c8ee())
        {
            // Label references are not walked into, so only label definitions get recorded.
            case fy.LabeledExpressionReference:
                return;
            case fy.Labeled:
                {
                    bfj label = expression as bfj;
                    string text = label.rmb();
                    object obj;
                    // The first label with a given name is stored on its own. The second turns the
                    // entry into the list [first, second], and later ones are appended, so
                    // encounter order is kept.
                    if (labels.TryGetValue(text, out obj))
                    {
                        System.Collections.Generic.List<bfj> list = obj as System.Collections.Generic.List<bfj>;
                        if (list == null)
                        {
                            list = new System.Collections.Generic.List<bfj>();
                            list.Add((bfj)obj);
                            labels[text] = list;
                        }
                        list.Add(label);
                    }
                    else
                    {
                        labels[text] = label;
                    }
                    // Recurses into the label's rmc, so labels nested inside a label are collected
                    // too.
                    PageCatalog.CollectLabels(label.rmc(), labels);
                    return;
                }
            case fy.Collection:
                // Collections, function applications and records are walked part by part:
                // collection items, call arguments, and each property's ftx value.
                foreach (en current in ((azl)expression).ppt())
                {
                    PageCatalog.CollectLabels(current, labels);
                }
                return;
            case fy.FunctionApplication:
                foreach (en argument in ((azq)expression).pqu())
                {
                    PageCatalog.CollectLabels(argument, labels);
                }
                return;
            case fy.Record:
                foreach (ho property in ((rr)expression).jaw())
                {
                    PageCatalog.CollectLabels(property.ftx(), labels);
                }
                return;
            case fy.If:
                {
                    bsu condition = expression as bsu;
                    PageCatalog.CollectLabels(condition.ueh(), labels);
                    PageCatalog.CollectLabels(condition.uei(), labels);
                    PageCatalog.CollectLabels(condition.uej(), labels);
                    return;
                }
            case fy.IsType:
                // For type tests and type assertions, only the single operand is walked.
                PageCatalog.CollectLabels(((bbn)expression).qhv(), labels);
                return;
            case fy.AssertType:
                PageCatalog.CollectLabels(((fl)expression).ety(), labels);
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// Only bcj and bul annotations add labels: for bcj the qpw value is walked, and for bul each
    /// property's ftx value. All other annotation kinds are skipped.
    /// </summary>
    private static void CollectAnnotationLabels(System.Collections.Generic.IEnumerable<akn> annotations, System.Collections.Generic.Dictionary<string, object> labels)
    {
        foreach (akn current in annotations)
        {
            bcj valueAnnotation = current as bcj;
            if (valueAnnotation != null)
            {
                PageCatalog.CollectLabels(valueAnnotation.qpw(), labels);
            }
            else
            {
                bul typeAnnotation = current as bul;
                if (typeAnnotation != null)
                {
                    foreach (ho property in typeAnnotation.ukl())
                    {
                        PageCatalog.CollectLabels(property.ftx(), labels);
                    }
                }
            }
        }
    }

    private yx GetOrCreateCombinedStep(System.Collections.Generic.List<bfj> labels, IdentifierToken token)
    {
        yx step;
        // Builds the combined step once per list. With steps sa, sb and sc for labels a, b and c,
        // the result is bdr(bdr(sa, sb), sc). Each part comes from GetOrCreateStep, so steps for
        // single labels are shared.
        if (!this.stepsByLabelList.TryGetValue(labels, out step))
        {
            foreach (bfj current in labels)
            {
                yx next = this.GetOrCreateStep(current, token);
                // The token passed here is used only for steps not cached yet, and the combined
                // step is then stored against this list.
                step = ((step == null) ? next : new bdr(step, next));
            }
            this.stepsByLabelList[labels] = step;
        }
        return step;
    }

    /// <summary>
    /// Each Build method wraps every element of one schema list in a new object that gets this
    /// catalog as its first argument, keeping the schema's order.
    /// </summary>
    private System.Collections.Generic.IEnumerable<ek> BuildRecords()
    {
        System.Collections.Generic.List<ek> list = new System.Collections.Generic.List<ek>();
        foreach (awk current in this.schema.ixs())
        {
            list.Add(new avc(this, current));
        }
        return list;
    }

    private System.Collections.Generic.IEnumerable<Group> BuildModels()
    {
        System.Collections.Generic.List<Group> list = new System.Collections.Generic.List<Group>();
        foreach (sy current in this.schema.ixt())
        {
            list.Add(new me(this, current));
        }
        return list;
    }

    private System.Collections.Generic.IEnumerable<bla> BuildBlocks()
    {
        System.Collections.Generic.List<bla> list = new System.Collections.Generic.List<bla>();
        foreach (awv current in this.schema.ixo())
        {
            list.Add(new bla(this, current));
        }
        return list;
    }

    private System.Collections.Generic.IEnumerable<INamedItem> BuildItems()
    {
        System.Collections.Generic.List<INamedItem> list = new System.Collections.Generic.List<INamedItem>();
        foreach (bbw current in this.schema.ixr())
        {
            list.Add(new xk(this, current));
        }
        return list;
    }

    private System.Collections.Generic.IEnumerable<acf> BuildEntries()
    {
        System.Collections.Generic.List<acf> list = new System.Collections.Generic.List<acf>();
        foreach (azb current in this.schema.ixp())
        {
            // Elements of ixp that are neither alb nor avb are skipped, and the ixq elements are
            // added as Container objects after all ixp ones.
            alb structured = current as alb;
            if (structured != null)
            {
                list.Add(new aqm(this, structured));
            }
            else
            {
                avb other = current as avb;
                if (other != null)
                {
                    list.Add(new bee(this, other));
                }
            }
        }
        foreach (uv current2 in this.schema.ixq())
        {
            list.Add(new Container(this, current2));
        }
        return list;
    }

    private System.Collections.Generic.Dictionary<string, object> BuildLabelMap()
    {
        // The order of traversal below sets the order inside each same-name list, and so the
        // nesting of combined steps.
        System.Collections.Generic.Dictionary<string, object> dictionary = new System.Collections.Generic.Dictionary<string, object>();
        foreach (beq current in this.schema.ixu())
        {
            PageCatalog.CollectAnnotationLabels(current.rez(), dictionary);
        }
        // For ixp, ixr and ixt elements, both the element's own qqb annotations and those of its
        // child members are scanned.
        foreach (azb current2 in this.schema.ixp())
        {
            PageCatalog.CollectAnnotationLabels(current2.qqb(), dictionary);
            foreach (cdl current3 in current2.ppa())
            {
                PageCatalog.CollectAnnotationLabels(current3.qqb(), dictionary);
            }
        }
        foreach (bbw current4 in this.schema.ixr())
        {
            PageCatalog.CollectAnnotationLabels(current4.qqb(), dictionary);
            foreach (yt current5 in current4.odb())
            {
                PageCatalog.CollectAnnotationLabels(current5.qqb(), dictionary);
            }
        }
        foreach (awk current6 in this.schema.ixs())
        {
            PageCatalog.CollectAnnotationLabels(current6.qqb(), dictionary);
        }
        foreach (sy current7 in this.schema.ixt())
        {
            PageCatalog.CollectAnnotationLabels(current7.qqb(), dictionary);
            foreach (kw current8 in current7.jiq())
            {
                PageCatalog.CollectAnnotationLabels(current8.qqb(), dictionary);
            }
            // jis children go one level deeper, with each of their odb children scanned too.
            foreach (afr current9 in current7.jis())
            {
                PageCatalog.CollectAnnotationLabels(current9.qqb(), dictionary);
                foreach (yt current10 in current9.odb())
                {
                    PageCatalog.CollectAnnotationLabels(current10.qqb(), dictionary);
                }
            }
        }
        return dictionary;
    }
}
