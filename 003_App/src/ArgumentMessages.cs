/// <summary>
/// Serves localized message strings from one embedded resource set. A ResourceManager is built on
/// the first lookup and kept for the life of the process. The culture field is read on every call,
/// so a culture set through SetCulture applies to the next lookup without rebuilding anything. Each
/// resource name and key comes from ResourceLookup.con with a fixed numeric argument instead of a
/// literal string. The four thumbnail getters supply the zero-size, range, extraction and handler
/// errors that ShellThumbnail raises.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
internal sealed class ArgumentMessages {
    
    /// <summary>
    /// Stays null until the first call to GetResourceManager; every getter reaches the manager only
    /// through that method, so none of them reads this field before it is set.
    /// </summary>
    private static global::System.Resources.ResourceManager resourceManager;
    
    /// <summary>
    /// Null unless SetCulture was called. With a null culture, ResourceManager.GetString uses the
    /// calling thread's CurrentUICulture, so the text then follows whichever thread asks.
    /// </summary>
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    /// <summary>
    /// Holds no instance state; every member is static, so an instance offers nothing beyond what
    /// the static getters already give.
    /// </summary>
    internal ArgumentMessages() {
    }
    
    /// <summary>
    /// Returns the shared manager. The first call builds it from the base name given by
    /// ResourceLookup.con and the assembly that contains this class; later calls return that same
    /// object.
    /// </summary>
    internal static global::System.Resources.ResourceManager GetResourceManager() {
        // ReferenceEquals tests for null without going through any overloaded equality; the test
        // runs on every call, but only the first call builds the manager.
        if (object.ReferenceEquals(resourceManager, null)) {
            // Resources are searched in this assembly and its satellite assemblies under the
            // returned base name. Construction reads no resource yet, so a wrong base name
            // surfaces only at the first GetString, as MissingManifestResourceException.
            global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager(ResourceLookup.con(-925648447), typeof(ArgumentMessages).Assembly);
            resourceManager = temp;
        }
        return resourceManager;
    }
    
    /// <summary>
    /// Returns the culture set by SetCulture, or null if none was set, in which case lookups use
    /// the calling thread's UI culture.
    /// </summary>
    internal static global::System.Globalization.CultureInfo GetCulture() {
        return resourceCulture;
    }
    
    /// <summary>
    /// The field is static, so the new culture applies to every later lookup in the process, and
    /// passing null returns to the thread's UI culture. Strings that were already fetched keep
    /// their old language.
    /// </summary>
    internal static void SetCulture(global::System.Globalization.CultureInfo value) {
        resourceCulture = value;
    }
    
    /// <summary>
    /// Each getter looks up its own key on every call and caches nothing here. GetString returns
    /// null when neither the chosen culture nor its fallback chain, which ends in the neutral
    /// resources, holds that key.
    /// </summary>
    internal static string GetMessage001() {
        // Passing resourceCulture explicitly lets the SetCulture override take effect; when it is
        // null, this call behaves like the one-argument GetString. GetString throws
        // InvalidOperationException if the entry under the key holds a non-string object.
        return GetResourceManager().GetString(ResourceLookup.con(-925648428), resourceCulture);
    }
    
