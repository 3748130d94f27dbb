/*
 * Grows one chain segment by its planned growth, with a separate grower for each biome kind:
 * Alpine, Mesa, Nadir, Caldera, Gloom and Kiln. Each grower reads the growth from the place
 * (place.Grow or Back(place)) and returns early when the relevant component is zero. Otherwise it
 * moves the back parts by the growth, then tiles, stacks, shrinks or squashes the spawner fields,
 * and stretches zones, planes and sound. Values are folded along the way into a print code, which
 * is logged with a summary line. AlpineLedgesMore (keyed by slot index) and CalderaTiles (keyed by
 * root object) hold per-slot data that persists between calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        // ------------------------------------------------------------------
        // ALPINE
        // ------------------------------------------------------------------
        private static void GrowAlpine(ChainInstance place, int percent)
        {
            // Alpine grows in height only. The sign of grow picks the branch: positive cuts and
            // weaves the walls and stacks fields, negative lowers or squashes them.
            float grow = place.Grow.y;
            Transform root = place.Root.transform;
            Transform segment = AlpineAt(root, AlpineSegment);
            // The slot's extra-ledge entry is dropped before any early return, so a set stored by
            // an earlier call for this slot cannot outlive the current growth.
            AlpineLedgesMore.Remove(place.Index);
            // With zero growth or no segment, only a warning is written and nothing is moved.
            if (grow == 0f || segment == null)
            {
                Plugin.Log.LogWarning(Tag + " Grow Alpine slot " + (place.Index + 1)
                    + " p" + percent + ": nothing to grow (growth "
                    + grow.ToString("0.###", Inv) + ", segment " + (segment != null) + ").");
                return;
            }
            // A stair plan exists only when growing. It is salted per place with the key "stairs".
            StairPlan stairs = grow > 0f ? StairPlanOf(ChainKind.Alpine, percent, SaltOf(place, "stairs")) : null;
            // Growing uses the full growth vector, including its z run. Shrinking keeps only the
            // vertical part, e.g. Grow (0, -4, 3) gives grown (0, -4, 0), so lowered parts do not
            // shift along z.
            Vector3 grown = grow > 0f ? place.Grow : new Vector3(0f, grow, 0f);
            // A missing plan or a stair run that differs from the growth's z is logged as an
            // error, but the growth still proceeds.
            if (grow > 0f && (stairs == null || stairs.Run != place.Grow.z))
            {
                Plugin.Log.LogError(Tag + " Grow Alpine slot " + (place.Index + 1)
                    + " p" + percent + ": staircase run " + (stairs != null ? ShoreNum(stairs.Run) : "none")
                    + " does not match the growth z " + ShoreNum(place.Grow.z) + ".");
            }
            // One log per side found, each later added to both the print and the summary text.
            List<AlpineWallLog> walled = new List<AlpineWallLog>();
            // End jobs are gathered only in the growing branch, so when shrinking the weave, ledge
            // and end-piece loops below do nothing.
            List<AlpineEndJob> ends = new List<AlpineEndJob>();
            foreach (string side in AlpineSides)
            {
                // Each side names both a child and its "_Bot" grandchild under the segment, so the
                // wall path is built from the side text twice.
                Transform wall = AlpineAt(segment, "WallSnow_" + side + "/WallSnow_" + side + "_Bot");
                if (wall == null) { Plugin.Log.LogWarning(Tag + " Grow Alpine slot "
                    + (place.Index + 1) + ": wall '" + side + "' missing."); continue; }
                AlpineWallLog log = new AlpineWallLog { Side = side };
                if (grow > 0f)
                {
                    // AlpineWallCut may return no job; only the non-null jobs are woven and given
                    // end pieces later.
                    AlpineEndJob end = AlpineWallCut(place, wall, grown, log);
                    if (end != null) ends.Add(end);
                }
                else AlpineWallLow(place, wall, grown, log);
                walled.Add(log);
            }
            // The mirror coordinate is computed once from all ends, and the same value is handed
            // to weaving, ledge side selection, shoulders and end pieces.
            float mirror = AlpineMirrorOf(ends, segment);
            int ledges = 0;
            bool kept = false;
            foreach (AlpineEndJob end in ends)
            {
                AlpineWallWeave(place, end, stairs, mirror);
                if (end.Stairs != null && end.Grid != null)
                {
                    StairLedges get = LedgesOf(end.Grid, end.Stairs, root.position);
                    List<CutPoint> line = end.Line;
                    // The sign tells AlpineLedgesOwnSide which side of the mirror this end lies
                    // on. For example, with mirror 0, a last line point at x 2.5 gives +1, and at
                    // x -1 gives -1.
                    AlpineLedgesOwnSide(get,
                        mirror, line[line.Count - 1].P.x >= mirror ? 1f : -1f);
                    // The first end with stairs and a grid has its ledges kept through KeepLedges.
                    // Each later one overwrites the slot's extra entry, so with three such ends
                    // only the last extra set remains.
                    if (!kept)
                    {
                        KeepLedges(place, get);
                        kept = true;
                    }
                    else AlpineLedgesMore[place.Index] = get;
                    // Step boxes 1 through Steps are counted when their width is positive; box 0
                    // is never counted. For example, Steps 3 with widths 5, 2, 0, 1.5 counts 2.
                    for (int s = 1; s <= end.Stairs.Steps; s++)
                        ledges += get.Box[s].width > 0f ? 1 : 0;
                }
            }
            // End pieces run in a second loop, after every end has been woven and its ledges
            // stored.
            foreach (AlpineEndJob end in ends)
                AlpineEndPieces(place, end, mirror);
            int rose = 0, lowered = 0;
            // Root-level tops that exist are moved by the full grown vector; rose counts how many
            // were found.
            foreach (string name in AlpineRootTops)
            {
                Transform t = AlpineAt(root, name);
                if (t != null) { Move(place, t, grown, true); rose++; }
            }
            AlpineSplitPiles(place, root, grown);
            int stacked = 0, squashed = 0, shouldered = 0;
            foreach (string name in AlpineVariants)
            {
                Transform variant = AlpineAt(segment, name);
                if (variant == null) continue;
                // Inactive spawners are included as well (the true argument), then filtered by
                // AlpineLive.
                foreach (PropSpawner spawner in variant.GetComponentsInChildren<PropSpawner>(true))
                {
                    if (!AlpineLive(spawner.transform, variant)) continue;
                    // The path below the variant and the plain spawner name together are the keys
                    // that every Alpine table lookup below uses.
                    string below = AlpinePathBelow(spawner.transform.parent, variant);
                    string field = FinalAscentNames.Plain(spawner.name);
                    // Top spawners just ride up with the growth, count as tops, and skip all
                    // tiling.
                    if (AlpineTopOf(below, field))
                    {
                        Move(place, spawner.transform, grown, true);
                        rose++;
                        continue;
                    }
                    // A non-positive pitch marks a field that is not tiled. When shrinking, such a
                    // field is squashed only if it is listed as a foot; otherwise it is left
                    // alone.
                    float pitch = AlpinePitchOf(below, field, out bool lower);
                    if (pitch <= 0f)
                    {
                        if (grow < 0f && AlpineSquashFootOf(below, field))
                        {
                            AlpineSquashSpawner(place, spawner, false);
                            squashed += 1;
                        }
                        continue;
                    }
                    // When growing, the field is stacked along its pitch. Only fields flagged as
                    // shouldered also get shoulder pieces, whose count adds to shouldered.
                    if (grow > 0f)
                    {
                        AlpineTileStack(place, spawner, pitch, grow, stairs,
                            AlpineAimOf(below, field));
                        stacked += 1;
                        if (AlpineShoulderOf(below, field))
                            shouldered += AlpineShoulders(place, spawner, pitch,
                                grow, mirror, stairs);
                    }
                    else if (lower)
                    {
                        // Fields marked lower move down with the growth. A negative count from the
                        // table leaves the spawn count unchanged.
                        Move(place, spawner.transform, grown, true);
                        int count = AlpineLowCountOf(below, field);
                        if (count >= 0) SetCount(spawner, count);
                        lowered += 1;
                    }
                    else
                    {
                        // Remaining tiled fields under a shrink are squashed instead of moved.
                        AlpineSquashSpawner(place, spawner, false);
                        squashed += 1;
                    }
                }
            }
            if (grow < 0f)
            {
                // The capybara spawner is squashed only on a shrink, and with the flag true,
                // unlike the field squashes above.
                PropSpawner capy = AlpineAt(segment, "Capybara")?.GetComponent<PropSpawner>();
                if (capy != null) { AlpineSquashSpawner(place, capy, true); squashed += 1; }
            }
            // The quad growth gets the z run only when growing; on a shrink it gets zero depth.
            float span = grow > 0f ? place.Grow.z : 0f;
            int quads = AlpineGrowQuads(segment, grow, span);
            AlpineStretchStorm(place, root, grow);
            int count0 = TileCountOf(place);
            // The order of print entries fixes the code: percent, grow, rose, lowered, stacked,
            // tile count and quads come first. Then come squashed or shouldered, then steps, run
            // and ledges when there is a plan, then each wall's print. Reordering any of these
            // changes every code.
            List<object> print = new List<object> { percent, grow, rose, lowered, stacked, count0, quads };
            if (grow < 0f) print.Add(squashed);
            else print.Add(shouldered);
            string stairPart = "";
            if (stairs != null)
            {
                print.Add(stairs.Steps);
                print.Add(stairs.Run);
                print.Add(ledges);
                stairPart = "stairs " + stairs.Steps + " steps depth " + ShoreNum(stairs.Depth)
                    + " pitch " + ShoreNum(stairs.Pitch) + " dZ " + ShoreNum(stairs.Run)
                    + " ledges " + ledges + "; ";
            }
            string wallPart = "";
            foreach (AlpineWallLog w in walled)
            {
                print.Add(w.Print());
                // Wall texts are joined with "; ". The first one gets no leading separator because
                // wallPart is still empty.
                wallPart += (wallPart.Length > 0 ? "; " : "") + w.Text();
            }
            // The summary names only the counters that matter for the branch: squashed for a
            // shrink, shoulders for a growth.
            LogPrint(place,
                "walls " + wallPart + "; " + stairPart + "tops " + rose + " lowered " + lowered + " "
                    + (grow < 0f ? "squashed " + squashed + " " : "") + "stacked " + stacked + " "
                    + (grow > 0f ? "shoulders " + shouldered + " " : "") + "tiles " + count0 + " quads " + quads,
                Print(print.ToArray()));
        }

        // ------------------------------------------------------------------
        // MESA
        // ------------------------------------------------------------------
        private static void GrowMesa(ChainInstance place, int percent)
        {
            Of(ChainKind.Mesa);
            Transform root = place.Root.transform;
            // Mesa takes its growth from Back(place). A zero vector returns silently, with no log
            // line.
            Vector3 delta = Back(place);
            if (delta == Vector3.zero)
            {
                return;
            }
            // The print starts with percent. The wall, the lifted count, the spawners and the sun
            // then append to this same list in that order, and that order shapes the final code.
            List<object> print = new List<object> { percent };

            string wall = MesaGrowWall(place, root, delta, print);

            // The campfire and the end point are lifted by the same delta.
            int lifted = 0;
            // Each part is looked up by its full path from the root; a missing one is warned about
            // and skipped without stopping the rest.
            foreach (string path in new[] { "Desert_Campfire/Snow_Campfire", "Desert_Segment/Misc/End Point" })
            {
                Transform t = root.Find(path);
                if (t == null)
                {
                    Plugin.Log.LogWarning(Tag + " Grow Mesa slot " + (place.Index + 1)
                        + ": '" + path + "' missing - not lifted.");
                    continue;
                }
                // The delta is in the root's local frame. TransformVector turns it into a world
                // vector using the root's rotation and scale (not its position) before the part is
                // moved.
                Move(place, t, root.TransformVector(delta), true);
                lifted++;
            }
            // Only the number of parts actually found enters the print, so a missing part changes
            // the code.
            print.Add(lifted);

            string spawners = MesaGrowSpawners(place, root, delta, print);
            string sun = MesaStretchSun(root, delta, print);

            uint code = Print(print.ToArray());
            LogPrint(place,
                wall + ", lifted " + lifted + ", " + spawners + ", " + sun, code);
        }

        // ------------------------------------------------------------------
        // NADIR
        // ------------------------------------------------------------------
        private static void GrowNadir(ChainInstance place, int percent)
        {
            // A missing beach segment throws instead of warning. That failure aborts the Nadir
            // grow entirely.
            Transform seg = place.Root.transform.Find(NadirSegment);
            if (seg == null)
            {
                throw new InvalidOperationException("'Beach/Beach_Segment' missing in '"
                    + place.Root.name + "'");
            }
            Vector3 dz = place.Grow;
            // Growth with no vertical part counts as no growth, even when z is non-zero.
            if (dz == Vector3.zero || dz.y == 0f)
            {
                Plugin.Log.LogWarning(Tag + " Grow Nadir slot " + (place.Index + 1)
                    + " p" + percent.ToString("000") + ": no growth in the plan - left as is.");
                return;
            }
            NadirReport report = new NadirReport();
            report.Print.Add(percent);
            report.Print.Add(dz);
            // The previous gate state is saved and the gate is opened for the line work. The
            // finally block restores it even if tiling or squashing throws.
            bool gate = FinalAscentNadir.Open;
            FinalAscentNadir.Gate(true);
            try
            {
                // Rising growth tiles the lines and moves the wreck. Falling growth squashes the
                // lines and leaves the wreck where it is.
                if (dz.y > 0f)
                {
                    NadirTileLines(place, seg, dz, report);
                    NadirMoveWreck(place, seg, dz, report);
                }
                else NadirSquashLines(place, seg, dz, report);
            }
            finally { FinalAscentNadir.Gate(gate); }
            // The remaining steps run after the gate is restored and for both signs of growth.
            // Each one adds its own fields to the report.
            NadirLiftTops(place, seg, dz, report);
            NadirGrowGhosts(place, dz, report);
            NadirStretchMood(seg, dz, report);
            NadirMoveAmbience(seg, dz, percent, report);
            uint code = Print(report.Print.ToArray());
            // The format "+0.0;-0.0" always prints a sign, e.g. 2.5 becomes "+2.5" and -1 becomes
            // "-1.0". X8 writes the print code as eight hex digits.
            Plugin.Log.LogInfo(string.Format(Inv,
                "{0} Grow Nadir slot {1} p{2:000}: dY {3:+0.0;-0.0} dZ {4:+0.0;-0.0}"
                + ", lines {5} ({6} content by route share), line tiles {7}, {8}, top {9}"
                + ", {10}, {11}, ambience {12}, print {13:X8}",
                Tag, place.Index + 1, percent, dz.y, dz.z, report.Lines, report.Content, report.Tiles,
                report.Wreck, report.Tops, report.Ghosts, report.Zone, report.Ambience, code));
        }

        // ------------------------------------------------------------------
        // CALDERA
        // ------------------------------------------------------------------
        private static void GrowCaldera(ChainInstance place, int percent)
        {
            // Caldera grows only along z, taking that component of Back(place); zero returns
            // silently.
            float dz = Back(place).z;
            if (dz == 0f)
            {
                return;
            }
            Transform root = place.Root.transform;
            // The root position is captured before anything moves. It is the reference for
            // measuring field spans and for the tile offsets folded into the print.
            Vector3 back = root.position;
            Vector3 shift = new Vector3(0f, 0f, dz);
            // The layout is salted per place with the key "rest" and drives rest, statue, lava,
            // eruptions, sound and rims.
            CalderaLayout plan = CalderaLayoutOf(dz, percent,
                SaltOf(place, "rest"));
            Plugin.Log.LogInfo(Tag + " Grow Caldera slot " + (place.Index + 1)
                + " p" + percent.ToString("000") + ": " + CalderaStep(place, "back-set check",
                () => CalderaCheckBackSet(place, root)));
            int moved = 0;
            // Each back-set part found is shifted by dz. Missing parts stay in place, and the log
            // reports moved over total.
            foreach (string name in CalderaBackSet)
            {
                Transform t = root.Find(name);
                if (t == null)
                {
                    Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1)
                        + ": back part '" + name + "' not found - stays.");
                    continue;
                }
                Move(place, t, shift, true);
                moved++;
            }
            // The fields are tiled along z up to the growth's depth, or shortened.
            List<KeyValuePair<PropSpawner, int>> made =
                new List<KeyValuePair<PropSpawner, int>>();
            Dictionary<string, List<PropSpawner>> byField =
                new Dictionary<string, List<PropSpawner>>(StringComparer.Ordinal);
            List<string> counts = new List<string>();
            // The print is seeded with the kind, percent, dz and moved count, then extended field
            // by field.
            uint print = Print("Caldera", percent, dz, moved);
            foreach (CalderaField field in CalderaFields)
            {
                Transform node = root.Find(field.Path);
                PropSpawner spawner = node != null ? node.GetComponent<PropSpawner>() : null;
                if (spawner == null)
                {
                    Plugin.Log.LogWarning(Tag + " Grow Caldera slot " + (place.Index + 1)
                        + ": field '" + field.Path + "' not found - not tiled.");
                    continue;
                }
                Vector2 span = CalderaSpanOf(spawner, back);
                // The leaf is the text after the last slash. A path with no slash gives index -1 +
                // 1 = 0, which is the whole path.
                string leaf = field.Path.Substring(field.Path.LastIndexOf('/') + 1);
                // The measured span must lie within 1 unit of the table at both ends, and the
                // spawn count must match exactly. For example, table 40-80 with measured 40.6-81.2
                // is off by 1.2 at the far end, so it warns; the measured span is used either way.
                if (Mathf.Abs(span.x - field.A) > 1f || Mathf.Abs(span.y - field.B) > 1f
                    || spawner.nrOfSpawns != field.N)
                {
                    Plugin.Log.LogWarning(Tag + " Grow Caldera slot "
                        + (place.Index + 1) + ": field '" + leaf + "' measures z "
                        + span.x.ToString("F1") + "-" + span.y.ToString("F1") + " N "
                        + spawner.nrOfSpawns + ", table " + field.A.ToString("F1") + "-"
                        + field.B.ToString("F1") + " N " + field.N
                        + " - the measured rectangle is used.");
                }
                // Each original field is recorded with its spawn count at this moment. The shrink
                // branch updates this entry after shrinking.
                made.Add(new KeyValuePair<PropSpawner, int>(spawner, spawner.nrOfSpawns));
                List<PropSpawner> set = new List<PropSpawner> { spawner };
                byField[field.Path] = set;
                // Growing adds tiles behind the field. Each tile is recorded, added to the field's
                // set, and folded into the print with its z offset from the pre-move root.
                if (dz > 0f)
                {
                    List<PropSpawner> tiles = TileField(place, spawner,
                        span.x, span.y, dz);
                    foreach (PropSpawner t in tiles)
                    {
                        made.Add(new KeyValuePair<PropSpawner, int>(t, t.nrOfSpawns));
                        set.Add(t);
                        print = Print(print, t.name, t.nrOfSpawns, t.area,
                            t.transform.position.z - back.z);
                    }
                    counts.Add(leaf + " " + tiles.Count);
                }
                else
                {
                    Vector2 before;
                    // Signature fields are clamped by the positive shrink amount -dz and ended at
                    // the clamped far edge and count. Other fields go through ShrinkField.
                    if (CalderaSignature(field.Path))
                    {
                        CalderaClamp(span.x, span.y, spawner.nrOfSpawns,
                            -dz, out float clampFar, out int clampCount);
                        CalderaEndAt(place, spawner, span.x, span.y, clampFar,
                            clampCount);
                    }
                    else ShrinkField(place, spawner, span.x, span.y, -dz);
                    // The span is measured again after shrinking, so the print and the log show
                    // the shortened rectangle.
                    before = CalderaSpanOf(spawner, back);
                    // No tiles were added in this branch, so the last entry is this spawner's own
                    // entry, and it is updated to the count after shrinking.
                    made[made.Count - 1] = new KeyValuePair<PropSpawner, int>(
                        spawner, spawner.nrOfSpawns);
                    print = Print(print, leaf, spawner.nrOfSpawns, before);
                    counts.Add(leaf + " "
                        + before.x.ToString("F0", Inv) + "-"
                        + before.y.ToString("F0", Inv) + "/" + spawner.nrOfSpawns);
                }
            }
            // Forget the tile records of destroyed roots, then remember this one's.
            List<GameObject> gone = new List<GameObject>();
            // Unity's overloaded == makes destroyed objects compare equal to null. The keys are
            // collected first because removing from a dictionary while enumerating it throws.
            foreach (GameObject key in CalderaTiles.Keys)
            {
                if (key == null) gone.Add(key);
            }
            foreach (GameObject key in gone)
            {
                CalderaTiles.Remove(key);
            }
            // This root's record replaces any earlier one, so growing the same root again keeps
            // only the newest list.
            CalderaTiles[place.Root] = made;
            // The lambda captures print, so the ref updates inside CalderaRest land in this local
            // and carry into the later Print calls.
            string rest = plan.Rest != null ? CalderaStep(place, "rest",
                () => CalderaRest(place, root, plan, byField, made, ref print)) : null;
            string statueLog = CalderaStep(place, "statue",
                () => CalderaStatue(place, root, plan));
            string lava;
            // A lava failure is logged in full, and a short placeholder keeps the summary line and
            // the later steps going.
            try { lava = CalderaLava(place, root, plan, ref print); }
            catch (Exception ex)
            {
                Plugin.Log.LogError(Tag + " Grow Caldera slot " + (place.Index + 1)
                    + ": lava tiles failed: " + ex);
                lava = "lava tiles failed";
            }
            string eruptions = CalderaStep(place, "eruptions",
                () => CalderaErupt(place, root, plan));
            string zones = CalderaStep(place, "zones",
                () => CalderaZones(place, root, dz));
            string sound = CalderaStep(place, "sound",
                () => CalderaSound(place, root, plan));
            uint rimPrint = 0;
            // Rims run only when the plan asks for some; otherwise rimPrint stays 0 in the final
            // print.
            string rims = plan.Rims > 0 ? CalderaStep(place, "rim",
                () => CalderaRims(place, root, plan, out rimPrint)) : null;
            Transform post = root.Find(CalderaPostPath);
            // A missing post object is passed on as null. The returned flag says whether the lava
            // view's end moved and decides the extra log phrase.
            bool viewMoved = FinalAscentLavaPost.ExtendEnd(
                post != null ? post.GetComponent<LavaPost>() : null, dz);
            // The final print folds in the layout's statue and the counts of lava, windows and
            // sound, plus the view flag and the rim print.
            print = Print(
                    print,
                    plan.Statue,
                    plan.Lava.Count,
                    plan.Windows.Count,
                    plan.Sound.Count,
                    viewMoved,
                    rimPrint);
            LogPrint(place,
                "z " + dz.ToString("+0;-0", Inv) + " behind " + CalderaCut.ToString("F0", Inv)
                + ", back set " + moved + "/" + CalderaBackSet.Length + " moved, fields "
                + (dz > 0f ? "tiled" : "shortened") + " (" + string.Join(", ", counts.ToArray())
                + "), " + statueLog + ", " + lava + ", " + eruptions + ", " + zones + ", " + sound
                + (rims != null ? ", " + rims : "") + (rest != null ? ", " + rest : "")
                + (viewMoved ? ", lava view ends "
                    + dz.ToString("+0;-0", Inv) + " further" : ""),
                print);
        }

        // ------------------------------------------------------------------
        // GLOOM
        // ------------------------------------------------------------------
        private static void GrowGloom(ChainInstance place, int percent)
        {
            // Gloom grows only along z, read straight from place.Grow; zero returns silently.
            float dz = place.Grow.z;
            Transform root = place.Root.transform;
            if (dz == 0f)
            {
                return;
            }
            Vector3 shift = new Vector3(0f, 0f, dz);
            // The root's z before any move is the base for every relative distance below: spans,
            // plane ends, band and reach.
            float front = root.position.z;
            // Every missing path is collected here and reported in a single warning near the end
            // instead of one warning each.
            List<string> absent = new List<string>();
            uint print = Print("Gloom", place.Index, percent, dz);

            // 1. The spawner fields.
            List<KeyValuePair<PropSpawner, Vector2>> spawners =
                new List<KeyValuePair<PropSpawner, Vector2>>();
            foreach (string path in GloomFields)
            {
                PropSpawner spawner = GloomFind<PropSpawner>(root, path, absent);
                // Spawners under a hidden solo branch are left out entirely, so they are neither
                // tiled nor shrunk.
                if (spawner == null || FinalAscentSolo.UnderHidden(spawner.transform))
                {
                    continue;
                }
                // Each field's rectangle is measured now, before anything moves, so the tiling
                // below works from the pre-growth extent.
                spawners.Add(new KeyValuePair<PropSpawner, Vector2>(
                    spawner, GloomRectOf(spawner)));
            }
            PropSpawner statue = GloomFind<PropSpawner>(root, GloomStatuePath, absent);
            Vector2 statueRect = statue != null ? GloomRectOf(statue) : Vector2.zero;

            // 2. The fence columns, front and back.
            List<Transform> fences = new List<Transform>();
            List<Transform> fences0 = new List<Transform>();
            foreach (string side in GloomFenceSides)
            {
                Transform col = GloomFind<Transform>(root, side, absent);
                Transform front0 = col != null ? col.Find(GloomFenceFront) : null;
                Transform back0 = col != null ? col.Find(GloomFenceBack) : null;
                if (front0 == null || back0 == null)
                {
                    absent.Add(side + "/" + (front0 == null ? GloomFenceFront : GloomFenceBack));
                    continue;
                }
                fences.Add(front0);
                fences0.Add(back0);
            }
            // The fence pitch is the z gap from the first side's front piece to its back piece;
            // with no fences the constant is used. For example, a measured 23.4 against a constant
            // of 20 is more than 1 apart, so the constant replaces it.
            float pitch = fences.Count > 0
                ? fences0[0].position.z - fences[0].position.z : GloomFencePitch;
            if (Mathf.Abs(pitch - GloomFencePitch) > 1f)
            {
                Plugin.Log.LogWarning(Tag + " Grow Gloom slot " + (place.Index + 1)
                    + ": fence pitch " + pitch.ToString("F1") + " instead of "
                    + GloomFencePitch.ToString("F1")
                    + " - level4 constant used.");
                pitch = GloomFencePitch;
            }

            // 3. The back set moves the whole growth back.
            List<Transform> backParts = new List<Transform>();
            foreach (string path in GloomBackParts)
            {
                Transform node = GloomFind<Transform>(root, path, absent);
                if (node != null)
                {
                    backParts.Add(node);
                }
            }
            // Back fence pieces move with the back set, while the front pieces stay and are copied
            // from in step 6.
            backParts.AddRange(fences0);
            // The lip is looked for only on a solo place, by the name FinalAscentSolo gives for
            // it.
            Transform lip = place.Solo
                ? root.Find(FinalAscentSolo.GloomLipName(place)) : null;
            if (lip != null)
            {
                backParts.Add(lip);
            }
            Peak.GhostBallSpawner ghostBall = GloomFind<Peak.GhostBallSpawner>(
                root, GloomGhostBallPath, absent);
            Transform ballDeep = ghostBall != null ? ghostBall.spawnMaxDepthTransform : null;
            // The ghost ball's depth marker moves only if it lies under this root, so a marker
            // elsewhere in the scene is not shifted.
            if (ballDeep != null && ballDeep.IsChildOf(root))
            {
                backParts.Add(ballDeep);
            }
            // Part names enter the print in list order: the listed back parts, then back fences,
            // lip and depth marker.
            foreach (Transform part in backParts)
            {
                Move(place, part, shift, true);
                print = Print(print, part.name);
            }

            // 4. The floor and the planes.
            string floor = GloomStretchFloor(place, root, dz, absent, ref print);
            // Both plane ends are returned as absolute z and folded into the print relative to the
            // front.
            float plane = GloomExtendPlane(root, GloomWaterPath, dz, true, absent);
            float planeIce = GloomExtendPlane(root, GloomPlanePath, dz, false, absent);
            print = Print(print, plane - front, planeIce - front);

            // 5. The zone boxes follow the floor.
            Transform sleep = GloomFind<Transform>(root, GloomSleepPath, absent);
            int zones = 0;
            if (sleep != null)
            {
                List<Transform> kept = new List<Transform>();
                foreach (string name in GloomSleepKeep)
                {
                    Transform t = sleep.Find(name);
                    if (t != null) kept.Add(t);
                }
                // The sleep zone stretches forward by dz, with the named children passed so they
                // are treated separately.
                zones += StretchZone(sleep, Vector3.forward, dz, kept.ToArray());
            }
            ReverbCapZone reverb = GloomFind<ReverbCapZone>(root, GloomReverbPath, absent);
            if (reverb != null)
            {
                // The reverb box centre moves by half the growth while its z extent gains the full
                // growth, e.g. dz 10 gives centre +5 and extents.z +10.
                reverb.transform.position += shift * 0.5f;
                reverb.extents = new Vector3(reverb.extents.x, reverb.extents.y,
                    reverb.extents.z + dz);
                zones += 1;
            }

            // 6. The fences: copies out of the front set, or set off.
            GloomFencePlan(dz, pitch, out int copies, out float fenceStep, out float cover);

            int fenced = 0;
            foreach (Transform col in fences)
            {
                // A shrink adds no copies; each front column is only set off, using index 0 and
                // the pitch.
                if (dz < 0f)
                {
                    GloomFenceSetOff(root, col, 0, pitch);
                    continue;
                }
                for (int i = 1; i <= copies; i++)
                {
                    // Copy i is placed at pitch + (i - 1) * step. With pitch 20 and step 18,
                    // copies 1 to 3 sit at 20, 38 and 56.
                    GloomFenceCopy(root, col, i, pitch + (i - 1) * fenceStep, pitch);
                    fenced++;
                }
            }
            print = Print(print, copies, fenceStep, cover, fenced);

            // 7. The spawner fields: tiled or shortened.
            int flockZ = 0;
            // A value of -1 means no cut field was met, and the spirit-fire phrase is then left
            // out of the log.
            int flccaveLoad = -1;
            int flockBack = 0;
            foreach (KeyValuePair<PropSpawner, Vector2> entry in spawners)
            {
                PropSpawner spawner = entry.Key;
                float far = entry.Value.x;
                float closing = entry.Value.y;
                // The spawn count before tiling or shrinking is the base that GloomRunCount works
                // from.
                int vanilla = spawner.nrOfSpawns;
                bool load, cut;
                // GloomRunField reports whether the field carries a load and, through cut, whether
                // it is the cut field.
                load = GloomRunField(root, spawner, out cut);
                if (dz > 0f)
                {
                    List<PropSpawner> tiles = TileField(place, spawner, far, closing, dz);
                    if (load)
                    {
                        // Load fields get their tiles' counts from GloomRunCount with 0 as the
                        // current count.
                        GloomRunTiles(tiles, GloomRunCount(vanilla, dz, cut, 0));
                    }
                    foreach (PropSpawner tile in tiles)
                    {
                        // Safe-zone managers are stripped from each tile, and the number removed
                        // is reported as the managers switched off.
                        flockBack += GloomStripSafeZones(tile);
                        print = Print(print, tile.name, tile.nrOfSpawns);
                    }
                    flockZ += tiles.Count;
                    if (cut)
                    {
                        // The cut field's load is its original count plus the sum over its tiles.
                        flccaveLoad = vanilla + GloomSum(tiles);
                    }
                }
                else
                {
                    // The shrink amount comes from the field's near and far ends relative to the
                    // front, the cut line and dz. A field that needs none gets renew 0, and its
                    // count is not reset.
                    float renew = GloomShrinkLoss(far - front, closing - front,
                        GloomCut, dz);
                    ShrinkField(place, spawner, far, closing, renew);
                    if (load && renew > 0f)
                    {
                        SetCount(spawner, GloomRunCount(vanilla, dz, cut, spawner.nrOfSpawns));
                    }
                    print = Print(print, spawner.name, spawner.nrOfSpawns, renew);
                    if (cut)
                    {
                        flccaveLoad = spawner.nrOfSpawns;
                    }
                }
            }

            string statueLog = GloomStretchStatue(place, statue,
                statueRect, front, dz, ref print);
            // The bed follower is added only once and reused afterwards. Home is taken from the
            // bed's local position at the time of this call.
            Transform bed = dz > 0f ? root.Find(GloomBedPath) : null;
            if (bed != null)
            {
                FinalAscentGloomBedFollow follow = bed.gameObject.GetComponent
                    <FinalAscentGloomBedFollow>();
                if (follow == null)
                {
                    follow = bed.gameObject.AddComponent<FinalAscentGloomBedFollow>();
                }
                follow.Reach = dz;
                follow.Home = bed.localPosition;
            }
            if (dz < 0f)
            {
                // On a shrink, the band runs from GloomCut + dz to GloomCut. For example, a cut of
                // 100 with dz -30 gives a band from 70, and a front set reaching 65 leaves 5
                // clear.
                float band = GloomCut + dz;
                float reach = GloomMeasureFront(root) - front;
                string over = reach > band ? " - FRONT SET REACHES INTO THE BAND" : "";
                Plugin.Detail(Tag + "   Grow Gloom slot " + (place.Index + 1) + ": band z "
                    + band.ToString("F1") + "-" + GloomCut.ToString("F1")
                    + " out, front set measured to " + reach.ToString("F1")
                    + " (plan " + GloomFrontReach.ToString("F1") + ", "
                    + (band - reach).ToString("F1") + " clear)" + over + ".");
            }
            if (absent.Count > 0)
            {
                Plugin.Log.LogWarning(Tag + " Grow Gloom slot " + (place.Index + 1)
                    + ": not found - " + string.Join(", ", absent.ToArray()) + ".");
            }
            // The whole growth is logged with the print built in steps 1 to 7 and the statue.
            GloomListUnclassified(place, root);
            LogPrint(place,
                "z " + dz.ToString("+0;-0", Inv) + " from " + GloomCut.ToString("F1")
                + ", " + backParts.Count + " parts moved, " + floor
                + ", water to " + (plane - front).ToString("F0", Inv) + ", plane to "
                + (planeIce - front).ToString("F0", Inv) + ", " + zones + " zones, "
                + (dz > 0f ? fenced + " unscaled fence pieces (joins overlap "
                    + cover.ToString("F0", Inv) + ")"
                    : "front fences set off (overlap " + cover.ToString("F0", Inv) + ")")
                + ", " + (flccaveLoad >= 0 ? flccaveLoad + " spirit fires, " : "")
                + (dz > 0f
                    ? flockZ + " tiles of " + spawners.Count + " spawners ("
                        + flockBack + " safe-zone managers off)"
                    : spawners.Count + " spawners cut back") + ", " + statueLog
                + (bed != null ? ", bed follows" : ""), print);
        }

        // ------------------------------------------------------------------
        // KILN
        // ------------------------------------------------------------------
        private static void GrowKiln(ChainInstance place, int percent)
        {
            // Kiln grows only upward. Non-positive height or missing bands only warns and returns.
            float dy = place.Grow.y;
            float[] bands = Of(ChainKind.Kiln).Bands;
            if (dy <= 0f || bands == null)
            {
                Plugin.Log.LogWarning(Tag + " Grow Kiln slot " + (place.Index + 1)
                    + " p" + percent.ToString("000") + ": no height growth - left as is.");
                return;
            }
            Transform root = place.Root.transform;
            // The root's height before growing is the base that the hull, parts, lines, summit and
            // zones are measured from.
            float front = root.position.y;
            KilnReport report = new KilnReport();
            report.Print.Add(percent);
            report.Print.Add(dy);
            // The cap lookup also returns its first rib value, and the relief is built knowing
            // whether a cap exists.
            Transform capTr = KilnCap(place, root, out float capRib0);
            KilnRelief relief = KilnRelief.Of(bands, dy, KilnSalt(place), capTr != null);
            // The hull is stretched first; the parts, lines, falls, smoke, summit, zones and sound
            // follow, each adding to the same report. The summit step runs only with a cap.
            KilnStretchHull(place, root, bands, dy, front, relief, report);
            KilnLiftParts(place, root, bands, dy, front, report);
            KilnTileLines(place, root, bands, dy, front, report);
            KilnTileFalls(place, root, dy, report);
            KilnLiftSmoke(place, root, dy, report);
            if (capTr != null)
            {
                KilnSummit(place, capTr, bands, dy, front, capRib0, report);
            }
            KilnStretchZones(root, bands, dy, front, report);
            KilnFollowSound(root, dy, report);
            uint code = Print(report.Print.ToArray());
            // Placeholder indices are out of argument order: {22} is the print code, {23} is Veins
            // and {24} is Rocks. When adding a field, keep indices and arguments in step.
            Plugin.Log.LogInfo(string.Format(Inv,
                Tag + " Grow Kiln slot {0} p{1:000}: dY +{2:0.0}"
                + (Lead(place) != Vector3.zero ? " on its partner's back set " + FinalAscentBuilder.Fmt(Lead(place)) : "")
                + ", hull {3}/{4} tiles changed, {5} T-junctions sealed in {6} triangles, {7} -> {8} triangles ({9} vertices, {10} rows, {11} ridges"
                + (relief.Back ? ", summit footprint smooth" : "") + "), {12} tile colliders ({13}), {14} parts lifted"
                + ", {15} lines with {16} tiles, {17} outer fall tiles, {18}, {19}, {20}, {21}, {23}, {24}, print {22:X8}",
                place.Index + 1, percent, dy, report.Changed, report.Tiles, report.Tees, report.Hosts,
                report.TrianglesBefore, report.TrianglesAfter, report.VerticesAfter, report.Rows,
                relief.Ridges.Count, report.Colliders, report.Cook, report.Lifted,
                report.Lines, report.LineTiles, report.FallTiles, report.Smoke, report.Summit,
                report.Zones, report.Sound, code, report.Veins, report.Rocks));
            // Unreadable hull tiles are reported as an error after the summary line, which still
            // counts them among the tiles.
            if (report.Unreadable > 0)
            {
                Plugin.Log.LogError(Tag + " Grow Kiln slot " + (place.Index + 1) + ": " + report.Unreadable
                    + " hull tile(s) unreadable - they keep their vanilla shape and have NO collider"
                    + " (the Pipe collider is off). PEAK update?");
            }
        }

    }
}
