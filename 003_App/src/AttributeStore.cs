/*
 * Keeps attribute entries for each target object, keyed by namespace and name, on top of declared
 * defaults that subclasses can supply through GetDeclaredAttributes. Entries live in a
 * ComparisonMap keyed by target. Writers take mLock, work on a local reference to the map, and
 * publish it by assigning mAttributes once at the end. Readers read mAttributes once and use that
 * reference throughout, without locking. The value stored for one target is null, a single
 * IAttribute, or an ImmutableList<IAttribute>, and the static helpers read and rewrite that shape.
 * The map's comparer orders targets by hash, then by name, then by position in mPriority.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

internal class AttributeStore : ObjectStoreBase
{
    /// <summary>
    /// Maps each target to its stored entries. It is assigned only while mLock is held.
    /// </summary>
    private ComparisonMap<IAnnotated, object> mAttributes;
    private object mLock = new object();
    /// <summary>
    /// Tie-break order for targets whose hash and name compare equal. It is extended by the
    /// comparer and written only under mPriorityLock.
    /// </summary>
    private ImmutableList<IAnnotated> mPriority = ImmutableList<IAnnotated>.tvt();
    private object mPriorityLock = new object();

    public AttributeStore()
    {
        // Orders targets for the map. The same reference gives 0. Otherwise the lower GetHashCode
        // comes first, so hashes 5 and 9 give -1.
        mAttributes = ComparisonMap<IAnnotated, object>.CreateEmpty(
          new Func<IAnnotated, IAnnotated, int>((IAnnotated x, IAnnotated y) =>
          {
              if (ReferenceEquals(x, y))
                  return 0;

              {
                  int xHash = x.GetHashCode();
                  int yHash = y.GetHashCode();
                  if (xHash < yHash)
                      return -1;
                  if (xHash > yHash)
                      return 1;
              }

              // Comparing random hashes may produce the same hash on x and y.
              // In that case tie-break on their names before doing the slow part.
              IResolvable xNamed = x as IResolvable;
              IResolvable yNamed = y as IResolvable;
              // Targets that are not IResolvable sort before named ones. Two named targets compare
              // their Name ordinally, so "A" sorts before "a".
              if (xNamed == null)
              {
                  if (yNamed != null)
                      return -1;
              }
              else
              {
                  if (yNamed == null)
                      return 1;
                  int compare = string.Compare(xNamed.Name, yNamed.Name, StringComparison.Ordinal);
                  if (compare != 0)
                      return compare;
              }

              // Both targets still tie at this point. Whichever of x or y appears first in
              // mPriority sorts higher: with mPriority holding A then B, comparing A with B gives
              // 1 and comparing B with A gives -1.
              while (true)
              {
                  foreach (IAnnotated target in mPriority)
                  {
                      if (ReferenceEquals(target, x))
                          return 1;
                      if (ReferenceEquals(target, y))
                          return -1;
                  }

                  {
                      // Neither target is listed yet. mPriority is replaced, under mPriorityLock,
                      // by the result of __n7a84fd750bdb455d6ddf83c4(x), and the scan repeats. The
                      // loop returns only once x or y is found in the list.
                      bool lockTaken = false;
                      try
                      {
                          Monitor.Enter(mPriorityLock, ref lockTaken);
                          mPriority = mPriority.__n7a84fd750bdb455d6ddf83c4(x);
                      }
                      finally
                      {
                          if (lockTaken)
                          {
                              Monitor.Exit(mPriorityLock);
                          }
                      }
                  }
              } // while (true)
          }));
    }

    /// <summary>
    /// Yields declared attributes that no stored entry overrides, then stored entries whose
    /// __n419f41099a66e3990cefd9cc() is non-null. Because this is an iterator, mAttributes is read
    /// when enumeration starts, not when the method is called.
    /// </summary>
    public IEnumerable<IAttribute> GetAttributes(IAnnotated target)
    {
        ComparisonMap<IAnnotated, object> attributes = mAttributes;
        IEnumerable<IAttribute> declared = GetDeclaredAttributes(target);
        object stored = GetStored(target, attributes);
        if (declared != null)
        {
            foreach (IAttribute item in declared)
            {
                // A stored entry with the same namespace and name hides the declared one even when
                // its own value is null, so a stored entry can mask a default.
                if (!ContainsAttribute(item.__n242b2f5ba54792aca8c63f50(), item.Name, stored))
                    yield return item;
            }
        }
        foreach (IAttribute valueItem in EnumerateStored(stored))
        {
            yield return valueItem;
        }
    }

    /// <summary>
    /// A single write done under mLock. The updated map is published only after SetAttributeCore
    /// returns.
    /// </summary>
    public void SetAttribute(IAnnotated target, string ns, string name, object value)
    {
        lock (mLock)
        {
            ComparisonMap<IAnnotated, object> attributes = mAttributes;
            SetAttributeCore(target, ns, name, value, ref attributes);
            mAttributes = attributes;
        }
    }

    /// <summary>
    /// Applies every source to one local map and publishes it once, so each source sees the effect
    /// of the ones before it. If a source throws, the assignment to mAttributes is skipped.
    /// </summary>
    public void SetAttributes(IEnumerable<INamedSource> sources)
    {
        lock (mLock)
        {
            ComparisonMap<IAnnotated, object> attributes = mAttributes;
            foreach (INamedSource source in sources)
            {
                // The source's GetDescription result is used as the namespace and its Name as the
                // attribute name.
                SetAttributeCore(source.GetSource(), source.GetDescription(), source.Name, source.GetValue(), ref attributes);
            }
            mAttributes = attributes;
        }
    }

    /// <summary>
    /// A stored entry wins over a declared default. The default is used only when no entry exists
    /// under ns and name, and null is returned when neither exists.
    /// </summary>
    public object GetAttributeValue(IAnnotated target, string ns, string name)
    {
        ComparisonMap<IAnnotated, object> attributes = mAttributes;
        return GetAttributeValueCore(target, ns, name, attributes);
    }

    public object[] GetAttributeValues(IEnumerable<INamedSource> sources)
    {
        ComparisonMap<IAnnotated, object> attributes = mAttributes;
        // The array is sized from Count() and filled in the same order by a second pass over
        // sources, so an empty sequence yields an empty array.
        object[] values = new object[sources.Count()];
        int index = 0;
        foreach (INamedSource source in sources)
        {
            values[index++] = GetAttributeValueCore(source.GetSource(), source.GetDescription(), source.Name, attributes);
        }
        return values;
    }

    /// <summary>
    /// By default there are no declared attributes, and callers treat null as none. Overrides
    /// supply the defaults seen by reads and by SetInStored.
    /// </summary>
    protected virtual IEnumerable<IAttribute> GetDeclaredAttributes(IAnnotated target)
    {
        return null;
    }

    private static void SetInStored(IEnumerable<IAttribute> declared, ref object stored, string ns, string name, object value)
    {
        bool isDeclared = false;
        if (declared != null)
        {
            if (declared.Any(a => a.__n242b2f5ba54792aca8c63f50() == ns && a.Name == name))
            {
                isDeclared = true;
            }
        }
        // Clearing an undeclared attribute drops its entry. Clearing a declared one falls through
        // instead and stores an AttributeNode with no value, which keeps masking the declared
        // default.
        if (value == null && !isDeclared)
        {
            RemoveAttribute(ref stored, ns, name);
            return;
        }
        // Values under this one namespace must implement INamedSource2. Otherwise the exception
        // message carries the value's type name.
        if (ns == ResourceLookup.con(-925731632) && value != null && !(value is INamedSource2))
        {
            throw new InvalidOperationException(ErrorMessages2.fai(value.GetType().Name));
        }
        IAttribute attribute = value != null ? new AttributeNode(ns, name, value) : new AttributeNode(ns, name);
        // The first entry is stored bare. A matching single entry is replaced, and a second,
        // different entry turns the stored value into a list built from both.
        if (stored == null)
        {
            stored = attribute;
            return;
        }
        IAttribute single = stored as IAttribute;
        if (single != null)
        {
            if (single.__n242b2f5ba54792aca8c63f50() == ns && single.Name == name)
            {
                stored = attribute;
                return;
            }
            stored = ImmutableList<IAttribute>.tvt().__n7a84fd750bdb455d6ddf83c4(single).__n7a84fd750bdb455d6ddf83c4(attribute);
            return;
        }
        ImmutableList<IAttribute> list = (ImmutableList<IAttribute>)stored;
        // Any earlier entry with the same namespace and name is passed to tvu by index before the
        // new attribute is added, so the list keeps one entry per pair.
        for (int i = 0; i < list.__n5b05074ce29d83875d9d78c1(); i++)
        {
            IAttribute existing = list[i];
            if (existing.__n242b2f5ba54792aca8c63f50() == ns && existing.Name == name)
            {
                list = list.tvu(i);
                break;
            }
        }
        stored = list.__n7a84fd750bdb455d6ddf83c4(attribute);
    }

    /// <summary>
    /// The string == operator compares ordinally, so namespace and name matching is case-sensitive.
    /// Returns null when stored is empty or holds no match.
    /// </summary>
    private static IAttribute FindAttribute(object stored, string ns, string name)
    {
        if (stored != null)
        {
            IAttribute single = stored as IAttribute;
            if (single != null)
            {
                if (single.__n242b2f5ba54792aca8c63f50() == ns && single.Name == name)
                {
                    return single;
                }
            }
            else
            {
                ImmutableList<IAttribute> list = (ImmutableList<IAttribute>)stored;
                return ((IEnumerable<IAttribute>)list).FirstOrDefault(a => a.__n242b2f5ba54792aca8c63f50() == ns && a.Name == name);
            }
        }
        return null;
    }

    /// <summary>
    /// When removal drops a list to one entry, it collapses back to a bare IAttribute, keeping the
    /// shape that FindAttribute and EnumerateStored expect. No match leaves stored unchanged.
    /// </summary>
    private static void RemoveAttribute(ref object stored, string ns, string name)
    {
        if (stored != null)
        {
            IAttribute single = stored as IAttribute;
            if (single != null)
            {
                if (single.__n242b2f5ba54792aca8c63f50() == ns && single.Name == name)
                {
                    stored = null;
                    return;
                }
            }
            else
            {
                ImmutableList<IAttribute> list = (ImmutableList<IAttribute>)stored;
                for (int i = 0; i < list.__n5b05074ce29d83875d9d78c1(); i++)
                {
                    IAttribute existing = list[i];
                    if (existing.__n242b2f5ba54792aca8c63f50() == ns && existing.Name == name)
                    {
                        list = list.tvu(i);
                        if (list.__n5b05074ce29d83875d9d78c1() == 1)
                        {
                            stored = ((IEnumerable<IAttribute>)list).Single();
                            return;
                        }
                        stored = list;
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Skips entries whose __n419f41099a66e3990cefd9cc() is null, so valueless masking nodes are
    /// never enumerated.
    /// </summary>
    private static IEnumerable<IAttribute> EnumerateStored(object stored)
    {
        if (stored == null)
            yield break;
        IAttribute single = stored as IAttribute;
        if (single != null)
        {
            if (single.__n419f41099a66e3990cefd9cc() != null)
                yield return single;
            yield break;
        }
        ImmutableList<IAttribute> list = (ImmutableList<IAttribute>)stored;
        foreach (IAttribute item in list)
        {
            if (item.__n419f41099a66e3990cefd9cc() != null)
                yield return item;
        }
    }

    private static bool ContainsAttribute(string ns, string name, object stored)
    {
        return FindAttribute(stored, ns, name) != null;
    }

    /// <summary>
    /// A target missing from the map gives null, the same as a target with no entries.
    /// </summary>
    private static object GetStored(IAnnotated target, ComparisonMap<IAnnotated, object> attributes)
    {
        object stored;
        attributes.TryGetValue(target, out stored);
        return stored;
    }

    /// <summary>
    /// Reinserts only when SetInStored changed the stored reference. Removing an absent pair leaves
    /// the map untouched, and removing the last entry inserts null under the target.
    /// </summary>
    private void SetAttributeCore(IAnnotated target, string ns, string name, object value, ref ComparisonMap<IAnnotated, object> attributes)
    {
        object stored = GetStored(target, attributes);
        object original = stored;
        SetInStored(GetDeclaredAttributes(target), ref stored, ns, name, value);
        if (stored != original)
        {
            attributes = attributes.Insert(target, stored);
        }
    }

    /// <summary>
    /// Looks up the stored entry first and returns its value even if that value is null. The
    /// declared list is consulted only when no stored entry matches.
    /// </summary>
    private object GetAttributeValueCore(IAnnotated target, string ns, string name, ComparisonMap<IAnnotated, object> attributes)
    {
        IAttribute found = FindAttribute(GetStored(target, attributes), ns, name);
        if (found != null)
        {
            return found.__n419f41099a66e3990cefd9cc();
        }
        IEnumerable<IAttribute> declared = GetDeclaredAttributes(target);
        if (declared != null)
        {
            foreach (IAttribute item in declared)
            {
                if (item.__n242b2f5ba54792aca8c63f50() == ns && item.Name == name)
                {
                    return item.__n419f41099a66e3990cefd9cc();
                }
            }
        }
        return null;
    }
}
