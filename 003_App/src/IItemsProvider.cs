/*
 * Supplies a sequence of EdmError items through GetItems.
 */
using System.Collections.Generic;

internal interface IItemsProvider
{
    System.Collections.Generic.IEnumerable<EdmError> GetItems();
}
