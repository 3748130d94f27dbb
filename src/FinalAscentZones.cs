/*
 * Aligns the level's atmosphere boxes with their objects and keeps two per-frame adjustments fed.
 * Realign runs FitKilnShafts first, which clones or reuses a shaft zone and a dome zone under each
 * Kiln zone and fills ShaftPairs and Domes. It then moves every SpecialDayZone, PlayerMoveZone,
 * name-resolved WaterZone and WindChillZone box onto its transform and rebuilds the manager's zone
 * list. Two patches on SpecialDayManager.Update read those two lists each frame: a prefix switches
 * domes and a postfix trims shaft and dome lights. RepunchCutouts reorders the fog cutout chain
 * and sets PeakZone, PeakTrigger and PeakFloor, which the FogCutoutHandler.Update prefix uses to
 * hold the chain at the summit cutout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BepInEx;

namespace TrueFinalAscent;

/// <summary>
/// Brings the level's atmosphere zones into line with where the builder placed their objects: special-day zones,
/// movement, water and wind zones, the Kiln's shaft and dome ambience, and the fog cutout chain.
/// </summary>
internal static class FinalAscentZones
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// The Kiln zone name is matched exactly. The shaft and dome names are looked up as children
    /// with Transform.Find, so a renamed copy is not found and a fresh one is cloned on the next
    /// call.
    /// </summary>
    internal const string KilnZoneName = "SpecialDay Volcano";
    internal const string KilnShaftName = "SpecialDay Volcano Shaft";
    internal const string KilnDomeName = "SpecialDay Volcano Dome";

    /// <summary>
    /// Horizontal padding around the shifted summit entry for the dome footprint, and the upper end
    /// of the seam walk in SeamWorst.
    /// </summary>
    private const float DomeReach = 60f;
    private const float DomeHeadroom = 100f; // Dome top = the Kiln summit height + 100 m.
    private const float ShaftX = 3.1f, ShaftZ = 2051f; // The shaft's centre in Kiln zone space.
    /// <summary>
    /// The shaft box is 2 × 70 = 140 m across in both x and z.
    /// </summary>
    private const float ShaftHalfWidth = 70f;
    /// <summary>
    /// Used as blendSize for both the shaft and the dome, so their outer boxes are 20 m larger on
    /// each axis. SeamWorst also uses it as the shaft's fade distance.
    /// </summary>
    private const float ShaftBlend = 20f;
    private const float ShaftBottom = 1019.6f; // The shaft's floor in Kiln zone space.
    private const float KilnZoneTop = 1019.6f; // The Kiln zone's own top in Kiln zone space.

    /// The point past which the last biome's summit cutout is triggered, and the height the summit is measured from.
    internal static Vector3 PeakTrigger;
    /// <summary>
    /// Set in ChainCutouts as the summit entry height plus the peak offset. The summit cutout is
    /// released once the player reaches PeakFloor - PeakLead.
    /// </summary>
    internal static float PeakFloor;
    internal const float PeakLead = 18.75f;

    internal static SpecialDayZone Summit;
    internal static Transform SummitCap;

    /// <summary>
    /// Fits the Kiln shafts and domes, then moves every zone's bounds onto its transform and renews the
    /// SpecialDayManager's zone list.
    /// </summary>
    internal static void Realign()
    {
        // Runs first so that the shaft and dome copies it creates are already in the scene. The
        // search below then realigns them and puts them into the manager's list.
        FitKilnShafts();
        // Inactive zones are included, so switched-off domes and shafts are still realigned and
        // listed.
        var all = UnityEngine.Object.FindObjectsByType<SpecialDayZone>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        if (all.Length == 0)
        {
            Plugin.Log.LogInfo($"{Tag} No SpecialDayZone in the scene.");
            return;
        }

        var off = new List<string>();
        int seen = 0;
        foreach (var zone in all)
        {
            if (zone == null) continue;
            FinalAscentSolo.ClipCalderaAtKiln(zone);
            Vector3 was = zone.bounds.center;
            Vector3 now = zone.transform.position;
            float moved = Vector3.Distance(was, now);
            // The outer box is the inner box grown by blendSize on each axis. For example, a size
            // of (100, 50, 100) with a blend of 20 gives an outer size of (120, 70, 120).
            zone.bounds.center = now;
            zone.outerBounds.center = now;
            zone.outerBounds.size = zone.bounds.size + Vector3.one * zone.blendSize;
            seen++;

            // Only local zones that moved more than 1 m are reported. Global zones are moved but
            // never listed as off.
            if (moved > 1f && !zone.globalZone)
            {
                off.Add($"{Where(zone.transform)}: was {Fmt(was)}, is {Fmt(now)} " +
                        $"(offset {moved:F0}m, size {Fmt(zone.bounds.size)}, " +
                        $"Blend {zone.blendSize:F0})");
            }
        }

        // Movement zones keep their box in zoneBounds, wind zones in windZoneBounds.
        int movesSeen = 0, moved2 = 0;
        foreach (var move in UnityEngine.Object.FindObjectsByType<PlayerMoveZone>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (move == null) continue;
            // Counted as off when the stored centre was more than 1 m from the transform. The
            // centre is reset either way.
            if (Vector3.Distance(move.zoneBounds.center, move.transform.position) > 1f) moved2++;
            move.zoneBounds.center = move.transform.position;
            movesSeen++;
        }

        // WaterZone is looked up by name; its box is in zoneBounds too.
        var waterFit = RealignByName("WaterZone", "zoneBounds");
        // FitAll runs after the name-based centre move. Its own work is not counted in the totals.
        FinalAscentWaterFit.FitAll();
        // Water zone counts are folded into the movement and wind totals for the summary line.
        movesSeen += waterFit.Seen; moved2 += waterFit.Moved;

        foreach (var wind in UnityEngine.Object.FindObjectsByType<WindChillZone>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (wind == null) continue;
            if (Vector3.Distance(wind.windZoneBounds.center, wind.transform.position) > 1f) moved2++;
            wind.windZoneBounds.center = wind.transform.position;
            movesSeen++;
        }

        Plugin.Log.LogInfo($"{Tag} Atmosphere zones realigned: {seen} zones, " +
                   $"{off.Count} of them off. Plus {movesSeen} movement, water " +
                   $"and wind zones ({moved2} off).");
        foreach (var line in off) Plugin.Log.LogInfo($"{Tag}   {line}");
        // When nothing was off, every zone's position is logged instead, so the log always shows
        // where the zones stand.
        if (off.Count == 0)
        {
            foreach (var zone in all)
            {
                if (zone != null)
                    Plugin.Log.LogInfo($"{Tag}   {Where(zone.transform)} at {Fmt(zone.transform.position)}" +
                               (zone.globalZone ? " (global)" : ""));
            }
        }

        // The manager's zone list is rebuilt from the live zones, sorted by hierarchy path, with dead entries dropped.
        var mgr = SpecialDayManager.instance;
        if (mgr != null)
        {
            // Null entries of the old list count as dead. Zones found in the scene but absent from
            // the old list count as appended.
            mgr.zones = Renewed(mgr.zones, all, out int dead, out int appended);
            Plugin.Log.LogInfo($"{Tag} SpecialDayManager zone list sorted by hierarchy path: {mgr.zones.Length} live, " +
                       $"{dead} dead dropped, {appended} not in the start list" +
                       (mgr.defaultZone == null ? " - WARNING, the default zone is dead too." : "."));
            // Runs on the freshly sorted list, because the Kiln/Caldera order it reports is the
            // order Renewed produced.
            CheckKilnLast(mgr.zones);
        }
        else Plugin.Log.LogWarning($"{Tag} No SpecialDayManager in the scene - nothing to renew.");
    }

    /// <summary>
    /// Gives every visible Kiln zone a shaft zone from the Kiln zone's top up to just below the summit entry, unless a
    /// Kiln summit zone already covers it, and a dome above that.
    /// </summary>
    private static void FitKilnShafts()
    {
        // Both lists are cleared on every call, so the Update patches never act on copies from an
        // earlier pass. When FinalAscent is inactive they stay empty and both patches return at
        // once.
        ShaftPairs.Clear();
        Domes.Clear();
        if (!FinalAscent.Active) return;

        var all = UnityEngine.Object.FindObjectsByType<SpecialDayZone>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        var summits = new List<Bounds>();
        foreach (var zone in all)
        {
            var parent = zone != null ? zone.transform.parent : null;
            // A summit zone is a local "SpecialDay Peak" directly under "Peak_Kiln Variant", with
            // both objects active themselves.
            if (parent != null && !zone.globalZone && zone.name == "SpecialDay Peak" && parent.name == "Peak_Kiln Variant"
                && zone.gameObject.activeSelf && parent.gameObject.activeSelf)
            {
                // The box is centred on the transform rather than on bounds.center, and grown by
                // blendSize, so it covers the zone's outer extent.
                summits.Add(new Bounds(zone.transform.position, zone.bounds.size + Vector3.one * zone.blendSize));
            }
        }

        // The shaft stops 10 m below the summit entry height.
        float shaftTop = FinalAscentChain.KilnSummitEntry.y - 10f;
        var shaftSize = new Vector3(ShaftHalfWidth * 2f, shaftTop - ShaftBottom, ShaftHalfWidth * 2f);
        // The offset from the Kiln zone's reference position to the shaft centre. Adding it to
        // each Kiln zone's position makes the shaft follow a moved Kiln root.
        Vector3 shaftOffset = new Vector3(ShaftX, (ShaftBottom + shaftTop) * 0.5f, ShaftZ) - KilnZoneAt;

        foreach (var zone in all)
        {
            if (zone == null || zone.globalZone || zone.name != KilnZoneName) continue;

            // Existing copies under a hidden root are switched off. They are not added to
            // ShaftPairs or Domes, so neither patch touches them.
            if (FinalAscentSolo.UnderHidden(zone.transform))
            {
                SwitchOff(zone.transform.Find(KilnShaftName));
                SwitchOff(zone.transform.Find(KilnDomeName));
                Plugin.Log.LogInfo($"{Tag} Kiln shaft ambience under '{Where(zone.transform)}' skipped: no Kiln on this root.");
                continue;
            }

            Vector3 center = zone.transform.position + shaftOffset;
            Vector3 size = shaftSize;
            float bottom = FinalAscentGrow.KilnZoneY(zone.transform, ShaftBottom);
            float top = FinalAscentGrow.KilnZoneY(zone.transform, shaftTop);
            // Only when both heights come back as numbers is the vertical span taken from them.
            // Otherwise the fixed span moved by the zone offset is kept.
            bool grown = !float.IsNaN(bottom) && !float.IsNaN(top);
            if (grown)
            {
                center.y = (bottom + top) * 0.5f;
                size.y = top - bottom;
            }

            var shaft = zone.transform.Find(KilnShaftName);
            Vector3 floor = center - new Vector3(0f, size.y * 0.5f, 0f);
            Vector3 roof = center + new Vector3(0f, size.y * 0.5f, 0f);
            // A grown shaft counts as covered only if both its floor and its roof centre lie
            // inside one summit box. Otherwise the shaft's centre alone is tested.
            bool covered = grown
                ? summits.Exists(box => box.Contains(floor) && box.Contains(roof))
                : summits.Exists(box => box.Contains(center));
            if (covered)
            {
                SwitchOff(shaft);
                SwitchOff(zone.transform.Find(KilnDomeName));
                Plugin.Log.LogInfo($"{Tag} Kiln shaft ambience under '{Where(zone.transform)}' not needed: the Kiln summit zone covers the shaft.");
                continue;
            }

            bool clone = shaft == null;
            if (clone)
            {
                // The copy is made from the whole Kiln zone object, children included, and is
                // parented under that Kiln zone.
                var copy = UnityEngine.Object.Instantiate(zone.gameObject, zone.transform);
                copy.name = KilnShaftName;
                shaft = copy.transform;
            }
            var shaftZone = shaft.GetComponent<SpecialDayZone>();
            // A light that lives outside the copy's own hierarchy is dropped. This keeps the
            // light-trim postfix from changing the Kiln's light through the copy; that postfix
            // also skips pairs sharing one light.
            if (shaftZone.specialLight != null && !shaftZone.specialLight.transform.IsChildOf(shaft))
                shaftZone.specialLight = null;
            // Realign later sets outerBounds from bounds.size + blendSize, which yields the same
            // values set here.
            shaft.position = center;
            shaftZone.blendSize = ShaftBlend;
            shaftZone.bounds.size = size;
            shaftZone.bounds.center = center;
            shaftZone.outerBounds.center = center;
            shaftZone.outerBounds.size = size + Vector3.one * ShaftBlend;
            // Reactivated in case an earlier pass switched it off as covered or hidden.
            if (!shaft.gameObject.activeSelf) shaft.gameObject.SetActive(true);
            // The shaft's light is trimmed by the Kiln zone's light. This pair is added before the
            // dome's pair, so the postfix trims the shaft first and then trims the dome by the
            // already trimmed shaft light.
            ShaftPairs.Add(new KeyValuePair<SpecialDayZone, SpecialDayZone>(zone, shaftZone));
            if (clone)
            {
                Plugin.Log.LogInfo($"{Tag} Kiln shaft ambience: '{KilnShaftName}' under '{Where(zone.transform)}', box y {center.y - size.y * 0.5f:F1}-" +
                                   $"{center.y + size.y * 0.5f:F1} around ({center.x:F1} / {center.z:F1}) +-{ShaftHalfWidth:F0}, blend {ShaftBlend:F0}{(grown ? ", grown Kiln" : "")}, " +
                                   $"light {(shaftZone.specialLight != null ? "own" : "none")}.");
            }
            // The dome's floor is the shaft's roof.
            FitKilnDome(zone, shaftZone, center.y + size.y * 0.5f, grown);
        }
    }

    private static readonly Vector3 KilnZoneAt = new Vector3(1.124f, 759.6f, 2036.231f);

    internal static int PeakZone = -1;

    private static readonly List<SpecialDayZone> Domes = new List<SpecialDayZone>();

    /// <summary>Pairs of a zone and the copy whose light is trimmed by that zone's light.</summary>
    private static readonly List<KeyValuePair<SpecialDayZone, SpecialDayZone>> ShaftPairs = new List<KeyValuePair<SpecialDayZone, SpecialDayZone>>();

    /// <summary>The dome box above the shaft, a copy of the shaft zone; it stays off until its Kiln is the running stage.</summary>
    private static void FitKilnDome(SpecialDayZone kiln, SpecialDayZone shaftZone, float floorY, bool grown)
    {
        // The summit entry height in this Kiln's space. The fallback shifts it by how far the Kiln
        // zone sits from its reference height; with the zone at y 759.6, kilnY equals the summit
        // entry y.
        float kilnY = grown ? FinalAscentGrow.KilnZoneY(kiln.transform, FinalAscentChain.KilnSummitEntry.y) : float.NaN;
        if (float.IsNaN(kilnY)) kilnY = kiln.transform.position.y + FinalAscentChain.KilnSummitEntry.y - KilnZoneAt.y;
        float top = kilnY + DomeHeadroom;
        Vector3 copy = FinalAscentChain.KilnSummitEntry + FinalAscentBuilder.KilnCampfireShift;
        // The fixed limits equal the shaft footprint: 3.1 ∓ 70 in x and 2051 ∓ 70 in z. Each limit
        // is widened to reach DomeReach around the shifted summit entry, then turned into an
        // offset from the Kiln zone position.
        Vector3 lo = new Vector3(Mathf.Min(-66.9f, copy.x - DomeReach), 0f, Mathf.Min(1981f, copy.z - DomeReach))
                     - new Vector3(KilnZoneAt.x, 0f, KilnZoneAt.z);
        Vector3 hi = new Vector3(Mathf.Max(73.1f, copy.x + DomeReach), 0f, Mathf.Max(2121f, copy.z + DomeReach))
                     - new Vector3(KilnZoneAt.x, 0f, KilnZoneAt.z);
        Vector3 center = kiln.transform.position;
        var at = new Vector3(center.x + (lo.x + hi.x) * 0.5f, (floorY + top) * 0.5f, center.z + (lo.z + hi.z) * 0.5f);
        var size = new Vector3(hi.x - lo.x, top - floorY, hi.z - lo.z);
        // A dome under 10 m tall is switched off and never registered, so no switch or trim
        // applies to it.
        if (size.y < 10f)
        {
            SwitchOff(kiln.transform.Find(KilnDomeName));
            Plugin.Log.LogWarning($"{Tag} Kiln dome ambience under '{Where(kiln.transform)}' skipped: box height {size.y:F1}.");
            return;
        }

        var existing = kiln.transform.Find(KilnDomeName);
        bool clone = existing == null;
        if (clone)
        {
            // Cloned from the shaft zone so it carries the shaft's settings. It starts inactive
            // until KilnDomeSwitch turns it on.
            existing = UnityEngine.Object.Instantiate(shaftZone.gameObject, kiln.transform).transform;
            existing.name = KilnDomeName;
            existing.gameObject.SetActive(false);
        }
        var dome = existing.GetComponent<SpecialDayZone>();
        if (dome.specialLight != null && !dome.specialLight.transform.IsChildOf(existing))
            dome.specialLight = null;
        existing.position = at;
        dome.blendSize = ShaftBlend;
        dome.bounds.size = size;
        dome.bounds.center = at;
        dome.outerBounds.center = at;
        dome.outerBounds.size = size + Vector3.one * ShaftBlend;
        Domes.Add(dome);
        // The dome's light is trimmed by the shaft's light.
        ShaftPairs.Add(new KeyValuePair<SpecialDayZone, SpecialDayZone>(shaftZone, dome));
        if (clone)
        {
            Plugin.Log.LogInfo($"{Tag} Kiln dome ambience: '{KilnDomeName}' under '{Where((kiln.transform))}', box y {floorY:F1}-{top:F1} " +
                               $"(dome surface {kilnY:F1}), x {at.x - size.x * 0.5f:F1}..{at.x + size.x * 0.5f:F1}, " +
                               $"z {at.z - size.z * 0.5f:F1}..{at.z + size.z * 0.5f:F1}, blend {ShaftBlend:F0}{(grown ? ", grown Kiln" : "")}, " +
                               $"light {(dome.specialLight != null ? "own" : "none")}; on only while this Kiln is the running stage.");
        }
    }

    /// <summary>
    /// Tolerates null and deactivates only objects that are active themselves.
    /// </summary>
    private static void SwitchOff(Transform part)
    {
        if (part != null && part.gameObject.activeSelf) part.gameObject.SetActive(false);
    }

    /// <summary>What is left of the copy's light once the other zone's light is taken off, channel by channel, never below zero.</summary>
    internal static Color ShaftLightRest(Color shaft, Color kiln)
    {
        // Subtracts per channel and floors each channel at zero, keeping the copy's alpha. For
        // example, (3, 0.857, 0) minus (1.2, 0.343, 0) leaves (1.8, 0.514, 0).
        return new Color(Mathf.Max(0f, shaft.r - kiln.r), Mathf.Max(0f, shaft.g - kiln.g), Mathf.Max(0f, shaft.b - kiln.b), shaft.a);
    }

    /// <summary>
    /// Runs the seam model and the light arithmetic, returning one line per check prefixed "ok   "
    /// or "FAIL ". Two cases have the shaft floor equal to the zone top and expect full sky with
    /// fog at 250. One case has a 15 m gap and expects the sky to dip below 0.9. The last checks
    /// that a trimmed copy plus its partner adds back to one full light.
    /// </summary>
    internal static List<string> KilnSeamSelfTest()
    {
        var results = new List<string>();
        foreach (float top in new[] { 1019.6f, 1769.6f })
        {
            SeamWorst(top, top, out float sky, out float fog, out float at);
            bool ok = sky >= 0.99999f && Mathf.Abs(fog - 250f) < 0.001f;
            results.Add((ok ? "ok   " : "FAIL ") + "Kiln zone seam: shaft copy full from the Kiln zone's top " +
                        string.Format(CultureInfo.InvariantCulture, "{0:0.0} -> worst sky blend {1:0.###}, fog {2:0.#} at y {3:0.0}", top, sky, fog, at));
        }

        // With the floor 15 m above the top, the two fades cross 12.5 m above the top. There 1 -
        // 2·12.5/100 = 1 - 2·2.5/20 = 0.75, which is below 0.9.
        SeamWorst(1019.6f, 1034.6f, out float gapSky, out _, out float gapAt);
        results.Add((gapSky < 0.9f ? "ok   " : "FAIL ") + "Kiln zone seam: replica sees the old 15 m gap " +
                    string.Format(CultureInfo.InvariantCulture, "-> sky blend {0:0.###} at y {1:0.0}", gapSky, gapAt));

        var full = new Color(3f, 0.857f, 0f, 1f);
        // Full minus full leaves black, plus full gives full. With 40 %, 3 × 0.6 + 3 × 0.4 = 3 in
        // red, so both cases stay at one full light.
        Color both = ShaftLightRest(full, full) + full;
        Color partial = ShaftLightRest(full, full * 0.4f) + full * 0.4f;
        bool oneLight = Mathf.Abs(both.r - 3f) < 0.0001f && Mathf.Abs(both.g - 0.857f) < 0.0001f
                        && Mathf.Abs(partial.r - 3f) < 0.0001f && ShaftLightRest(full, Color.black) == full;
        results.Add((oneLight ? "ok   " : "FAIL ") + "Kiln zone seam: both special lights together stay at one full light " +
                    string.Format(CultureInfo.InvariantCulture, "-> ({0:0.###}, {1:0.###}) full, ({2:0.###}, {3:0.###}) at 40 %", both.r, both.g, partial.r, partial.g));
        return results;
    }

    /// <summary>Walks up through the seam between the Kiln zone's top and the shaft's floor and reports the weakest sky blend and its fog.</summary>
    private static void SeamWorst(float top, float floor, out float sky, out float fog, out float at)
    {
        // Starts above any possible blend, so the first sample always becomes the worst so far.
        sky = float.MaxValue;
        fog = 850f;
        at = top;
        // Samples every 0.5 m from 20 m below the top to 60 m above it.
        for (float y = top - ShaftBlend; y <= top + DomeReach; y += 0.5f)
        {
            float fogHere = 850f;
            float previous = 0f;
            float blend = 0f;
            for (int pass = 0; pass < 2; pass++)
            {
                float weight;
                if (pass == 0)
                {
                    // Pass 0 models the Kiln zone. Its weight falls from 1 at the top to 0 at 50 m
                    // above, and it is skipped beyond that, leaving previous at 0.
                    if (y > top + 50f) continue;
                    weight = Mathf.Clamp01(1f - 2f * Mathf.Max(0f, y - top) / DomeHeadroom);
                }
                else
                {
                    // Pass 1 models the shaft copy. Its weight is 1 from its floor upward and
                    // falls to 0 at 10 m below the floor, where it is skipped.
                    if (y < floor - 10f) continue;
                    weight = Mathf.Clamp01(1f - 2f * Mathf.Max(0f, floor - y) / ShaftBlend);
                }
                // The sky blend is the stronger of the two weights. Fog moves from 850 toward 250
                // by each weight and is scaled by the combined blend.
                float combined = Mathf.Max(previous, weight);
                blend = combined;
                fogHere = Mathf.Lerp(850f, Mathf.Lerp(fogHere, 250f, weight), combined);
                previous = weight;
            }
            if (blend < sky)
            {
                sky = blend;
                fog = fogHere;
                at = y;
            }
        }
    }

    /// <summary>The live zones, local ones before global ones, each group in hierarchy order.</summary>
    private static SpecialDayZone[] Renewed(SpecialDayZone[] known, SpecialDayZone[] all, out int dead, out int added)
    {
        dead = 0;
        added = 0;
        var knownSet = new HashSet<SpecialDayZone>();
        if (known != null)
        {
            foreach (var zone in known)
            {
                if (zone == null) dead++;
                else knownSet.Add(zone);
            }
        }

        var taken = new HashSet<SpecialDayZone>();
        var keyed = new List<KeyValuePair<string, SpecialDayZone>>(all.Length);
        foreach (var zone in all)
        {
            // A zone listed twice in the scene result is kept once. Nulls are skipped without
            // counting.
            if (zone == null || !taken.Add(zone)) continue;
            if (!knownSet.Contains(zone)) added++;
            // The "0|" and "1|" prefixes put local zones before global ones under the ordinal
            // sort.
            keyed.Add(new KeyValuePair<string, SpecialDayZone>((zone.globalZone ? "1|" : "0|") + HierarchyKey(zone.transform), zone));
        }
        // Ordinal comparison keeps the order independent of culture.
        keyed.Sort((x, y) => string.CompareOrdinal(x.Key, y.Key));

        var result = new SpecialDayZone[keyed.Count];
        for (int i = 0; i < keyed.Count; i++) result[i] = keyed[i].Value;
        return result;
    }

    /// <summary>Logs where each Kiln zone stands against the caldera zone under the same root.</summary>
    private static void CheckKilnLast(SpecialDayZone[] list)
    {
        for (int caldera = 0; caldera < list.Length; caldera++)
        {
            // Each Kiln zone is compared only with a Caldera zone of that exact name that shares
            // its parent.
            if (list[caldera] == null || list[caldera].name != "SpecialDay Caldera (1)") continue;
            var root = list[caldera].transform.parent;
            for (int kiln = 0; kiln < list.Length; kiln++)
            {
                if (list[kiln] == null || list[kiln].name != KilnZoneName || list[kiln].transform.parent != root) continue;
                string where = root != null ? Where(root) : "-";
                if (kiln > caldera)
                    Plugin.Log.LogInfo($"{Tag}   Kiln zone #{kiln} after Caldera zone #{caldera} under '{where}'.");
                else
                    Plugin.Log.LogWarning($"{Tag}   Kiln zone #{kiln} BEFORE Caldera zone #{caldera} under '{where}' - the Kiln mouth turns peach.");
            }
        }
    }

    private static string HierarchyKey(Transform of)
    {
        var parts = new List<string>();
        for (var t = of; t != null; t = t.parent)
            parts.Add(t.name + "#" + t.GetSiblingIndex().ToString("D4", CultureInfo.InvariantCulture));
        parts.Reverse();
        return string.Join("/", parts);
    }

    internal static void RepunchCutouts()
    {
        var handler = UnityEngine.Object.FindFirstObjectByType<FogCutoutHandler>();
        if (handler == null)
        {
            Plugin.Log.LogInfo($"{Tag} No fog cutout chain in the scene.");
            return;
        }
        // The chain is reordered only in chain builds. The index is reset in every case so the
        // handler starts again from the first cutout.
        if (FinalAscentBuilder.ChainBuild && handler.cutoutZones != null) ChainCutouts(handler);

        int count = handler.cutoutZones != null ? handler.cutoutZones.Length : 0;
        handler.index = 0;
        handler.setFogCutoutZone(0);
        Plugin.Log.LogInfo($"{Tag} Fog cutout chain re-punched: index set to 0 of {count}, " +
                           "vanilla's Update catches up with the shifted zones.");
    }

    /// <summary>Orders the active cutouts by z with the Peak ones last, and remembers where the summit cutout takes over.</summary>
    private static void ChainCutouts(FogCutoutHandler handler)
    {
        var zones = new List<FogCutoutZone>();
        foreach (var zone in handler.cutoutZones)
        {
            // Inactive cutouts are dropped from the handler's array, not just moved.
            if (zone != null && zone.gameObject.activeSelf) zones.Add(zone);
        }
        // Non-Peak cutouts come first, sorted by z. Peak cutouts follow, also sorted by z among
        // themselves.
        zones.Sort((x, y) =>
        {
            bool xPeak = x.name.StartsWith("Peak");
            bool yPeak = y.name.StartsWith("Peak");
            if (xPeak == yPeak) return x.transform.position.z.CompareTo(y.transform.position.z);
            return xPeak ? 1 : -1;
        });
        handler.cutoutZones = zones.ToArray();

        // Reset on every call, so the summit hold stays off unless all the conditions below hold.
        PeakZone = -1;
        ChainKind last = FinalAscentChain.Last;
        int firstPeak = zones.FindIndex(zone => zone.name.StartsWith("Peak"));
        // Requires at least one non-Peak cutout before the first Peak one, a last stage other than
        // Kiln or Citadel, and at least one chain instance.
        if (firstPeak > 0 && last != ChainKind.Kiln && last != ChainKind.Citadel && FinalAscentChain.Instances.Count > 0)
        {
            PeakZone = firstPeak;
            // The trigger lies 2 m past the last instance's exit in z. For a Nadir stage it is
            // shifted by the walk from the camp to the walk end.
            PeakTrigger = FinalAscentChain.ExitAt(FinalAscentChain.Instances.Count - 1) + new Vector3(0f, 0f, 2f);
            if (last == ChainKind.Nadir) PeakTrigger += FinalAscentChain.NadirWalkEnd - FinalAscentChain.NadirCamp;
            PeakFloor = FinalAscentChain.KilnSummitEntry.y + FinalAscentChain.PeakOffset.y;
        }

        var lines = new List<string>();
        foreach (var zone in zones)
        {
            lines.Add($"{zone.name} z={zone.transform.position.z:F0} y={zone.transform.position.y:F0} " +
                      $"min={zone.min:F0} max={zone.max:F0} Schwelle={zone.transitionPoint:F0}");
        }
        Plugin.Log.LogInfo($"{Tag} Builder: fog cutout chain " + string.Join("; ", lines) +
                           (PeakZone > 0 ? $"; summit from height {PeakFloor - PeakLead:F0} on the last biome." : "."));
    }

    /// <summary>Moves a Bounds field of a type known only by name onto each instance's transform.</summary>
    private static Realigned RealignByName(string typeName, string fieldName)
    {
        Type type = AccessTools.TypeByName(typeName);
        FieldInfo field = type != null ? AccessTools.Field(type, fieldName) : null;
        // The field must exist and be a Bounds. Otherwise nothing is touched and zero counts are
        // returned.
        if (field == null || field.FieldType != typeof(Bounds))
        {
            Plugin.Log.LogInfo($"{Tag} {typeName}.{fieldName} does not exist (any more).");
            return new Realigned(0, 0);
        }

        int seen = 0, moved = 0;
        foreach (var obj in UnityEngine.Object.FindObjectsByType(type, FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (!(obj is Component component)) continue;
            // Bounds is a struct, so the value is read, changed and written back with SetValue.
            // Changing it in place would not reach the object.
            var box = (Bounds)field.GetValue(component);
            if (Vector3.Distance(box.center, component.transform.position) > 1f) moved++;
            box.center = component.transform.position;
            field.SetValue(component, box);
            seen++;
        }
        return new Realigned(seen, moved);
    }

    private static string Where(Transform of)
    {
        string path = of.name;
        // Builds the full slash-separated path from the root down to this transform.
        for (var t = of.parent; t != null; t = t.parent) path = t.name + "/" + path;
        return path;
    }

    /// <summary>
    /// Rounds each axis to whole metres for the log.
    /// </summary>
    private static string Fmt(Vector3 v) => $"({v.x:F0} / {v.y:F0} / {v.z:F0})";

    [HarmonyPatch(typeof(SpecialDayManager), "Update")]
    internal static class KilnDomeSwitch
    {
        /// <summary>
        /// Set by the first exception, after which the prefix does nothing for the rest of the
        /// session.
        /// </summary>
        private static bool _broken;

        /// <summary>Turns each dome on only while its Kiln is the running stage.</summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix()
        {
            // Runs at very high priority before the manager's Update, so each dome's active state
            // is settled before that frame's update.
            if (_broken || Domes.Count == 0) return;
            try
            {
                var run = FinalAscent.Active && FinalAscentPlace.InRun() ? FinalAscentSegments.CurrentStage : null;
                // Only a running Kiln stage with a live root owns domes. Any other stage, or no
                // run, turns every dome off.
                var owner = run is { Kind: ChainKind.Kiln } && run.Root != null ? run.Root.transform : null;
                foreach (var z in Domes)
                {
                    if (z == null) continue;
                    bool on = owner != null && z.transform.IsChildOf(owner);
                    // Only a change of state is applied and logged, so nothing is logged on steady
                    // frames.
                    if (z.gameObject.activeSelf != on)
                    {
                        z.gameObject.SetActive(on);
                        Plugin.Log.LogInfo($"{Tag} Kiln dome ambience under '{Where(z.transform.parent)}' {(on ? "on: its Kiln is the running stage." : "off: running stage is " + (run != null ? run.Type.ToString() : "none") + ".")}");
                    }
                }
            }
            catch (System.Exception e) { _broken = true; Plugin.Log.LogError($"{Tag} Kiln dome switch failed and is off for this session: {e}"); }
        }
    }

    [HarmonyPatch(typeof(SpecialDayManager), "Update")]
    internal static class KilnShaftLight
    {
        private static bool _broken;

        /// <summary>After the manager has set the lights, takes the paired zone's light off each copy's light, so the two together stay at one full light.</summary>
        private static void Postfix()
        {
            // Like the dome switch, it disables itself for the session after its first exception.
            if (_broken || ShaftPairs.Count == 0 || !FinalAscent.Active) return;
            try
            {
                foreach (var p in ShaftPairs)
                {
                    var kiln = p.Key != null ? p.Key.specialLight : null;
                    var shaft = p.Value != null ? p.Value.specialLight : null;
                    // A pair is skipped when either light is missing, both are the same light, or
                    // either is disabled.
                    if (kiln == null || shaft == null || kiln == shaft || !kiln.enabled || !shaft.enabled) continue;
                    shaft.color = ShaftLightRest(shaft.color, kiln.color);
                }
            }
            catch (System.Exception e) { _broken = true; Plugin.Log.LogError($"{Tag} Kiln shaft light trim failed and is off for this session: {e}"); }
        }
    }

    /// <summary>Holds the cutout chain at the summit cutout until the player is high enough on the last stage or past the trigger point.</summary>
    [HarmonyPatch(typeof(FogCutoutHandler), "Update")]
    internal static class ChainPeakCutout
    {
        /// <summary>
        /// Returns true to let the handler run normally unless the chain is parked exactly on the
        /// summit cutout. While parked, it returns false and the handler's own Update is skipped
        /// every frame.
        /// </summary>
        private static bool Prefix(FogCutoutHandler __instance)
        {
            // The length check keeps the index inside the cutout array after the chain has been
            // reordered.
            if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild || PeakZone <= 0 || __instance.index != PeakZone || __instance.cutoutZones == null || PeakZone >= __instance.cutoutZones.Length) return true;
            var c = Character.localCharacter;
            // Released when the player is on the last stage and at least PeakLead below PeakFloor,
            // or when the player is past the trigger in z.
            if (c != null && ((FinalAscentSegments.CurrentStage == FinalAscentSegments.LastStage && c.Center.y >= PeakFloor - PeakLead) || c.Center.z > PeakTrigger.z))
            {
                // Applies the summit cutout and then moves the index on, so this prefix stops
                // matching on the next frame.
                __instance.setFogCutoutZone(__instance.index);
                __instance.index++;
            }
            return false;
        }
    }

    /// <summary>
    /// Counts returned by RealignByName: how many boxes were visited and how many were more than 1
    /// m off.
    /// </summary>
    private readonly struct Realigned
    {
        internal Realigned(int seen, int moved)
        {
            Seen = seen;
            Moved = moved;
        }

        internal int Seen { get; }
        internal int Moved { get; }
    }
}
