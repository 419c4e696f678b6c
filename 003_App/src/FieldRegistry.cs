/*
 * Holds a fixed set of FieldDescriptor instances, one per public readonly field, each built in the
 * constructor from two integers. It hands them out as an array ordered by each descriptor's GetPosition()
 * value. GetSortedFields finds the descriptors by reflection through EnumerateFields, so every
 * public instance field declared on the class counts, whatever its name, and the two private
 * fields are skipped. The sorted array is built once under a lock on the instance and then cached,
 * so every later call returns that same array. A separate boolean can be read and written through
 * its own getter and setter and plays no part in the sorting.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

    /// <summary>
    /// The class is sealed and has no base other than object, so the DeclaredOnly reflection in
    /// EnumerateFields sees every descriptor it holds. There are 213 public descriptor fields: 72
    /// from rwi to rzb, 100 from rzd to scy and 41 from sda to seo.
    /// </summary>
    internal sealed class FieldRegistry {

        /// <summary>
        /// Every public field must be a FieldDescriptor and must be assigned in the constructor.
        /// EnumerateFields casts each public field value to FieldDescriptor, so a public field of
        /// any other type throws InvalidCastException. An unassigned one yields null, which makes
        /// the sort's comparison call GetPosition() on null and throw.
        /// </summary>
        public readonly FieldDescriptor rwi;
        public readonly FieldDescriptor rwj;
        public readonly FieldDescriptor rwk;
        public readonly FieldDescriptor rwl;
        public readonly FieldDescriptor rwm;
        public readonly FieldDescriptor rwn;
        public readonly FieldDescriptor rwo;
        public readonly FieldDescriptor rwp;
        public readonly FieldDescriptor rwq;
        public readonly FieldDescriptor rwr;
        public readonly FieldDescriptor rws;
        public readonly FieldDescriptor rwt;
        public readonly FieldDescriptor rwu;
        public readonly FieldDescriptor rwv;
        public readonly FieldDescriptor rww;
        public readonly FieldDescriptor rwx;
        public readonly FieldDescriptor rwy;
        public readonly FieldDescriptor rwz;
        public readonly FieldDescriptor rxa;
        public readonly FieldDescriptor rxb;
        public readonly FieldDescriptor rxc;
        public readonly FieldDescriptor rxd;
        public readonly FieldDescriptor rxe;
        public readonly FieldDescriptor rxf;
        public readonly FieldDescriptor rxg;
        public readonly FieldDescriptor rxh;
        public readonly FieldDescriptor rxi;
        public readonly FieldDescriptor rxj;
        public readonly FieldDescriptor rxk;
        public readonly FieldDescriptor rxl;
        public readonly FieldDescriptor rxm;
        public readonly FieldDescriptor rxn;
        public readonly FieldDescriptor rxo;
        public readonly FieldDescriptor rxp;
        public readonly FieldDescriptor rxq;
        public readonly FieldDescriptor rxr;
        public readonly FieldDescriptor rxs;
        public readonly FieldDescriptor rxt;
        public readonly FieldDescriptor rxu;
        public readonly FieldDescriptor rxv;
        public readonly FieldDescriptor rxw;
        public readonly FieldDescriptor rxx;
        public readonly FieldDescriptor rxy;
        public readonly FieldDescriptor rxz;
        public readonly FieldDescriptor rya;
        public readonly FieldDescriptor ryb;
        public readonly FieldDescriptor ryc;
        public readonly FieldDescriptor ryd;
        public readonly FieldDescriptor rye;
        public readonly FieldDescriptor ryf;
        public readonly FieldDescriptor ryg;
        public readonly FieldDescriptor ryh;
        public readonly FieldDescriptor ryi;
        public readonly FieldDescriptor ryj;
        public readonly FieldDescriptor ryk;
        public readonly FieldDescriptor ryl;
        public readonly FieldDescriptor rym;
        public readonly FieldDescriptor ryn;
        public readonly FieldDescriptor ryo;
        public readonly FieldDescriptor ryp;
        public readonly FieldDescriptor ryq;
        public readonly FieldDescriptor ryr;
        public readonly FieldDescriptor rys;
        public readonly FieldDescriptor ryt;
        public readonly FieldDescriptor ryu;
        public readonly FieldDescriptor ryv;
        public readonly FieldDescriptor ryw;
        public readonly FieldDescriptor ryx;
        public readonly FieldDescriptor ryy;
        public readonly FieldDescriptor ryz;
        public readonly FieldDescriptor rza;
        public readonly FieldDescriptor rzb;
        /// <summary>
        /// Cache for GetSortedFields; it stays null until the first call builds it. Being private,
        /// it is not picked up by EnumerateFields even though it is declared among the public
        /// descriptors, and the constructor never sets it.
        /// </summary>
        private FieldDescriptor[] sortedFields;
        public readonly FieldDescriptor rzd;
        public readonly FieldDescriptor rze;
        public readonly FieldDescriptor rzf;
        public readonly FieldDescriptor rzg;
        public readonly FieldDescriptor rzh;
        public readonly FieldDescriptor rzi;
        public readonly FieldDescriptor rzj;
        public readonly FieldDescriptor rzk;
        public readonly FieldDescriptor rzl;
        public readonly FieldDescriptor rzm;
        public readonly FieldDescriptor rzn;
        public readonly FieldDescriptor rzo;
        public readonly FieldDescriptor rzp;
        public readonly FieldDescriptor rzq;
        public readonly FieldDescriptor rzr;
        public readonly FieldDescriptor rzs;
        public readonly FieldDescriptor rzt;
        public readonly FieldDescriptor rzu;
        public readonly FieldDescriptor rzv;
        public readonly FieldDescriptor rzw;
        public readonly FieldDescriptor rzx;
        public readonly FieldDescriptor rzy;
        public readonly FieldDescriptor rzz;
        public readonly FieldDescriptor saa;
        public readonly FieldDescriptor sab;
        public readonly FieldDescriptor sac;
        public readonly FieldDescriptor sad;
        public readonly FieldDescriptor sae;
        public readonly FieldDescriptor saf;
        public readonly FieldDescriptor sag;
        public readonly FieldDescriptor sah;
        public readonly FieldDescriptor sai;
        public readonly FieldDescriptor saj;
        public readonly FieldDescriptor sak;
        public readonly FieldDescriptor sal;
        public readonly FieldDescriptor sam;
        public readonly FieldDescriptor san;
        public readonly FieldDescriptor sao;
        public readonly FieldDescriptor sap;
        public readonly FieldDescriptor saq;
        public readonly FieldDescriptor sar;
        public readonly FieldDescriptor sas;
        public readonly FieldDescriptor sat;
        public readonly FieldDescriptor sau;
        public readonly FieldDescriptor sav;
        public readonly FieldDescriptor saw;
        public readonly FieldDescriptor sax;
        public readonly FieldDescriptor say;
        public readonly FieldDescriptor saz;
        public readonly FieldDescriptor sba;
        public readonly FieldDescriptor sbb;
        public readonly FieldDescriptor sbc;
        public readonly FieldDescriptor sbd;
        public readonly FieldDescriptor sbe;
        public readonly FieldDescriptor sbf;
        public readonly FieldDescriptor sbg;
        public readonly FieldDescriptor sbh;
        public readonly FieldDescriptor sbi;
        public readonly FieldDescriptor sbj;
        public readonly FieldDescriptor sbk;
        public readonly FieldDescriptor sbl;
        public readonly FieldDescriptor sbm;
        public readonly FieldDescriptor sbn;
        public readonly FieldDescriptor sbo;
        public readonly FieldDescriptor sbp;
        public readonly FieldDescriptor sbq;
        public readonly FieldDescriptor sbr;
        public readonly FieldDescriptor sbs;
        public readonly FieldDescriptor sbt;
        public readonly FieldDescriptor sbu;
        public readonly FieldDescriptor sbv;
        public readonly FieldDescriptor sbw;
        public readonly FieldDescriptor sbx;
        public readonly FieldDescriptor sby;
        public readonly FieldDescriptor sbz;
        public readonly FieldDescriptor sca;
        public readonly FieldDescriptor scb;
        public readonly FieldDescriptor scc;
        public readonly FieldDescriptor scd;
        public readonly FieldDescriptor sce;
        public readonly FieldDescriptor scf;
        public readonly FieldDescriptor scg;
        public readonly FieldDescriptor sch;
        public readonly FieldDescriptor sci;
        public readonly FieldDescriptor scj;
        public readonly FieldDescriptor sck;
        public readonly FieldDescriptor scl;
        public readonly FieldDescriptor scm;
        public readonly FieldDescriptor scn;
        public readonly FieldDescriptor sco;
        public readonly FieldDescriptor scp;
        public readonly FieldDescriptor scq;
        public readonly FieldDescriptor scr;
        public readonly FieldDescriptor scs;
        public readonly FieldDescriptor sct;
        public readonly FieldDescriptor scu;
        public readonly FieldDescriptor scv;
        public readonly FieldDescriptor scw;
        public readonly FieldDescriptor scx;
        public readonly FieldDescriptor scy;
        /// <summary>
        /// Private, so it stays outside the reflected descriptor set; it is read and written only
        /// through GetFlagged and SetFlagged.
        /// </summary>
        private bool flagged;
        public readonly FieldDescriptor sda;
        public readonly FieldDescriptor sdb;
        public readonly FieldDescriptor sdc;
        public readonly FieldDescriptor sdd;
        public readonly FieldDescriptor sde;
        public readonly FieldDescriptor sdf;
        public readonly FieldDescriptor sdg;
        public readonly FieldDescriptor sdh;
        public readonly FieldDescriptor sdi;
        public readonly FieldDescriptor sdj;
        public readonly FieldDescriptor sdk;
        public readonly FieldDescriptor sdl;
        public readonly FieldDescriptor sdm;
        public readonly FieldDescriptor sdn;
        public readonly FieldDescriptor sdo;
        public readonly FieldDescriptor sdp;
        public readonly FieldDescriptor sdq;
        public readonly FieldDescriptor sdr;
        public readonly FieldDescriptor sds;
        public readonly FieldDescriptor sdt;
        public readonly FieldDescriptor sdu;
        public readonly FieldDescriptor sdv;
        public readonly FieldDescriptor sdw;
        public readonly FieldDescriptor sdx;
        public readonly FieldDescriptor sdy;
        public readonly FieldDescriptor sdz;
        public readonly FieldDescriptor sea;
        public readonly FieldDescriptor seb;
        public readonly FieldDescriptor sec;
        public readonly FieldDescriptor sed;
        public readonly FieldDescriptor see;
        public readonly FieldDescriptor sef;
        public readonly FieldDescriptor seg;
        public readonly FieldDescriptor seh;
        public readonly FieldDescriptor sei;
        public readonly FieldDescriptor sej;
        public readonly FieldDescriptor sek;
        public readonly FieldDescriptor sel;
        public readonly FieldDescriptor sem;
        public readonly FieldDescriptor sen;
        public readonly FieldDescriptor seo;

        /// <summary>
        /// Builds every descriptor from a pair of integers. The first takes both positive and
        /// negative values, and the second lies between 0 and 12 across this set, most often 10.
        /// The assignment order here has no effect on what GetSortedFields returns, because that
        /// method reorders the descriptors by GetPosition() afterwards.
        /// </summary>
        public FieldRegistry() {
            // Each new registry creates its own descriptor objects, so two FieldRegistry instances
            // never share descriptors, and each keeps its own sorted cache.
            this.rwi = new FieldDescriptor(530871008, 10);
            this.rwj = new FieldDescriptor(1927245708, 9);
            this.rwk = new FieldDescriptor(-2127312819, 0);
            this.rwl = new FieldDescriptor(1375231320, 10);
            this.rwm = new FieldDescriptor(1875944140, 10);
            this.rwn = new FieldDescriptor(-690186896, 9);
            this.rwo = new FieldDescriptor(1626306950, 10);
            this.rwp = new FieldDescriptor(-2064874070, 10);
            this.rwq = new FieldDescriptor(2059233884, 9);
            this.rwr = new FieldDescriptor(-728000725, 10);
            this.rws = new FieldDescriptor(-1690217479, 10);
            this.rwt = new FieldDescriptor(1663198901, 10);
            this.rwu = new FieldDescriptor(1065201361, 10);
            this.rwv = new FieldDescriptor(-1651593686, 10);
            this.rww = new FieldDescriptor(87230597, 5);
            this.rwx = new FieldDescriptor(2085567098, 10);
            this.rwy = new FieldDescriptor(-1723170881, 10);
            this.rwz = new FieldDescriptor(379494417, 10);
            this.rxa = new FieldDescriptor(634515261, 0);
            this.rxb = new FieldDescriptor(1677340102, 10);
            this.rxc = new FieldDescriptor(-817625548, 10);
            this.rxd = new FieldDescriptor(1078495287, 9);
            this.rxe = new FieldDescriptor(1401435944, 10);
            this.rxf = new FieldDescriptor(1014015175, 10);
            this.rxg = new FieldDescriptor(-449097903, 10);
            this.rxh = new FieldDescriptor(-1108458829, 9);
            this.rxi = new FieldDescriptor(-295253314, 10);
            this.rxj = new FieldDescriptor(1373886691, 9);
            this.rxk = new FieldDescriptor(-75304586, 5);
            this.rxl = new FieldDescriptor(-126061226, 10);
            this.rxm = new FieldDescriptor(1212534923, 10);
            this.rxn = new FieldDescriptor(-331390054, 11);
            this.rxo = new FieldDescriptor(1850632697, 10);
            this.rxp = new FieldDescriptor(311229945, 7);
            this.rxq = new FieldDescriptor(-1749988968, 5);
            this.rxr = new FieldDescriptor(1935042373, 9);
            this.rxs = new FieldDescriptor(-1070478885, 10);
            this.rxt = new FieldDescriptor(1514764397, 10);
            this.rxu = new FieldDescriptor(-91432773, 10);
            this.rxv = new FieldDescriptor(1554949139, 9);
            this.rxw = new FieldDescriptor(2131513079, 10);
            this.rxx = new FieldDescriptor(-1164718409, 10);
            this.rxy = new FieldDescriptor(1538348903, 10);
            this.rxz = new FieldDescriptor(877680392, 5);
            this.rya = new FieldDescriptor(367896982, 9);
            this.ryb = new FieldDescriptor(-517806040, 10);
            this.ryc = new FieldDescriptor(849532329, 9);
            this.ryd = new FieldDescriptor(-704898506, 10);
            this.rye = new FieldDescriptor(1193406336, 10);
            this.ryf = new FieldDescriptor(1592252198, 10);
            this.ryg = new FieldDescriptor(122817433, 10);
            this.ryh = new FieldDescriptor(1861804321, 10);
            this.ryi = new FieldDescriptor(-1531488698, 10);
            this.ryj = new FieldDescriptor(1427913414, 10);
            this.ryk = new FieldDescriptor(173915826, 10);
            this.ryl = new FieldDescriptor(1365266642, 10);
            this.rym = new FieldDescriptor(-1983308193, 9);
            this.ryn = new FieldDescriptor(-122982891, 9);
            this.ryo = new FieldDescriptor(-827011930, 10);
            this.ryp = new FieldDescriptor(-893539289, 10);
            this.ryq = new FieldDescriptor(-1394924921, 10);
            this.ryr = new FieldDescriptor(-27053204, 0);
            this.rys = new FieldDescriptor(980930347, 10);
            this.ryt = new FieldDescriptor(551919743, 9);
            this.ryu = new FieldDescriptor(-1979911969, 10);
            this.ryv = new FieldDescriptor(-315776696, 11);
            this.ryw = new FieldDescriptor(370462413, 10);
            this.ryx = new FieldDescriptor(1408547010, 10);
            this.ryy = new FieldDescriptor(1324375241, 10);
            this.ryz = new FieldDescriptor(-755150380, 10);
            this.rza = new FieldDescriptor(-148121567, 10);
            // rzb is followed directly by rzd because the private sortedFields field sits between
            // them in the declarations. That field is not a descriptor, so it gets no assignment
            // here.
            this.rzb = new FieldDescriptor(-784754688, 10);
            this.rzd = new FieldDescriptor(-902270644, 10);
            this.rze = new FieldDescriptor(-1530713626, 8);
            this.rzf = new FieldDescriptor(-145173147, 10);
            this.rzg = new FieldDescriptor(-1011739511, 10);
            this.rzh = new FieldDescriptor(1399851659, 10);
            this.rzi = new FieldDescriptor(-680970205, 10);
            this.rzj = new FieldDescriptor(403060608, 10);
            this.rzk = new FieldDescriptor(1012077494, 10);
            this.rzl = new FieldDescriptor(-332735464, 9);
            this.rzm = new FieldDescriptor(-366712996, 0);
            this.rzn = new FieldDescriptor(-1105820557, 10);
            this.rzo = new FieldDescriptor(10869056, 10);
            this.rzp = new FieldDescriptor(1377761986, 10);
            this.rzq = new FieldDescriptor(-112071623, 9);
            this.rzr = new FieldDescriptor(-124656265, 10);
            this.rzs = new FieldDescriptor(455595236, 10);
            this.rzt = new FieldDescriptor(-1422804868, 10);
            this.rzu = new FieldDescriptor(-1528654253, 10);
            this.rzv = new FieldDescriptor(1336230938, 10);
            this.rzw = new FieldDescriptor(-1947219906, 8);
            this.rzx = new FieldDescriptor(1298203725, 9);
            this.rzy = new FieldDescriptor(711309703, 12);
            this.rzz = new FieldDescriptor(-229508157, 10);
            this.saa = new FieldDescriptor(-890302926, 10);
            this.sab = new FieldDescriptor(-151807111, 9);
            this.sac = new FieldDescriptor(31291036, 10);
            this.sad = new FieldDescriptor(1815777489, 10);
            this.sae = new FieldDescriptor(-1733439033, 10);
            this.saf = new FieldDescriptor(-715255902, 10);
            this.sag = new FieldDescriptor(-567022842, 5);
            this.sah = new FieldDescriptor(-1940252590, 10);
            this.sai = new FieldDescriptor(-1193989860, 11);
            this.saj = new FieldDescriptor(1042729735, 10);
            this.sak = new FieldDescriptor(1618131405, 10);
            this.sal = new FieldDescriptor(-908061968, 10);
            this.sam = new FieldDescriptor(233469551, 10);
            this.san = new FieldDescriptor(-1555567802, 4);
            this.sao = new FieldDescriptor(-105988860, 9);
            this.sap = new FieldDescriptor(787045428, 10);
            this.saq = new FieldDescriptor(699951081, 10);
            this.sar = new FieldDescriptor(-557861358, 10);
            this.sas = new FieldDescriptor(-830330246, 10);
            this.sat = new FieldDescriptor(-1703332650, 9);
            this.sau = new FieldDescriptor(-1293920346, 10);
            this.sav = new FieldDescriptor(-1897944148, 5);
            this.saw = new FieldDescriptor(1228942332, 10);
            this.sax = new FieldDescriptor(114826877, 10);
            this.say = new FieldDescriptor(474367400, 10);
            this.saz = new FieldDescriptor(-681677183, 10);
            this.sba = new FieldDescriptor(1268291591, 10);
            this.sbb = new FieldDescriptor(-1571878720, 10);
            this.sbc = new FieldDescriptor(-2026697548, 10);
            this.sbd = new FieldDescriptor(359587473, 10);
            this.sbe = new FieldDescriptor(1742807126, 9);
            this.sbf = new FieldDescriptor(748588920, 11);
            this.sbg = new FieldDescriptor(-2080716034, 10);
            this.sbh = new FieldDescriptor(1601695971, 10);
            this.sbi = new FieldDescriptor(578189634, 10);
            this.sbj = new FieldDescriptor(-1821566491, 10);
            this.sbk = new FieldDescriptor(242742235, 6);
            this.sbl = new FieldDescriptor(1436768713, 5);
            this.sbm = new FieldDescriptor(1452182489, 10);
            this.sbn = new FieldDescriptor(453147422, 10);
            this.sbo = new FieldDescriptor(1138470943, 10);
            this.sbp = new FieldDescriptor(1841506532, 10);
            this.sbq = new FieldDescriptor(-715690932, 10);
            this.sbr = new FieldDescriptor(-1233059793, 10);
            this.sbs = new FieldDescriptor(-175804148, 10);
            this.sbt = new FieldDescriptor(227419978, 5);
            this.sbu = new FieldDescriptor(-1767423472, 10);
            this.sbv = new FieldDescriptor(-859908275, 10);
            this.sbw = new FieldDescriptor(1221554261, 10);
            this.sbx = new FieldDescriptor(756132180, 10);
            this.sby = new FieldDescriptor(300196150, 10);
            this.sbz = new FieldDescriptor(663963140, 10);
            this.sca = new FieldDescriptor(-508426757, 9);
            this.scb = new FieldDescriptor(-894841106, 9);
            this.scc = new FieldDescriptor(2010220125, 10);
            this.scd = new FieldDescriptor(-1053114001, 9);
            this.sce = new FieldDescriptor(-1249681252, 10);
            this.scf = new FieldDescriptor(740682764, 5);
            this.scg = new FieldDescriptor(-1929448020, 9);
            this.sch = new FieldDescriptor(1924962205, 9);
            this.sci = new FieldDescriptor(-1266231770, 10);
            this.scj = new FieldDescriptor(1495527496, 10);
            this.sck = new FieldDescriptor(-2065947305, 10);
            this.scl = new FieldDescriptor(2078417964, 10);
            this.scm = new FieldDescriptor(390133787, 10);
            this.scn = new FieldDescriptor(-359173847, 10);
            this.sco = new FieldDescriptor(555786705, 10);
            this.scp = new FieldDescriptor(-2091649716, 10);
            this.scq = new FieldDescriptor(1756656160, 1);
            this.scr = new FieldDescriptor(319558398, 10);
            this.scs = new FieldDescriptor(1176454865, 0);
            this.sct = new FieldDescriptor(539030590, 5);
            this.scu = new FieldDescriptor(327876068, 10);
            this.scv = new FieldDescriptor(1483121766, 10);
            this.scw = new FieldDescriptor(1457629074, 10);
            this.scx = new FieldDescriptor(342797267, 10);
            // scy is followed directly by sda because the private flagged field is declared
            // between them. That field keeps its default of false until SetFlagged is called.
            this.scy = new FieldDescriptor(1564410887, 10);
            this.sda = new FieldDescriptor(303710529, 9);
            this.sdb = new FieldDescriptor(861867168, 10);
            this.sdc = new FieldDescriptor(1923120301, 10);
            this.sdd = new FieldDescriptor(1022381989, 0);
            this.sde = new FieldDescriptor(-950319678, 10);
            this.sdf = new FieldDescriptor(-1384538078, 9);
            this.sdg = new FieldDescriptor(-853953235, 10);
            this.sdh = new FieldDescriptor(-582359368, 10);
            this.sdi = new FieldDescriptor(1016848349, 11);
            this.sdj = new FieldDescriptor(-1930630412, 10);
            this.sdk = new FieldDescriptor(-1405069498, 10);
            this.sdl = new FieldDescriptor(411562774, 9);
            this.sdm = new FieldDescriptor(-1895679041, 10);
            this.sdn = new FieldDescriptor(-1241928811, 10);
            this.sdo = new FieldDescriptor(262433274, 10);
            this.sdp = new FieldDescriptor(-1229357248, 10);
            this.sdq = new FieldDescriptor(-724346193, 6);
            this.sdr = new FieldDescriptor(772875078, 9);
            this.sds = new FieldDescriptor(-770440292, 5);
            this.sdt = new FieldDescriptor(-1977382897, 10);
            this.sdu = new FieldDescriptor(1757021641, 5);
            this.sdv = new FieldDescriptor(-160122592, 10);
            this.sdw = new FieldDescriptor(-920384614, 10);
            this.sdx = new FieldDescriptor(360632207, 10);
            this.sdy = new FieldDescriptor(954474108, 10);
            this.sdz = new FieldDescriptor(1080331984, 9);
            this.sea = new FieldDescriptor(1485071346, 11);
            this.seb = new FieldDescriptor(4428210, 10);
            this.sec = new FieldDescriptor(-32564651, 9);
            this.sed = new FieldDescriptor(369105359, 10);
            this.see = new FieldDescriptor(28542053, 10);
            this.sef = new FieldDescriptor(-1682065891, 10);
            this.seg = new FieldDescriptor(-1569313469, 10);
            this.seh = new FieldDescriptor(-471487474, 5);
            this.sei = new FieldDescriptor(207338186, 5);
            this.sej = new FieldDescriptor(756202427, 10);
            this.sek = new FieldDescriptor(592543906, 9);
            this.sel = new FieldDescriptor(1058691030, 10);
            this.sem = new FieldDescriptor(-1042301799, 10);
            this.sen = new FieldDescriptor(1845357552, 10);
            this.seo = new FieldDescriptor(-493277054, 10);
        }

        /// <summary>
        /// Lazy iterator: the reflection lookup runs only when enumeration starts, and each field's
        /// value is read only as it is reached, so a caller that stops early reads nothing further.
        /// The DeclaredOnly, Instance and Public flags limit it to the public instance fields
        /// declared on this class, which are exactly the descriptors.
        /// </summary>
        public IEnumerable<FieldDescriptor> EnumerateFields() {
            // Reflection does not promise fields back in declaration order, which is why
            // GetSortedFields sorts the result instead of relying on the order yielded here.
            FieldInfo[] fields = typeof(FieldRegistry).GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
            for (int index = 0; index < fields.Length; index++) {
                // GetValue reads from this instance, so the descriptors yielded are the ones this
                // instance's constructor created.
                yield return (FieldDescriptor)fields[index].GetValue(this);
            }
        }

        public bool GetFlagged() {
            return this.flagged;
        }

        public void SetFlagged(bool value) {
            this.flagged = value;
        }

        /// <summary>
        /// Returns the descriptors in ascending GetPosition() order; for example, descriptors whose GetPosition()
        /// gives 7, 2 and 5 come back in the order 2, 5, 7. The result is the cached array itself,
        /// not a copy, so a caller that writes into it changes what every later caller sees.
        /// </summary>
        public FieldDescriptor[] GetSortedFields() {
            // Fast path: once the cache is set, callers return it without taking the lock.
            if (this.sortedFields == null) {
                FieldRegistry registry = this;
                // The lock is on the registry instance itself, so any other code that locks this
                // same object contends with the first build.
                lock (registry) {
                    // Checked again inside the lock because another thread may have built the
                    // cache while this one waited. Without this check the array would be built a
                    // second time and replaced.
                    if (this.sortedFields == null) {
                        // A capacity of 256 covers all 213 descriptors, so the list never has to
                        // grow while it is filled.
                        List<FieldDescriptor> fields = new List<FieldDescriptor>(256);
                        foreach (FieldDescriptor field in this.EnumerateFields()) {
                            fields.Add(field);
                        }
                        // Sorts ascending by comparing GetPosition() values with CompareTo. List.Sort is
                        // not stable, so descriptors with equal GetPosition() values can end up in any
                        // relative order. A null descriptor throws here when GetPosition() is called on
                        // it.
                        fields.Sort((left, right) => left.GetPosition().CompareTo(right.GetPosition()));
                        // The field is set in one step from a finished array and is never
                        // reassigned after this, so the order stays fixed for the life of the
                        // instance.
                        this.sortedFields = fields.ToArray();
                    }
                }
            }
            return this.sortedFields;
        }
    }
