/*
 * Turns the source text of an integer constant into a long value and a list of parse errors. Each
 * is computed on first request through its own lazy cache and static delegate. ComputeValue and
 * ComputeErrors parse the same text independently, so the value falls back to zero exactly when
 * the error list holds one InvalidInteger error.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class IntegerConstantExpression : ExpressionBase, IConstantExpression, IHandleHolder2, IValueExpression, Resolved, OwnerScope, IAnnotated, IItemsProvider {
    private readonly ConstantSource source;

    private readonly LazyCache<IntegerConstantExpression, long> valueCache = new LazyCache<IntegerConstantExpression, long>();

    private static readonly Func<IntegerConstantExpression, long> computeValue;

    private readonly LazyCache<IntegerConstantExpression, IEnumerable<EdmError>> errorsCache = new LazyCache<IntegerConstantExpression, IEnumerable<EdmError>>();

    private static readonly Func<IntegerConstantExpression, IEnumerable<EdmError>> computeErrors;

    /// <summary>
    /// The source is passed to the base and also kept here, because Source, Location and both
    /// parses read it.
    /// </summary>
    public IntegerConstantExpression(ConstantSource source, PageCatalog catalog) : base(catalog, source) {
        this.source = source;
    }

    static IntegerConstantExpression() {
        computeValue = new Func<IntegerConstantExpression, long>((IntegerConstantExpression expression) => expression.ComputeValue());
        computeErrors = new Func<IntegerConstantExpression, IEnumerable<EdmError>>((IntegerConstantExpression expression) => expression.ComputeErrors());
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override IOwnerScope Source() {
        return this.source;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public long Value() {
        return this.valueCache.GetOrCreate(this, computeValue, null);
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ExpressionKind GetHandle() {
        return ExpressionKind.IntegerConstant;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public SourceLocation Location() {
        return this.source.GetLocation();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public IScopedHost Owner() {
        return null;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public IEnumerable<EdmError> GetItems() {
        return this.errorsCache.GetOrCreate(this, computeErrors, null);
    }

    private long ComputeValue() {
        System.Nullable<long> parsed;
        // When parsing fails the value is 0, so a literal zero and bad text look the same here;
        // only GetItems tells them apart.
        return NumberParser.TryParseLong(this.source.GetText(), out parsed) ? parsed.Value : (long)0;
    }

    private IEnumerable<EdmError> ComputeErrors() {
        System.Nullable<long> parsed;
        if (!NumberParser.TryParseLong(this.source.GetText(), out parsed)) {
            // The single error carries the error location, the InvalidInteger code and a message
            // built from the raw source text.
            EdmError[] errors = new EdmError[1];
            errors[0] = new EdmError(this.GetErrorLocation(), PrimitiveTypeErrors.InvalidInteger, ErrorMessages2.FormatInvalidInteger(this.source.GetText()));
            return (IEnumerable<EdmError>)errors;
        }
        // Valid text yields an empty sequence, never null.
        return Enumerable.Empty<EdmError>();
    }
}