    internal static string GetMessage002() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648389), resourceCulture);
    }

    internal static string GetMessage003() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648587), resourceCulture);
    }
    
    internal static string GetMessage004() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648554), resourceCulture);
    }
    
    internal static string GetMessage005() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648523), resourceCulture);
    }
    
    internal static string GetMessage006() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648743), resourceCulture);
    }
    
    internal static string GetMessage007() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648699), resourceCulture);
    }
    
    internal static string GetMessage008() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648671), resourceCulture);
    }
    
    internal static string GetMessage009() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648883), resourceCulture);
    }
    
    internal static string GetMessage010() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648851), resourceCulture);
    }
    
    internal static string GetMessage011() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648823), resourceCulture);
    }
    
    internal static string GetMessage012() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648797), resourceCulture);
    }
    
    internal static string GetMessage013() {
        return GetResourceManager().GetString(ResourceLookup.con(-925647994), resourceCulture);
    }
    
    internal static string GetMessage014() {
        return GetResourceManager().GetString(ResourceLookup.con(-925647970), resourceCulture);
    }
    
    internal static string GetMessage015() {
        return GetResourceManager().GetString(ResourceLookup.con(-925647944), resourceCulture);
    }
    
    internal static string GetMessage016() {
        return GetResourceManager().GetString(ResourceLookup.con(-925647894), resourceCulture);
    }
    
    internal static string GetMessage017() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648111), resourceCulture);
    }
    
    internal static string GetMessage018() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648044), resourceCulture);
    }
    
    internal static string GetMessage019() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648005), resourceCulture);
    }
    
    internal static string GetMessage020() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648213), resourceCulture);
    }
    
    internal static string GetMessage021() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648165), resourceCulture);
    }
    
    internal static string GetMessage022() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648383), resourceCulture);
    }
    
    internal static string GetMessage023() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648337), resourceCulture);
    }
    
    internal static string GetMessage024() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648309), resourceCulture);
    }
    
    internal static string GetMessage025() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648271), resourceCulture);
    }
    
    internal static string GetMessage026() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649509), resourceCulture);
    }
    
    internal static string GetMessage027() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649472), resourceCulture);
    }
    
    internal static string GetMessage028() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649434), resourceCulture);
    }
    
    internal static string GetMessage029() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649659), resourceCulture);
    }
    
    internal static string GetMessage030() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649620), resourceCulture);
    }
    
    internal static string GetMessage031() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649591), resourceCulture);
    }
    
    internal static string GetMessage032() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649560), resourceCulture);
    }
    
    internal static string GetMessage033() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649785), resourceCulture);
    }
    
    internal static string GetMessage034() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649766), resourceCulture);
    }
    
    internal static string GetMessage035() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649741), resourceCulture);
    }
    
    internal static string GetMessage036() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649717), resourceCulture);
    }
    
    internal static string GetMessage037() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649686), resourceCulture);
    }
    
    internal static string GetMessage038() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649909), resourceCulture);
    }
    
    internal static string GetMessage039() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649876), resourceCulture);
    }
    
    internal static string GetMessage040() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649850), resourceCulture);
    }
    
    internal static string GetMessage041() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649828), resourceCulture);
    }
    
    internal static string GetMessage042() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649805), resourceCulture);
    }
    
    internal static string GetMessage043() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649013), resourceCulture);
    }
    
    internal static string GetMessage044() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648989), resourceCulture);
    }
    
    internal static string GetMessage045() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648967), resourceCulture);
    }
    
    internal static string GetMessage046() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648932), resourceCulture);
    }
    
    internal static string GetMessage047() {
        return GetResourceManager().GetString(ResourceLookup.con(-925648900), resourceCulture);
    }
    
    internal static string GetMessage048() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649135), resourceCulture);
    }
    
    internal static string GetMessage049() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649100), resourceCulture);
    }
    
    internal static string GetMessage050() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649073), resourceCulture);
    }
    
    internal static string GetMessage051() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649056), resourceCulture);
    }
    
    internal static string GetMessage052() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649031), resourceCulture);
    }
    
    internal static string GetMessage053() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649252), resourceCulture);
    }
    
    internal static string GetMessage054() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649225), resourceCulture);
    }
    
    internal static string GetMessage055() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649206), resourceCulture);
    }
    
    internal static string GetMessage056() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649174), resourceCulture);
    }
    
    internal static string GetMessage057() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649405), resourceCulture);
    }
    
    internal static string GetMessage058() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649375), resourceCulture);
    }
    
    internal static string GetMessage059() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649342), resourceCulture);
    }
    
    internal static string GetMessage060() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649308), resourceCulture);
    }
    
    internal static string GetMessage061() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649286), resourceCulture);
    }
    
    /// <summary>
    /// The ResourceLookup.con arguments do not follow the order of the getters. Each getter is
    /// bound only to its own constant, so renaming or reordering getters must keep each constant
    /// with its method.
    /// </summary>
    internal static string GetMessage062() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650543), resourceCulture);
    }
    
    internal static string GetMessage063() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650499), resourceCulture);
    }
    
    internal static string GetMessage064() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650460), resourceCulture);
    }
    
    internal static string GetMessage065() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650688), resourceCulture);
    }
    
    internal static string GetMessage066() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650649), resourceCulture);
    }
    
    internal static string GetMessage067() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650617), resourceCulture);
    }
    
    internal static string GetMessage068() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650579), resourceCulture);
    }
    
    internal static string GetMessage069() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650814), resourceCulture);
    }
    
    internal static string GetMessage070() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650777), resourceCulture);
    }
    
    internal static string GetMessage071() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650737), resourceCulture);
    }
    
    internal static string GetMessage072() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650697), resourceCulture);
    }
    
    internal static string GetMessage073() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650917), resourceCulture);
    }
    
    internal static string GetMessage074() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650860), resourceCulture);
    }
    
    internal static string GetMessage075() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650832), resourceCulture);
    }
    
    internal static string GetMessage076() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650024), resourceCulture);
    }
    
    internal static string GetMessage077() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649986), resourceCulture);
    }
    
    internal static string GetMessage078() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649956), resourceCulture);
    }
    
    internal static string GetMessage079() {
        return GetResourceManager().GetString(ResourceLookup.con(-925649927), resourceCulture);
    }
    
    internal static string GetMessage080() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650129), resourceCulture);
    }
    
    internal static string GetMessage081() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650092), resourceCulture);
    }
    
    internal static string GetMessage082() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650050), resourceCulture);
    }
    
    internal static string GetMessage083() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650268), resourceCulture);
    }
    
    internal static string GetMessage084() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650238), resourceCulture);
    }
    
    internal static string GetMessage085() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650215), resourceCulture);
    }
    
    internal static string GetMessage086() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650419), resourceCulture);
    }
    
    internal static string GetMessage087() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650387), resourceCulture);
    }
    
    internal static string GetMessage088() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650357), resourceCulture);
    }
    
    internal static string GetMessage089() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650325), resourceCulture);
    }
    
    internal static string GetMessage090() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651553), resourceCulture);
    }
    
    internal static string GetMessage091() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651533), resourceCulture);
    }
    
    internal static string GetMessage092() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651492), resourceCulture);
    }
    
    internal static string GetMessage093() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651464), resourceCulture);
    }
    
    internal static string GetMessage094() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651687), resourceCulture);
    }
    
    internal static string GetMessage095() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651641), resourceCulture);
    }
    
    internal static string GetMessage096() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651608), resourceCulture);
    }

    internal static string GetMessage097() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651821), resourceCulture);
    }
    
    internal static string GetMessage098() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651771), resourceCulture);
    }
    
    internal static string GetMessage099() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651729), resourceCulture);
    }
    
    internal static string GetMessage100() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651953), resourceCulture);
    }
    
    internal static string GetMessage101() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651908), resourceCulture);
    }
    
    internal static string GetMessage102() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651865), resourceCulture);
    }
    
    internal static string GetMessage103() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651058), resourceCulture);
    }
    
    internal static string GetMessage104() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651021), resourceCulture);
    }
    
    internal static string GetMessage105() {
        return GetResourceManager().GetString(ResourceLookup.con(-925650984), resourceCulture);
    }
    
    internal static string GetMessage106() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651186), resourceCulture);
    }
    
    internal static string GetMessage107() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651166), resourceCulture);
    }
    
    internal static string GetMessage108() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651119), resourceCulture);
    }
    
    internal static string GetMessage109() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651085), resourceCulture);
    }
    
    internal static string GetMessage110() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651305), resourceCulture);
    }
    
    internal static string GetMessage111() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651276), resourceCulture);
    }
    
    internal static string GetMessage112() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651238), resourceCulture);
    }
    
    /// <summary>
    /// ShellThumbnail.SetSize uses this text as a composite format string, with the maximum size as
    /// text for its only argument, formatted in the invariant culture. A placeholder of {1} or
    /// higher would make string.Format throw FormatException, and text without {0} simply leaves
    /// the size out.
    /// </summary>
    internal static string GetThumbnailSizeRangeMessage() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651445), resourceCulture);
    }
    
    /// <summary>
    /// Message of the InvalidOperationException that ShellThumbnail raises when extraction fails
    /// while the format is ThumbnailOnly; the native result code travels as the inner exception.
    /// </summary>
    internal static string GetThumbnailExtractionFailedMessage() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651408), resourceCulture);
    }
    
    /// <summary>
    /// Message of the NotSupportedException that ShellThumbnail raises when GetImage reports
    /// ClassNotRegistered, whatever the current format.
    /// </summary>
    internal static string GetNoThumbnailHandlerMessage() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651367), resourceCulture);
    }
    
    /// <summary>
    /// Message of the ArgumentOutOfRangeException that SetSize raises when the width or the height
    /// is zero; this check runs before the maximum-size check.
    /// </summary>
    internal static string GetZeroThumbnailSizeMessage() {
        return GetResourceManager().GetString(ResourceLookup.con(-925651329), resourceCulture);
    }
    
    internal static string GetMessage117() {
        return GetResourceManager().GetString(ResourceLookup.con(-925652583), resourceCulture);
    }
    
    internal static string GetMessage118() {
        return GetResourceManager().GetString(ResourceLookup.con(-925652538), resourceCulture);
    }
    
    internal static string GetMessage119() {
        return GetResourceManager().GetString(ResourceLookup.con(-925652510), resourceCulture);
    }
    
    internal static string GetMessage120() {
        return GetResourceManager().GetString(ResourceLookup.con(-925652731), resourceCulture);
    }
    
    internal static string GetMessage121() {
        return GetResourceManager().GetString(ResourceLookup.con(-925652702), resourceCulture);
    }
    
    internal static string GetMessage122() {
        return GetResourceManager().GetString(ResourceLookup.con(-925652664), resourceCulture);
    }
    
    internal static string GetMessage123() {
        return GetResourceManager().GetString(ResourceLookup.con(-925652631), resourceCulture);
    }
    
    internal static string GetMessage124() {
        return GetResourceManager().GetString(ResourceLookup.con(-925652847), resourceCulture);
    }
    
    internal static string GetMessage125() {
        return GetResourceManager().GetString(ResourceLookup.con(-925652803), resourceCulture);
    }
    
    internal static string GetMessage126() {
        return GetResourceManager().GetString(ResourceLookup.con(-925652765), resourceCulture);
    }
    
    internal static string GetMessage127() {
        return GetResourceManager().GetString(ResourceLookup.con(-925652985), resourceCulture);
    }
    
    internal static string GetMessage128() {
        return GetResourceManager().GetString(ResourceLookup.con(-925652947), resourceCulture);
    }
    
    internal static string GetMessage129() {
        return GetResourceManager().GetString(ResourceLookup.con(-925652919), resourceCulture);
    }
    
    internal static string GetMessage130() {
        return GetResourceManager().GetString(ResourceLookup.con(-925652876), resourceCulture);
    }
    
    internal static string GetMessage131() {
        return GetResourceManager().GetString(ResourceLookup.con(-925652078), resourceCulture);
    }
    
    /// <summary>
    /// Like every getter here, it resolves its key anew on each call. ResourceManager keeps the
    /// resource sets it has already loaded, so repeated calls do not read the assembly again.
    /// </summary>
    internal static string GetMessage132() {
        return GetResourceManager().GetString(ResourceLookup.con(-925652038), resourceCulture);
    }
}
