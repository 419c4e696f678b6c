/*
 * Forwards identifier and attribute lookups to the first item from hfi(). If that sequence is
 * empty, it returns an empty string, an empty attribute sequence or null instead. Container and
 * description are always null, and the owner context is always Function.
 */
using System.Collections.Generic;
using System.Linq;

internal sealed class FirstMatchProxy : AssociationBase<INamedItem>, INamedItem, IAnnotated3, Section, IResolvable, IAnnotated2, IAnnotated
{
	public FirstMatchProxy(INamedItem source, INamedItem target) : base(source, target)
	{
	}

	public IScopedHost Container()
	{
		return null;
	}

	public NodeKind2 GetOwnerContext()
	{
		return NodeKind2.Function;
	}

	public string GetIdentifier()
	{
		INamedItem item = hfi().FirstOrDefault();
		if (item == null)
		{
			return string.Empty;
		}
		return item.GetIdentifier();
	}

	public string GetDescription()
	{
		return null;
	}

	public IEnumerable<IExpressionSource> Attributes()
	{
		INamedItem item = hfi().FirstOrDefault();
		if (item == null)
		{
			return Enumerable.Empty<IExpressionSource>();
		}
		return item.Attributes();
	}

	public IExpressionSource FindAttribute(string name)
	{
		INamedItem item = hfi().FirstOrDefault();
		if (item == null)
		{
			return null;
		}
		return item.FindAttribute(name);
	}
}
