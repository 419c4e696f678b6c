/*
 * Holds a tuple's aliases, turned into an array once so GetItems can be enumerated repeatedly.
 */
using System.Collections.Generic;
using System.Linq;

internal sealed class TupleModelImpl
{
	private readonly IEnumerable<Alias> items;

	public TupleModelImpl(IEnumerable<Alias> aliases)
	{
		this.items = aliases as Alias[] ?? aliases.ToArray();
	}

	public IEnumerable<Alias> GetItems()
	{
		return items;
	}
}
