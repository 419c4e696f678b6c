/// <summary>
/// Declares internal contracts with no behavior of their own: settings objects with paired Is/Set
/// flag accessors, query and schema nodes, typed value readers, and COM interop for service lookup,
/// jump-list building and search-condition construction. Query work starts at IQueryFactory, which
/// creates IQueryNode instances or finds INode results. Each IQueryNode yields IScopeEntry children
/// that pair a scope Node with another query, and WithFilter returns a further IQueryNode. The
/// typed value interfaces share the same three base interfaces and differ only in the getter they
/// add. The COM interfaces are bound by vtable position, so their members must keep their declared
/// order.
/// </summary>
internal interface IOptionSet
{
    uh GetPrimaryHandle();
    IdentifierToken GetModel();
    bool IsActive();
    void SetActive(bool p0);
    bool IsLocked();
    void SetLocked(bool p0);
    bool IsHidden();
    void SetHidden(bool p0);
    bool IsReadOnly();
    void SetReadOnly(bool p0);
    bool IsSelected();
    void SetSelected(bool p0);
    bool IsExpanded();
    void SetExpanded(bool p0);
    bool IsDirty();
    void SetDirty(bool p0);
    bool IsChecked();
    void SetChecked(bool p0);
    /// <summary>
    /// A nullable bool has three states, so callers must treat null apart from false, and
    /// SetOptionalFlag accepts null as well.
    /// </summary>
    System.Nullable<bool> GetOptionalFlag();
    void SetOptionalFlag(System.Nullable<bool> p0);
    ContextPair GetDescriptor();
    void SetDescriptor(ContextPair p0);
    XmlValueReader GetContext();
    ResolvedSignature GetSettings();
    SettingsBuilder GetFormatter();
    PendingEntries GetPendingEntries();
}
/// <summary>
/// Reports through both the bool result and the handled out parameter, so every implementation must
/// assign value and handled on every return path, including when it returns false, because C#
/// requires out parameters to be set before returning.
/// </summary>
internal delegate bool TryResolveValue(IMetadataCollection queryable, System.Type elementType, eo expression, out object value, out bool handled);
/// <summary>
/// Members take the implicit underlying values 0 through 4 in declaration order, so inserting or
/// reordering members changes any stored or compared numbers.
/// </summary>
internal enum ValueKind
{
    Start,
    Value,
    Collection,
    Exception,
    Completed
}
internal interface IRecordNode : IAnnotated
{
    ContextHandle GetRecordKey();
    IHandleHolder2 GetRecordValue();
}
internal interface IIndexedSource : IDescribable, IScopedHost, IAnnotated
{
    System.Nullable<int> GetIndex();
}
/// <summary>
/// SuppressUnmanagedCodeSecurity skips the runtime's per-call stack walk for unmanaged code
/// permission on interop declared in this class.
/// </summary>
[System.Security.SuppressUnmanagedCodeSecurity]
internal static class NativeMethods
{
    /// <summary>
    /// A C# struct defaults to sequential layout, so this field order is the native memory layout.
    /// The nint fields are pointer-sized, which makes the struct larger in a 64-bit process than in
    /// a 32-bit one.
    /// </summary>
    internal struct NativeEntry
    {
        internal bgj Kind;
        internal nint Pointer1;
        internal nint Pointer2;
        internal System.Guid FirstId;
        internal nint Pointer3;
        internal nint Pointer4;
        internal nint Pointer5;
        internal nint Pointer6;
        internal nint Pointer7;
        internal nint Pointer8;
        internal uint Count;
        internal azh State;
        internal System.Guid SecondId;
    }
}
internal interface IBooleanValue : Resolved, OwnerScope, IAnnotated
{
    bool GetBooleanValue();
}
internal interface IDoubleValue : Resolved, OwnerScope, IAnnotated
{
    double GetDoubleValue();
}
internal interface IQueryNode : IRelationSource, IResolvable, IAnnotated2, IAnnotated
{
    IdentifierToken GetQueryModel();
    System.Collections.Generic.IEnumerable<IScopeEntry> GetChildEntries();
    /// <summary>
    /// The result is itself an IQueryNode, so filtered queries can be chained through further
    /// WithFilter calls or expanded through GetChildEntries.
    /// </summary>
    IQueryNode WithFilter(Node p0);
}
internal interface IRefreshable
{
    void Refresh();
}
internal interface IQueryFactory
{
    System.Collections.Generic.IEnumerable<INode> FindNodes(ISourceNode elementType, string primitiveType);
    IQueryNode CreateQuery(string rowType);
    INode CreateNode(string rowType);
    INode CreateNodeWithValues(ISourceNode elementType, string primitiveType, System.Collections.Generic.IEnumerable<string> annotationsToIgnore);
}
internal interface IDecimalValue : Resolved, OwnerScope, IAnnotated
{
    decimal GetDecimalValue();
}
internal interface IScopeEntry
{
    Node GetScope();
    IQueryNode GetQuery();
}
internal interface ICompositeNode : IHandleHolder2, IAnnotated
{
    IHandleHolder2 GetInnerHandle();
    IScopedHost GetHost();
}
internal interface IPageProvider
{
    bfh<xj> GetPage();
}
internal interface IColumnSource : IResolvable, IAnnotated
{
    vq GetColumns();
    IItemDetails GetLeftKeys();
    IItemDetails GetRightKeys();
    Group GetJoinKind();
}
internal interface ISchemaItem
{
    uh GetIdentity();
    IdentifierToken GetModel();
    bool IsEnabled();
    void SetEnabled(bool p0);
    Context GetKind();
    void SetKind(Context p0);
    Node GetScope();
    void SetScope(Node p0);
    XmlValueReader GetContext();
}
/// <summary>
/// InterfaceIsIUnknown means the runtime reaches methods by vtable slot after the three IUnknown
/// slots, so QueryService occupies the first slot.
/// </summary>
[System.Runtime.InteropServices.ComImport]
[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[System.Runtime.InteropServices.Guid("6d5140c1-7436-11ce-8034-00aa006009fa")]
internal interface IServiceLocator
{
    /// <summary>
    /// PreserveSig returns the native status as LockResult instead of raising an exception on
    /// failure, so callers must check it before using ppvObject.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    LockResult QueryService(ref System.Guid guidService, ref System.Guid riid, out nint ppvObject);
}
internal interface IPairSource : IHandleHolder2, IAnnotated
{
    IHandleHolder2 GetFirst();
    IHandleHolder2 GetSecond();
    IHandleHolder2 GetThird();
}
internal interface ParentContext : acf, Section, IResolvable, IAnnotated2, ISourceNode, IAnnotated
{
    Microsoft.Data.Edm.EdmPrimitiveTypeKind GetPrimitiveKind();
}
internal interface IdentifierToken : INodeLookup, acf, ISourceNode, cif, Section, IResolvable, IAnnotated2, IAnnotated
{
    System.Collections.Generic.IEnumerable<ValueSource2> GetValueSources();
}
/// <summary>
/// Per the Windows Shell jump-list contract, BeginList starts a session, categories and user tasks
/// are appended after it, and the session ends with CommitList or AbortList. Methods are bound by
/// vtable position in the declared order.
/// </summary>
[System.Runtime.InteropServices.ComImport]
[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[System.Runtime.InteropServices.Guid("6332DEBF-87B5-4670-90C0-5E57B408A49E")]
internal interface IDestinationListBuilder
{
    void SetAppID([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszAppID);
    /// <summary>
    /// pcMinSlots receives the minimum number of items the shell will show, and ppvObject receives
    /// the removed-destinations collection as the interface named by riid.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    LockResult BeginList(out uint pcMinSlots, ref System.Guid riid, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] out object ppvObject);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    LockResult AppendCategory([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszCategory, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] IObjectCollection poa);
    /// <summary>
    /// MarshalAs I4 passes the bxp value as a 32-bit integer, so its members must equal the native
    /// category constants.
    /// </summary>
    void AppendKnownCategory([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I4)] bxp category);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    LockResult AddUserTasks([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] IObjectCollection poa);
    /// <summary>
    /// This method has no PreserveSig, so a failing status is thrown as an exception instead of
    /// being returned; the same holds for the other void methods here.
    /// </summary>
    void CommitList();
    void GetRemovedDestinations(ref System.Guid riid, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] out object ppvObject);
    void DeleteList([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszAppID);
    void AbortList();
}
/// <summary>
/// Each Make method hands back its new condition through ppResultCondition and its status through
/// LockResult. Because the methods are bound by vtable position, their declared order must stay as
/// it is.
/// </summary>
[System.Runtime.InteropServices.ComImport]
[System.Runtime.InteropServices.Guid("A5EFE073-B16F-474f-9F3E-9F8B497A3E08")]
[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
internal interface ISearchConditionFactory
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    LockResult MakeNot([System.Runtime.InteropServices.In] azg pCondition, [System.Runtime.InteropServices.In] bool fModeChange, out azg ppResultCondition);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    LockResult MakeAndOr([System.Runtime.InteropServices.In] bxz compoundType, [System.Runtime.InteropServices.In] btx clauses, [System.Runtime.InteropServices.In] bool fModeChange, out azg ppResultCondition);
    /// <summary>
    /// The bool parameters have no MarshalAs, so they are marshaled by default as 4-byte Win32 BOOL
    /// values.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    LockResult MakeLeaf([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszPropertyName, [System.Runtime.InteropServices.In] atk cop, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszValue, [System.Runtime.InteropServices.In] LockRequest pRestrictionProperties, IDataSource fCaseSensitive, IDataSource fIgnoreNoiseWords, IDataSource fAutoWildCard, [System.Runtime.InteropServices.In] bool fModeChange, out azg ppResultCondition);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    LockResult Resolve();
}
internal interface IExpressionSource : IResolvable, IAnnotated2, IAnnotated
{
    IScopedHost GetLeftExpression();
    IAnnotated3 GetOperator();
    bpc GetRightExpression();
}
internal interface IAssemblyProvider
{
    ErrorLocation GetFormat();
}
internal interface ITextValue : Resolved, OwnerScope, IAnnotated
{
    string GetText();
}
internal enum TextFormat
{
    Text,
    Html,
    Xhtml
}
internal interface IWrapper : IHandleHolder2, IAnnotated
{
    INamedItem GetInner();
}
internal interface IHandleHolder2 : IAnnotated
{
    ExpressionKind GetHandle();
}
internal interface IContainerNode : IMember, IAnnotated
{
    IHandleHolder2 GetContainedItem();
}
internal enum ProviderKind
{
    EntityFramework,
    OData
}
