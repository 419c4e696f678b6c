/*
 * Implements an immutable key-value map ordered by a caller-supplied comparison, where a comparer
 * result of zero means two keys are equal. Insert and Remove never change the map they are called
 * on; each returns a new map object. The concrete class changes with size: EmptyMap grows to
 * SingleEntryMap, then PairMap, then NodeMap backed by a TreeNode tree. A NodeMap whose tree holds
 * more than ten entries becomes a HashedMap, which spreads entries over 17 bucket trees. Removal
 * shrinks the small forms back down, while NodeMap and HashedMap keep their form.
 */
using System.Collections.Generic;

/// <summary>
/// Every variant hands the comparer it was created with to each new map it returns, so a map
/// started by CreateEmpty keeps one ordering for its whole lifetime.
/// </summary>
internal abstract class ComparisonMap<TKey, TValue>
{
  protected readonly System.Func<TKey, TKey, int> comparer;
  
  public abstract ComparisonMap<TKey, TValue> Insert( TKey key, TValue value );
  
  public abstract ComparisonMap<TKey, TValue> Remove( TKey key );
  
  public abstract bool TryGetValue( TKey key, out TValue value );
  
  protected ComparisonMap( System.Func<TKey, TKey, int> comparer )
  {
    this.comparer = comparer;
  }
  
  public static ComparisonMap<TKey, TValue> CreateEmpty( System.Func<TKey, TKey, int> comparer )
  {
    return new ComparisonMap<TKey, TValue>.EmptyMap( comparer );
  }
  
  /// <summary>
  /// Turns a miss from TryGetValue into a KeyNotFoundException whose message is the key's text.
  /// </summary>
  public TValue Lookup( TKey key )
  {
    TValue value;
    if( TryGetValue( key, out value ) )
    {
      return value;
    }
    
    throw new KeyNotFoundException( key.ToString() );
  }
  
  /// <summary>
  /// Keeps entries in a TreeNode tree, and a null root is handled as having no entries.
  /// </summary>
  internal sealed class NodeMap : ComparisonMap<TKey, TValue>
  {
    private readonly TreeNode<TKey, TValue> root;
    
    public NodeMap( System.Func<TKey, TKey, int> comparer, TKey firstKey, TValue firstValue, TKey secondKey, TValue secondValue, TKey thirdKey, TValue thirdValue )
      : base( comparer )
    {
      // Builds the tree from the three entries of the PairMap that overflowed, inserting them in
      // the order given.
      root = new TreeNode<TKey, TValue>( firstKey, firstValue, null, null ).Insert( secondKey, secondValue, this.comparer ).Insert( thirdKey, thirdValue, this.comparer );
    }
    
    public NodeMap( System.Func<TKey, TKey, int> comparer, TreeNode<TKey, TValue> root )
      : base( comparer )
    {
      this.root = root;
    }
    
    public override ComparisonMap<TKey, TValue> Insert( TKey key, TValue value )
    {
      if( root == null )
      {
        return new ComparisonMap<TKey, TValue>.SingleEntryMap( comparer, key, value );
      }
      
      // Example: a tree of Size 10 still takes the new key and grows to 11, but inserting into
      // that 11-entry tree moves everything into a HashedMap.
      if( root.Size > 10 )
      {
        return new ComparisonMap<TKey, TValue>.HashedMap( comparer, root, key, value );
      }
      
      return new ComparisonMap<TKey, TValue>.NodeMap( comparer, root.Insert( key, value, comparer ) );
    }
    
    public override ComparisonMap<TKey, TValue> Remove( TKey key )
    {
      return new ComparisonMap<TKey, TValue>.NodeMap( comparer, root.Remove( key, comparer ) );
    }
    
    public override bool TryGetValue( TKey key, out TValue value )
    {
      if( root == null )
      {
        value = default(TValue);
        return false;
      }
      
      return root.TryFind( key, comparer, out value );
    }
  }
  
