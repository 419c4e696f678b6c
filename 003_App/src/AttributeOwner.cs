/// <summary>
/// Base for elements whose members and attributes are built on demand from an owning scope. The
/// constructor uses the scope to decide which of the two caches exist. The public getters pass a
/// shared static builder delegate to the cache, and that delegate calls BuildMembers or
/// BuildAttributes. Members come from the assembly's njw lookup. Attributes are assembled from the
/// parent's qqa elements, plus an optional extra item when the parent is a bnd. GetContext prefers
/// the parent's error location.
/// </summary>
internal abstract class AttributeOwner : IAnnotated, IAssemblyProvider {
    private readonly LazyCache<AttributeOwner, System.Collections.Generic.IEnumerable<IMember>> membersCache;

    private static readonly System.Func<AttributeOwner, System.Collections.Generic.IEnumerable<IMember>> buildMembersFunc;

    private readonly LazyCache<AttributeOwner, System.Collections.Generic.IEnumerable<IAttribute>> attributesCache;

    private static readonly System.Func<AttributeOwner, System.Collections.Generic.IEnumerable<IAttribute>> buildAttributesFunc;

    private static readonly System.Collections.Generic.IEnumerable<IMember> emptyMembers;

    private static System.Func<AttributeOwner, System.Collections.Generic.IEnumerable<IAttribute>> buildAttributesCache;

    public abstract DescriptorInfo GetAssembly();

    public abstract IOwnerScope GetParent();

    /// <summary>
    /// A cache is created only when the scope is non-null and its matching check returns true;
    /// without a cache, the getters below fall back instead of building anything.
    /// </summary>
    protected AttributeOwner(IOwnerScope scope) {
        if (scope != null) {
            if (scope.__n5c12ca6b71a330e9ff37312d()) {
                this.attributesCache = new LazyCache<AttributeOwner, System.Collections.Generic.IEnumerable<IAttribute>>();
            }
            if (scope.qpz()) {
                this.membersCache = new LazyCache<AttributeOwner, System.Collections.Generic.IEnumerable<IMember>>();
            }
        }
    }

    /// <summary>
    /// Builds the delegates once per type, so every getter call reuses the same instances instead
    /// of allocating a new one per call.
    /// </summary>
    static AttributeOwner() {
        AttributeOwner.buildMembersFunc = ((AttributeOwner owner) => owner.BuildMembers());
        if (AttributeOwner.buildAttributesCache == null) {
            AttributeOwner.buildAttributesCache = new System.Func<AttributeOwner, System.Collections.Generic.IEnumerable<IAttribute>>(AttributeOwner.BuildAttributesOf);
        }
        AttributeOwner.buildAttributesFunc = AttributeOwner.buildAttributesCache;
        AttributeOwner.emptyMembers = System.Linq.Enumerable.Empty<IMember>();
    }

    public System.Collections.Generic.IEnumerable<IMember> GetMembers() {
        // Without a members cache, this returns a shared empty sequence rather than null.
        if (this.membersCache == null) {
            return AttributeOwner.emptyMembers;
        }
        return this.membersCache.ntw(this, AttributeOwner.buildMembersFunc, null);
    }

    [System.Runtime.CompilerServices.SpecialName]
    public ErrorLocation GetContext() {
        // Falls back to a new rv wrapping this object when there is no parent, or when the parent
        // has no location of its own.
        if (this.GetParent() == null || this.GetParent().qqc() == null) {
            return new rv(this);
        }
        return this.GetParent().qqc();
    }

    public System.Collections.Generic.IEnumerable<IAttribute> GetAttributes() {
        // Unlike GetMembers, this returns null when no attributes cache was created, so callers
        // must check for null.
        if (this.attributesCache == null) {
            return null;
        }
        return this.attributesCache.ntw(this, AttributeOwner.buildAttributesFunc, null);
    }

    /// <summary>
    /// Creates the list on first use and returns it, so callers must store the result:
    /// AddItem(null, x) returns a new one-element list.
    /// </summary>
    protected static System.Collections.Generic.List<T> AddItem<T>(System.Collections.Generic.List<T> list, T item) {
        if (list == null) {
            list = new System.Collections.Generic.List<T>();
        }
        list.Add(item);
        return list;
    }

    protected static System.Collections.Generic.List<T> AddItems<T>(System.Collections.Generic.List<T> list, System.Collections.Generic.IEnumerable<T> items) {
        if (list == null) {
            list = new System.Collections.Generic.List<T>();
        }
        list.AddRange(items);
        return list;
    }

    protected virtual System.Collections.Generic.IEnumerable<IMember> BuildMembers() {
        return this.GetAssembly().njw(this, null);
    }

    protected System.Collections.Generic.IEnumerable<IAttribute> BuildAttributes() {
        if (this.GetParent() == null) {
            return null;
        }
        System.Collections.Generic.List<bue> elements = System.Linq.Enumerable.ToList<bue>(this.GetParent().qqa());
        bnd owner = this.GetParent() as bnd;
        aqy extra = (owner != null) ? owner.szf() : null;
        // A list is built only when there is an extra item or zbm returns something for the
        // elements; otherwise the result is null, the same as with no parent.
        if (extra != null || cgh.zbm<bue>(elements) != null) {
            System.Collections.Generic.List<IAttribute> attributes = new System.Collections.Generic.List<IAttribute>();
            foreach (bue element in elements) {
                attributes.Add(new boo(element, this.GetAssembly()));
            }
            // The extra item is always appended after the wrapped elements.
            if (extra != null) {
                attributes.Add(new dy(extra, this.GetAssembly()));
            }
            return attributes;
        }
        return null;
    }

    private static System.Collections.Generic.IEnumerable<IAttribute> BuildAttributesOf(AttributeOwner owner) {
        return owner.BuildAttributes();
    }
}
