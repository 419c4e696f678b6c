/// <summary>
/// Groups features by the type each one reports, and rejects a feature that appears twice under the
/// same type. Also supplies a fixed feature set per server version. The five static sets are built
/// during type initialization from a common list plus version-specific extras, and versions 2 and 3
/// first drop mx.hqt and mx.hqu from that list. ForVersion picks a set by version equality.
/// </summary>
internal sealed class FeatureSet :
    global::System.Collections.Generic.IEnumerable<abf>
{
    /// <summary>
    /// Keyed by the type returned by each feature's own accessor; each list keeps insertion order
    /// and holds no equal entries.
    /// </summary>
    readonly global::System.Collections.Generic.Dictionary<global::System.Type, global::System.Collections.Generic.List<abf>>
        featuresByType;

    /// <summary>
    /// Concat is lazy: both inputs are null-checked here but enumerated only by the chained
    /// constructor, and a feature present in both inputs makes that constructor throw.
    /// </summary>
    public FeatureSet(
        global::System.Collections.Generic.IEnumerable<abf> firstFeatures,
        global::System.Collections.Generic.IEnumerable<abf> secondFeatures) : this(System.Linq.Enumerable.Concat<abf>(ArgumentGuard2.jut<global::System.Collections.Generic.IEnumerable<abf>>(firstFeatures, ResourceLookup.con(-925751847)), ArgumentGuard2.jut<global::System.Collections.Generic.IEnumerable<abf>>(secondFeatures, ResourceLookup.con(-925751825))))
    {
    }

    public FeatureSet(
        global::System.Collections.Generic.IEnumerable<abf> features)
    {
        ArgumentGuard2.jut<global::System.Collections.Generic.IEnumerable<abf>>(features, ResourceLookup.con(-925751810));
        this.featuresByType = new global::System.Collections.Generic.Dictionary<
System.Type, System.Collections.Generic.List<abf>>();

        foreach (var feature in features)
        {
            this.Add(feature);
        }
    }

    /// <summary>
    /// Static initializers run in textual order, so commonFeatures must stay above the version sets
    /// that read it; below them, those sets would be built from a null field and fail.
    /// </summary>
    static readonly FeatureSet commonFeatures = new FeatureSet(new abf[]
    {
        mx.hqp,
        mx.hqc,
        mx.hpg,
        mx.hph,
        mx.hpi,
        mx.hpl,
        mx.hpk,
        mx.hpj,
        mx.hpm,
        mx.hpp,
        mx.hqj,
        mx.hqk,
        mx.hql,
        mx.hqn,
        mx.hqo,
        mx.hpy,
        mx.hpz,
        mx.hqz,
        mx.hqt,
        mx.hqu,
        mx.hsh,
        mx.hrw,
        mx.hry,
        mx.hrz,
        mx.hqa,
        mx.hqw,
        mx.hrk,
        mx.hrl,
        mx.hrm,
        mx.hpr,
        mx.hqb,
        mx.hqq,
        mx.hsi,
        mx.hpq,
        mx.hrt,
        mx.hqx,
        mx.hsl,
        mx.hsp,
        mx.hsn,
        mx.hra,
        mx.hqi,
        mx.hqg,
        mx.hsf,
        mx.hse,
        mx.hrx,
        mx.hsq,
        mx.hso,
        mx.hsv,
        mx.hta,
        mx.hth,
        mx.hti,
        mx.htj,
        mx.hrg,
        mx.hrb,
        mx.hri,
        mx.hro,
        mx.hrd,
        mx.hre,
        mx.hrf,
        mx.hrc,
        mx.hsw,
        mx.htk,
        mx.htl,
        mx.hsr,
        mx.hsm,
        mx.hsu,
        mx.hsg,
        mx.hqr,
        mx.hqs,
        mx.hrr,
        mx.htg,
        mx.hpn,
        mx.hpo,
        mx.htm,
        mx.hps,
        mx.hpt,
        mx.hpv,
        mx.htd,
        mx.htc,
        mx.hte,
        mx.hqh,
        mx.htb,
        mx.hpf,
        mx.hsz,
        mx.hqv,
        mx.hpu,
        mx.hrq,
        mx.hrp,
        mx.hqe,
        mx.hrn,
        mx.hpw,
        mx.hpx,
        mx.hsx
    });

    /// <summary>
    /// Because Add rejects repeats, no extra may already be in commonFeatures, or type
    /// initialization fails and every later use of FeatureSet throws.
    /// </summary>
    static readonly FeatureSet version1Features = new FeatureSet(commonFeatures, new[]
    {
        mx.hrh,
        mx.hrs,
        mx.hru,
        mx.hsa,
        mx.hsb,
        mx.hsc,
        mx.hsd,
        mx.hqm,
        mx.hqf,
        mx.hrj,
        mx.hqy,
        mx.htf,
        mx.hsy,
        mx.hqd,
        mx.hsj,
        mx.hsk,
        mx.hss
    });

    /// <summary>
    /// IsRetained and the inline lambda in version3Features apply the same filter, so changing one
    /// does not change the other.
    /// </summary>
    static readonly FeatureSet version2Features = new FeatureSet(System.Linq.Enumerable.Where<abf>(commonFeatures, IsRetained), new[]
    {
        mx.hrh,
        mx.hrs,
        mx.hrv,
        mx.hsb,
        mx.hsc,
        mx.hsd,
        mx.hqm,
        mx.hsa,
        mx.hqf,
        mx.hrj,
        mx.htf,
        mx.hsy,
        mx.hqd,
        mx.hsj,
        mx.hsk,
        mx.hss
    });

    static readonly FeatureSet version3Features = new FeatureSet(System.Linq.Enumerable.Where<abf>(commonFeatures, a => a != mx.hqt && a != mx.hqu), new[]
    {
        mx.hrh,
        mx.hrs,
        mx.hrv,
        mx.hsa,
        mx.hsb,
        mx.hsc,
        mx.hsd,
        mx.hqm,
        mx.hqf,
        mx.hrj,
        mx.htf,
        mx.hsy,
        mx.hsj,
        mx.hsk,
        mx.hss
    });

    static readonly FeatureSet version4Features = new FeatureSet(commonFeatures, new[]
    {
        mx.hsa,
        mx.hrv,
        mx.hsb,
        mx.hsc,
        mx.hsd,
        mx.hqf,
        mx.hrj,
        mx.hqy,
        mx.htf,
        mx.hsy,
        mx.hqd,
        mx.hsj,
        mx.hsk,
        mx.hss
    });

    static readonly FeatureSet version5Features = new FeatureSet(commonFeatures, new[]
    {
        mx.hrv,
        mx.hst
    });

    public static FeatureSet ForVersion(System.Version hqOnlineVersion)
    {
        // Version == compares all components by value, so 5.0 does not equal 5.0.0 (build -1
        // versus 0). A version not among the five ends in InvalidOperationException.
        if (hqOnlineVersion == azn.ppy)
        {
            return version1Features;
        }

        if (hqOnlineVersion == azn.ppz)
        {
            return version2Features;
        }

        if (hqOnlineVersion == azn.pqa)
        {
            return version3Features;
        }

        if (hqOnlineVersion == azn.pqb)
        {
            return version4Features;
        }

        if (hqOnlineVersion == azn.pqc)
        {
            return version5Features;
        }

        throw new global::System.InvalidOperationException(ErrorMessages2.fgj());
    }

    public global::System.Collections.Generic.IEnumerator<abf> GetEnumerator()
    {
        // Features of one type stay together in insertion order, but the order of the groups
        // follows the dictionary and is not guaranteed.
        foreach (var typeItems in this.featuresByType.Values)
        {
            foreach (var item in typeItems)
            {
                yield return item;
            }
        }
    }

    global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()
    {
        return this.GetEnumerator();
    }

    internal global::System.Collections.Generic.IEnumerable<abf> GetItemsOfType(global::System.Type type)
    {
        global::System.Collections.Generic.List<abf> items;

        // An unknown type yields an empty sequence rather than null or an exception; a known type
        // returns the internal list itself.
        if (!this.featuresByType.TryGetValue(type, out items))
        {
            return System.Linq.Enumerable.Empty<abf>();
        }

        return items;
    }

    void Add(abf feature)
    {
        global::System.Collections.Generic.List<abf> items;

        if (!this.featuresByType.TryGetValue(feature.__n113d83ef97952921b1234338(),
            out items))
        {
            items = new global::System.Collections.Generic.List<abf>();
            this.featuresByType[feature.__n113d83ef97952921b1234338()] = items;
        }

        // Contains uses the feature's Equals, so two equal features under the same type throw here
        // and stop construction.
        if (items.Contains(feature))
        {
            throw new global::System.InvalidOperationException(
                ErrorMessages2.fjv());
        }

        items.Add(feature);
    }

    static bool IsRetained(abf feature)
    {
        // Returns false only for mx.hqt and mx.hqu, so every other common feature stays in the
        // version 2 set.
        return feature != mx.hqt && feature != mx.hqu;
    }
}
