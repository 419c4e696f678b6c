/// <summary>
/// Named symbol that resolves a textual target path against a page catalog and caches both its
/// computed symbol and its resolved target. The target is either given explicitly or read from the
/// source as a slash-separated path. Each segment is looked up among the catalog's entries,
/// records, items and groups. A segment carrying a parenthesised parameter list picks an overload
/// by parameter types. Failed lookups do not throw; they yield placeholder objects that carry the
/// error context from GetContext. Annotations and the containing module are derived from the
/// resolved values.
/// </summary>
internal abstract class ResolvableSymbol : AttributeOwner, IMember, IAnnotated, bdw {
    protected readonly akn symbol;

    /// <summary>
    /// Both caches exist for every instance, unlike the base caches, which depend on the scope.
    /// </summary>
    private readonly LazyCache<ResolvableSymbol, cif> resolvedSymbolCache = new LazyCache<ResolvableSymbol, cif>();

    private readonly LazyCache<ResolvableSymbol, aln> resolvedTargetCache = new LazyCache<ResolvableSymbol, aln>();

    private readonly PageCatalog catalog;

    private readonly string name;

    private readonly aln explicitTarget;

    private readonly abu source;

    private static readonly System.Func<ResolvableSymbol, cif> computeSymbolFunc;

    private static readonly System.Func<ResolvableSymbol, aln> resolveTargetFunc;

    private static System.Func<ResolvableSymbol, cif> computeSymbolCache;

    protected abstract cif ComputeSymbol();

    /// <summary>
    /// The symbol doubles as the base scope, so it decides which base caches exist, and it is
    /// returned as the parent. A null id falls back to the symbol's mwq name.
    /// </summary>
    protected ResolvableSymbol(PageCatalog catalog, aln target, abu source, akn symbol, string id) : base(symbol) {
        this.catalog = catalog;
        this.symbol = symbol;
        this.name = (id ?? symbol.mwq());
        this.explicitTarget = target;
        this.source = source;
    }

    /// <summary>
    /// Delegates are built once and shared, so the cached getters never allocate one per call.
    /// </summary>
    static ResolvableSymbol() {
        if (ResolvableSymbol.computeSymbolCache == null) {
            ResolvableSymbol.computeSymbolCache = new System.Func<ResolvableSymbol, cif>(ResolvableSymbol.ComputeSymbolOf);
        }
        ResolvableSymbol.computeSymbolFunc = ResolvableSymbol.computeSymbolCache;
        ResolvableSymbol.resolveTargetFunc = ((ResolvableSymbol item) => item.ResolveTarget());
    }

