/*
 * Holds a rule's parsed entries, keyed by the rule and entries together, and prints them prefixed
 * by the first entry's filter path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

sealed class ListExpression : ComponentAdapter, IItemsProvider {
  #region Private fields

  private readonly IEnumerable<EdmError> filters;
  #endregion

  #region Constructors

  public ListExpression(String rule, Boolean negated, IEnumerable<EdmError> filters) : base(new AssociationKey(rule, filters), negated) {
    this.filters = filters;
  }
  #endregion

  #region Public methods

  public IEnumerable<EdmError> GetItems() {
    return filters;
  }

  public override string ToString() {
    EdmError firstFilter = GetItems().FirstOrDefault();
    // With no entries the prefix is empty; otherwise it is the first entry's path followed by a
    // looked-up resource string.
    String prefix = (firstFilter != null
      ? ((object)firstFilter.GetFilterPath()).ToString() + ResourceLookup.GetString(-925735355) : String.Empty
    );
    return (prefix + DebugFormatter.Format(this));
  }
  #endregion
}
