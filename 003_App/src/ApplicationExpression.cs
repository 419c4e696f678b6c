/*
 * Represents a function application as a parent node plus a sequence of argument nodes. Both are
 * checked for null at construction and returned unchanged by the accessors. The item-based
 * constructors wrap the named item in a NamedItemReference and pass it to the parent-based
 * constructor, so every instance goes through the same checks.
 */
using System.Collections.Generic;

internal sealed class ApplicationExpression : ApplicationBase, IChildContainer, IHandleHolder2, IAnnotated {
    private readonly IHandleHolder2 parent;

    private readonly IEnumerable<IHandleHolder2> children;

    public ApplicationExpression(INamedItem item, params IHandleHolder2[] children) : this(item, (IEnumerable<IHandleHolder2>)children) {
    }

    /// <summary>
    /// The item is null-checked before it is wrapped, because the new wrapper would always pass the
    /// inner constructor's parent check.
    /// </summary>
    public ApplicationExpression(INamedItem item, IEnumerable<IHandleHolder2> children) : this((IHandleHolder2)new NamedItemReference(ArgumentGuard2.CheckArgumentNull<INamedItem>(item, ResourceLookup.GetString(-925734929))), children) {
    }

    public ApplicationExpression(IHandleHolder2 parent, IEnumerable<IHandleHolder2> children) {
        ArgumentGuard2.CheckArgumentNull<IHandleHolder2>(parent, ResourceLookup.GetString(-925734929));
        ArgumentGuard2.CheckArgumentNull<IEnumerable<IHandleHolder2>>(children, ResourceLookup.GetString(-925735163));
        this.parent = parent;
        // The sequence is kept by reference, so GetChildNodes returns the caller's own object.
        this.children = children;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public IHandleHolder2 GetParentNode() {
        return this.parent;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public IEnumerable<IHandleHolder2> GetChildNodes() {
        return this.children;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public ExpressionKind GetHandle() {
        return ExpressionKind.FunctionApplication;
    }
}
