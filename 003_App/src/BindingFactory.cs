/// <summary>
/// Turns a source binding into a node in a fixed order. Resolve first finds a target, through the
/// callback when the source carries a value for it and otherwise from the root descriptor. It then
/// tries a named reference on the target scope, then the fallback resolver, and finally builds a
/// plain binding node. A target that is not a scope goes straight to the fallback, which must
/// succeed or a ParseException is thrown.
/// </summary>
internal sealed class BindingFactory
{

    private readonly ceq.cer resolveCallback;
    private readonly amu fallbackResolver;

    internal BindingFactory(ceq.cer callback)
    {
        this.resolveCallback = callback;
        this.fallbackResolver = new amu(callback);
    }

    internal static ayy
        CreateBindingNode(bub source, ScopeHandle scope)
    {
        // A scope with a descriptor passes only when wz.kcj returns true for the descriptor's
        // value; a scope without one always passes.
        if (scope.__nd225245bb2ce9c5a40cc1025() != null &&
            !wz.kcj(scope.__nd225245bb2ce9c5a40cc1025().__nfc5ca7854d9355f8c675ef84()))
        {
            throw new ParseException(
                ErrorMessages.xlq(
                    NameFormatter.rjn(scope.__nd225245bb2ce9c5a40cc1025()),
                    source.__nfaaee070c17c39cf5ab4b454()));
        }

        return new ayy(scope, source.__nfaaee070c17c39cf5ab4b454());
    }

    internal static azy
    CreateForReference(ScopeHandle scope, ContextHandle reference)
    {
        ArgumentChecks.zwa<ScopeHandle>(scope, ResourceLookup.con(-925759601));
        ArgumentChecks.zwa<ContextHandle>(reference, ResourceLookup.con(-925733809));

        // Order matters: this test runs before the navigation check, so a reference that passes it
        // yields awm even when its kind is Navigation.
        if (bna.syh(reference.__ndc9ca9d6aee3ad47b6ff7c24()))
        {
            return new awm(scope, reference);
        }

        if (reference.__n2a440ccfa97b0868cb0ddbec() == xq.Navigation)
        {
            var node = reference as Node;
            var container =scope as ckn;

            // Navigation references split by multiplicity: pg.Many gives an amt and anything else
            // a gx. Both receive the reference cast to Node and the scope cast to ckn, either of
            // which is null when its cast fails.
            if (NameFormatter.rjq(node) == pg.Many)
            {
                return new amt(node, container);
            }

            return new gx(node, container);
        }

        return new bpb(scope, reference);
    }

    internal static ScopeHandle ResolveRoot(bey root)
    {
        ArgumentChecks.zwa<bey>(root, ResourceLookup.con(-925760389));

        if (root.rhv() == null)
        {
            throw new ParseException(
                ErrorMessages.xmc());
        }

        return bpv.tok(root.rhv());
    }

    internal azy
    Resolve(bub source, bey root)
    {
        ArgumentChecks.zwa<bub>(source, ResourceLookup.con(-925759588));
        ArgumentChecks.zwc(source.__nfaaee070c17c39cf5ab4b454(), ResourceLookup.con(-925759569));

        var target = this.ResolveTarget(source, root);

        var scope = target as ScopeHandle;

        if (scope == null)
        {
            azy fallback;

            if (this.fallbackResolver.nem(
                source, target, root, out fallback))
            {
                return fallback;
            }

            throw new ParseException(
                ErrorMessages.xmg(source.__nfaaee070c17c39cf5ab4b454()));
        }

        // A scope without a descriptor, or whose descriptor yields no sink, skips the reference
        // lookup and falls through to the fallback resolver.
        var sink = scope.__nd225245bb2ce9c5a40cc1025() == null
            ? null : bna.syl(scope.__nd225245bb2ce9c5a40cc1025());

        var reference = sink == null
            ? null : bcp.qtj(sink, source.__nfaaee070c17c39cf5ab4b454());

        if (reference != null)
        {
            return BindingFactory.CreateForReference(scope, reference);
        }

        azy resolved;

        if (this.fallbackResolver.nem(
            source, scope, root, out resolved))
        {
            return resolved;
        }

        return BindingFactory.CreateBindingNode(source, scope);
    }

    private azy
    ResolveTarget(bub source, bey root)
    {
        ArgumentChecks.zwa<bub>(source, ResourceLookup.con(-925759539));
        ArgumentChecks.zwa<bey>(root, ResourceLookup.con(-925760389));

        if (source.__n0d7cf72b1d76fcc39266ecf8() != null)
        {
            return this.resolveCallback(source.__n0d7cf72b1d76fcc39266ecf8());
        }

        var descriptor = root.rhv();

        if (descriptor == null)
        {
            throw new ParseException(
                ErrorMessages.xmc());
        }

        return bpv.tok(descriptor);
    }
}
