/*
 * Gives access to IScopeBase metadata, either all entries or one looked up by name.
 */
using System.Collections.Generic;

internal interface IMetadataCollection : OwnerScope, IAnnotated
{
    System.Collections.Generic.IEnumerable<IScopeBase> GetAllMetadata();
    IScopeBase GetMetadata(string name);
}