  /// <summary>
  /// Holds one entry: inserting an equal key replaces it, a different key yields a PairMap, and
  /// removing a non-matching key throws KeyNotFoundException.
  /// </summary>
  internal sealed class SingleEntryMap : ComparisonMap<TKey, TValue>
  {
    private readonly TKey entryKey;
    private readonly TValue entryValue;
    
    public SingleEntryMap( System.Func<TKey, TKey, int> comparer, TKey key, TValue value )
      : base( comparer )
    {
      entryKey = key;
      entryValue = value;
    }
    
    public override ComparisonMap<TKey, TValue> Insert( TKey key, TValue value )
    {
      if( comparer( key, entryKey ) == 0 )
      {
        return new ComparisonMap<TKey, TValue>.SingleEntryMap( comparer, key, value );
      }
      
      return new ComparisonMap<TKey, TValue>.PairMap( comparer, entryKey, entryValue, key, value );
    }
    
    public override ComparisonMap<TKey, TValue> Remove( TKey key )
    {
      if( comparer( key, entryKey ) == 0 )
      {
        return new ComparisonMap<TKey, TValue>.EmptyMap( comparer );
      }
      
      throw new KeyNotFoundException( key.ToString() );
    }
    
    public override bool TryGetValue( TKey key, out TValue value )
    {
      if( comparer( key, entryKey ) == 0 )
      {
        value = entryValue;
        return true;
      }
      
      value = default(TValue);
      return false;
    }
  }
  
  /// <summary>
  /// Has no entries, so lookups miss, removal always throws, and insertion starts a SingleEntryMap.
  /// </summary>
  internal sealed class EmptyMap : ComparisonMap<TKey, TValue>
  {
    public EmptyMap( System.Func<TKey, TKey, int> comparer )
      : base( comparer )
    {
      
    }
    
    public override ComparisonMap<TKey, TValue> Insert( TKey key, TValue value )
    {
      return new ComparisonMap<TKey, TValue>.SingleEntryMap( comparer, key, value );
    }
    
    public override ComparisonMap<TKey, TValue> Remove( TKey key )
    {
      throw new KeyNotFoundException( key.ToString() );
    }
    
    public override bool TryGetValue( TKey key, out TValue value )
    {
      value = default(TValue);
      return false;
    }
  }
  
  /// <summary>
  /// Holds two entries that are compared one by one. Replacing a value keeps each key in its slot,
  /// and a third distinct key moves all three entries into a NodeMap.
  /// </summary>
  internal sealed class PairMap : ComparisonMap<TKey, TValue>
  {
    private readonly TKey firstKey;
    private readonly TValue firstValue;
    private readonly TKey secondKey;
    private readonly TValue secondValue;
    
    public PairMap( System.Func<TKey, TKey, int> comparer, TKey firstKey, TValue firstValue, TKey secondKey, TValue secondValue )
      : base( comparer )
    {
      this.firstKey = firstKey;
      this.firstValue = firstValue;
      this.secondKey = secondKey;
      this.secondValue = secondValue;
    }
    
    public override ComparisonMap<TKey, TValue> Insert( TKey key, TValue value )
    {
      if( comparer( key, firstKey ) == 0 )
      {
        return new ComparisonMap<TKey, TValue>.PairMap( comparer, key, value, secondKey, secondValue );
      }
      
      if( comparer( key, secondKey ) == 0 )
      {
        return new ComparisonMap<TKey, TValue>.PairMap( comparer, firstKey, firstValue, key, value );
      }
      
      return new ComparisonMap<TKey, TValue>.NodeMap( comparer, firstKey, firstValue, secondKey, secondValue, key, value );
    }
    
    public override ComparisonMap<TKey, TValue> Remove( TKey key )
    {
      if( comparer( key, firstKey ) == 0 )
      {
        return new ComparisonMap<TKey, TValue>.SingleEntryMap( comparer, secondKey, secondValue );
      }
      
      if( comparer( key, secondKey ) == 0 )
      {
        return new ComparisonMap<TKey, TValue>.SingleEntryMap( comparer, firstKey, firstValue );
      }
      
      throw new KeyNotFoundException( key.ToString() );
    }
    
