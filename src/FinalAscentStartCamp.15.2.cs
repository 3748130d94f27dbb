/*
 * Builds the start plateau's pond pieces and the plateau's mod biome. For water, PondZone gives
 * each pond a WaterZone and a copied splash, PondRim and PondRimLayer scatter seeded cover in and
 * around it, and FoldPond and WaterLog append the results to the plateau's print under section
 * 'w'. For a mod biome, MeasureMod stores the mod's measure in the tail, and ModFeatures runs
 * ModAll, which folds the style, swaps the ground and places the landmark and ambience in a fixed
 * order, writing 'y' and 'm' entries to the same print. ModDress later compares the host's 'm'
 * section with this machine's and switches off the group's colliders when they differ. The static
 * _modNote and _modNotePlace pair carries the debug note from ModFeatures to ModNote.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TrueFinalAscent.Api;
using UnityEngine;
using UnityEngine.Audio;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace TrueFinalAscent;

    internal static partial class FinalAscentStartCamp
{
    // One mod biome on the start plateau: its pond zones and rim cover, its ground material, its
    // landmark with glow and sound, and its ambience, each folded into the plateau's print.

    private static void PondZone(Transform ground, WaterPlan plan, WaterPond p, WaterZone source,
        MeshRenderer plane)
    {
        // Worked example: Depth 2 gives dp 2.5, so the zone's centre sits 2.5 m below the pond's
        // level.
        float dp = p.Depth + 0.5f;
        // The zone reaches half a metre below the pond's depth and 4 m past its radius. Its movement
        // numbers come from the source zone, or from vanilla ones when the pool has none.

        p.ZoneAt = new Vector3(p.X, p.Level - dp, p.Z);
        // The object is parented without keeping its world position, then given its world position
        // explicitly on the next lines.
        GameObject zo = new("FA_StartPondZone") { layer = MapLayer };
        zo.transform.SetParent(ground, false);
        zo.transform.position = p.ZoneAt;
        WaterZone z = zo.AddComponent<WaterZone>();
        z.waterPlane = plane;
        z.waterDepth = dp;
        float rr = p.R + 4f;
        // The box is centred at Level - dp with half-height dp, so its top is the pond's level.
        // With R 6 and dp 2.5 it is 20 × 5 × 20 m.
        z.zoneBounds = new Bounds(p.ZoneAt, new Vector3(2f * rr, 2f * dp, 2f * rr));
        // Each of the following values takes the constant after the colon only when no source zone
        // was passed.
        bool fromSource = source != null;
        z.movementModifierShallow = fromSource ? source.movementModifierShallow : 0.5f;
        z.movementModifierDeep = fromSource ? source.movementModifierDeep : 0.5f;
        z.movementModifierJumping = fromSource ? source.movementModifierJumping : 0.3f;
        z.jumpMultiplier = fromSource ? source.jumpMultiplier : 0.5f;
        z.disableSprintJump = fromSource ? source.disableSprintJump : true;
        z.animModDeep = fromSource ? source.animModDeep : 0.4f;
        z.animModShallow = fromSource ? source.animModShallow : 0.75f;
        // The wade-in splash, copied from the source zone's own effect.
        z.waterVFX = PondSplash(source, zo.transform, new Vector3(p.X, p.Level + PondIceLift, p.Z));
        // Kept on the pond so FoldPond and FloodCheck can read the zone's values later.
        p.Zone = zo.GetComponent<WaterZone>();
        // ZoneLogged lives on the plan, so only the first pond zone of a plan writes this log
        // line.
        if (plan.ZoneLogged) return;
        plan.ZoneLogged = true;
        string srcNote = fromSource
            ? "values from '" + p.Def.ZoneFrom + "'"
            : "no '" + p.Def.ZoneFrom + "' in the pool, vanilla numbers";
        // The invariant culture keeps a dot as the decimal separator whatever the machine's locale
        // is.
        CultureInfo inv = CultureInfo.InvariantCulture;
        Plugin.Log.LogInfo("[FinalAscent] Start pond zone " + srcNote + ": " + z.movementModifierShallow.ToString("0.##", inv) + "/"
            + z.movementModifierDeep.ToString("0.##", inv) + ", jump " + z.movementModifierJumping.ToString("0.##", inv) + "/"
            + z.jumpMultiplier.ToString("0.##", inv) + ", " + (z.disableSprintJump ? "no sprint jump." : "sprint jump kept."));
    }

    // The source zone's wade particles: copied without meshes, not playing on awake, placed at the
    // pond's surface with the source's rotation and scale.

    private static ParticleSystem PondSplash(WaterZone source, Transform parent, Vector3 at)
    {
        // With no source, or a source without waterVFX, no copy is made and null is returned, so
        // the zone has no splash and FoldPond records 0 for it.
        ParticleSystem so = source != null ? source.waterVFX : null;
        GameObject vfx = so != null ? FinalAscentStartCopy.Make(so.gameObject, parent, "FA_StartPondSplash",
            StartKeep.Particles, false, false) : null;
        if (vfx == null) return null;
        // The copy is switched on before its mesh parts are stripped and its particle systems are
        // changed.
        vfx.SetActive(true);
        // DestroyImmediate removes the components at once rather than at the end of the frame, so
        // the budget count below already sees the copy without meshes.
        foreach (MeshRenderer mr in vfx.GetComponentsInChildren<MeshRenderer>(true))
            Object.DestroyImmediate(mr);
        foreach (MeshFilter mf in vfx.GetComponentsInChildren<MeshFilter>(true))
            Object.DestroyImmediate(mf);
        foreach (ParticleSystem ps in vfx.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = ps.main;
            // Every particle system in the copy, inactive ones included, is set so it does not
            // start by itself when its object becomes active.
            main.playOnAwake = false;
        }
        // The world scale of the source becomes the copy's local scale under the zone object.
        vfx.transform.SetPositionAndRotation(at, so.transform.rotation);
        vfx.transform.localScale = so.transform.lossyScale;
        FinalAscentStartBudget.Count("water", vfx, null);
        // This is the root's ParticleSystem only. It is null if the root lacks one, even when
        // child systems exist.
        return vfx.GetComponent<ParticleSystem>();
    }

    /// <summary>
    /// The rim layer's index is passed on so each layer draws its own hash stream from the same
    /// plot seed.
    /// </summary>
    private static void PondRim(PlateauPlot plot, WaterPond p)
    {
        StartLayer[] rim = p.Def.Rim;
        for (int i = 0; rim != null && i < rim.Length; i++)
        {
            StartLayer L = rim[i];
            // Layers that are null, have no names or want fewer than one piece are skipped
            // silently. Only a failed template lookup is logged.
            if (L == null || L.Names == null || L.Names.Length == 0 || L.Most < 1) continue;
            List<FinalAscentSummitScree.Look> looks = FinalAscentStartPool.Named(plot.Place, L.Names);
            if (looks.Count == 0)
            {
                Plugin.Log.LogWarning("[FinalAscent] Start pond rim '" + string.Join("/", L.Names)
                    + "': no template found.");
                continue;
            }
            PondRimLayer(plot, p, L, i, looks);
        }
    }

    private static void PondRimLayer(PlateauPlot plot, WaterPond p, StartLayer L, int index,
        List<FinalAscentSummitScree.Look> looks)
    {
        // Only the first name decides whether this is a lilypad layer, and a lilypad layer ignores
        // OnPivot.
        bool lily = L.Names[0].StartsWith("lilypad", StringComparison.OrdinalIgnoreCase);
        bool pivot = !lily && L.OnPivot;
        // The share of a piece's radius that must be free of other spots: 0.30 for pivot covers
        // and 0.50 otherwise.
        float reach = pivot ? 0.30f : 0.50f;
        string kind = string.IsNullOrEmpty(L.Kind) ? "cover" : L.Kind;
        int placed = 0, attempts = 0;
        // At most eight tries per wanted piece, so Most 5 gives up to 40 tries. The loop ends
        // early once Most pieces are placed.
        while (attempts < L.Most * 8 && placed < L.Most)
        {
        // When the budget for this kind is full, the number of pieces still missing is reported
        // and the layer stops.
        if (!FinalAscentStartBudget.Fits(kind)) { FinalAscentStartBudget.Refused(kind, L.Most - placed); break; }
            // The hash depends on the plot seed, the layer index, and the pond index times 4096
            // plus the try number, so the same seed replays the same tries.
            uint h = FinalAscentSummitScree.Mix(plot.Seed, 0x5F03u + (uint)index, (uint)p.Index * 4096u + (uint)attempts);
            // The counter rises before any rejection, so every failed try counts toward the cap.
            attempts++;
            FinalAscentSummitScree.Look look = FinalAscentSummitScree.Pick(looks, h, true, true);
            if (look == null) break;
            // One hash feeds several independent rolls through separate channels (0 here, then 1,
            // 2, 4, 5 and 9).
            int dir = FinalAscentStartRelief.Pick(FinalAscentSummitScree.Roll(h, 0));
            // Lilypads spread over the water, pivot covers closer in, and the rest stand just
            // outside the pond's rim.
            float off = lily ? p.R * (0.20f + 0.65f * FinalAscentSummitScree.Roll(h, 1))
                : pivot ? p.R * (0.15f + 0.45f * FinalAscentSummitScree.Roll(h, 1))
                : p.R + 0.8f + 2.4f * FinalAscentSummitScree.Roll(h, 1);
            // Sideways jitter perpendicular to the chosen direction, up to ±0.1·R for lilypads and
            // pivot covers and ±1.5 m for the rest. Example: R 4 with roll 0.5 gives 2.1 m out for
            // lilies, 1.5 m for pivot covers and 6.0 m for the rest.
            float lat = (FinalAscentSummitScree.Roll(h, 2) * 2f - 1f) * (lily || pivot ? 0.10f * p.R : 1.5f);
            float x = p.X + FinalAscentStartRelief.DirX(dir) * off - FinalAscentStartRelief.DirZ(dir) * lat;
            float z = p.Z + FinalAscentStartRelief.DirZ(dir) * off + FinalAscentStartRelief.DirX(dir) * lat;
            // Tries that land outside the laid plateau ground are discarded.
            if (!plot.Laid(x, z)) continue;
            float ground = plot.MeshHeight(x, z, out Vector3 n);
            // Lilypads and pivot covers need water over the ground; the rest needs dry ground with
            // a bounded slope.
            bool fit = lily ? ground < p.Level - 0.1f
                : pivot ? ground <= p.Level - 0.5f
                : n.y >= 0.6f && ground >= p.Level - 0.05f;
            if (!fit) continue;
            // A unit of 0.001 or less is treated as 1, so the divisions below cannot blow up.
            float ux = look.Unit.x > 0.001f ? look.Unit.x : 1f, uz = look.Unit.y > 0.001f ? look.Unit.y : 1f;
            float rs = L.ScaleMax > 0f ? L.ScaleMin + (L.ScaleMax - L.ScaleMin) * FinalAscentSummitScree.Roll(h, 4) : 1f;
            rs = Mathf.Max(rs, 0.01f);                        // a floor over a degenerate ScaleMin
            // Example: Radius 2, unit 1 and scale 1.5 give rr 3, so a non-pivot piece claims a
            // free circle of 1.5 m.
            float rr = look.Radius / ux * rs;
            float rad = rr * reach;
            // Spots already taken, including earlier rim pieces added below, keep new pieces
            // apart.
            if (!plot.IsFree(x, z, rad, false)) continue;
            float sink = L.SinkMax > 0f ? L.SinkMin + (L.SinkMax - L.SinkMin) * FinalAscentSummitScree.Roll(h, 9) : 0f;
            // Lilypads float 5 cm under the water level. Other pieces sit 0.15 m into the ground
            // plus a sunk share of their scaled height.
            float sy = lily ? p.Level - 0.05f : ground - 0.15f - sink * look.Tall / uz * rs;
            // The scaled Low offset is subtracted so a piece's base meets sy. Pivot covers skip it
            // and stand on their pivot.
            float lift = pivot ? 0f : look.Low / uz * rs;
            if (plot.Put(look.Source, "FA_StartPondRim_" + look.Name, new Vector3(x, sy - lift, z),
                FinalAscentSummitScree.Roll(h, 5) * 360f, 0f, Vector3.up, rs, L.Keep,
                L.Solid, L.Shadow, L.Material, kind, 'w') == null) continue;
            if (plot.Spots != null)
                plot.Spots.Add(new Spot { X = x, Z = z, R = rad, Rock = false });
            placed++;
            // Lilypads and other rim pieces are tallied separately on the pond.
            p.Lilies += lily ? 1 : 0;
            p.RimCount += lily ? 0 : 1;
        }
    }

    // The pond's print: position, radius, level and depth, vertex count, ice, the plane's material
    // by name, and, with a zone, its place, size, the six volume numbers, the sprint-jump flag and
    // whether it has a splash.

    private static void FoldPond(PlateauPlot plot, WaterPond p, Material look)
    {
        StartPrint print = plot.Print;
        // Without a print, nothing is folded for this pond.
        if (print == null) return;
        // The order of these appends is part of the print's text, so reordering them changes every
        // print made afterwards.
        print.At('w', p.X); print.At('w', p.Z); print.At('w', p.R); print.At('w', p.Level); print.At('w', p.Depth);
        print.Add('w', p.Vertices);
        print.Add('w', p.Ice ? 1 : 0);
        // The material is folded as a stable hash of its name, not by instance, so it matches
        // across machines that share names.
        print.Add('w', FinalAscentGeneration.StableHash(look.name));
        // A pond without a zone ends its entry here, which makes it shorter than one with a zone.
        if (p.Zone == null) return;
        print.At('w', p.ZoneAt.x); print.At('w', p.ZoneAt.y); print.At('w', p.ZoneAt.z);
        print.At('w', p.Zone.zoneBounds.size.x); print.At('w', p.Zone.zoneBounds.size.y);
        foreach (float f in new[] { p.Zone.movementModifierShallow, p.Zone.movementModifierDeep,
            p.Zone.movementModifierJumping, p.Zone.jumpMultiplier, p.Zone.animModDeep, p.Zone.animModShallow })
            print.Add('w', Mathf.RoundToInt(f * 1000f));
        print.Add('w', p.Zone.disableSprintJump ? 1 : 0);
        print.Add('w', p.Zone.waterVFX != null ? 1 : 0);
    }

    // The waters' summary: the further planes and the band go into the print, the plane count,
    // shore bank and free band cells into the log.

    private static void WaterLog(Field f, Form m, WaterPlan plan, PlateauPlot plot)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        StartPrint print = plot.Print;
        foreach (WaterPlane w in plan.Extras)
        {
            // Each further plane adds its four edges in a fixed order: top, near, left, right.
            if (print != null) { print.At('w', w.Top); print.At('w', w.Near); print.At('w', w.Left); print.At('w', w.Right); }
        }
        if (plan.Banded && print != null) { print.At('w', plan.BandLow); print.At('w', plan.BandHigh); }
        // The main plane counts only when the field's WaterTop is not NaN. The further planes add
        // to it.
        int TotalWaterPlanes = (!float.IsNaN(f.WaterTop) ? 1 : 0) + plan.Extras.Count;
        if (TotalWaterPlanes > 0)
            Plugin.Log.LogInfo($"{Tag} Start waters: {TotalWaterPlanes} plane{(TotalWaterPlanes == 1 ? "" : "s")}, shore bank on {m.Banked} columns"
                + (plan.Extras.Count > 0 ? $" ({plan.ExtraBanked} on the further planes)" : "") + ".");
        if (plan.Banded)
        {
            int ridge = 0;
            // The loop counts non-NaN ridge cells over Nx by RidgeNz and is skipped when there is
            // no ridge grid.
            for (int i = 0; f.Ridge != null && i < f.Nx; i++)
                for (int j = 0; j < f.RidgeNz; j++)
                    ridge += !float.IsNaN(f.Ridge[i, j]) ? 1 : 0;
            Plugin.Log.LogInfo("[FinalAscent] Start front fill (Gloom band " + plan.BandLow.ToString("F0", inv) + ".."
                + plan.BandHigh.ToString("F0", inv) + "): " + ridge.ToString("N0", inv) + " free cells.");
        }
    }

    // Across the whole scene, every swamp-material zone should share the ponds' zone values.

    private static void FloodCheck(WaterPlan plan)
    {
        WaterZone own = null;
        // The reference zone is the last pond that has a zone. With none, every zone is skipped
        // and the counts stay 0.
        foreach (WaterPond p in plan.Ponds) if (p.Zone != null) own = p.Zone; // the last pond with a zone
        int swamp = 0, wrong = 0;
        foreach (WaterZone z in Object.FindObjectsByType<WaterZone>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            Material m = z.waterPlane != null ? z.waterPlane.sharedMaterial : null;
            // Only zones whose plane material name contains "swamp", ignoring case, are compared.
            if (own == null || m == null || m.name.IndexOf("swamp", StringComparison.OrdinalIgnoreCase) < 0) continue;
            swamp++;
            // Only deep speed, jump multiplier and the sprint-jump flag are compared, with a
            // tolerant float check.
            if (!Mathf.Approximately(z.movementModifierDeep, own.movementModifierDeep)
                || !Mathf.Approximately(z.jumpMultiplier, own.jumpMultiplier)
                || z.disableSprintJump != own.disableSprintJump) wrong++;
        }
        Plugin.Log.LogInfo($"{Tag} Start pond zone check: {swamp} swamp-material zone(s) in the scene, "
            + $"{wrong} differ from the ponds' deep speed, jump and sprint-jump values"
            + (wrong > 0 ? " - Flood's pick may differ." : " (Flood picks the same)."));
    }

    // The mod note for the debug overlay, only for the slot it was made on.
    internal static string ModNote(ChainInstance place) =>
        place != null && ReferenceEquals(place, _modNotePlace) && _modNote != null ? ", " + _modNote : "";
    /// <summary>
    /// Empty when there is no place or the place has no mod id.
    /// </summary>
    internal static string ModLabel(ChainInstance place) =>
        place?.ModId == null ? "" : " (mod '" + place.ModId + "')";

    // =====================================================================================================
    // MEASURE. A mod's own measure runs into the tail, Base64-encoded under its own key.
    // =====================================================================================================

    private static void MeasureMod(StartProbe probe, SortedDictionary<string, string> tail)
    {
        ChainInstance place = probe?.Place;
        TfaBiome mod = place?.Mod?.Biome;
        // A null probe leaves mod null, so this test also returns before probe.F is read.
        if (mod?.MeasureStart == null || tail == null || probe.F == null || probe.F.Plot == null) return;
        ModRun run = NewModRun(probe.F.Plot, mod, measuring: true);
        string got = null;
        // The mod's draws must not move the shared random state.
        Random.State mine = Random.state;
        try { got = mod.MeasureStart(new TfaStartSlot(run)); }
        catch (Exception e)
        {
            // A mod's own measure is its own code: it is named in the log and the start goes on
            Plugin.Log.LogError("[FinalAscent] Start measure '" + mod.Id + "' threw: " + e.Message
                + " - no measurement.");
        }
        finally { Random.state = mine; }
        // A null result, whether returned by the mod or left by an exception, writes nothing to
        // the tail.
        if (got == null) return;
        // UTF-8 bytes encoded as Base64 let any text sit in the tail. For example "abc" becomes
        // three bytes and four Base64 characters.
        string sent = Convert.ToBase64String(Encoding.UTF8.GetBytes(got));
        tail[ModKey + mod.Id] = sent;
        Plugin.Log.LogInfo($"{Tag} Start measure '{mod.Id}': {got.Length} characters, {sent.Length} as Base64.");
    }

    // What the host measured for the same biome: `null` when it is missing or unreadable.

    private static string ModMeasured(Field f, string id)
    {
        string key = ModKey + id;
        // A missing key yields null. A value that is not valid Base64 is reported through
        // TailUnreadable and also yields null.
        string sent = TailValue(f.Tail, key);
        if (sent == null) return null;
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(sent)); }
        catch (FormatException) { TailUnreadable(key); return null; }
    }

    // =====================================================================================================
    // THE RUN'S SLOT. Measure and dress build a slot the same way, from the plot's seed and the biome's id,
    // with the plateau box as its bounds.
    // =====================================================================================================

    private static ModRun NewModRun(PlateauPlot plot, TfaBiome biome, bool measuring)
    {
        // Salting with the biome's stable id hash gives two biomes on one plot different seeds.
        // Two mixes with different constants supply the low and high 32 bits.
        uint salt = (uint)FinalAscentGeneration.StableHash(biome.Id);
        uint low = FinalAscentSummitScree.Mix(plot.Seed, ModSaltSeed, salt);
        uint high = FinalAscentSummitScree.Mix(plot.Seed, ModSaltSeedHigh, salt);
        // The box spans Left to Right, from 60 m below the floor to 160 m above the anchor, and
        // from Z0 to 72 m past Zf.
        Vector3 lo = new(plot.Left, plot.Floor - 60f, plot.Z0);
        Vector3 hi = new(plot.Right, plot.Anchor.y + 160f, plot.Zf + 72f);
        Bounds box = new((lo + hi) * 0.5f, hi - lo);
        return new ModRun
        {
            Id = biome.Id, Biome = biome, Plot = plot, Measuring = measuring,
            Seed = ((ulong)high << 32) | low,                    // a full-width seed per slot
            Measured = measuring ? null : ModMeasured(plot.F, biome.Id),
            Bounds = box
        };
    }

    // =====================================================================================================
    // THE PLATEAU ITS OWN BIOME: the style's fold, ground, landmark, dress, layers, grove and ambience,
    // all under the plateau's mod group. A failure leaves what was placed so far.
    // =====================================================================================================

    internal static void ModFeatures(FinalAscentStartPlot p, FinalAscentStartModStyle style)
    {
        PlateauPlot plot = p as PlateauPlot;
        // The slot and the cleared note are set before any check, so a failed or skipped run
        // leaves no earlier note showing for this slot.
        _modNotePlace = plot?.Place;  // the debug note belongs to this slot

        _modNote = null;
        // The mod group must already exist under the plateau holder. It is looked up, not created
        // here.
        Transform group = plot != null && plot.Holder != null ? plot.Holder.Find(ModGroupName) : null;
        if (group == null || plot.Print == null || plot.Spots == null)
        {
            Plugin.Log.LogWarning("[FinalAscent] Start mod '" + style.Id + "': no " + ModGroupName
                + " on the plateau - nothing of the mod placed.");
            return;
        }
        // Any exception from the steps is logged, and the objects already placed are left in the
        // scene.
        try { ModAll(plot, style, group); }
        catch (Exception e)
        {
            Plugin.Log.LogError("[FinalAscent] Start mod '" + style.Id + "' failed (" + e.Message
                + ") - its pieces placed so far stay.");
        }
    }

    private static void ModAll(PlateauPlot plot, FinalAscentStartModStyle style, Transform group)
    {
        // The style folds first and the ground then adds 'y', so the print's entries follow this
        // call order.
        style.Fold(plot.Print);

        string ground = ModGround(plot, style);

        Transform dress = NewGroup(group, ModDressName);
        Transform own = NewGroup(group, ModOwnName);
        ModRun run = NewModRun(plot, style.Mod, measuring: false);
        run.DressGroup = dress;
        // The mod id's hash leads the 'm' entries, ahead of the landmark's values.
        plot.Print.Add('m', FinalAscentGeneration.StableHash("mod|" + style.Id));

        // Landmark, dress, layers, grove and ambience run in this order. ModMarkPlace sets
        // run.Landmark when its piece is placed.
        string marked = ModMarkPlace(run, style, own);
        string dressed = ModDressRun(run, style);
        int copies = ModPlaceLayers(run, style, own);
        int grove = ModGrove(run, style, own);
        string ambience = ModAmbience(run, style, own);

        CultureInfo inv = CultureInfo.InvariantCulture;
        string layers = style.OwnLayers
            ? $"style {style.ModLayers.Count} layer{(style.ModLayers.Count == 1 ? "" : "s")} ({copies.ToString("N0", inv)} copies)"
            : "style automatic layers";
        // This note is what ModNote hands to the debug overlay for this slot.
        _modNote = layers + ", " + marked + ", " + dressed;

        // The counts include inactive children under the whole mod group.
        Plugin.Log.LogInfo("[FinalAscent] Start mod '" + style.Id + "': " + _modNote
            + (grove > 0 ? $", side grove {grove}" : "")
            + (ambience != null ? ", " + ambience : "")
            + (ground != null ? ", " + ground : "")
            + (run.Measured != null ? $", host measure {run.Measured.Length} characters" : "")
            + $"; {ModGroupName}: {group.GetComponentsInChildren<Rigidbody>(true).Length} rigidbodies, "
            + $"{group.GetComponentsInChildren<Joint>(true).Length} joints, "
            + $"{group.GetComponentsInChildren<Photon.Pun.PhotonView>(true).Length} PhotonViews.");
    }

    // When the host's 'm' section differs from this machine's own, every enabled collider under the
    // mod group is switched off.

    internal static void ModDress(FinalAscentStartPlot p, FinalAscentStartModStyle style)
    {
        PlateauPlot plot = p as PlateauPlot;
        // The host's received print is required. Without it, nothing is compared.
        if (plot == null || plot.Print == null || plot.Holder == null || _received == null) return;
        // The text after the last '|' is taken as the host's print. With no '|' or only a leading
        // one, "-" stands for none, and ModSection returns null for it.
        int at = _received.LastIndexOf('|');
        string got = ModSection(at > 0 ? _received.Substring(at + 1) : "-", 'm');
        string mine = ModSection(plot.Print.Text(), 'm');
        Transform dress = plot.Holder.Find(ModGroupName);
        // Nothing changes when the sections match, when either section is missing, or when the mod
        // group is not found.
        if (got == null || mine == null || got == mine || dress == null) return;
        int switched = 0;
        // Inactive children are included. Colliders that are already off are neither touched nor
        // counted.
        foreach (Collider c in dress.GetComponentsInChildren<Collider>(true))
        {
            if (!c.enabled) continue;
            c.enabled = false; switched++;
        }
        Plugin.Log.LogWarning($"{Tag} Start dress '{style.Id}' differs from the host - {switched} colliders under {ModGroupName} off.");
    }

    // One section of a print ("m=..." between semicolons); null for an empty or unsent print.

    private static string ModSection(string print, char section)
    {
        // Example: for "a=1;m=xyz" and section 'm', the part starting with "m=" gives "xyz". The
        // first matching part wins.
        if (string.IsNullOrEmpty(print) || print == "-") return null;
        string head = section + "=";
        foreach (string part in print.Split(';'))
        {
            if (part.StartsWith(head, StringComparison.Ordinal)) return part.Substring(head.Length);
        }
        return null;
    }

    // The style's ground material replaces the plateau ground's own on every renderer that uses it.

    private static string ModGround(PlateauPlot plot, FinalAscentStartModStyle style)
    {
        // Without a style ground, null is returned and no 'y' entry is added to the print.
        if (style.Ground == null) return null;
        ChainInstance place = plot.Place;
        GameObject groundRoot = GroundOf(place);
        // Each layer's material is looked up on the place's terrain first, then on its ground
        // root.
        Material terrain = FinalAscentGapFill.GroundMaterial(place.Terrain, TerrainLayer)
            ?? FinalAscentGapFill.GroundMaterial(groundRoot, TerrainLayer);
        Material map = FinalAscentGapFill.GroundMaterial(place.Terrain, MapLayer)
            ?? FinalAscentGapFill.GroundMaterial(groundRoot, MapLayer);
        // Stone fields prefer the map-layer material and others the terrain one. Either falls back
        // to _sand when both are missing.
        Material from = (plot.F.Stone ? map ?? terrain : terrain ?? map) ?? _sand;
        Transform floor = plot.Holder.Find("FA_StartGround");
        int swapped = 0;
        if (from != null && floor != null)
        {
            foreach (Renderer r in floor.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                bool hit = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Matching is by reference. Every slot holding the material is replaced, but
                    // the renderer is counted once.
                    if (mats[i] != from) continue;
                    mats[i] = style.Ground;
                    hit = true;
                }
                if (!hit) continue;
                // The getter hands back a copy of the array, so the edited array must be assigned
                // back to take effect.
                r.sharedMaterials = mats;
                swapped++;
            }
        }
        // The count is folded even when it is 0.
        plot.Print.Add('y', swapped);
        return $"ground {style.Ground.name} on {swapped} renderers";
    }

    // The style's landmark at the first mark slot, with an optional glow and a looping sound.

    private static string ModMarkPlace(ModRun run, FinalAscentStartModStyle style, Transform own)
    {
        FinalAscentStartModStyle.ModMark mark = style.Mark;
        PlateauPlot plot = run.Plot;
        MarkSlot slot = mark != null ? MarkFirst(false) : null;
        if (mark == null)
        {
            // Each early exit still adds a 0, so the print keeps a landmark entry in the same
            // position.
            plot.Print.Add('m', 0);
            return "no landmark";
        }
        if (slot == null)
        {
            plot.Print.Add('m', 0);
            return "landmark not planned";
        }
        float ground = MarkGround(plot, slot);
        // The roll is centred and scaled by 60, so a roll of 0.75 turns the landmark by 15°.
        float yaw = (plot.Roll(0x7F31u, 300, 0) - 0.5f) * 60f;
        // The scaled Low offset and Sink lower the piece so its base meets or sinks into the
        // ground.
        Vector3 at = new(slot.X, ground - mark.Sink - mark.Look.Low * mark.Scale, slot.Z);
        if (ModPut(run, mark.Source, mark.Turn, mark.Size, "FA_StartModLandmark", at, yaw, 0f, Vector3.up,
            mark.Scale, null, true, true, "landmarks", own) == null)
        {
            plot.Print.Add('m', 0);
            return "landmark refused by the budget";
        }
        // The stored landmark point uses the ground height, not the lowered placement height.
        run.Landmark = new Vector3(slot.X, ground, slot.Z);
        float tall = mark.Look.Tall * mark.Scale;
        // A glow needs a positive alpha and a granted glow budget. Alpha is clamped and sets
        // intensity, so 0.5 gives 1.5.
        if (mark.Glow.a > 0f && FinalAscentStartBudget.TakeGlow())
        {
            GameObject go = new("FA_StartModGlow");
            go.transform.SetParent(own, false);
            // The light sits at 30% of the scaled height, capped at 4 m: tall 10 gives 3 m and
            // tall 20 gives 4 m.
            go.transform.position = run.Landmark + Vector3.up * Mathf.Min(4f, 0.3f * tall);
            BakedVolumeLight light = go.AddComponent<BakedVolumeLight>();
            light.color = new Color(mark.Glow.r, mark.Glow.g, mark.Glow.b, 1f);
            light.intensity = 3f * Mathf.Clamp01(mark.Glow.a);
            // The radius is at least 12 m, so a mark radius of 10 gives 15.
            light.radius = Mathf.Max(12f, 1.5f * mark.Radius);
            Vector3 lit = go.transform.position;
            plot.Print.At('m', lit.x); plot.Print.At('m', lit.y); plot.Print.At('m', lit.z);
            // Colour is folded in 0–255 steps, and intensity and radius in sixteenths, so radius
            // 15 is folded as 240.
            plot.Print.Add('m', Mathf.RoundToInt(light.color.r * 255f));
            plot.Print.Add('m', Mathf.RoundToInt(light.color.g * 255f));
            plot.Print.Add('m', Mathf.RoundToInt(light.color.b * 255f));
            plot.Print.Add('m', Mathf.RoundToInt(light.intensity * 16f));
            plot.Print.Add('m', Mathf.RoundToInt(light.radius * 16f));
        }
        if (mark.Sound != null && FinalAscentStartBudget.TakeSound())
        {
            AudioSource voice = ModVoice(plot, own, "FA_StartModSound", run.Landmark + Vector3.up * 1.6f,
                mark.Sound, 0.6f, 4f, 60f);
            // The sound is folded by its clip name's stable hash.
            plot.Print.Add('m', FinalAscentGeneration.StableHash(voice.clip.name));
        }
        return "landmark at " + (_markSide < 0 ? "left" : "right");
    }

    // A looping 3D sound with linear rolloff, on the biome's ambience mixer.

    private static AudioSource ModVoice(PlateauPlot plot, Transform own, string name, Vector3 at, AudioClip clip,
        float volume, float near, float far)
    {
        GameObject go = new(name);
        go.transform.SetParent(own, false);
        go.transform.position = at;
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = true;
        // The source starts as soon as its object is active. It is fully 3D with no Doppler shift.
        source.playOnAwake = true;
        source.volume = volume;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = near;
        source.maxDistance = far;
        source.dopplerLevel = 0f;
        // The group may be null, in which case the source plays through the default output.
        source.outputAudioMixerGroup = ModMixer(plot);
        return source;
    }

    // The mixer of the biome's own ambience source, else of the first sound under the plateau's
    // second child.

    private static AudioMixerGroup ModMixer(PlateauPlot plot)
    {
        GameObject root = plot.Place != null ? plot.Place.Root : null;
        if (root != null)
        {
            // The first source under the place root whose name contains "Ambience" and which has a
            // mixer group wins.
            foreach (AudioSource s in root.GetComponentsInChildren<AudioSource>(true))
            {
                if (s.outputAudioMixerGroup != null
                    && s.name.IndexOf("Ambience", StringComparison.OrdinalIgnoreCase) >= 0)
                    return s.outputAudioMixerGroup;
            }
        }
        // Fallback: the first AudioSource under the holder's second child, whose group may itself
        // be null.
        Transform second = plot.Holder != null && plot.Holder.childCount > 1 ? plot.Holder.GetChild(1) : null;
        AudioSource near = second != null ? second.GetComponentInChildren<AudioSource>(true) : null;
        return near != null ? near.outputAudioMixerGroup : null;
    }

    // The style's own ambience loop over the plateau's anchor.

    private static string ModAmbience(ModRun run, FinalAscentStartModStyle style, Transform own)
    {
        if (style.Ambience == null) return null;
        // A refused sound adds no 'm' entries, so the print differs from a run that got one.
        if (!FinalAscentStartBudget.TakeSound()) return "ambience over the sound cap";
        PlateauPlot plot = run.Plot;
        AudioSource voice = ModVoice(plot, own, "FA_StartModAmbience", plot.Anchor + Vector3.up * 1.6f,
            style.Ambience, style.AmbienceVolume, BelowReach, 220f);
        MarkPlaced.Add(new MarkMade { Root = voice.gameObject, Scale = 0.3f, Main = true });
        plot.Print.Add('m', FinalAscentGeneration.StableHash(style.Ambience.name));
        // Volume is folded in thousandths, so 0.45 is folded as 450.
        plot.Print.Add('m', Mathf.RoundToInt(style.AmbienceVolume * 1000f));
        return "own ambience " + style.Ambience.name;
    }
}