    public PageCatalog GetScope() {
        return this.catalog;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override IOwnerScope GetParent() {
        return this.symbol;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public string GetName() {
        return this.name;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override DescriptorInfo GetAssembly() {
        return this.catalog.GetAssembly();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public cif GetResolvedSymbol() {
        return this.resolvedSymbolCache.ntw(this, ResolvableSymbol.computeSymbolFunc, null);
    }

    [System.Runtime.CompilerServices.SpecialName]
    public aln GetResolvedTarget() {
        return this.resolvedTargetCache.ntw(this, ResolvableSymbol.resolveTargetFunc, null);
    }

    [System.Runtime.CompilerServices.SpecialName]
    public System.Collections.Generic.IEnumerable<EdmError> GetAnnotations() {
        // The resolved symbol takes precedence. The target is consulted only when the symbol is
        // not an ITypeMarker, and an empty sequence is returned when neither is.
        if ((object)this.GetResolvedSymbol() is ITypeMarker) {
            return aot.noi(this.GetResolvedSymbol());
        }
        if ((object)this.GetResolvedTarget() is ITypeMarker) {
            return aot.noi(this.GetResolvedTarget());
        }
        return System.Linq.Enumerable.Empty<EdmError>();
    }

    public IdentifierToken GetContainingModule() {
        // Returns the target itself when it is an IdentifierToken, the token held by an ahd target
        // otherwise, and null for any other target.
        aln target = this.GetResolvedTarget();
        IdentifierToken token = target as IdentifierToken;
        if (token == null) {
            ahd holder = target as ahd;
            if (holder != null) {
                token = holder.__n6258a5fd00609bcdd736d962();
            }
        }
        return token;
    }

    private aln ResolveTarget() {
        // An explicit target skips all lookups. Otherwise the path is split on '/', and the
        // segment count picks the branch: "A" takes the one-segment branch, "A/B" the two-segment
        // one, "A/B/C" the three-segment one.
        if (this.explicitTarget != null) {
            return this.explicitTarget;
        }
        string targetPath;
        string[] parts = (targetPath = this.source.laj().rfb()).Split(new char[]{
            '/'
        });
        int count = System.Linq.Enumerable.Count<string>(parts);
        // A single segment is tried as a catalog entry, then a record, then an overloaded item,
        // then a model group. The first hit wins; if none matches, an ew placeholder wraps the
        // scope's ResolveName result.
        if (count == 1) {
            string first;
            acf entry = this.catalog.LookupEntry(first = parts[0]);
            aln result;
            if (entry == null) {
                ek record = this.catalog.LookupRecord(first);
                if (record == null) {
                    // FindOverload returns null unless the segment contains '(', so a plain name
                    // goes straight on to the group lookup.
                    INamedItem item = this.FindOverload<INamedItem>(first, new System.Func<string, System.Collections.Generic.IEnumerable<INamedItem>>(this.GetScope().LookupItems), new System.Func<System.Collections.Generic.IEnumerable<INamedItem>, INamedItem>(this.CombineItems));
                    if (item == null) {
                        Group group = this.catalog.LookupModel(first);
                        if (group == null) {
                            result = new ew(this.GetScope().ResolveName(parts[0]), this.GetContext());
                        }
                        else {
                            result = group;
                        }
                    }
                    else {
                        result = item;
                    }
                }
                else {
                    result = record;
                }
            }
            else {
                result = entry;
            }
            return result;
        }
        if (count == 2) {
            string first;
            Group group;
            // Two segments: when the first names a model group, the second is tried as its member,
            // then as an operation overload, and otherwise an ry placeholder is returned.
            if ((group = this.catalog.LookupModel(first = parts[0])) != null)
            {
                mg member = group.__n6488d83f6d877e9a0dec4d96(parts[1]);
                if (member != null)
                {
                    return member;
                }
                zu operation = this.FindOverload<zu>(parts[1], new System.Func<string, System.Collections.Generic.IEnumerable<zu>>(group.__n92944d99a8acdff4d7c966d7), new System.Func<System.Collections.Generic.IEnumerable<zu>, zu>(this.CombineOperations));
                if (operation != null)
                {
                    return operation;
                }
                return new ry(parts[1], group, this.GetContext());
            }
            else
            {
                asb parentType;
                // Otherwise the first segment may be an asb entry whose property is named by the
                // second segment; a missing property yields an hj placeholder bound to that type.
                if ((parentType = (this.catalog.LookupEntry(first) as asb)) != null)
                {
                    kz property;
                    if ((property = parentType.__nbc6a7d4c4fe503762fe03ea3(parts[1])) != null)
                    {
                        return property;
                    }
                    return new hj(parentType, parts[1], this.GetContext());
                }
                else
                {
                    INamedItem item;
                    // Last, the first segment is tried as an overloaded item and the second as its
                    // parameter. When there is no item either, hj is returned around a bwa built
                    // from the resolved name.
                    if ((item = this.FindOverload<INamedItem>(first, new System.Func<string, System.Collections.Generic.IEnumerable<INamedItem>>(this.GetScope().LookupItems), new System.Func<System.Collections.Generic.IEnumerable<INamedItem>, INamedItem>(this.CombineItems))) != null)
                    {
                        ant parameter;
                        if ((parameter = item.__n86f6c1968053f97fe0d2b764(parts[1])) != null)
                        {
                            return parameter;
                        }
                        return new amx(item, parts[1], this.GetContext());
                    }
                    else
                    {
                        return new hj(new bwa(this.GetScope().ResolveName(parts[0]), this.GetContext()), parts[1], this.GetContext());
                    }
                }
            }
        }
        else
        {
            // Split always returns at least one element, so any count other than three here means
            // four or more segments, e.g. "A/B/C/D". That case is reported inside an rp as an
            // impossible target.
            if (count != 3)
            {
                return new rp(new EdmError[]{
                    new EdmError(this.GetContext(), PrimitiveTypeErrors.ImpossibleAnnotationsTarget, ErrorMessages2.fhy(targetPath))
                });
            }
            string groupName = parts[0];
            string operationName = parts[1];
            string parameterName = parts[2];
            // This group is found through the assembly via bcp.qre, not through the catalog's
            // LookupModel used above.
            Group group = bcp.qre(this.GetAssembly(), groupName);
            if (group != null)
            {
                zu operation;
                if ((operation = this.FindOverload<zu>(operationName, new System.Func<string, System.Collections.Generic.IEnumerable<zu>>(group.__n92944d99a8acdff4d7c966d7), new System.Func<System.Collections.Generic.IEnumerable<zu>, zu>(this.CombineOperations))) != null)
                {
                    ant parameter;
                    if ((parameter = operation.__n86f6c1968053f97fe0d2b764(parameterName)) != null)
                    {
                        return parameter;
                    }
                    return new amx(operation, parameterName, this.GetContext());
                }
            }
            // Reached when the group or the operation is missing. The group and operation names
            // are joined into one qualified name for an unresolved zq, which is then wrapped with
            // the parameter name, as in the found case.
            string qualifiedName = groupName + ResourceLookup.con(-925731795) + operationName;
            zq unresolvedOperation = new zq(qualifiedName, ErrorMessages2.fjh(qualifiedName), this.GetContext());
            return new amx(unresolvedOperation, parameterName, this.GetContext());
        }
    }

    /// <summary>
    /// Parses a signature such as "F(X)": the name before the first '(' goes to lookup, and the
    /// text up to the last ')' is split into type names with empty entries dropped, so "F()"
    /// matches only parameterless candidates. Returns null for no match, the single match for one,
    /// and combine's result for two or more.
    /// </summary>
    private T FindOverload<T>(string signature, System.Func<string, System.Collections.Generic.IEnumerable<T>> lookup, System.Func<System.Collections.Generic.IEnumerable<T>, T> combine) where T : class, aty {
        int openIndex = signature.IndexOf('(');
        if (openIndex < 0)
        {
            return default(T);
        }
        string operationName = signature.Substring(0, openIndex);
        string parameterList = signature.Substring(openIndex + 1, signature.LastIndexOf(')') - (openIndex + 1));
        string[] separator = new string[]
        {
            ResourceLookup.con(-925730178)
        };
        // Casting through aty lets one filter serve both zu and INamedItem; the filtered items
        // come from lookup, so casting back to T succeeds.
        System.Collections.Generic.IEnumerable<T> candidates = System.Linq.Enumerable.Cast<T>(this.FilterBySignature(System.Linq.Enumerable.Cast<aty>(lookup(operationName)), parameterList.Split(separator, System.StringSplitOptions.RemoveEmptyEntries)));
        if (System.Linq.Enumerable.Count<T>(candidates) == 0)
        {
            return default(T);
        }
        if (System.Linq.Enumerable.Count<T>(candidates) == 1)
        {
            return System.Linq.Enumerable.First<T>(candidates);
        }
        T result = combine(candidates);
        return result;
    }

    /// <summary>
    /// Relies on FindOverload passing at least two operations: the first two seed a bdp, and each
    /// further one is added through hfj.
    /// </summary>
    private zu CombineOperations(System.Collections.Generic.IEnumerable<zu> operations) {
        System.Collections.Generic.IEnumerator<zu> enumerator = operations.GetEnumerator();
        enumerator.MoveNext();
        zu first = enumerator.Current;
        enumerator.MoveNext();
        bdp combined = new bdp(first, enumerator.Current);
        while (enumerator.MoveNext()) {
            combined.hfj(enumerator.Current);
        }
        return combined;
    }

    /// <summary>
    /// Same pattern as CombineOperations, building an hd from two or more items.
    /// </summary>
    private INamedItem CombineItems(System.Collections.Generic.IEnumerable<INamedItem> items) {
        System.Collections.Generic.IEnumerator<INamedItem> enumerator = items.GetEnumerator();
        enumerator.MoveNext();
        INamedItem first = enumerator.Current;
        enumerator.MoveNext();
        hd combined = new hd(first, enumerator.Current);
        while (enumerator.MoveNext()) {
            combined.hfj(enumerator.Current);
        }
        return combined;
    }

    /// <summary>
    /// Keeps candidates whose parameter count equals the number of type names, then compares
    /// parameters and names pairwise in order, stopping at the first mismatch. A candidate with no
    /// parameters and no names passes.
    /// </summary>
    private System.Collections.Generic.IEnumerable<aty> FilterBySignature(System.Collections.Generic.IEnumerable<aty> candidates, string[] parameterTypes) {
        System.Collections.Generic.List<aty> list = new System.Collections.Generic.List<aty>();
        foreach (aty candidate in candidates)
        {
            if (System.Linq.Enumerable.Count<ant>(candidate.__nc6200a19f6ec9c93d41bca8a()) == System.Linq.Enumerable.Count<string>(parameterTypes))
            {
                bool matches = true;
                System.Collections.Generic.IEnumerator<string> enumerator = ((System.Collections.Generic.IEnumerable<string>)parameterTypes).GetEnumerator();
                foreach (ant parameter in candidate.__nc6200a19f6ec9c93d41bca8a())
                {
                    enumerator.MoveNext();
                    string parameterType = enumerator.Current;
                    // Splitting on parentheses turns "K(Inner)" into K, Inner and an empty string,
                    // so typeParts[0] is the kind and typeParts[1] is the inner type name.
                    string[] typeParts = parameterType.Split(new char[]{
                        '(',
                        ')'
                    });
                    string kind = typeParts[0];
                    // For two kinds, the inner name is looked up and compared with a type derived
                    // from the parameter's type, each guarded by its own byh check; any other
                    // string is compared whole.
                    if (kind != null && kind == ResourceLookup.con(-925731787))
                    {
                        matches = (byh.vsk(parameter.__n1abf2bca3a097088da13050d()) && ajx.mub(this.GetScope().LookupEntry(typeParts[1]), bcp.qub(byh.vtt(parameter.__n1abf2bca3a097088da13050d())).__nfc5ca7854d9355f8c675ef84()));
                    }
                    else if (kind != null && kind == ResourceLookup.con(-925731770))
                    {
                        matches = (byh.vsm(parameter.__n1abf2bca3a097088da13050d()) && ajx.mub(this.GetScope().LookupEntry(typeParts[1]), bcp.qtz(byh.vtx(parameter.__n1abf2bca3a097088da13050d()))));
                    }
                    else
                    {
                        // A plain type name matches if either the bar.qbi lookup or the catalog
                        // entry for the full string equals the parameter's type.
                        matches = (ajx.mub(bar.qbi.__ne8a16b18aed28e63ed4e3c30(enumerator.Current), parameter.__n1abf2bca3a097088da13050d().__nfc5ca7854d9355f8c675ef84()) || ajx.mub(this.GetScope().LookupEntry(enumerator.Current), parameter.__n1abf2bca3a097088da13050d().__nfc5ca7854d9355f8c675ef84()));
                    }
                    if (!matches)
                    {
                        break;
                    }
                }
                if (matches)
                {
                    list.Add(candidate);
                }
            }
        }
        return list;
    }

    private static cif ComputeSymbolOf(ResolvableSymbol item) {
        return item.ComputeSymbol();
    }
}
