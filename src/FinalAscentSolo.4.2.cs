/*
 * Trims and finishes the solo places of the ascent chain, one slot at a time. The Trim methods
 * hide named parts under a slot's root and log what they did. The AfterGeneration methods weave a
 * ribbon mesh for the exit lip, lay it as rim and deck or as ground, and scatter rocks and plants
 * on it. A shared taken list keeps placements from overlapping, and a running print folds every
 * outcome into one hash. Snuff puts a departure fire out on its camp, ShowHullAhead switches the
 * next slot's hull on early, and a title gate holds back the first progress title until a z value.
 * Footing makes the single own-footing and ground-slot decision that OwnFooting, BuildsFooting and
 * GroundPlace read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace TrueFinalAscent;

/// <summary>
/// Solo companion of FinalAscentChain: the chain places built one at a time. After each generation the zone is
/// trimmed down to what is walked, exit lips are laid and dressed, departure fires are snuffed on the camp itself,
/// and every footing reader shares one decision per slot.
/// </summary>
internal static partial class FinalAscentSolo
{
    /// <summary>
    /// Puts a departure fire out on the camp itself: unlit, spent and silent, with its visible parts hidden unless
    /// they hold a respawn chest or luggage.
    /// </summary>
    internal static void Snuff(Campfire fire, GameObject camp)
    {
        // The fire is held unlit, marked spent and disabled as a component; when a loop is
        // present, its volume is set to zero.
        fire.forceLit = false;
        fire.state = Campfire.FireState.Spent;
        fire.enabled = false;
        if (fire.loop != null) fire.loop.volume = 0f;

        List<string> hidden = new List<string>();
        // All four visual parts go through the same tests; a null entry gives a null transform and
        // is skipped below.
        foreach (Component part in new Component[] { fire.logRoot, fire.fireParticles, fire.smokeParticlesOff, fire.smokeParticlesLit })
        {
            Transform at = part != null ? part.transform : null;
            // Only active parts strictly below the camp are hidden. The camp's own transform is
            // excluded so the whole camp is not switched off, and parts outside the camp are left
            // alone. Parts already inactive are skipped so they are neither marked nor counted.
            if (at == null || at == camp.transform || !at.IsChildOf(camp.transform) || !at.gameObject.activeSelf) continue;
            // The search includes inactive children, so a part holding a respawn chest or luggage
            // anywhere beneath it stays on, even if that chest or luggage is currently off.
            if (at.GetComponentInChildren<RespawnChest>(true) != null || at.GetComponentInChildren<Luggage>(true) != null) continue;
            at.gameObject.SetActive(false);
            MarkHidden(at.gameObject);
            hidden.Add(at.name);
        }
        Plugin.Log.LogInfo($"{Tag} Fire on '{camp.name}' itself spent" +
                           (hidden.Count > 0 ? ", " + string.Join(", ", hidden) + " off." : ", nothing to hide."));
    }

    /// <summary>
    /// Hides the listed Caldera parts, points the lava post at one lake, and logs the trim zone and
    /// the planned exit.
    /// </summary>
    private static void TrimCaldera(ChainInstance place)
    {
        if (place.Root == null)
        {
            Plugin.Log.LogWarning($"{Tag} Solo Caldera slot {place.Index + 1}: no root - nothing trimmed.");
            return;
        }

        // hid counts only the parts HidePart actually found, so names missing from the scene show
        // as a shortfall in the log, for example 7/9.
        int hid = 0;
        foreach (string part in CalderaHides)
            if (HidePart(place.Root, part) != null) hid++;

        // The lava post reads the lake: near and far both point at the first lava, ending at the lip's far end.
        Transform postTransform = place.Root.transform.Find("Volcano/LavaPost");
        LavaPost post = postTransform != null ? postTransform.GetComponent<LavaPost>() : null;
        // Both the post and its first lava must exist; otherwise nothing is retargeted and only a
        // warning is logged.
        if (post != null && post.lava1 != null)
        {
            post.lava2 = post.lava1;
            FinalAscentLavaPost.EndAt(post, place.Root.transform, CalderaLipBack);
        }
        else Plugin.Log.LogWarning($"{Tag} Solo Caldera slot {place.Index + 1}: LavaPost not found - the lava view stays as it is.");

        // CalderaTrimZone does its own trimming and returns the phrase used in the log.
        string zone = CalderaTrimZone(place);
        Plugin.Log.LogInfo($"{Tag} Solo Caldera slot {place.Index + 1}: {hid}/{CalderaHides.Length} parts hidden, lava view on the lake, " +
                           $"{zone}; exit planned {FinalAscentBuilder.Fmt(place.Exit)}.");
    }

    private static void TrimKiln(ChainInstance place)
    {
        GameObject root = place.Root;
        if (root == null)
        {
            Plugin.Log.LogWarning($"{Tag} Solo Kiln slot {place.Index + 1}: no root - nothing trimmed.");
            return;
        }

        // A first-dome slot keeps its ambience part and the whole light zone, and adds one extra
        // value to the print.
        bool first = FirstDome(place);
        Vector3 frame = KilnFrame(root);
        int hid = 0;
        int tried = 0;
        foreach (string part in KilnHides)
        {
            // The first slot keeps the outdoor sound over the start.
            if (first && part == KilnAmbiencePath) continue;
            // tried counts only the parts actually attempted, so on the first slot the skipped
            // ambience path leaves the denominator: 5/5 rather than 5/6.
            tried++;
            if (HidePart(root, part) != null) hid++;
        }

        // Parts that are not on the known list are collected here; they stay on and are only
        // reported in the warning below.
        List<string> unknown = KilnUnknownBackdrop(root, first);
        // The print starts from a fixed value. It then folds in the hide count, the unknown count,
        // the first-slot marker, and whatever KilnDropZone and KilnRetargetPost add by ref, in
        // that order, so runs with the same outcome log the same eight hex digits.
        uint print = 2166136261u;
        print = KilnMix(print, hid);
        print = KilnMix(print, unknown.Count);
        if (first) print = KilnMix(print, 1f);
        string zone = first ? "Caldera light zone kept whole over the start" : KilnDropZone(root, ref print);
        string post = KilnRetargetPost(root, frame, ref print);
        // The fixed Kiln lip point, moved into this slot's position by its offset.
        Vector3 mouth = KilnLip + place.Offset;
        string join = "";
        if (place.Index > 0)
        {
            Vector3 previous = FinalAscentChain.ExitAt(place.Index - 1);
            // A positive first figure means the mouth lies ahead of the previous exit, and a
            // positive second one means it lies below it. For example, a previous exit at z 100, y
            // 50 and a mouth at z 112, y 46 log 12.0 ahead and 4.0 under.
            join = $", {mouth.z - previous.z:F1} ahead of and {previous.y - mouth.y:F1} under the previous exit " + FinalAscentBuilder.Fmt(previous);
        }
        else if (first)
        {
            join = ", start plateau joins at " + FinalAscentBuilder.Fmt(KilnStartFront + place.Offset) + ", outdoor sound kept";
        }

        Plugin.Log.LogInfo($"{Tag} Solo Kiln slot {place.Index + 1}: mouth planned {FinalAscentBuilder.Fmt(mouth)}{join}; " +
                           $"{hid}/{tried} part(s) hidden; {zone}; {post}; print {print:x8}.");
        if (unknown.Count > 0)
            Plugin.Log.LogWarning($"{Tag} Solo Kiln slot {place.Index + 1}: unknown Caldera part(s) stay on: {string.Join(", ", unknown)}.");
    }

    private static void TrimGloom(ChainInstance place)
    {
        GameObject root = place.Root;
        if (root == null)
        {
            Plugin.Log.LogWarning($"{Tag} Solo Gloom slot {place.Index + 1}: no root - nothing trimmed.");
            return;
        }

        int hid = 0;
        foreach (string part in GloomHides)
            if (HidePart(root, part) != null) hid++;

        // The helpers run left to right, each doing its own change and returning a phrase;
        // together the phrases form the log line.
        string done = GloomLowerCamp(place) + ", " + GloomPlainFire(place) + ", " + GloomShortenWater(place) + ", " +
                      GloomShortenFences(place) + ", " + GloomShortenSideRocks(place);
        Material floor = GloomGroundMaterial(place);
        // Without a floor material, the trims above stay done but no lip object is created, so
        // AfterGenerationGloom later finds no lip by name and returns.
        if (floor == null)
        {
            Plugin.Log.LogWarning($"{Tag} Solo Gloom slot {place.Index + 1}: {hid}/{GloomHides.Length} parts hidden, {done}; " +
                                  "no swamp floor material - no lip.");
            return;
        }

        GloomShape shape = GloomShapeOf(place);
        // The lip carries a per-place name so AfterGenerationGloom can find it again under the
        // root.
        GameObject lip = new GameObject(GloomLipName(place));
        lip.transform.SetParent(root.transform, false);
        lip.transform.SetAsLastSibling();

        FinalAscentExitLip.Ribbon ribbon = FinalAscentExitLip.Weave(shape.Columns(), shape.Rows, shape.Column);
        uint print = FinalAscentExitLip.Print(ribbon);
        // With a bank, the ground covers rows 0 to the row First(4) returns, and the bank is laid
        // later in AfterGenerationGloom; otherwise the ground covers every row up to Count - 1.
        int groundTo = shape.LaysBank ? ribbon.First(4) : ribbon.Count - 1;
        // Hem widths: 14 at the first edge; 6 on the sides for the Last variant and 30 otherwise;
        // 12 at the last edge for sloped or Cone shapes and 6 otherwise.
        FinalAscentExitLip.Lay(ribbon, lip.transform, GloomGroundName, root.transform.position, floor, 0, groundTo,
                               new FinalAscentExitLip.Hems
                               {
                                   First = 14f,
                                   Sides = shape.Variant == GloomVariant.Last ? 6f : 30f,
                                   Last = shape.Sloped || shape.Variant == GloomVariant.Cone ? 12f : 6f
                               },
                               out int quads, out int triangles);

        // reach is the largest z among all columns at the last ground row. It starts at
        // float.MinValue so the first column replaces it; row points at z 1950, 1962 and 1958 give
        // 1962.
        float reach = float.MinValue;
        for (int column = 0; column < ribbon.Xs.Length; column++)
            reach = Mathf.Max(reach, ribbon.Point[column, groundTo].z);

        Plugin.Log.LogInfo($"{Tag} Solo Gloom slot {place.Index + 1}: {hid}/{GloomHides.Length} parts hidden, {done}.");
        Plugin.Log.LogInfo($"{Tag} Solo Gloom slot {place.Index + 1}: lip ({shape.Variant}) {quads} quads, {triangles} triangles, z " +
                           $"{GloomFront:F1}-{reach:F1} (back {shape.Back:F1}), plateau {GloomPlateau:F0}, material '{floor.name}' print {print:X8}");
    }

    private static void TrimCitadel(ChainInstance place)
    {
        GameObject root = place.Root;
        if (root == null)
        {
            Plugin.Log.LogWarning($"{Tag} Solo Citadel slot {place.Index + 1}: no root - nothing trimmed.");
            return;
        }

        // The footing data is remembered first, before the swamp parts are hidden and the gloom is
        // lowered.
        FinalAscentCitadelFooting.Remember(place);
        HidePart(root, "Swamp_Segment");
        HidePart(root, "SleepyFog");
        HidePart(root, "GloomReverbCapZone");
        LowerCitadelGloom(place);
        Plugin.Log.LogInfo($"{Tag} Solo Citadel slot {place.Index + 1}: swamp, sleep field and swamp reverb off; arrival at the stairs " +
                           FinalAscentBuilder.Fmt(FinalAscentCitadelFooting.Arrival + place.Offset) + ".");
    }

    // ---- Solo Caldera lip: the exit off the summit — the caldera ring — onto the back slab ----

    private static void AfterGenerationCaldera(ChainInstance place)
    {
        // Both are needed: the root holds the cone, and the terrain supplies the fallback rock
        // material.
        if (place.Root == null || place.Terrain == null)
        {
            Plugin.Log.LogWarning($"{Tag} Solo Caldera slot {place.Index + 1}: no root or terrain - no lip.");
            return;
        }

        Transform lake = place.Root.transform.Find(CalderaCone);
        Material rockish = FinalAscentExitLip.Largest(lake != null ? lake.gameObject : null);
        string from = "cone";
        // The cone's largest material is used unless it is missing or looks like lava; the
        // terrain's ground material on the map layer then takes its place, and from records which
        // source was used.
        if (rockish == null || CalderaLavaish(rockish))
        {
            rockish = FinalAscentGapFill.GroundMaterial(place.Terrain, FinalAscentGapFill.MapLayer);
            from = "rock";
        }

        // The cone is hidden and the camp is moved before the material check, so they happen even
        // when no lip is laid, and the massif note still reaches the warning.
        HidePart(place.Root, CalderaCone);
        string massif = CalderaMoveCamp(place);
        if (rockish == null || CalderaLavaish(rockish))
        {
            Plugin.Log.LogWarning($"{Tag} Solo Caldera slot {place.Index + 1}: no rock material - no lip; {massif}");
            return;
        }

        CalderaShape shape = CalderaShapeOf(place);
        Vector3 shift = FinalAscentGrow.Frame(place);
        string between = shape.Ramp ? ", " + CalderaHideUnderRamp(place) : "";

        FinalAscentExitLip.Ribbon ribbon = FinalAscentExitLip.Weave(shape.Columns(), shape.Rows, shape.Column);
        uint print = FinalAscentExitLip.Print(ribbon);
        // deckFrom splits the ribbon: the rim is laid from row 0 to deckFrom and the deck from
        // deckFrom to the last row, so the two pieces meet on that shared row.
        int deckFrom = ribbon.First(2);
        Transform parent = FinalAscentChain.AddOnParent(place);

        // Both pieces use the same ribbon, frame shift and material, and hang under the chain's
        // add-on parent for this place.
        GameObject rim = FinalAscentExitLip.Lay(ribbon, parent, CalderaRimName, shift, rockish, 0, deckFrom,
                                                new FinalAscentExitLip.Hems { First = 14f, Sides = 24f }, out int rimQuads, out int rimTriangles);
        // The deck's last hem is 10 when the shape ends in a ramp or an apron, and 20 otherwise.
        GameObject deck = FinalAscentExitLip.Lay(ribbon, parent, CalderaDeckName, shift, rockish, deckFrom, ribbon.Count - 1,
                                                 new FinalAscentExitLip.Hems { First = 12f, Last = shape.Ramp || shape.Apron ? 10f : 20f, Sides = 24f },
                                                 out int deckQuads, out int deckTriangles);
        massif += " " + CalderaSeatFood(place, shape, shift);
        // Every placed spot goes into taken, so the surface pass after CalderaDress avoids what
        // the dressing already put down; print is passed by ref so each step folds into the same
        // hash.
        List<FinalAscentExitLip.Spot> taken = new List<FinalAscentExitLip.Spot>();
        // Dressing heights are read from a function built on the woven ribbon and the shape's
        // height.
        Func<float, float, float> height = FinalAscentExitLip.OnMesh(ribbon, shape.Height);
        string done = CalderaDress(place, shape, height, rim.transform, deck.transform, shift, taken, ref print);
        FinalAscentExitLip.Dressing(CalderaSurface(place, shape, height, rim.transform, deck.transform, shift, taken));
        // Transforms are synced so that physics queries made afterwards see the new meshes and
        // props where they now stand.
        Physics.SyncTransforms();

        // Ramp is checked first, then apron, then nadir, so a shape with several flags reports
        // only the first of these.
        string lipKind = shape.Ramp ? "with a ramp into the Gloom"
            : shape.Apron ? $"with a back cliff onto an apron over slot {place.Index + 2}'s lava (top {shape.ApronTop:F1}, lava {shape.Lava:F1}, lake front z {shape.LakeFront:F1})"
            : shape.Nadir ? $"with a back slope onto slot {place.Index + 2}'s island ({FinalAscentBuilder.Fmt(shape.ToNadir)} to it), a back cliff beside it"
            : "with a back cliff";
        // The back offset appears in the log only when it is not zero.
        string back = FinalAscentGrow.Back(place) != Vector3.zero ? ", back " + FinalAscentBuilder.Fmt(FinalAscentGrow.Back(place)) : "";
        Plugin.Log.LogInfo(
            $"{Tag} Solo Caldera slot {place.Index + 1}: lip {lipKind}, " +
            $"rim {rimQuads} quads, deck {deckQuads} quads, {rimTriangles + deckTriangles} triangles, {done}, {from} material '{rockish.name}'" +
            $"{between}{back}, print {print:X8}");
        Plugin.Log.LogInfo($"{Tag} Solo Caldera slot {place.Index + 1}: {massif}");
    }

    private static void AfterGenerationGloom(ChainInstance place)
    {
        Transform lip = place.Root != null ? place.Root.transform.Find(GloomLipName(place)) : null;
        // There is no lip when the root is missing or TrimGloom found no floor material; nothing
        // is dressed then.
        if (lip == null) return;

        GloomShape shape = GloomShapeOf(place);
        // The ribbon is woven again from the same shape inputs used in TrimGloom, so the heights
        // here follow the laid ground.
        FinalAscentExitLip.Ribbon ribbon = FinalAscentExitLip.Weave(shape.Columns(), shape.Rows, shape.Column);
        if (shape.LaysBank) GloomLayBank(place, shape, lip, ribbon);

        uint seed = shape.Seed;
        Func<float, float, float> height = FinalAscentExitLip.OnMesh(ribbon, shape.Height);
        // free combines the GloomFree test with the under-cone test; every scatter below and the
        // surface pass use it.
        Func<float, float, float, bool> free = GloomUnderCone(shape, GloomFree(shape));
        List<FinalAscentSummitScree.Look> rockLooks = FinalAscentSummitScree.Rocks(place);
        List<FinalAscentSummitScree.Look> reedLooks = FinalAscentSummitScree.Decor(place, new[] { "Reed bundle" }, false);
        List<FinalAscentSummitScree.Look> cattailLooks = FinalAscentSummitScree.Decor(place, new[] { "Cattail Bunch" }, false);
        List<FinalAscentSummitScree.Look> leafLooks = FinalAscentSummitScree.Decor(place, new[] { "VenusLeaves" }, false);
        // All scattered pieces go under this holder, which is switched on only once every scatter
        // is done.
        Transform hold = FinalAscentExitLip.Asleep(lip, "Dressing");
        // Placement ignores position for parenting; every piece lands under the same holder.
        Func<float, float, Transform> part = (x, z) => hold;
        Vector3 shift = FinalAscentGrow.Frame(place);
        List<FinalAscentExitLip.Spot> taken = new List<FinalAscentExitLip.Spot>();
        uint print = 2166136261u;
        float shelf = GloomShelf;
        float leavesTo = GloomFire.z + 14f;

        // Each group uses the same seed with its own salt and shares taken, so later groups avoid
        // earlier ones and the order matters: crest rocks claim space first, then bank rocks,
        // reeds, cattails and leaves. Place returns how many it set down, against Want as the
        // target.
        int crest = FinalAscentExitLip.Place(height, part, shift, rockLooks, new FinalAscentExitLip.Scatter
        {
            Name = "FA_LipRock", Salt = 790103u, Want = 12, XMin = GloomFreeLeft, XMax = GloomFreeRight, ZMin = 1942f, ZMax = 1970f,
            Allow = (x, z, r) => GloomIn(shape, x, z, 1, .75f, 2, .25f) && free(x, z, r),
            Rock = true, RMin = 2.5f, RMax = 6f, SinkMin = .35f, SinkMax = .55f
        }, seed, taken, ref print);
        int bank = FinalAscentExitLip.Place(height, part, shift, rockLooks, new FinalAscentExitLip.Scatter
        {
            Name = "FA_LipRock", Salt = 64206u, Want = 16, XMin = GloomFreeLeft, XMax = GloomFreeRight, ZMin = shelf, ZMax = 1962f,
            Allow = (x, z, r) => GloomIn(shape, x, z, 1, .15f, 1, .8f) && free(x, z, r),
            Rock = true, RMin = 2f, RMax = 4.5f, SinkMin = .45f, SinkMax = .6f
        }, seed, taken, ref print);
        // Reeds also have to pass ReedLevelAt at the spot, in addition to the band and free tests
        // the cattails use.
        int reeds = FinalAscentExitLip.Place(height, part, shift, reedLooks, new FinalAscentExitLip.Scatter
        {
            Name = "FA_LipReeds", Salt = 12013u, Want = 6, XMin = -138f, XMax = 138f, ZMin = shelf, ZMax = 1939f,
            Allow = (x, z, r) => GloomIn(shape, x, z, 1, .05f, 1, .4f) && free(x, z, r) && FinalAscentStartGloom.ReedLevelAt(height, x, z, r),
            Rock = false, RMin = .85f, RMax = 1.2f, SinkMin = .7f, SinkMax = 1f
        }, seed, taken, ref print);
        int cattails = FinalAscentExitLip.Place(height, part, shift, cattailLooks, new FinalAscentExitLip.Scatter
        {
            Name = "FA_LipReeds", Salt = 51831u, Want = 8, XMin = -138f, XMax = 138f, ZMin = shelf, ZMax = 1939f,
            Allow = (x, z, r) => GloomIn(shape, x, z, 1, .05f, 1, .4f) && free(x, z, r),
            Rock = false, RMin = .85f, RMax = 1.2f, SinkMin = .1f, SinkMax = .25f
        }, seed, taken, ref print);
        // Leaves keep to ground no steeper than 0.4 and reach only up to 14 beyond the fire's z.
        int leaves = FinalAscentExitLip.Place(height, part, shift, leafLooks, new FinalAscentExitLip.Scatter
        {
            Name = "FA_LipLeaves", Salt = 7855u, Want = 6, XMin = -138f, XMax = 138f, ZMin = 1936f, ZMax = leavesTo,
            Allow = (x, z, r) => GloomIn(shape, x, z, 1, .6f, 2, 1f) && free(x, z, r) && FinalAscentExitLip.Steepness(height, x, z) <= .4f,
            Rock = false, RMin = .85f, RMax = 1.2f, SinkMin = -.05f, SinkMax = -.05f
        }, seed, taken, ref print);

        string talus = shape.Variant == GloomVariant.Cone
            ? ", " + GloomConeTalus(place, shape, height, part, shift, rockLooks, taken, ref print)
            : "";
        if (shape.Variant == GloomVariant.Talus)
        {
            // ZMax works out to shape.Back + 47, so the tail band runs from 8 before the back to
            // 47 beyond it. Each rock must also fit with its full radius inside the free x range
            // and stay at least 18 from the fire's x.
            int tail = FinalAscentExitLip.Place(height, part, shift, rockLooks, new FinalAscentExitLip.Scatter
            {
                Name = "FA_LipTalus", Salt = GloomTalusTailSalt, Want = GloomTalusTailRocks, XMin = GloomFreeLeft, XMax = GloomFreeRight,
                ZMin = shape.Back - 8f, ZMax = shape.Back + 30f + 6f + 3f + 8f,
                Allow = (x, z, r) => x - r >= GloomFreeLeft && x + r <= GloomFreeRight && Mathf.Abs(x - GloomFire.x) - r >= 18f
                                     && GloomIn(shape, x, z, 4, .2f, 4, .85f),
                Rock = true, RMin = 2f, RMax = 5f, SinkMin = .4f, SinkMax = .6f
            }, shape.Seed, taken, ref print);
            talus += $", {tail} talus boulders on the tail";
        }

        hold.gameObject.SetActive(true);
        // The surface pass covers x from GloomLipX0 to 168 and z from GloomFront to the shape's
        // dress back. It counts ground as walkable inside the band up to steepness 0.84, and uses
        // the same free test, seed and taken list as the scatters.
        FinalAscentExitLip.Dressing(new FinalAscentExitLip.Surface
        {
            Place = place,
            Shift = shift,
            XMin = GloomLipX0,
            XMax = 168f,
            ZMin = GloomFront,
            ZMax = shape.DressBack,
            Height = height,
            Walkable = (x, z) => GloomIn(shape, x, z, 1, .5f, 3, 1f) && FinalAscentExitLip.Steepness(height, x, z) <= .84f,
            Free = free,
            Part = (x, z) => lip,
            Seed = seed,
            Taken = taken
        });
        Physics.SyncTransforms();
        Plugin.Log.LogInfo($"{Tag} Solo Gloom slot {place.Index + 1}: lip dressing {crest} crest and {bank} bank rocks from " +
                           $"{FinalAscentExitLip.Names(rockLooks)}, {reeds} reeds, {cattails} cattails, {leaves} leaves{talus} print {print:X8}{GloomBackNote(place)}");
    }

    private static void AfterModBiomesKiln(ChainInstance place)
    {
        // A Kiln that follows a Citadel gets the apron and nothing else; otherwise a bridge is
        // built only when the bridge reports it is wanted.
        if (FinalAscentChain.CitadelThenKiln(FinalAscentChain.Run, place.Index))
        {
            FinalAscentKilnApron.Build(place);
            return;
        }
        if (FinalAscentKilnBridge.Wanted(FinalAscentChain.Run, place.Index))
            FinalAscentKilnBridge.Build(place);
    }

    private static void AfterModBiomesCitadel(ChainInstance place)
    {
        FinalAscentCitadelFooting.Build(place);
    }

    /// <summary>
    /// With a ramp into the next slot's Gloom, the props that slot spawned between the bridge end and the far end
    /// of the entry go when they are buried under the lip or stand on a hidden part.
    /// </summary>
    private static void HostBeforePackCaldera(ChainInstance place)
    {
        List<ChainInstance> places = FinalAscentChain.Instances;
        // Both a root and a following place are needed, because the props examined belong to the
        // next slot.
        if (place.Root == null || place.Index + 1 >= places.Count) return;

        CalderaShape shape = CalderaShapeOf(place);
        GameObject next = places[place.Index + 1].Root;
        if (!shape.Ramp || next == null) return;

        Vector3 shift = FinalAscentGrow.Frame(place);
        List<Bounds> boxes = CalderaRampHideBoxes(next, shift);
        float water = CalderaSwampWater(next, shift);
        // Only props whose z in this slot's frame lies between the bridge end and 2074 are
        // considered; inactive props are skipped.
        float zFrom = CalderaBridgeEnd;
        float zTo = 2074f;
        List<KeyValuePair<PropSpawner, GameObject>> gone = new List<KeyValuePair<PropSpawner, GameObject>>();
        // Ordinal sorting keeps the per-spawner counts in a stable order in the log.
        SortedDictionary<string, int> bySpawner = new SortedDictionary<string, int>(StringComparer.Ordinal);
        int seen = 0;
        int onHidden = 0;
        foreach (PropSpawner spawner in next.GetComponentsInChildren<PropSpawner>(false))
        {
            Transform holder = spawner.transform;
            for (int c = 0; c < holder.childCount; c++)
            {
                GameObject prop = holder.GetChild(c).gameObject;
                Vector3 local = prop.transform.position - shift;
                if (!prop.activeInHierarchy || local.z < zFrom || local.z > zTo) continue;
                seen++;
                // Burial is tested first, and the hidden-part test runs only for props that are
                // not buried, so onHidden counts the props removed for standing on a hidden part
                // alone.
                bool buried = CalderaBuried(shape, prop, shift, 2);
                bool hidden = !buried && CalderaOnHidden(shape, local, boxes, water);
                if (!buried && !hidden) continue;
                if (hidden) onHidden++;
                gone.Add(new KeyValuePair<PropSpawner, GameObject>(spawner, prop));
                // For example, two props from one spawner give an entry of 2, which is logged as
                // the spawner name followed by 2.
                bySpawner[spawner.name] = (bySpawner.TryGetValue(spawner.name, out int count) ? count : 0) + 1;
            }
        }

        // Destruction waits until the loops end so each holder's child indexes stay valid while
        // iterating. Each prop is first dropped from the waterfall stubs' records and then
        // destroyed at once.
        foreach (KeyValuePair<PropSpawner, GameObject> pair in gone)
        {
            FinalAscentWaterfallStubs.Forget(pair.Key, pair.Value);
            UnityEngine.Object.DestroyImmediate(pair.Value);
        }

        List<string> counts = new List<string>();
        foreach (KeyValuePair<string, int> entry in bySpawner)
            counts.Add($"{entry.Key} {entry.Value}");
        Plugin.Log.LogInfo($"{Tag} Solo Caldera slot {place.Index + 1}: ramp into the Gloom - {gone.Count} of {seen} props of " +
                           $"slot {place.Index + 2} went, {onHidden} of them on the arrival rock or entry slope ({boxes.Count} boxes, water {water:F1})" +
                           (counts.Count > 0 ? " (" + string.Join(", ", counts) + ")." : "."));
    }

    private static void ShowHullAhead(ChainInstance place, FinalAscentStage stage)
    {
        // Acts only on the slot right after the running stage, and only while its hull is still
        // inactive in the hierarchy.
        if (place.Index <= 0 || stage.Ordinal != place.Index - 1 || place.Root == null || place.Root.activeInHierarchy) return;

        // The hull stands up while the previous slot runs; the terrain waits.
        if (place.Terrain != null && place.Terrain.activeSelf) place.Terrain.SetActive(false);

        // Every inactive ancestor is switched on too, up to the top, because the hull stays hidden
        // while any parent is off.
        for (Transform at = place.Root.transform; at != null; at = at.parent)
            if (!at.gameObject.activeSelf) at.gameObject.SetActive(true);
        Plugin.Log.LogInfo($"{Tag} Solo {place.Kind} slot {place.Index + 1}: hull on while slot {place.Index} runs, terrain waits.");
    }

    /// <summary>
    /// Title gate: on the first slot the first point's title waits until the walk reaches the camp's z.
    /// </summary>
    private static void GateTitleAt(ChainInstance place, Vector3? camp, string what)
    {
        if (!FirstDome(place) || !camp.HasValue) return;
        // TitleGate reads this z until it is set again.
        _titleGate = camp.Value.z;
        Plugin.Log.LogInfo($"{Tag} Solo {place.Kind} slot 1: title {FinalAscentChain.Title(place.Kind)} waits for z {_titleGate:F1} " +
                           $"({what} {FinalAscentBuilder.Fmt(camp.Value)}).");
    }

    /// <summary>
    /// True for the first progress point while a gate is set; z is where its title is released.
    /// </summary>
    internal static bool TitleGate(MountainProgressHandler.ProgressPoint point, out float z)
    {
        z = _titleGate;
        // NaN stands for no gate, so no point is held back.
        if (float.IsNaN(z)) return false;
        return FinalAscentStartCamp.IsFirstPoint(point);
    }

    /// <summary>
    /// True when this slot's footing is built here: the slot builds its own, or the nadir front faces it.
    /// </summary>
    internal static bool OwnFooting(int i)
    {
        // Either route counts, so a slot that does not build its own footing can still own one
        // when the nadir front faces it.
        return BuildsFooting(i) || FinalAscentNadirFront.Faces(i);
    }

    internal static bool BuildsFooting(int i)
    {
        Footing(i, out bool own, out _);
        return own;
    }

    /// <summary>The ground place whose strip hosts index i's footing: i itself unless the footing decision redirects it.</summary>
    internal static int GroundPlace(int i)
    {
        Footing(i, out _, out int ground);
        return ground;
    }

    /// <summary>
    /// The one footing decision every reader shares: only solo Kiln and Citadel slots decide further; a Caldera
    /// slot never builds its own.
    /// </summary>
    private static void Footing(int i, out bool own, out int ground)
    {
        own = false;
        ground = i;
        // Slots that are not solo keep the defaults: no own footing and the ground at the slot
        // itself.
        if (!FinalAscentChain.SoloAt(i)) return;

        ChainInstance place = FinalAscentChain.Instances[i];
        try
        {
            switch (place.Kind)
            {
                case ChainKind.Kiln:
                    FootingKiln(i, ref own, ref ground);
                    break;
                case ChainKind.Citadel:
                    FootingCitadel(i, ref own, ref ground);
                    break;
                case ChainKind.Caldera:
                    own = false;
                    break;
            }
        }
        catch (Exception e) { Fail("Footing", place, e); own = false; ground = i; }

        // A redirect outside the instance list falls back to i, so a redirect can never point past
        // the list.
        if (ground < 0 || ground >= FinalAscentChain.Instances.Count) ground = i;
    }

    /// <summary>How much of the tail crest still belongs to this island, by its own footprint.</summary>
    private static float IslandShare(float x)
    {
        // The share is full between x -39.7 and 45.6, and beyond either end it fades over 7
        // through Smooth. For example, x 49.1 lies 3.5 past the right edge, so Smooth gets 0.5.
        const float zl = -39.7f, zr = 45.6f, fade = 7f;
        float beyond = Mathf.Max(zl - x, x - zr);
        return 1f - FinalAscentExitLip.Smooth(beyond / fade);
    }

    /// <summary>
    /// The departing end of the island's walk at x: the ground's own front terrace column, reaching out toward the
    /// sea where that column lies under the walk's exit height.
    /// </summary>
    private static void IslandJoin(float x, out float zFront, out float yFront, out float zEnd, out float yEnd)
    {
        int last = IslandFrontZ.Length - 1;
        // x is clamped to the table's span and turned into a fractional column at 2 per column.
        // For example, x = IslandX0 + 5 gives column 2.5, i 2 and r 0.5, blending entries 2 and 3.
        float column = (Mathf.Clamp(x, IslandX0, IslandX0 + last * 2f) - IslandX0) / 2f;
        // i is capped at last - 1 so that i + 1 stays inside the tables; at the clamped far end,
        // this gives r = 1.
        int i = Mathf.Min(Mathf.FloorToInt(column), last - 1);
        float r = column - i;
        zFront = Mathf.Lerp(IslandFrontZ[i], IslandFrontZ[i + 1], r);
        float frontY = Mathf.Lerp(IslandFrontY[i], IslandFrontY[i + 1], r);
        float rise = Mathf.Lerp(IslandRise[i], IslandRise[i + 1], r);

        float exit = 724.65f;
        // pocket is Smooth of how far the front lies under the exit height, and it scales how far
        // zEnd reaches beyond the first 3 toward IslandSeaReach.
        float pocket = FinalAscentExitLip.Smooth(exit - frontY);
        // The front is never lower than the exit height, and it sits at least 0.3 above the
        // column's own height.
        yFront = Mathf.Max(frontY + .3f, exit);
        zEnd = zFront + 3f + Mathf.Max(0f, IslandSeaReach - zFront - 3f) * pocket;
        // The end height follows the column's rise over the reach and is not lower than the exit;
        // it is then dropped by 0.6.
        yEnd = Mathf.Max(frontY + rise * (zEnd - zFront), exit) - .6f;
    }

    /// <summary>The cube's shore height and where the sea reach begins, both moved by the offset to the nadir.</summary>
    private static float SeaBrink(Vector3 toNadir, out float shore)
    {
        // Both results are fixed numbers moved by the nadir offset, by y for the shore and by z
        // for the sea; x plays no part.
        shore = 724.65f + toNadir.y;
        float sea = 149f + toNadir.z;
        return sea;
    }

    private static float IslandJoinLip(Vector3 toNadir, float x, out float zFront, out float yFront, out float zEnd, out float yEnd)
    {
        // x is moved into the island's own frame for the lookup, and the outputs are moved back by
        // the offset; the share is read in the island's frame as well.
        float xp = x - toNadir.x;
        IslandJoin(xp, out zFront, out yFront, out zEnd, out yEnd);
        zFront += toNadir.z; zEnd += toNadir.z; yFront += toNadir.y; yEnd += toNadir.y;
        return IslandShare(xp);
    }

    private static List<ChainInstance> Places()
    {
        List<ChainInstance> places = new List<ChainInstance>();
        // Outside a chain build, the list is empty and no solo place is handled.
        if (!FinalAscentBuilder.ChainBuild) return places;
        foreach (ChainInstance one in FinalAscentChain.Instances)
            if (one.Solo) places.Add(one);
        return places;
    }

    /// <summary>
    /// Returns null for a missing array or an index out of range, so callers can pass any index.
    /// </summary>
    private static FinalAscentStage StageAt(FinalAscentStage[] stages, int i)
        => stages != null && i >= 0 && i < stages.Length ? stages[i] : null;

    private static void Fail(string hook, ChainInstance place, Exception ex)
    {
        // The full exception goes into the log with the slot, its kind and the hook name.
        Plugin.Log.LogError($"{Tag} Solo {place.Kind} slot {place.Index + 1}: {hook} failed: {ex}");
    }
}