    public override bool TryGetValue( TKey key, out TValue value )
    {
      if( comparer( key, firstKey ) == 0 )
      {
        value = firstValue;
        return true;
      }
      
      if( comparer( key, secondKey ) == 0 )
      {
        value = secondValue;
        return true;
      }
      
      value = default(TValue);
      return false;
    }
  }
  
  /// <summary>
  /// Spreads entries over 17 bucket trees chosen by key hash. Each new HashedMap clones the bucket
  /// array before changing it, so the map it was made from keeps its own array.
  /// </summary>
  internal sealed class HashedMap : ComparisonMap<TKey, TValue>
  {
    private readonly TreeNode<TKey, TValue>[] buckets;
    
    public HashedMap( System.Func<TKey, TKey, int> comparer, TreeNode<TKey, TValue> root, TKey key, TValue value )
      : base( comparer )
    {
      buckets = new TreeNode<TKey, TValue>[ 17 ];
      // Copies every entry of the overflowing tree into buckets, then adds the entry that
      // triggered the switch.
      AddTree( root );
      AddEntry( key, value );
    }
    
    public HashedMap( System.Func<TKey, TKey, int> comparer, TreeNode<TKey, TValue>[] buckets, TKey key, TValue value )
      : base( comparer )
    {
      this.buckets = ( TreeNode<TKey, TValue>[] )buckets.Clone();
      AddEntry( key, value );
    }
    
    public HashedMap( System.Func<TKey, TKey, int> comparer, TreeNode<TKey, TValue>[] buckets, TKey key )
      : base( comparer )
    {
      this.buckets = ( TreeNode<TKey, TValue>[] )buckets.Clone();
      RemoveEntry( key );
    }
    
    public override ComparisonMap<TKey, TValue> Insert( TKey key, TValue value )
    {
      return new ComparisonMap<TKey, TValue>.HashedMap( comparer, buckets, key, value );
    }
    
    public override ComparisonMap<TKey, TValue> Remove( TKey key )
    {
      return new ComparisonMap<TKey, TValue>.HashedMap( comparer, buckets, key );
    }
    
    public override bool TryGetValue( TKey key, out TValue value )
    {
      // Only the key's own bucket is searched, and an empty bucket is a miss without any call to
      // the comparer.
      TreeNode<TKey, TValue> node = buckets[ GetBucket( key ) ];
      if( node == null )
      {
        value = default(TValue);
        return false;
      }
      
      return node.TryFind( key, comparer, out value );
    }
    
    private void AddEntry( TKey key, TValue value )
    {
      int num = GetBucket( key );
      if( buckets[ num ] == null )
      {
        buckets[ num ] = new TreeNode<TKey, TValue>( key, value, null, null );
      }
      else
      {
        buckets[ num ] = buckets[ num ].Insert( key, value, comparer );
      }
    }
    
    /// <summary>
    /// Walks the node first and then its left and right subtrees, hashing each entry into its own
    /// bucket.
    /// </summary>
    private void AddTree( TreeNode<TKey, TValue> node )
    {
      if( node == null )
      {
        return;
      }
      
      AddEntry( node.Key, node.Value );
      AddTree( node.Left );
      AddTree( node.Right );
    }
    
    private void RemoveEntry( TKey key )
    {
      int num = GetBucket( key );
      if( buckets[ num ] == null )
      {
        // An empty bucket means the key cannot be present, so removal fails here.
        throw new KeyNotFoundException( key.ToString() );
      }
      
      buckets[ num ] = buckets[ num ].Remove( key, comparer );
    }
    
    /// <summary>
    /// Keys that the comparer treats as equal must share a hash code, because lookup and removal
    /// search only the matching bucket.
    /// </summary>
    private int GetBucket( TKey key )
    {
      int num = key.GetHashCode() % 17;
      if( num < 0 )
      {
        // The remainder of a negative hash lies in -16..-1, so negating it gives 1..16. Example:
        // hash -20 gives -3, which becomes bucket 3.
        num = -num;
      }
      
      return num;
    }
  }
}
