/*
 * Two jobs share this class. The first is a collider "shield" for chain builds: for each chain
 * block, the enabled, solid colliders under its late-hidden transforms are switched off so other
 * blocks' spawners do not hit them, and only the block whose member is currently being processed
 * gets its own colliders back. Shields are keyed by block root transform, and `_shieldOpen`
 * records the one shield whose colliders are currently on. The expected order is
 * `ShieldLateHides`, then `ShieldFor` for each member step, then `UnshieldLateHides`. The second
 * job is a set of static tables plus `CalderaShape`, a seeded terrain description whose noise
 * layers each XOR the seed with their own salt and whose per-x columns are cached.
 */
using System.Linq;
using System.Collections.Generic;

using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentSolo {

    /// <summary>
    /// Rebuilds every shield from scratch for the current chain; each block's late-hide colliders
    /// start switched off.
    /// </summary>
    internal static void ShieldLateHides()
    {
        // Restores and drops any earlier shields first. Otherwise colliders they had disabled
        // would fail the `c.enabled` test below and would never be re-enabled.
        UnshieldLateHides(false);
        if (!FinalAscentBuilder.ChainBuild) return;
        foreach (ChainInstance b in FinalAscentChain.Instances)
        {
            List<Transform> hides = LateHides(b);
            // Skips blocks with no late hides, and a root that already holds a shield, so a
            // collider is never recorded twice.
            if (hides.Count == 0 || Shields.ContainsKey(b.Root.transform)) continue;
            var shield = new Shield();
            foreach (Transform p in hides)
            {
                // With includeInactive false, only colliders on active objects are gathered. Only
                // enabled non-trigger colliders are turned off, and `Solid` keeps exactly those so
                // `Switch` restores no others.
                foreach (Collider c in p.GetComponentsInChildren<Collider>(false))
                {
                    if (c.enabled && !c.isTrigger) { c.enabled = false; shield.Solid.Add(c); }
                }
            }
            // No shield is stored when nothing was actually disabled.
            if (shield.Solid.Count == 0) continue;
            // Index is shown one-based. Example: Index 2, Kind K, hides A and B gives "slot 3 (K)
            // 'A', 'B'".
            shield.Label = string.Format("slot {0} ({1}) {2}", b.Index + 1, b.Kind,
                                         string.Join(", ", hides.Select(t => "'" + t.name + "'")));
            Shields[b.Root.transform] = shield;
            Plugin.Log.LogInfo(string.Format("{0} Late-hide shield on: {1}, {2} collider(s) off for other blocks' ",
                                             Tag, shield.Label, shield.Solid.Count)
                               + "spawners; its own steps still see them.");
        }
    }

    /// <summary>
    /// Makes the shield that owns `member` the only open one. The walk up the parents stops at the
    /// nearest ancestor that owns a shield.
    /// </summary>
    internal static void ShieldFor(Transform member)
    {
        if (Shields.Count == 0) return;
        Transform owner = null;
        for (Transform t = member; t != null && owner == null; t = t.parent)
        {
            if (Shields.ContainsKey(t)) owner = t;
        }
        // `Own` counts every call for that block, even when its shield is already open; the off
        // log reports this count.
        if (owner != null) Shields[owner].Own++;
        // Also covers the case where both are null, so nothing is toggled.
        if (owner == _shieldOpen) return;
        // Closes the previous block's colliders before opening the new owner's, so at most one
        // shield's colliders are on at a time. A member with no owner just closes the open shield.
        if (_shieldOpen != null) Switch(Shields[_shieldOpen], false);
        if (owner != null) Switch(Shields[owner], true);
        _shieldOpen = owner;
    }

    /// <summary>
    /// Switches every shield's colliders back on, logs each one unless told not to, then forgets
    /// all shields.
    /// </summary>
    internal static void UnshieldLateHides(bool log = true)
    {
        foreach (Shield s in Shields.Values)
        {
            Switch(s, true);
            if (log)
                Plugin.Log.LogInfo(string.Format("{0} Late-hide shield off: {1} on again; {2} own steps saw them.",
                                                 Tag, s.Label, s.Own));
        }
        Shields.Clear();
        _shieldOpen = null;
    }

    /// <summary>
    /// The null check skips colliders whose objects were destroyed while shielded.
    /// </summary>
    private static void Switch(Shield shield, bool on)
    {
        foreach (Collider c in shield.Solid)
        {
            if (c != null) c.enabled = on;
        }
    }

    private static readonly Vector3 CalderaExitShift = new Vector3(0f, -32.6f, -117.32f);
    private static readonly Vector3 CalderaTunnelFire = new Vector3(-1.46f, 860.84f, 1959.32f);
    private static readonly Vector3 CalderaTunnelUp = new Vector3(0.187f, 0.979f, -0.079f);
    /// <summary>
    /// The y value is derived from the fields above: 805 − 860.84 − (−32.6) = −23.24, so the vector
    /// is (0, −23.24, 62).
    /// </summary>
    private static readonly Vector3 CalderaNadirNext = new Vector3(0f, 805f - CalderaTunnelFire.y - CalderaExitShift.y, 62f);
    private static readonly Vector3 CalderaBoundsMax = new Vector3(346f, 1000f, 1910f);
    private static readonly string[] CalderaHides = {
        "Volcano/Volcano_Segment",
        "Volcano/SpecialDay Volcano",
        "Volcano/Caldera_Segment/LavaRivers",
        "Volcano/Caldera_Segment/volcano Smoke",
    };
    /// <summary>
    /// `CalderaShape.Rows` picks one of these four tables: ramp, then apron, then footing, else
    /// this default.
    /// </summary>
    private static readonly int[] CalderaRows = { 26, 4, 6, 30, 24, 40 };
    private static readonly int[] CalderaRampRows = { 26, 4, 6, 22, 76, 3 };
    private static readonly int[] CalderaApronRows = { 26, 4, 6, 30, 24, 40, 22, 6 };
    private static readonly int[] CalderaFootingRows = { 26, 4, 6, 30, 10, 6 };
    /// <summary>
    /// Holds 53 entries, the last of which is 0.
    /// </summary>
    private static readonly float[] CalderaRing = {
        1941f, 1923f, 1909f, 1903f, 1899f, 1897f, 1889f, 1853f, 1835f, 1825f, 1819f, 1815f, 1813f, 1813f,
        1815f, 1813f, 1805f, 1795f, 1787f, 1781f, 1779f, 1775f, 1769f, 1767f, 1765f, 1761f, 1763f, 1767f,
        1769f, 1773f, 1779f, 1783f, 1783f, 1781f, 1783f, 1785f, 1791f, 1793f, 1797f, 1799f, 1803f, 1807f,
        1811f, 1827f, 1847f, 1855f, 1859f, 1863f, 1871f, 1881f, 1931f, 1957f, 0f,
    };
    private static readonly string[] CalderaRampHides = {
        "Swamp_Segment/RockFinalSmall",
        "Swamp_Segment/Ramp In",
    };
    private static readonly Vector3 CitadelHallFire = new Vector3(6.8f, 805.9f, 1978.6f);
    private static readonly Dictionary<ChainKind, Spec> Specs = new Dictionary<ChainKind, Spec>();
    private static readonly HashSet<Transform> Hidden = new HashSet<Transform>();
    private static readonly string[] FireShellParts = {
        "Pyre", "EnableWhenLit", "Base", "Campfire", "Collider", "Logs", "log", "FA_GloomFireLook",
    };
    private static float _titleGate = float.NaN;
    /// <summary>
    /// `IslandFrontZ`, `IslandFrontY` and `IslandRise` each hold 44 entries.
    /// </summary>
    private static readonly float[] IslandFrontZ = {
        139.188f, 138.625f, 138.562f, 138.375f, 138.5f, 138.5f, 138.438f, 138.25f, 138.125f, 138.25f, 138.312f,
        138.25f, 138.25f, 138.188f, 138.125f, 138.25f, 138.375f, 138.438f, 138.562f, 138.625f, 138.625f, 138.625f,
        138.625f, 138.438f, 138.375f, 138.25f, 138f, 137.625f, 137.562f, 137.5f, 137.375f, 137.438f, 137.5f,
        137.562f, 137.5f, 137.375f, 137.5f, 137.625f, 137.812f, 138.125f, 138.562f, 138.688f, 138.625f, 141.75f,
    };
    private static readonly float[] IslandFrontY = {
        705.812f, 707.875f, 710f, 712.312f, 713.75f, 715.25f, 716.812f, 718.312f, 719.75f, 720.75f, 721.75f,
        722.625f, 723.375f, 724f, 724.5f, 724.625f, 724.625f, 724.562f, 724.5f, 724.312f, 724.312f, 724.312f,
        724.438f, 724.875f, 725.062f, 725.5f, 726.188f, 726.875f, 727.125f, 727.188f, 727.062f, 726.562f, 725.688f,
        724.812f, 723.875f, 722.812f, 721.375f, 719.688f, 717.938f, 715.875f, 713.5f, 711.688f, 710.062f, 709.875f,
    };
    private static readonly float[] IslandRise = {
        0.353f, 0.327f, 0.324f, 0.26f, 0.327f, 0.287f, 0.258f, 0.208f, 0.187f, 0.205f, 0.239f, 0.243f, 0.274f,
        0.269f, 0.255f, 0.258f, 0.298f, 0.326f, 0.346f, 0.358f, 0.322f, 0.333f, 0.354f, 0.335f, 0.333f, 0.34f,
        0.321f, 0.287f, 0.303f, 0.302f, 0.256f, 0.214f, 0.188f, 0.169f, 0.091f, 0.016f, 0.02f, 0.056f, 0.093f,
        0.164f, 0.329f, 0.426f, 0.442f, 0.561f,
    };
    private static readonly Vector3 GloomExitShift = new Vector3(0f, -12f, 0f);
    private static readonly Vector3 GloomNadirNext = new Vector3(0f, 0f, 26f);
    private static readonly string[] GloomHides = {
        "Temple_Segment",
        "Gloom Temple/Temple_Model",
        "Gloom Temple/Stairs",
        "Gloom Temple/Temple Interior Details",
        "Gloom Temple/Treasure Room Spawners",
        "Gloom Temple/SpecialDay Temple",
        "TempleReverbCapZone",
        "CitadelAmbience",
        "Swamp_Segment/BG Rocks",
    };
    private static readonly string[] GloomFences = {
        "Swamp_Segment/Side Fence/Fence_01.001",
        "Swamp_Segment/Side Fence (1)/Fence_01.001",
    };
    private static readonly string[] GloomSideRocks = {
        "Swamp_Segment/Side Rocks L",
        "Swamp_Segment/Side Rocks R",
    };
    private static readonly Vector3 GloomFire = new Vector3(6.83f, 805.9f, 1978.57f);
    private static readonly Vector3 GloomStatueFloor = new Vector3(-5.89f, 805.1f, 1978.74f);
    private static readonly int[] GloomSlopeRows = { 2, 22, 24, 18 };
    private static readonly int[] GloomBreakRows = { 2, 22, 22, 10, 14 };
    /// <summary>
    /// `GloomConeBack`, `GloomConeFoot` and `GloomConeBase` each hold 90 entries.
    /// </summary>
    private static readonly short[] GloomConeBack = {
        1879, 1876, 1873, 1870, 1866, 1860, 1854, 1849, 1846, 1841, 1838, 1834, 1832, 1829, 1827, 1825, 1824, 1821,
        1818, 1814, 1811, 1808, 1807, 1806, 1804, 1803, 1803, 1803, 1804, 1804, 1805, 1805, 1805, 1805, 1804, 1804,
        1805, 1806, 1810, 1812, 1813, 1814, 1816, 1817, 1818, 1818, 1818, 1816, 1815, 1813, 1812, 1807, 1808, 1808,
        1809, 1810, 1810, 1810, 1810, 1810, 1808, 1805, 1803, 1801, 1799, 1798, 1796, 1794, 1795, 1798, 1800, 1801,
        1805, 1809, 1812, 1816, 1819, 1823, 1826, 1831, 1835, 1839, 1842, 1846, 1851, 1856, 1864, 1869, 1871, 1874,
    };
    private static readonly short[] GloomConeFoot = {
        1870, 1867, 1864, 1859, 1853, 1849, 1846, 1842, 1837, 1833, 1830, 1827, 1824, 1821, 1818, 1814, 1810, 1807,
        1804, 1802, 1800, 1799, 1799, 1798, 1798, 1799, 1799, 1800, 1800, 1800, 1800, 1800, 1800, 1800, 1800, 1800,
        1801, 1800, 1798, 1795, 1792, 1789, 1789, 1789, 1790, 1791, 1791, 1792, 1794, 1795, 1797, 1799, 1801, 1802,
        1804, 1805, 1805, 1803, 1801, 1799, 1797, 1795, 1793, 1791, 1789, 1788, 1787, 1786, 1788, 1790, 1791, 1793,
        1798, 1801, 1803, 1806, 1809, 1811, 1814, 1819, 1823, 1828, 1832, 1836, 1840, 1846, 1850, 1855, 1862, 1868,
    };
    private static readonly short[] GloomConeBase = {
        1871, 1868, 1864, 1860, 1854, 1849, 1846, 1842, 1837, 1833, 1830, 1828, 1825, 1823, 1821, 1819, 1815, 1811,
        1807, 1805, 1803, 1802, 1801, 1800, 1800, 1800, 1800, 1800, 1800, 1801, 1801, 1801, 1801, 1801, 1801, 1802,
        1802, 1802, 1800, 1797, 1794, 1791, 1790, 1792, 1796, 1797, 1796, 1794, 1795, 1797, 1798, 1800, 1802, 1804,
        1805, 1806, 1805, 1804, 1802, 1799, 1798, 1796, 1794, 1792, 1790, 1789, 1787, 1787, 1788, 1790, 1792, 1794,
        1798, 1801, 1804, 1806, 1809, 1812, 1815, 1820, 1824, 1829, 1833, 1837, 1841, 1846, 1850, 1855, 1862, 1868,
    };
    private static readonly int[] GloomConeRows = { 2, 22, 24, 30, 6 };
    private static readonly int[] GloomBankRows = { 2, 22, 24, 18, 20 };
    private static readonly string[] GloomPyreParts = {
        "Pyre", "log", "VFX_Smoke_Lit", "VFX_Smoke_Off", "EnableWhenLit",
    };
    private static readonly string[] GloomFireLooks = {
        "VFX_Smoke_Off", "EnableWhenLit", "Base", "Campfire", "Collider", "Logs", "VFX_Smoke_Lit",
    };
    private static readonly HashSet<int> GateOpen = new HashSet<int>();
    private static readonly Dictionary<int, List<GameObject>> BehindOff = new Dictionary<int, List<GameObject>>();
    private static readonly Dictionary<int, List<Item>> BehindItems = new Dictionary<int, List<Item>>();
    private static int _behindPass = -1;
    private static readonly Vector3 KilnLip = new Vector3(0f, 823f, 1790f);
    private static readonly Vector3 KilnBoundsMin = new Vector3(-326f, 700f, 1717f);
    private static readonly Vector3 KilnBoundsMax = new Vector3(346f, 1230f, 2230f);
    private static readonly Vector3 KilnStartFront = new Vector3(0f, 823f, 1800f);
    private static readonly string[] KilnHides = {
        "Volcano/Caldera_Segment/Ambience",
        "Volcano/Caldera_Segment/CULL_LAVAFIELD",
        "Volcano/Caldera_Segment/Condor",
        "Volcano/Caldera_Segment/Condor (1)",
        "Volcano/Caldera_Segment/Entrance",
        "Volcano/Caldera_Segment/Lava Bubbles",
        "Volcano/Caldera_Segment/Lava ash",
        "Volcano/Caldera_Segment/Props",
        "Volcano/Caldera_Segment/Removers",
        "Volcano/Caldera_Segment/River",
        "Volcano/Caldera_Segment/Rocks",
        "Volcano/Caldera_Segment/ScoutStatueSpawner_Caldera",
        "Volcano/EruptionSpawner",
    };
    /// <summary>
    /// These names match the final path segments of two `CalderaHides` entries.
    /// </summary>
    private static readonly string[] KilnBackdropKeeps = { "LavaRivers", "volcano Smoke" };
    private static readonly Vector3 KilnAnchor = new Vector3(0f, 859f, 2005.7f);
    /// <summary>
    /// Three start poses for each named object.
    /// </summary>
    private static readonly Dictionary<string, Pose[]> KilnFallStarts = new Dictionary<string, Pose[]> {
        { "LavaRivers", new[] {
            new Pose(new Vector3(-100.7901f, 946.2916f, 1889.7222f), new Quaternion(-0.0575302f, -0.9285179f, -0.1624217f, 0.3288832f)),
            new Pose(new Vector3(-48.7281f, 994.054f, 1870.6204f), new Quaternion(0.0089079f, 0.9787694f, -0.0435764f, 0.2000809f)),
            new Pose(new Vector3(-189.9533f, 951.5098f, 2092.4407f), new Quaternion(0.2270098f, 0.6981388f, 0.2512295f, -0.6308349f)),
        } },
        { "LavaRivers (3)", new[] {
            new Pose(new Vector3(150.4731f, 885.8565f, 1880.5431f), new Quaternion(0.0275077f, -0.9689715f, -0.1266363f, -0.210478f)),
            new Pose(new Vector3(87.5119f, 961.4608f, 1874.3519f), new Quaternion(-0.0044f, 0.9761f, 0.0198496f, 0.2163688f)),
            new Pose(new Vector3(122.7184f, 1002.3977f, 1934.9569f), new Quaternion(-0.0651175f, 0.9010044f, 0.1454076f, 0.4034941f)),
        } },
    };
    private static readonly Vector3 KilnDownDeckEnd = new Vector3(0f, 826f, 1766f);
    /// <summary>
    /// Works out to (0, 823, 1793.5).
    /// </summary>
    private static readonly Vector3 KilnDownSummitEdge = KilnLip + new Vector3(0f, 0f, 3.5f);
    private static float _kilnFirstSeen = -1f;
    /// <summary>
    /// Maps a chain block's root transform to the colliders shielded for it.
    /// </summary>
    private static readonly Dictionary<Transform, Shield> Shields = new Dictionary<Transform, Shield>();

    private sealed partial class CalderaShape
    {
        /// <summary>
        /// Every noise layer XORs this with its own salt, so layers differ from one another yet
        /// repeat exactly for the same seed.
        /// </summary>
        internal readonly uint Seed;
        internal readonly Vector3 ToNadir;

        /// <summary>
        /// Cache keyed by exact float x. `Columns()` yields x values on a 2-unit grid so repeated
        /// lookups hit the same keys; an x off that grid adds a new entry.
        /// </summary>
        private readonly Dictionary<float, CalderaColumn> _columns = new Dictionary<float, CalderaColumn>();

        internal readonly CalderaTail Tail;
        internal readonly float Lava;
        internal readonly float LakeFront;
        internal readonly float NextX;
        internal readonly bool Footing;

        /// <summary>
        /// A false ramp gives tail 0 (the enum default). A zero `next` leaves `Lava` and
        /// `LakeFront` at their base constants.
        /// </summary>
        internal CalderaShape(uint seed, bool ramp, bool footing = false)
            : this(seed, ramp ? CalderaTail.Ramp : 0, Vector3.zero, footing) { }

        /// <summary>
        /// `next` shifts lava height by y and lake front by z, and keeps x as `NextX`. `ToNadir`
        /// stays zero unless the tail is Nadir.
        /// </summary>
        internal CalderaShape(uint seed, CalderaTail tail, Vector3 next, bool footing = false)
        {
            Seed = seed; Tail = tail; Footing = footing;
            Lava = CalderaLakeLava + next.y;
            LakeFront = CalderaLakeFront + next.z;
            NextX = next.x;
            ToNadir = tail == CalderaTail.Nadir ? next : Vector3.zero;
        }

        internal bool Ramp => Tail == CalderaTail.Ramp;
        internal bool Apron => Tail == CalderaTail.Apron;
        internal bool Nadir => Tail == CalderaTail.Nadir;

        /// <summary>
        /// Outside the Nadir tail all outputs are zero. Otherwise `IslandJoinLip` does the work,
        /// offset by `ToNadir`.
        /// </summary>
        internal float Join(float x, out float zFront, out float yFront, out float zEnd, out float yEnd)
        {
            if (!Nadir) { zFront = yFront = zEnd = yEnd = 0f; return 0f; }
            return IslandJoinLip(ToNadir, x, out zFront, out yFront, out zEnd, out yEnd);
        }

        /// <summary>
        /// `Tail` holds one value, so Ramp and Apron exclude each other; `Footing` only counts when
        /// neither applies.
        /// </summary>
        internal int[] Rows => Ramp ? CalderaRampRows : Apron ? CalderaApronRows : Footing ? CalderaFootingRows : CalderaRows;

        internal float ApronTop => Lava + 12f;

        /// <summary>
        /// Blends two noise layers 0.7/0.3, then scales the sum by 4 inside the ramp lane, rising
        /// to 12 away from it, around `LakeFront` + 40.
        /// </summary>
        internal float ApronEnd(float x)
        {
            float wide = 0.7f * Signed(x / 37f, 3.1f, CalderaApronEndSalt)
                       + 0.3f * Signed(x / 13f, 5.3f, CalderaApronSalt);
            return LakeFront + 40f + Mathf.Lerp(4f, 12f, RampLane(x)) * wide;
        }

        /// <summary>
        /// `run` is the distance past `foot`, and is zero before it. The height falls 0.03 per unit
        /// of run, for example 3 lower at run 100. Talus and gully fan bumps fade out over a
        /// noise-scaled run, and plate plus grain add fine relief.
        /// </summary>
        internal float ApronHeight(float x, float z, float foot)
        {
            float run = Mathf.Max(0f, z - foot);
            float n = FinalAscentSummitScree.Noise(x / 17f, 0.9f, Seed ^ CalderaTalusSalt);
            float talus = 3.5f * n * n * (1f - FinalAscentExitLip.Smooth(run / (9f * (0.6f + 0.6f * n))));
            float fan = 5f * GullyFan(x) * (1f - FinalAscentExitLip.Smooth(run / (12f * (1f + 0.6f * GullyFan(x)))));
            float plate = FinalAscentExitLip.Plate(x, z, Seed ^ CalderaApronSalt, 18f,
                                                   14f, 1f, 0.08f, 0.1f)
                        + 0.6f * Grain(x, z, 38571u);
            return ApronTop - 0.03f * run + talus + fan + plate;
        }

        /// <summary>
        /// Builds the column lazily on first request and reuses it afterward.
        /// </summary>
        internal CalderaColumn Column(float x)
        {
            CalderaColumn c;
            if (!_columns.TryGetValue(x, out c)) { c = new CalderaColumn(this, x); _columns[x] = c; }
            return c;
        }

        /// <summary>
        /// Returns `CalderaColumns` x values from `CalderaLipX0` in steps of 2, the same grid that
        /// `Between` indexes.
        /// </summary>
        internal float[] Columns()
        {
            var xs = new float[CalderaColumns];
            for (int i = 0; i < xs.Length; i++) xs[i] = CalderaLipX0 + i * 2f;
            return xs;
        }

        internal float Height(float x, float z) => Column(x).At(z);

        /// <summary>
        /// Past `Bound[2]` of the column counts as the deck.
        /// </summary>
        internal bool OnDeck(float x, float z) => z > Column(x).Bound[2];

        internal float Signed(float x, float z, uint salt) => FinalAscentExitLip.Signed(x, z, Seed ^ salt);

        /// <summary>
        /// Samples at one-fifth scale with amplitude 0.6.
        /// </summary>
        internal float Grain(float x, float z, uint salt) => 0.6f * Signed(x / 5f, z / 5f, salt);

        /// <summary>
        /// The Smooth argument is 0 at |x| = 12 and 1 at |x| = 18.
        /// </summary>
        internal static float Calm(float x) => FinalAscentExitLip.Smooth((Mathf.Abs(x) - 12f) / 6f);

        /// <summary>
        /// Returns zero for |x| ≥ 60 or z ≥ 1838. The salt differs by the sign of x, so the left
        /// and right walls vary independently. The half width grows 0.6 per unit past
        /// `CalderaBridgeEnd`. The result fades across x beyond the half width over `bank`, which
        /// is at least the caller's value, and fades along z past `CalderaRampTo` over 10 units.
        /// </summary>
        internal float Corridor(float x, float z, float bank = 0f)
        {
            float ax = Mathf.Abs(x);
            if (ax >= 60f || z >= 1838f) return 0f;
            uint side = Seed ^ CalderaCorridorSalt ^ (uint)(x < 0f ? 1 : 2);
            float half = 9f + 9f * FinalAscentSummitScree.Noise(z / 8f, 4.1f, side)
                       + GloomRelief * FinalAscentSummitScree.Noise(z / GloomNoseRun, 1.3f, side ^ 16u)
                       + 0.6f * Mathf.Max(0f, z - CalderaBridgeEnd);
            bank = Mathf.Max(bank, 5f + 7f * FinalAscentSummitScree.Noise(z / 6f, 2.2f, side ^ 32u));
            return (1f - FinalAscentExitLip.Smooth((ax - half) / bank))
                 * (1f - FinalAscentExitLip.Smooth((z - CalderaRampTo) / 10f));
        }

        /// <summary>
        /// Width is 14 near the centre and blends toward `wide` (18 plus 9 times a smoothed noise)
        /// as the argument goes from 0 at |x| = 24 to 1 at |x| = 44.
        /// </summary>
        internal float Width(float x)
        {
            float wide = 18f + 9f * FinalAscentExitLip.Smooth(FinalAscentSummitScree.Noise(x / 46f, 0.3f, Seed ^ CalderaWidthSalt));
            return Mathf.Lerp(14f, wide, FinalAscentExitLip.Smooth((Mathf.Abs(x) - 24f) / 20f));
        }

        /// <summary>
        /// `Calm` suppresses the wave near x = 0, and the result never exceeds `CalderaFrontCap`.
        /// </summary>
        internal float Front(float x)
        {
            float wave = GloomMoundHigh * Signed(x / 41f, 0.7f, CalderaFootSalt)
                       + GloomGrain * Signed(x / 17f, 0.9f, CalderaFootFineSalt);
            return Mathf.Min(CalderaFrontCap, CalderaRingFront(x) + 5f * wave * Calm(x));
        }

        /// <summary>
        /// The wave only acts away from the centre. The rim height has a floor of 829, and `Horn`
        /// pulls it toward 788.
        /// </summary>
        internal float Crest(float x)
        {
            float wave = (5f * Signed(x / CalderaJoinLaneBlend, 1.9f, CalderaCrestSalt)
                        + 1.6f * Signed(x / 7f, GloomBands, CalderaCrestFineSalt))
                       * FinalAscentExitLip.Smooth((Mathf.Abs(x) - 21f) / CalderaButtressWave);
            return Mathf.Lerp(Mathf.Max(CalderaLipDeck + CalderaRim(x) + wave, 829f), 788f, Horn(x));
        }

        internal float Horn(float x) => FinalAscentExitLip.Smooth((Mathf.Abs(x) - CalderaHornFrom) / CalderaEdgeAhead);

        /// <summary>
        /// Off the lane only a small 3× copy of the coarse noise applies; on the lane the full 18×
        /// plus 8× noise applies. Both share the same coarse salt, so the blend does not jump.
        /// </summary>
        internal float RampEnd(float x)
        {
            float lane = 18f * Signed(x / 64f, 4.4f, CalderaRampEndSalt)
                       + 8f * Signed(x / 23f, 1.7f, CalderaRampEndFineSalt);
            return CalderaRampEnd + Mathf.Lerp(3f * Signed(x / 64f, 4.4f, CalderaRampEndSalt), lane, RampLane(x));
        }

        /// <summary>
        /// The mouth x is −1.46 + 0 = −1.46, so the argument is 0 at 18 units either side of −1.46.
        /// </summary>
        internal static float RampLane(float x)
        {
            return FinalAscentExitLip.Smooth((Mathf.Abs(x - (CalderaTunnelFire + CalderaExitShift).x) - 18f) / GloomNoseReach);
        }

        /// <summary>
        /// Like `RampLane`, but the centre wanders by up to 9 × `Signed` with z, and the half width
        /// varies with noise from 16 upward.
        /// </summary>
        internal float RampLaneAt(float x, float z)
        {
            float centre = (CalderaTunnelFire + CalderaExitShift).x + 9f * Signed(z / CalderaCliffDeepest, 6.1f, CalderaLaneSalt);
            float half = 16f + 8f * FinalAscentSummitScree.Noise(z / 45f, CalderaLedgeVar, Seed ^ CalderaLaneWidthSalt);
            return FinalAscentExitLip.Smooth((Mathf.Abs(x - centre) - half) / GloomNoseReach);
        }

        /// <summary>
        /// Terraces the swell twice, then adds the finer layers and grain.
        /// </summary>
        internal float Rough(float x, float z)
        {
            return 2.2f * FinalAscentExitLip.Terrace(FinalAscentExitLip.Terrace(Swell(x, z) / 2.2f, 1f), 1f)
                 + FineMid(x, z) + Grain(x, z, 38573u);
        }

        private float Swell(float x, float z)
        {
            return 5f * Signed(x / 37f, z / 29f, CalderaSwellSalt) + 2f * Signed(x / 17f, z / 13f, 24080u);
        }

        /// <summary>
        /// A single terrace at 0.5 strength, with no fine layers, for smoother targets.
        /// </summary>
        internal float Coarse(float x, float z) => 2.2f * FinalAscentExitLip.Terrace(Swell(x, z) / 2.2f, 0.5f);

        internal float FineMid(float x, float z)
        {
            float knolls = FinalAscentExitLip.Knolls(x, z, Seed ^ CalderaKnollSalt, 14f, -0.35f, CalderaKnollHigh, 0.75f);
            float ridge = FinalAscentExitLip.Ridged(x / 13f, z / 29f, Seed ^ CalderaTopRidgeSalt);
            float plate = FinalAscentExitLip.Plate(x, z, Seed ^ CalderaTopPlateSalt, 15f, CalderaPlateX, 1.5f, 0.1f, 0.06f);
            return knolls + 2f * ridge * ridge * ridge + plate;
        }

        /// <summary>
        /// `WildBare` masked out along the corridor and at the horns.
        /// </summary>
        internal float Wild(float x, float z) => (1f - Corridor(x, z, 0f)) * (1f - Horn(x)) * WildBare(x, z);

        /// <summary>
        /// The mouth is (−1.46, 828.24, 1842). Wildness is zero within a noisy half width of a lane
        /// through the mouth x; for ramps that lane starts meandering after z = 1840. Unless this
        /// is a footing, a noisy circular clearing of radius about 14 to 20 around the mouth is
        /// also kept calm.
        /// </summary>
        private float WildBare(float x, float z)
        {
            Vector3 mouth = CalderaTunnelFire + CalderaExitShift;
            float mx = mouth.x;
            float lane = mx;
            if (Ramp)
                lane += 9f * Signed(z / CalderaCliffDeepest, 6.1f, CalderaLaneSalt) * FinalAscentExitLip.Smooth((z - 1840f) / 14f);
            uint side = Seed ^ CalderaWildSalt ^ (uint)(x < lane ? 1 : 2);
            float half = 10f + 3f * FinalAscentSummitScree.Noise(z / KilnDepth, 7.7f, side)
                       + 2f * FinalAscentSummitScree.Noise(z / CalderaPlateX, 3.1f, side ^ 16u);
            float off = FinalAscentExitLip.Smooth((Mathf.Abs(x - lane) - half) / 18f);
            float clear = 1f;
            if (!Footing)
            {
                float r = 14f + 6f * FinalAscentSummitScree.Noise(x / 13f, z / 13f, Seed ^ CalderaWildSalt ^ 32u);
                clear = FinalAscentExitLip.Smooth((new Vector2(x - mx, z - mouth.z).magnitude - r) / 14f);
            }
            // Scaled by `GloomMoundHigh` near the mouth, reaching full strength once 90 units away
            // in x.
            float wild = off * clear * Mathf.Lerp(GloomMoundHigh, 1f, FinalAscentExitLip.Smooth((Mathf.Abs(x - mx) - 30f) / 60f));
            if (!Ramp) return wild;
            // Past z = 1846, ramp shapes also follow the wandering `RampLaneAt` lane.
            return wild * Mathf.Lerp(1f, RampLaneAt(x, z), FinalAscentExitLip.Smooth((z - 1846f) / 10f));
        }

        /// <summary>
        /// `Gully` and `GullyFan` share one ridged noise; the fan's lower 0.4 threshold makes it
        /// cover more x than the gully's 0.62.
        /// </summary>
        internal float Gully(float x)
        {
            return FinalAscentExitLip.Smooth((FinalAscentExitLip.Ridged(x / CalderaGullyWave, 3.7f, Seed ^ CalderaGullySalt) - 0.62f) / 0.38f);
        }

        internal float GullyFan(float x)
        {
            return FinalAscentExitLip.Smooth((FinalAscentExitLip.Ridged(x / CalderaGullyWave, 3.7f, Seed ^ CalderaGullySalt) - 0.4f) / CalderaLedgeShow);
        }

        internal float Buttress(float x)
        {
            return FinalAscentExitLip.Smooth((FinalAscentSummitScree.Noise(x / CalderaButtressWave, 4.9f, Seed ^ CalderaButtressSalt) - 0.3f) / 0.7f);
        }

        /// <summary>
        /// Never closer than 2 units past `deckFrom`.
        /// </summary>
        internal float JoinLine(float x, float deckFrom)
        {
            return Mathf.Max(CalderaCitadelZ + JoinOff(x) * (14f + 4f * Signed(x / 23f, 7.3f, CalderaJoinSalt)), deckFrom + 2f);
        }

        /// <summary>
        /// Exactly 16 near the mouth lane, where `JoinOff` is 0.
        /// </summary>
        internal float JoinRun(float x) => 16f + 3f * JoinOff(x) * Signed(x / KilnDepth, 2.9f, 28698u);

        /// <summary>
        /// The argument is 0 at 14 units from the mouth x of −1.46.
        /// </summary>
        internal static float JoinOff(float x)
        {
            return FinalAscentExitLip.Smooth((Mathf.Abs(x - (CalderaTunnelFire + CalderaExitShift).x) - 14f) / CalderaJoinLaneBlend);
        }

        internal float JoinBack(float x) => Between(x, 0);
        internal float JoinFront(float x) => Between(x, 1);
        internal float JoinLevel(float x) => Between(x, 2);

        /// <summary>
        /// Interpolates linearly between two neighbouring grid columns; `what` selects `Join` (0),
        /// `JoinFrom` (1) or `Deck` (2). Example: x = `CalderaLipX0` + 5 gives at = 2.5, i = 2, and
        /// a half blend of the columns at +4 and +6.
        /// </summary>
        private float Between(float x, int what)
        {
            float at = (Mathf.Clamp(x, CalderaLipX0, 252f) - CalderaLipX0) / 2f;
            int i = Mathf.Clamp(Mathf.FloorToInt(at), 0, 251);
            CalderaColumn left = Column(CalderaLipX0 + i * 2f);
            CalderaColumn right = Column(CalderaLipX0 + (i + 1) * 2f);
            float from = what == 0 ? left.Join : what == 1 ? left.JoinFrom : left.Deck;
            float to = what == 0 ? right.Join : what == 1 ? right.JoinFrom : right.Deck;
            return from + (to - from) * Mathf.Clamp01(at - i);
        }

        /// <summary>
        /// `grow` 0 applies the squared horn fade; `grow` 1 removes it.
        /// </summary>
        internal float JoinShareAt(float x, float z, float grow)
        {
            float open = 1f - Horn(x);
            return (1f - Corridor(x, z, 0f)) * WildBare(x, z) * Mathf.Lerp(open * open, 1f, grow);
        }

        /// <summary>
        /// Uses `grow` 0, so the horns get the full squared fade.
        /// </summary>
        internal float JoinTarget(float x, float z) => JoinLevel(x) + JoinShareAt(x, z, 0f) * Coarse(x, z);
    }
}
