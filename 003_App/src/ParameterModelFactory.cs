/*
 * Turns a parsed expression into an expression builder. Resolve picks a scope target, from the
 * stored delegate when the expression names a method or else a default scope for the cardinality
 * kind. Targets that are not model elements go to MetadataModelResolver. Otherwise the
 * expression's name is looked up as a column in the element's host. A missing column falls back to
 * the resolver, then to an error or an unresolved-member builder. KPI and named-set columns get
 * their own builders, and other Node columns become single or many selects.
 */
using System.Collections.Generic;

internal sealed class ParameterModelFactory
{
	readonly CubeScope.GetScopeDelegate getScopeDelegate;

	internal ParameterModelFactory(CubeScope.GetScopeDelegate getScopeDelegate)
	{
		this.getScopeDelegate = getScopeDelegate;
	}

	/// <summary>
	/// Fails with a ParseException rather than returning null when the element is not an Entity.
	/// </summary>
	internal static Entity AsModelType(ModelElement element)
	{
		ArgumentChecks.NotNull<ModelElement>(element, ResourceLookup.GetString(-925759601));
		var entity = element as Entity;
		if (entity == null)
		{
			throw new ParseException(ErrorMessages.NoConversationOfArtifactToTable());
		}
		return entity;
	}

	/// <summary>
	/// Returns null both when there is no host and when the host has no source context, so callers
	/// cannot tell these apart from an unknown name.
	/// </summary>
	internal static Column FindMember(IScopedHost host, string name)
	{
		var context = host == null ? null : CubeModelHelper.GetSourceContext(host);
		return context == null ? null : ColumnLookup.LookupColumn(context, name);
	}

	internal static ExpressionBuilderBase CreateSource(
		Node source,
		Entity entity,
		IEnumerable<Argument> arguments,
		Cardinality cardinality,
		PredicateQueryFactory queryFactory)
	{
		ArgumentChecks.NotNull<Node>(source, ResourceLookup.GetString(-925733809));
		ArgumentChecks.NotNull<Entity>(entity, ResourceLookup.GetString(-925759601));
		ArgumentChecks.NotNull<Cardinality>(cardinality, ResourceLookup.GetString(-925760389));
		ArgumentChecks.NotNull<PredicateQueryFactory>(queryFactory, ResourceLookup.GetString(-925759874));
		// Only many-axis sources take arguments; a single-axis source ignores them.
		if (NameFormatter.GetPivotAxis(source) == PivotAxis.Many)
		{
			var select = new ManySelect(source, entity);
			// Null means a plain ManySelect, while any non-null sequence, even an empty one, goes
			// through the query factory.
			if (arguments != null)
			{
				return queryFactory.Create(select, arguments);
			}
			return select;
		}
		return new SingleSelect(source, entity);
	}

	internal ExpressionBuilderBase Resolve(NdExpression expression, Cardinality cardinality)
	{
		ModelElement element;
		Column column;
		ExpressionBuilderBase target;
		var resolver = new MetadataModelResolver(getScopeDelegate);
		target = ResolveScope(expression, cardinality);
		element = target as ModelElement;
		Node source;
		Entity entity;
		if (element == null)
		{
			ExpressionBuilderBase resolved;
			// A target that is not a model element has no columns to search, so only the metadata
			// resolver can handle it.
			if (resolver.TryResolve(expression, target, cardinality, out resolved))
			{
				return resolved;
			}
			throw new ParseException(ErrorMessages.UnsupportedExpression(expression.GetName()));
		}
		column = FindMember(element.GetScopedHost(), expression.GetName());
		if (column == null)
		{
			ExpressionBuilderBase fallback;
			if (resolver.TryResolve(expression, target, cardinality, out fallback))
			{
				return fallback;
			}
			// A closed scope rejects unknown names, while an open scope or a null host defers the
			// name as unresolved.
			if (element.GetScopedHost() != null && !ScopeRules.IsOpen(element.GetScopedHost().GetDefinition()))
			{
				throw new ParseException(ErrorMessages.UnknownMember(NameFormatter.Format(ModelNames.GetName(target)), expression.GetName()));
			}
			return new UnresolvedMemberBuilder(element, expression.GetName());
		}
		// The KPI check runs first, so a column matching both checks gets a KPIValueBuilder.
		if (CubeModelHelper.IsKpi(column.GetModelRef()))
		{
			return new KPIValueBuilder(element, column);
		}
		if (CubeModelHelper.IsNamedSetAxis(column.GetModelRef()))
		{
			return new NamedSetAxisBuilder(element, column);
		}
		source = column as Node;
		if (source == null)
		{
			throw new ParseException(ErrorMessages.UnsupportedFieldType(column.Name));
		}
		entity = AsModelType(element);
		return CreateSource(source, entity, expression.GetParameterList(), cardinality, new PredicateQueryFactory(getScopeDelegate));
	}

	private ExpressionBuilderBase ResolveScope(NdExpression expression, Cardinality cardinality)
	{
		ArgumentChecks.NotNull<NdExpression>(expression, ResourceLookup.GetString(-925759539));
		ArgumentChecks.NotNull<Cardinality>(cardinality, ResourceLookup.GetString(-925760389));
		if (expression.Method() != null)
		{
			return getScopeDelegate.Invoke(expression.Method());
		}
		CardinalityKind kind = cardinality.GetKind();
		return DefaultScopes.Create(kind);
	}
}
