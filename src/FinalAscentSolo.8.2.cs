/*
 * Solo-chain data and logic for the caldera, gloom and kiln places: fixed world positions, scene
 * paths, row layouts and height profiles, plus three runtime pieces that use them. KilnStartHolds
 * runs against a rising lava wall and keeps reporting "held" until a living player has entered the
 * groove past the start's join row. ShieldLateHides turns off the solid colliders of a solo
 * caldera's cone and records them per chain root. ShieldFor then turns a chain's own set back on
 * while that chain's members are handled, and UnshieldLateHides restores every set and clears the
 * records. CalderaShape is a seeded description of caldera terrain, with noise terms keyed by
 * salts and a per-x column cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// Standalone sections: the false caldera and the false volcano.
/// </summary>
internal static partial class FinalAscentSolo
{
    private static readonly Vector3 CalderaExitShift = new Vector3(0f, -32.6f, -117.32f);
    private static readonly Vector3 CalderaTunnelFire = new Vector3(-1.46f, 860.84f, 1959.32f);
    private static readonly Vector3 CalderaTunnelUp = new Vector3(0.187f, 0.979f, -0.079f);
    /// <summary>
    /// The y part removes the tunnel fire height and then undoes the exit shift: 805 - 860.84 -
    /// (-32.6) = -23.24, so CalderaNadirNext is (0, -23.24, 62).
    /// </summary>
    private static readonly Vector3 CalderaNadirNext = new Vector3(0f, 805f - CalderaTunnelFire.y - CalderaExitShift.y, 62f);
    private static readonly Vector3 CalderaBoundsMax = new Vector3(346f, 1000f, 1910f);
    private static readonly string[] CalderaHides = new string[]
    {
        "Volcano/Volcano_Segment",
        "Volcano/SpecialDay Volcano",
        "Volcano/Caldera_Segment/LavaRivers",
        "Volcano/Caldera_Segment/volcano Smoke",
    };
    /// <summary>
    /// CalderaShape.Rows picks one of these four layouts. The plain layout sums to 130. The apron
    /// layout is the plain one with 22 and 6 added (158). The footing layout keeps the first four
    /// entries and ends 10, 6 (82). The ramp layout sums to 137.
    /// </summary>
    private static readonly int[] CalderaRows = { 26, 4, 6, 30, 24, 40 };
    private static readonly int[] CalderaRampRows = { 26, 4, 6, 22, 76, 3 };
    private static readonly int[] CalderaApronRows = { 26, 4, 6, 30, 24, 40, 22, 6 };
    private static readonly int[] CalderaFootingRows = { 26, 4, 6, 30, 10, 6 };
    private static readonly float[] CalderaRing = {
        1941, 1923, 1909, 1903, 1899, 1897, 1889, 1853, 1835, 1825, 1819, 1815,
        1813, 1813, 1815, 1813, 1805, 1795, 1787, 1781, 1779, 1775, 1769, 1767,
        1765, 1761, 1763, 1767, 1769, 1773, 1779, 1783, 1783, 1781, 1783, 1785,
        1791, 1793, 1797, 1799, 1803, 1807, 1811, 1827, 1847, 1855, 1859, 1863,
        1871, 1881, 1931, 1957, 0 };
    private static readonly string[] CalderaRampHides =
    {
        "Swamp_Segment/RockFinalSmall",
        "Swamp_Segment/Ramp In",
    };

    private static readonly Dictionary<ChainKind, Spec> Specs = new Dictionary<ChainKind, Spec>();

    private static readonly HashSet<Transform> Hidden = new HashSet<Transform>();

    private static float _titleGate = float.NaN;

    /// <summary>
    /// IslandFrontZ, IslandFrontY and IslandRise each hold 44 entries, so an index that is valid in
    /// one table is valid in the other two.
    /// </summary>
    private static readonly float[] IslandFrontZ = {
        139.188f, 138.625f, 138.562f, 138.375f, 138.5f, 138.5f, 138.438f, 138.25f, 138.125f, 138.25f, 138.312f,
        138.25f, 138.25f, 138.188f, 138.125f, 138.25f, 138.375f, 138.438f, 138.562f, 138.625f, 138.625f, 138.625f,
        138.625f, 138.438f, 138.375f, 138.25f, 138f, 137.625f, 137.562f, 137.5f, 137.375f, 137.438f, 137.5f,
        137.562f, 137.5f, 137.375f, 137.5f, 137.625f, 137.812f, 138.125f, 138.562f, 138.688f, 138.625f, 141.75f };
    private static readonly float[] IslandFrontY = {
        705.812f, 707.875f, 710f, 712.312f, 713.75f, 715.25f, 716.812f, 718.312f, 719.75f, 720.75f, 721.75f,
        722.625f, 723.375f, 724f, 724.5f, 724.625f, 724.625f, 724.562f, 724.5f, 724.312f, 724.312f, 724.312f,
        724.438f, 724.875f, 725.062f, 725.5f, 726.188f, 726.875f, 727.125f, 727.188f, 727.062f, 726.562f, 725.688f,
        724.812f, 723.875f, 722.812f, 721.375f, 719.688f, 717.938f, 715.875f, 713.5f, 711.688f, 710.062f, 709.875f };
    private static readonly float[] IslandRise = {
        0.353f, 0.327f, 0.324f, 0.26f, 0.327f, 0.287f, 0.258f, 0.208f, 0.187f, 0.205f, 0.239f,
        0.243f, 0.274f, 0.269f, 0.255f, 0.258f, 0.298f, 0.326f, 0.346f, 0.358f, 0.322f, 0.333f,
        0.354f, 0.335f, 0.333f, 0.34f, 0.321f, 0.287f, 0.303f, 0.302f, 0.256f, 0.214f, 0.188f,
        0.169f, 0.091f, 0.016f, 0.02f, 0.056f, 0.093f, 0.164f, 0.329f, 0.426f, 0.442f, 0.561f };

    private static readonly Vector3 GloomExitShift = new Vector3(0f, -12f, 0f);
    private static readonly Vector3 GloomNadirNext = new Vector3(0f, 0f, 26f);
    private static readonly string[] GloomHides =
    {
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
    private static readonly string[] GloomFences =
    {
        "Swamp_Segment/Side Fence/Fence_01.001",
        "Swamp_Segment/Side Fence (1)/Fence_01.001",
    };
    private static readonly string[] GloomSideRocks =
    {
        "Swamp_Segment/Side Rocks L",
        "Swamp_Segment/Side Rocks R",
    };
    private static readonly Vector3 GloomFire = new Vector3(6.83f, 805.9f, 1978.57f);
    private static readonly Vector3 GloomStatueFloor = new Vector3(-5.89f, 805.1f, 1978.74f);
    private static readonly int[] GloomSlopeRows = { 2, 22, 24, 18 };
    private static readonly int[] GloomBreakRows = { 2, 22, 22, 10, 14 };
    /// <summary>
    /// GloomConeBack, GloomConeFoot and GloomConeBase each hold 90 entries. Every value fits in a
    /// short.
    /// </summary>
    private static readonly short[] GloomConeBack = {
        1879, 1876, 1873, 1870, 1866, 1860, 1854, 1849, 1846, 1841, 1838, 1834, 1832, 1829, 1827, 1825, 1824, 1821,
        1818, 1814, 1811, 1808, 1807, 1806, 1804, 1803, 1803, 1803, 1804, 1804, 1805, 1805, 1805, 1805, 1804, 1804,
        1805, 1806, 1810, 1812, 1813, 1814, 1816, 1817, 1818, 1818, 1818, 1816, 1815, 1813, 1812, 1807, 1808, 1808,
        1809, 1810, 1810, 1810, 1810, 1810, 1808, 1805, 1803, 1801, 1799, 1798, 1796, 1794, 1795, 1798, 1800, 1801,
        1805, 1809, 1812, 1816, 1819, 1823, 1826, 1831, 1835, 1839, 1842, 1846, 1851, 1856, 1864, 1869, 1871, 1874 };
    private static readonly short[] GloomConeFoot = {
        1870, 1867, 1864, 1859, 1853, 1849, 1846, 1842, 1837, 1833, 1830, 1827, 1824, 1821, 1818, 1814, 1810, 1807,
        1804, 1802, 1800, 1799, 1799, 1798, 1798, 1799, 1799, 1800, 1800, 1800, 1800, 1800, 1800, 1800, 1800, 1800,
        1801, 1800, 1798, 1795, 1792, 1789, 1789, 1789, 1790, 1791, 1791, 1792, 1794, 1795, 1797, 1799, 1801, 1802,
        1804, 1805, 1805, 1803, 1801, 1799, 1797, 1795, 1793, 1791, 1789, 1788, 1787, 1786, 1788, 1790, 1791, 1793,
        1798, 1801, 1803, 1806, 1809, 1811, 1814, 1819, 1823, 1828, 1832, 1836, 1840, 1846, 1850, 1855, 1862, 1868 };
    private static readonly short[] GloomConeBase = {
        1871, 1868, 1864, 1860, 1854, 1849, 1846, 1842, 1837, 1833, 1830, 1828, 1825, 1823, 1821, 1819, 1815, 1811,
        1807, 1805, 1803, 1802, 1801, 1800, 1800, 1800, 1800, 1800, 1800, 1801, 1801, 1801, 1801, 1801, 1801, 1802,
        1802, 1802, 1800, 1797, 1794, 1791, 1790, 1792, 1796, 1797, 1796, 1794, 1795, 1797, 1798, 1800, 1802, 1804,
        1805, 1806, 1805, 1804, 1802, 1799, 1798, 1796, 1794, 1792, 1790, 1789, 1787, 1787, 1788, 1790, 1792, 1794,
        1798, 1801, 1804, 1806, 1809, 1812, 1815, 1820, 1824, 1829, 1833, 1837, 1841, 1846, 1850, 1855, 1862, 1868 };
    private static readonly int[] GloomConeRows = { 2, 22, 24, 30, 6 };
    private static readonly int[] GloomBankRows = { 2, 22, 24, 18, 20 };
    private static readonly string[] GloomPyreParts = { "Pyre", "log", "VFX_Smoke_Lit", "VFX_Smoke_Off", "EnableWhenLit" };
    private static readonly string[] GloomFireLooks = { "VFX_Smoke_Off", "EnableWhenLit", "Base", "Campfire", "Collider", "Logs", "VFX_Smoke_Lit" };

    private static readonly Vector3 KilnLip = new Vector3(0f, 823f, 1790f);
    private static readonly Vector3 KilnBoundsMin = new Vector3(-326f, 700f, 1717f);
    private static readonly Vector3 KilnBoundsMax = new Vector3(346f, 1230f, 2230f);
    private static readonly Vector3 KilnStartFront = new Vector3(0f, 823f, 1800f);
    private static readonly string[] KilnHides =
    {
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
    private static readonly string[] KilnBackdropKeeps = { "LavaRivers", "volcano Smoke" };
    /// <summary>
    /// KilnViewInside subtracts this authored z from the live anchor's z to get how far the place
    /// has been moved along z.
    /// </summary>
    private static readonly Vector3 KilnAnchor = new Vector3(0f, 859f, 2005.7f);
    /// <summary>
    /// Keyed by the lava river child's name, with three poses for each key.
    /// </summary>
    private static readonly Dictionary<string, Pose[]> KilnFallStarts = new Dictionary<string, Pose[]>
    {
        {
            "LavaRivers", new Pose[]
            {
                new Pose(new Vector3(-100.7901f, 946.2916f, 1889.7222f), new Quaternion(-0.0575302f, -0.9285179f, -0.1624217f, 0.3288832f)),
                new Pose(new Vector3(-48.7281f, 994.054f, 1870.6204f), new Quaternion(0.0089079f, 0.9787694f, -0.0435764f, 0.2000809f)),
                new Pose(new Vector3(-189.9533f, 951.5098f, 2092.4407f), new Quaternion(0.2270098f, 0.6981388f, 0.2512295f, -0.6308349f)),
            }
        },
        {
            "LavaRivers (3)", new Pose[]
            {
                new Pose(new Vector3(150.4731f, 885.8565f, 1880.5431f), new Quaternion(0.0275077f, -0.9689715f, -0.1266363f, -0.210478f)),
                new Pose(new Vector3(87.5119f, 961.4608f, 1874.3519f), new Quaternion(-0.0044f, 0.9761f, 0.0198496f, 0.2163688f)),
                new Pose(new Vector3(122.7184f, 1002.3977f, 1934.9569f), new Quaternion(-0.0651175f, 0.9010044f, 0.1454076f, 0.4034941f)),
            }
        },
    };

    /// <summary>
    /// -1 means no living player has been seen in the current fight. It is reset whenever
    /// KilnStartHolds meets a new field.
    /// </summary>
    private static float _kilnFirstSeen = -1f;

    /// <summary>
    /// Returns false while the place's terrain is missing or inactive. It returns true when no
    /// camera or anchor can be found. Otherwise the camera must be at or past KilnZoneFront,
    /// shifted by the place's z offset. For example, an anchor at z 2105.7 gives a shift of 100, so
    /// the threshold becomes 100 + KilnZoneFront.
    /// </summary>
    private static bool KilnViewInside(ChainInstance place)
    {
        if (place.Terrain == null || !place.Terrain.activeInHierarchy)
        {
            return false;
        }
        // Prefers the game's MainCamera and falls back to Camera.main, so the check still works
        // when only one of them exists.
        Transform camera = MainCamera.instance != null ? MainCamera.instance.transform : (Camera.main != null ? Camera.main.transform : null);
        Transform anchor = place.Root != null ? place.Root.transform.Find(KilnAnchorPath) : null;
        if (camera == null || anchor == null)
        {
            return true; // no reference: leave the backdrop alone
        }
        return camera.position.z >= anchor.position.z - KilnAnchor.z + KilnZoneFront;
    }

    private static void KilnShowBackdrop(ChainInstance place, GameObject backdrop, bool on, string why)
    {
        // Compares activeSelf, not activeInHierarchy, so this only skips when the object's own
        // flag already matches. It also means a log line is written only when the state actually
        // changes.
        if (backdrop.activeSelf == on)
        {
            return;
        }
        backdrop.SetActive(on);
        Plugin.Detail(Tag + " Solo Kiln slot " + (place.Index + 1) + ": lava falls and crater smoke " + (on ? "on" : "off") + " (" + why + ").");
    }

    private static GameObject KilnBackdrop(ChainInstance place)
    {
        // Transform.Find returns null for a missing path, and callers receive null in that case.
        Transform backdrop = place.Root != null ? place.Root.transform.Find(KilnBackdropPath) : null;
        return backdrop != null ? backdrop.gameObject : null;
    }

    /// <summary>
    /// Holds the solo Kiln's rising lava wall until a living player passes the start's join row
    /// inside the groove in front of it.
    /// </summary>
    /// <returns>true while the lava is held (call base only when false).</returns>
    internal static bool KilnStartHolds(LavaRising field)
    {
        // Only the volcano-wall kind of rising field is ever held, and only while a chain build
        // with at least one instance exists. Every other field returns false so the base behaviour
        // runs.
        if (field == null || field.risingFieldType != LavaRising.RisingFieldType.VolcanoWall ||
            !FinalAscentBuilder.ChainBuild || FinalAscentChain.Instances.Count == 0)
        {
            return false;
        }
        // Only the first chain instance is examined, so a Kiln that is not in the first slot is
        // never held.
        ChainInstance place = FinalAscentChain.Instances[0];
        Spec spec = Of(ChainKind.Kiln);
        // The field must sit under this place's root. This keeps a lava wall belonging to some
        // other block from being held.
        if (place.Kind != ChainKind.Kiln || !place.Solo || place.Root == null ||
            !spec.StartFront.HasValue || !field.transform.IsChildOf(place.Root.transform))
        {
            return false;
        }
        if (_kilnHeldField != field) // a new fight: release and measure again
        {
            _kilnHeldField = field;
            _kilnHolding = false;
            _kilnFirstSeen = -1f;
        }
        // The join row is the z of the start front once it has been moved by the place's offset.
        Vector3 slot = spec.StartFront.Value + place.Offset;
        float joinRow = slot.z;
        Character bot = null;
        Vector3 botCenter = Vector3.zero;
        bool anyone = false;
        // Bots, dead characters and characters whose Center throws are ignored. The first
        // remaining character that passes the groove test ends the search.
        foreach (var ch in Character.AllCharacters)
        {
            if (ch == null || ch.isBot || ch.data == null || ch.data.dead)
            {
                continue;
            }
            Vector3 center;
            try
            {
                center = ch.Center;
            }
            catch (Exception) // a character that hasn't placed its collider yet
            {
                continue;
            }
            anyone = true;
            // A character counts when it is past the join row, less than 40 units from the slot's
            // x, and at most 2 units below the slot. With a slot at (0, 823, 1800), that means z
            // above 1800, x strictly between -40 and 40, and y of 821 or more.
            if (center.z > joinRow && Mathf.Abs(center.x - slot.x) < 40f && center.y >= slot.y - 2f)
            {
                bot = ch;
                botCenter = center;
                break;
            }
        }
        // Any living player starts the timer, even one outside the groove. The release log can
        // then report how long the wall was held after the first spawn.
        if (anyone && _kilnFirstSeen < 0f)
        {
            _kilnFirstSeen = Time.realtimeSinceStartup;
        }
        if (bot == null)
        {
            // The hold message is logged once, on the change into holding, not on every call.
            if (!_kilnHolding)
            {
                _kilnHolding = true;
                Plugin.Log.LogInfo(Tag + " Kiln start: rising lava '" + field.name + "' held until a scout passes the join row at z " + joinRow.ToString("F1") +
                    " into the groove (x " + (slot.x - 40f).ToString("F0") + ".." + (slot.x + 40f).ToString("F0") +
                    ", from y " + (slot.y - 2f).ToString("F1") + ").");
            }
            return true;
        }
        // The release message is also logged once, on the change out of holding. Every qualifying
        // call returns false so the base code runs.
        if (_kilnHolding)
        {
            _kilnHolding = false;
            string since = _kilnFirstSeen >= 0f
                ? ((Time.realtimeSinceStartup - _kilnFirstSeen).ToString("F1") + " s after the first spawn")
                : "before any spawn";
            Plugin.Log.LogInfo("[FinalAscent] Kiln start: rising lava '" + field.name + "' released - '" + bot.characterName +
                "' entered the groove (at " + FinalAscentBuilder.Fmt(botCenter) + ", past z " + joinRow.ToString("F1") + ") " + since +
                "; vanilla's " + field.initialWaitTime.ToString("F0") + " s lead runs from here.");
        }
        return false;
    }

    /// <summary>
    /// A place's transforms to hide late when it is solo, else none: a solo caldera hides its cone.
    /// </summary>
    internal static List<Transform> LateHides(ChainInstance place)
    {
        // A fresh list is built on each call. Non-solo places, null places and places without a
        // root give an empty list.
        List<Transform> hides = new List<Transform>();
        if (place == null || !place.Solo || place.Root == null)
        {
            return hides;
        }
        if (place.Kind == ChainKind.Caldera)
        {
            Transform cone = place.Root.transform.Find(CalderaCone);
            // The cone is added only while it is active in the hierarchy, so a cone that is
            // already hidden never gets shielded.
            if (cone != null && cone.gameObject.activeInHierarchy)
            {
                hides.Add(cone);
            }
        }
        return hides;
    }

    /// <summary>
    /// Switches off the solid colliders of every active part a solo chain late-hides; ShieldFor
    /// switches them back on while that chain's own members are being processed.
    /// </summary>
    internal static void ShieldLateHides()
    {
        // Any earlier shields are restored and cleared first, without logging, so colliders are
        // never switched off twice or left off from a previous pass.
        UnshieldLateHides(false);
        if (!FinalAscentBuilder.ChainBuild)
        {
            return;
        }
        foreach (ChainInstance place in FinalAscentChain.Instances)
        {
            List<Transform> hides = LateHides(place);
            // A non-empty list from LateHides guarantees a non-null Root. The ContainsKey check
            // keeps only the first shield for a given root.
            if (hides.Count == 0 || Shields.ContainsKey(place.Root.transform))
            {
                continue;
            }
            Shield shield = new Shield();
            foreach (Transform hide in hides)
            {
                // Only active children are searched, and only colliders that are enabled and not
                // triggers are recorded. Anything that was already off, or is a trigger, is never
                // switched back on by Switch.
                foreach (Collider collider in hide.GetComponentsInChildren<Collider>(false))
                {
                    if (collider.enabled && !collider.isTrigger)
                    {
                        collider.enabled = false;
                        shield.Solid.Add(collider);
                    }
                }
            }
            // A chain whose hidden parts have no solid colliders gets no shield entry at all.
            if (shield.Solid.Count != 0)
            {
                shield.Label = "slot " + (place.Index + 1) + " (" + place.Kind + ") " + string.Join(", ", hides.Select(t => "'" + t.name + "'").ToArray());
                Shields[place.Root.transform] = shield;
                Plugin.Log.LogInfo(Tag + " Late-hide shield on: " + shield.Label + ", " + shield.Solid.Count +
                    " collider(s) off for other blocks' spawners; its own steps still see them.");
            }
        }
    }

    /// <summary>
    /// Opens the shield of the chain whose Root holds this member: its colliders come on again,
    /// and the previously open shield's go off.
    /// </summary>
    internal static void ShieldFor(Transform member)
    {
        if (Shields.Count == 0)
        {
            return;
        }
        Transform open = null;
        // Walks up from the member and stops at the first ancestor that owns a shield. Members
        // outside every shielded root end with open as null.
        for (Transform t = member; t != null && open == null; t = t.parent)
        {
            if (Shields.ContainsKey(t))
            {
                open = t;
            }
        }
        if (open != null)
        {
            Shields[open].Own++; // only for walkers it will actually shield
        }
        // If the same shield is still open, the colliders are already in the right state and no
        // switching is needed.
        if (open == _shieldOpen)
        {
            return;
        }
        // The previous chain's colliders go off before the new chain's come on, so at most one
        // shield is open at a time. A member outside every shielded root closes the open shield.
        if (_shieldOpen != null)
        {
            Switch(Shields[_shieldOpen], false);
        }
        if (open != null)
        {
            Switch(Shields[open], true);
        }
        _shieldOpen = open;
    }

    internal static void UnshieldLateHides(bool log = true)
    {
        // Every recorded collider is switched back on and the records are cleared. This must run
        // after the members are processed, or the cone's solid colliders stay disabled.
        foreach (Shield shield in Shields.Values)
        {
            Switch(shield, true);
            if (log)
            {
                Plugin.Log.LogInfo(Tag + " Late-hide shield off: " + shield.Label + " on again; " + shield.Own + " own steps saw them.");
            }
        }
        Shields.Clear();
        _shieldOpen = null;
    }

    private static void Switch(Shield shield, bool on)
    {
        foreach (Collider c in shield.Solid)
        {
            // Unity's overloaded null check skips colliders that were destroyed after they were
            // recorded.
            if (c != null)
            {
                c.enabled = on;
            }
        }
    }

    /// <summary>
    /// Keyed by the chain root transform. ShieldFor matches members against these keys while
    /// walking up their parents.
    /// </summary>
    private static readonly Dictionary<Transform, Shield> Shields = new Dictionary<Transform, Shield>();

    private sealed partial class CalderaShape
    {
        internal readonly uint Seed;
        internal readonly CalderaTail Tail;
        internal readonly float Lava;
        internal readonly float LakeFront;
        internal readonly float NextX;
        internal readonly bool Footing;
        internal readonly Vector3 ToNadir;

        /// <summary>
        /// Caches columns by exact float x. Values from Columns(), which are CalderaLipX0 plus
        /// multiples of 2, land on the same keys every time they are reused.
        /// </summary>
        private readonly Dictionary<float, CalderaColumn> _columns = new Dictionary<float, CalderaColumn>();

        /// <summary>
        /// The bool form maps true to the Ramp tail and false to the default tail, and passes a
        /// zero next offset.
        /// </summary>
        internal CalderaShape(uint seed, bool ramp, bool footing = false)
            : this(seed, ramp ? CalderaTail.Ramp : default(CalderaTail), Vector3.zero, footing)
        {
        }

        /// <summary>
        /// The lake lava height and lake front move with the next block's y and z. ToNadir is kept
        /// only for the Nadir tail and is zero for every other tail.
        /// </summary>
        internal CalderaShape(uint seed, CalderaTail tail, Vector3 next, bool footing = false)
        {
            Seed = seed;
            Tail = tail;
            Footing = footing;
            Lava = CalderaLakeLava + next.y;
            LakeFront = CalderaLakeFront + next.z;
            NextX = next.x;
            ToNadir = tail == CalderaTail.Nadir ? next : Vector3.zero;
        }

        internal bool Ramp => Tail == CalderaTail.Ramp;

        internal bool Apron => Tail == CalderaTail.Apron;

        internal bool Nadir => Tail == CalderaTail.Nadir;

        internal float Join(float x, out float zFront, out float yFront, out float zEnd, out float yEnd)
        {
            // When the tail is not Nadir there is no join, so all outputs and the result are zero.
            if (!Nadir)
            {
                zFront = yFront = zEnd = yEnd = 0f;
                return 0f;
            }
            return IslandJoinLip(ToNadir, x, out zFront, out yFront, out zEnd, out yEnd);
        }

        /// <summary>
        /// Ramp is checked before Apron, and both are checked before Footing. A footing flag has an
        /// effect only on the plain tail.
        /// </summary>
        internal int[] Rows
        {
            get
            {
                if (Ramp)
                {
                    return CalderaRampRows;
                }
                if (Apron)
                {
                    return CalderaApronRows;
                }
                return Footing ? CalderaFootingRows : CalderaRows;
            }
        }

        internal float ApronTop => Lava + 12f;

        /// <summary>
        /// reach is blended by the RampLane weight, from 4 at weight 0 to 12 at weight 1. The apron
        /// end therefore sits 40 units past the lake front, give or take reach times the wave.
        /// </summary>
        internal float ApronEnd(float x)
        {
            float wave = GloomReliefFine * Signed(x / 37f, 3.1f, CalderaApronEndSalt) + 0.3f * Signed(x / 13f, 5.3f, CalderaApronSalt);
            float reach = Mathf.Lerp(4f, 12f, RampLane(x));
            return LakeFront + 40f + reach * wave;
        }

        /// <summary>
        /// behind is the distance past the foot and is never negative. The top falls 0.03 per unit,
        /// so 100 units behind sits 3 lower. Talus and gully-fan heaps fade out over widths that
        /// grow with their own noise value.
        /// </summary>
        internal float ApronHeight(float x, float z, float foot)
        {
            float behind = Mathf.Max(0f, z - foot);
            float talus = FinalAscentSummitScree.Noise(x / 17f, 0.9f, Seed ^ CalderaTalusSalt);
            float fan = GullyFan(x);
            float heap = 3.5f * talus * talus * (1f - FinalAscentExitLip.Smooth(behind / (9f * (0.6f + 0.6f * talus))))
                + 5f * fan * (1f - FinalAscentExitLip.Smooth(behind / (12f * (1f + 0.6f * fan))));
            float surface = FinalAscentExitLip.Plate(x, z, Seed ^ CalderaApronSalt, 18f, 14f, 1f, 0.08f, 0.1f) + 0.6f * Grain(x, z, 38571u);
            return ApronTop - 0.03f * behind + heap + surface;
        }

        /// <summary>
        /// Each column is built lazily on first request and then reused for every later height
        /// query at that x.
        /// </summary>
        internal CalderaColumn Column(float x)
        {
            if (!_columns.TryGetValue(x, out CalderaColumn column))
            {
                column = new CalderaColumn(this, x);
                _columns[x] = column;
            }
            return column;
        }

        internal float[] Columns()
        {
            // Produces CalderaColumns x positions 2 units apart, starting at CalderaLipX0.
            float[] xs = new float[CalderaColumns];
            for (int i = 0; i < xs.Length; i++)
            {
                xs[i] = CalderaLipX0 + i * 2f;
            }
            return xs;
        }

        internal float Height(float x, float z)
        {
            return Column(x).At(z);
        }

        internal bool OnDeck(float x, float z)
        {
            // A point counts as on the deck when its z is beyond the third entry of the column's
            // Bound.
            return z > Column(x).Bound[2];
        }

        internal float Signed(float x, float z, uint salt)
        {
            // XORing the salt with Seed makes the same salt produce different noise for different
            // seeds.
            return FinalAscentExitLip.Signed(x, z, Seed ^ salt);
        }

        internal float Grain(float x, float z, uint salt)
        {
            // Samples the noise at one fifth of the coordinates and scales it by 0.6, giving a
            // fine grain with a small amplitude.
            return 0.6f * Signed(x / 5f, z / 5f, salt);
        }

        internal static float Calm(float x)
        {
            // The input is 0 at |x| = 12 and 1 at |x| = 18. It damps the waves near the centre
            // line.
            return FinalAscentExitLip.Smooth((Mathf.Abs(x) - 12f) / 6f);
        }

        internal float Corridor(float x, float z, float bank = 0f)
        {
            float ax = Mathf.Abs(x);
            // The corridor contributes nothing at |x| of 60 or more, or at z of 1838 or more.
            if (ax >= 60f || z >= 1838f)
            {
                return 0f;
            }
            // The side bit differs between negative and positive x, so the left and right banks
            // wander independently.
            uint salt = Seed ^ CalderaCorridorSalt ^ (x < 0f ? 1u : 2u);
            // Past CalderaBridgeEnd the half-width grows by 0.6 per unit of z.
            float half = 9f + 9f * FinalAscentSummitScree.Noise(z / 8f, 4.1f, salt)
                + GloomRelief * FinalAscentSummitScree.Noise(z / GloomNoseRun, 1.3f, salt ^ 16u)
                + 0.6f * Mathf.Max(0f, z - CalderaBridgeEnd);
            bank = Mathf.Max(bank, 5f + 7f * FinalAscentSummitScree.Noise(z / 6f, 2.2f, salt ^ 32u));
            // The result is the product of a fade across the bank edge and a fade over 10 units
            // around CalderaRampTo.
            return (1f - FinalAscentExitLip.Smooth((ax - half) / bank)) * (1f - FinalAscentExitLip.Smooth((z - CalderaRampTo) / 10f));
        }

        internal float Width(float x)
        {
            float wide = 18f + 9f * FinalAscentExitLip.Smooth(FinalAscentSummitScree.Noise(x / 46f, 0.3f, Seed ^ CalderaWidthSalt));
            // Within |x| of 24 the width stays at 14. It moves toward the noisy wide value, 18
            // plus 9 times a smoothed noise, over the next 20 units of |x|.
            return Mathf.Lerp(14f, wide, FinalAscentExitLip.Smooth((Mathf.Abs(x) - 24f) / 20f));
        }

        internal float Front(float x)
        {
            float wave = GloomMoundHigh * Signed(x / 41f, GloomReliefFine, CalderaFootSalt) + GloomGrain * Signed(x / 17f, 0.9f, CalderaFootFineSalt);
            // The wave is damped by Calm near the centre, and the result never exceeds
            // CalderaFrontCap.
            return Mathf.Min(CalderaFrontCap, CalderaRingFront(x) + 5f * wave * Calm(x));
        }

        internal float Crest(float x)
        {
            float wave = (5f * Signed(x / CalderaJoinLaneBlend, 1.9f, CalderaCrestSalt) + 1.6f * Signed(x / 7f, GloomBands, CalderaCrestFineSalt))
                * FinalAscentExitLip.Smooth((Mathf.Abs(x) - GloomLastEdge) / CalderaButtressWave);
            // The crest is floored at 829 and then pulled toward 788 by the Horn weight.
            return Mathf.Lerp(Mathf.Max(CalderaLipDeck + CalderaRim(x) + wave, 829f), 788f, Horn(x));
        }

        internal float Horn(float x)
        {
            return FinalAscentExitLip.Smooth((Mathf.Abs(x) - CalderaHornFrom) / CalderaEdgeAhead);
        }

        /// <summary>
        /// Near the ramp lane only a small 3x copy of the coarse wave applies. Away from the lane
        /// the full 18 and 8 waves shape the end.
        /// </summary>
        internal float RampEnd(float x)
        {
            float wave = 18f * Signed(x / 64f, 4.4f, CalderaRampEndSalt) + 8f * Signed(x / 23f, 1.7f, CalderaRampEndFineSalt);
            return CalderaRampEnd + Mathf.Lerp(3f * Signed(x / 64f, 4.4f, CalderaRampEndSalt), wave, RampLane(x));
        }

        internal static float RampLane(float x)
        {
            // The lane centre is the tunnel fire's x plus the exit shift's x, which is -1.46 + 0.
            // The weight begins to rise 18 units from that centre.
            return FinalAscentExitLip.Smooth((Mathf.Abs(x - (CalderaTunnelFire + CalderaExitShift).x) - 18f) / GloomNoseReach);
        }

        internal float RampLaneAt(float x, float z)
        {
            // The centre wanders up to 9 units with z, and the half-width varies between 16 and 16
            // plus 8 times the noise.
            float centre = (CalderaTunnelFire + CalderaExitShift).x + 9f * Signed(z / CalderaCliffDeepest, 6.1f, CalderaLaneSalt);
            float half = 16f + 8f * FinalAscentSummitScree.Noise(z / 45f, CalderaLedgeVar, Seed ^ CalderaLaneWidthSalt);
            return FinalAscentExitLip.Smooth((Mathf.Abs(x - centre) - half) / GloomNoseReach);
        }

        internal float Rough(float x, float z)
        {
            // The swell is terraced twice at step 1, then the mid-scale detail and the grain are
            // added on top.
            return 2.2f * FinalAscentExitLip.Terrace(FinalAscentExitLip.Terrace(Swell(x, z) / 2.2f, 1f), 1f) + FineMid(x, z) + Grain(x, z, 38573u);
        }

        private float Swell(float x, float z)
        {
            // Two octaves of noise, with amplitudes 5 and 2.
            return 5f * Signed(x / 37f, z / 29f, CalderaSwellSalt) + 2f * Signed(x / 17f, z / 13f, 24080u);
        }

        internal float Coarse(float x, float z)
        {
            // The same swell as Rough, terraced once with the 0.5 setting and without the finer
            // terms added.
            return 2.2f * FinalAscentExitLip.Terrace(Swell(x, z) / 2.2f, 0.5f);
        }

        internal float FineMid(float x, float z)
        {
            float knolls = FinalAscentExitLip.Knolls(x, z, Seed ^ CalderaKnollSalt, 14f, -0.35f, CalderaKnollHigh, 0.75f);
            float ridge = FinalAscentExitLip.Ridged(x / 13f, z / 29f, Seed ^ CalderaTopRidgeSalt);
            float plate = FinalAscentExitLip.Plate(x, z, Seed ^ CalderaTopPlateSalt, 15f, CalderaPlateX, 1.5f, 0.1f, 0.06f);
            return knolls + 2f * ridge * ridge * ridge + plate;
        }

        internal float Wild(float x, float z)
        {
            // Wild relief is zero wherever the corridor or horn weight reaches 1. In between, each
            // weight scales it down.
            return (1f - Corridor(x, z)) * (1f - Horn(x)) * WildBare(x, z);
        }
    }
}
