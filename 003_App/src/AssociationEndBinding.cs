/*
 * Resolves an association end to a symbol built from the association's path and caches that
 * symbol. GetParent returns the association, and GetItems reports errors only when the resolved
 * symbol is an ITypeMarker.
 */
using System;
using System.Collections.Generic;
using System.Linq;


internal sealed class AssociationEndBinding : baq, bsa, IHandleHolder2, IAnnotated, IItemsProvider
{
    
    private readonly bbv association;
    
    private readonly IdentifierToken nameToken;

    private readonly LazyCache<AssociationEndBinding, ISymbol> cachedValue = new LazyCache<AssociationEndBinding, ISymbol>();

    public AssociationEndBinding(bbv association, IdentifierToken nameToken, PageCatalog catalog) : 
            base(catalog, association)
    {
        this.association = association;
        this.nameToken = nameToken;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override IOwnerScope GetParent()
    {
        return association;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ExpressionKind GetHandle()
    {
        return ExpressionKind.EnumMemberReference;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public ISymbol GetCachedValue()
    {
        // LazyCache.ntw receives this binding and the static createValue delegate, so one delegate
        // instance serves every binding.
        return cachedValue.ntw(this, createValue, null);
    }

    [System.Runtime.CompilerServices.SpecialName]
    public System.Collections.Generic.IEnumerable<EdmError> GetItems()
    {
        if ((GetCachedValue() is ITypeMarker))
        {
            return aot.noi(GetCachedValue());
        }
        return ((System.Collections.Generic.IEnumerable<EdmError>)(System.Linq.Enumerable.Empty<EdmError>()));
    }

    private ISymbol CreateValue()
    {
        string path = association.qik();
        char[] separators = new char[1];
        separators[0] = '/';
        // Needs at least one '/' in the path, because parts[1] is read. Parts after the second are
        // ignored, so 'A/B/C' gives 'B' as parts[1] and 'A' as parts[0].
        string[] parts = path.Split(separators);
        return new uy(parts[1], new bbq(parts[0], this.__n94583980a5fa437cd2e1ae62()), this.__n94583980a5fa437cd2e1ae62());
    }

    private static readonly System.Func<AssociationEndBinding, ISymbol> createValue = CreateValueFor;

    private static ISymbol CreateValueFor(AssociationEndBinding binding)
    {
        return binding.CreateValue();
    }
}
