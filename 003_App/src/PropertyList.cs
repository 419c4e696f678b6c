/*
 * Holds a sequence of EdmError values and shows them as text led by the first error's code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Edm;

class PropertyList : ListBase, IItemsProvider
{
    private readonly IEnumerable<EdmError> selectedMessages;

    public PropertyList(string szMessageText, bool bIsError, IEnumerable<EdmError> selectedMessagesList) : base(new PrimitiveTypeBase(szMessageText, EdmPrimitiveTypeKind.None, selectedMessagesList), bIsError, null)
    {
        // The sequence given to the base is also kept here so GetItems can return it.
        selectedMessages = selectedMessagesList;
    }

    public IEnumerable<EdmError> GetItems()
    {
        return selectedMessages;
    }

    public override string ToString()
    {
        EdmError firstSelectedMessagesListItem = GetItems().FirstOrDefault();
        // An empty sequence gives an empty prefix, so only the formatted text remains; otherwise
        // the first error's code and ". " come before it.
        String itemText = firstSelectedMessagesListItem != null ? firstSelectedMessagesListItem.GetErrorCode().ToString() + ". " : String.Empty;
        return itemText + DebugFormatter.Format(this);
    }
}
