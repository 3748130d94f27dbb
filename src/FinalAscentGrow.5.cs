/*
 * Grows or shrinks one chain slot for its biome by the amount the slot's plan gives: the Shore,
 * Alpine, Mesa, Nadir and Caldera routines shown here, plus Tropics and Roots, which both hand off
 * to GrowForest. Each routine reads its growth amount first (ShoreRise, place.Grow or Back) and
 * returns after a log line when that amount is zero or required parts are absent. It then moves
 * top parts by the shift, tiles or stacks content for positive growth, squashes or shortens it for
 * negative growth, and finishes with one log line carrying a hash built by Print. Alpine keeps
 * extra ledges per slot index in AlpineLedgesMore, Caldera keeps spawner counts per root in
 * CalderaTiles, and Nadir opens FinalAscentNadir's gate only around its tiling or squashing step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// A zero rise returns before anything is touched. Otherwise the old mesh chunks and the
        /// shelf's physics material are gathered, and colliders are dropped from both wall parts.
        /// Only then does the sign choose the branch: taller with a Pirate staircase plan, or lower
        /// with no plan. Both branches receive the same chunks, material, drop count and wall
        /// count.
        /// </summary>
        private static void GrowShore(ChainInstance place, int percent)
        {
            float rise = ShoreRise(percent);
            if (rise == 0f)
            {
                Plugin.Log.LogWarning($"{Tag} Grow Shore slot {place.Index + 1}: no growth for {percent} % - left as built.");
                return;
            }
            Transform root = place.Root.transform;
            Transform segment = ShoreFind(root, ShoreSegmentName);
            Transform camp = ShoreFind(root, ShoreCampName);
            Transform shelf = ShoreFind(root, ShoreBottomPath);
            Transform roof = ShoreFind(root, ShoreTopPath);
            // All four parts must be found; if any is missing the slot is left as built, because
            // no collider has been dropped yet at this point.
            if (segment == null || camp == null || shelf == null || roof == null)
            {
                Plugin.Log.LogError($"{Tag} Grow Shore slot {place.Index + 1}: parts missing (segment {segment != null}, "
                    + $"camp {camp != null}, WallBottom {shelf != null}, WallTop {roof != null}) - left as built.");
                return;
            }
            // Only a warning: the growth still runs when the root sits further than HullTeeReach
            // from y 0.
            if (Mathf.Abs(root.position.y) > HullTeeReach)
            {
                Plugin.Log.LogWarning($"{Tag} Grow Shore slot {place.Index + 1}: root at y {root.position.y:0.00}, not the level4 frame.");
            }
            // Chunk lists and the shelf material are read before DropCollider runs on the same
            // objects; reap is the sum of the counts from both DropCollider calls.
            List<MeshFilter> old = ShoreChunks(shelf);
            List<MeshFilter> oldRoof = ShoreChunks(roof);
            MeshCollider shelfMesh = shelf.GetComponent<MeshCollider>();
            PhysicsMaterial mat = shelfMesh != null ? shelfMesh.sharedMaterial : null;
            int reap = DropCollider(shelf.gameObject) + DropCollider(roof.gameObject);
            List<ShoreJob> jobs = new List<ShoreJob>();
            // Tile count taken before growth, so the branch gets the starting value.
            int walls = TileCountOf(place);

            if (rise > 0f)
            {
                // The staircase plan depends on kind, percent and a slot salt; a null plan ends
                // the taller branch with an error.
                StairPlan plan = StairPlanOf(ChainKind.Pirate, percent, SaltOf(place, "stairs"));
                if (plan == null)
                {
                    Plugin.Log.LogError($"{Tag} Grow Shore slot {place.Index + 1}: no staircase for {percent} % - left as built.");
                    return;
                }
                ShoreTaller(place, percent, plan, segment, camp, shelf, old, oldRoof, mat, reap, jobs, walls);
            }
            else
            {
                // The lowering branch gets the negative rise itself and a null plan.
                ShoreLower(place, percent, rise, segment, camp, old, oldRoof, mat, reap, jobs, walls, null);
            }
        }

        /// <summary>
        /// Tropics and Roots differ only in the table they pass to GrowForest.
        /// </summary>
        private static void GrowTropics(ChainInstance place, int percent)
        {
            GrowForest(place, percent, Tropics);
        }

        private static void GrowRoots(ChainInstance place, int percent)
        {
            GrowForest(place, percent, Roots);
        }

        /// <summary>
        /// Walls are handled first: cut into end jobs when rising, lowered when sinking. A shared
        /// mirror value is then derived from the ends; each end is woven, its ledges recorded, then
        /// its end pieces placed. After that come root tops, prop spawners, the capybara herd,
        /// quads and storm, and one summary log line.
        /// </summary>
        private static void GrowAlpine(ChainInstance place, int percent)
        {
            float rise = place.Grow.y;
            Transform root = place.Root.transform;
            Transform segment = AlpineAt(root, AlpineSegment);
            // Cleared before the early return, so a slot with nothing to grow keeps no extra
            // ledges from an earlier run.
            AlpineLedgesMore.Remove(place.Index);
            if (rise == 0f || segment == null)
            {
                Plugin.Log.LogWarning($"{Tag} Grow Alpine slot {place.Index + 1} p{percent}: nothing to grow (growth "
                    + $"{rise.ToString("0.###", CultureInfo.InvariantCulture)}, segment {segment != null}).");
                return;
            }
            StairPlan plan = rise > 0f ? StairPlanOf(ChainKind.Alpine, percent, SaltOf(place, "stairs")) : null;
            // Rising uses the whole Grow vector; sinking moves only in y. Grow (0, -4, 3) gives
            // shift (0, -4, 0).
            Vector3 shift = rise > 0f ? place.Grow : new Vector3(0f, rise, 0f);
            if (rise > 0f)
            {
                // Exact float comparison of plan.Run with Grow.z; a mismatch is logged but growth
                // goes on with that plan.
                if (plan == null || plan.Run != place.Grow.z)
                {
                    Plugin.Log.LogError($"{Tag} Grow Alpine slot {place.Index + 1} p{percent}: staircase run {(plan != null ? ShoreNum(plan.Run) : "none")} "
                        + "does not match the growth z " + ShoreNum(place.Grow.z) + ".");
                }
            }

            List<AlpineWallLog> walls = new List<AlpineWallLog>();
            List<AlpineEndJob> ends = new List<AlpineEndJob>();
            // A missing side is skipped, so the walls list holds logs only for sides found.
            foreach (string side in AlpineSides)
            {
                Transform wall = AlpineAt(segment, "WallSnow_" + side + "/WallSnow_" + side + "_Bot");
                if (wall == null)
                {
                    Plugin.Log.LogWarning($"{Tag} Grow Alpine slot {place.Index + 1}: wall '{side}' missing.");
                    continue;
                }
                AlpineWallLog log = new AlpineWallLog { Side = side };
                if (rise > 0f)
                {
                    AlpineEndJob end = AlpineWallCut(place, wall, shift, log);
                    if (end != null)
                    {
                        ends.Add(end);
                    }
                }
                else
                {
                    AlpineWallLow(place, wall, shift, log);
                }
                walls.Add(log);
            }

            float mirror = AlpineMirrorOf(ends, segment);
            int ledges = 0;
            bool kept = false;
            // Only ends with both stairs and a grid yield ledges. The first one goes through
            // KeepLedges; each later one overwrites AlpineLedgesMore for this slot, so only the
            // last extra set stays. The ledge side is +1 when the line's last point lies at or
            // beyond mirror in x, else -1.
            foreach (AlpineEndJob end in ends)
            {
                AlpineWallWeave(place, end, plan, mirror);
                if (end.Stairs != null && end.Grid != null)
                {
                    StairLedges found = LedgesOf(end.Grid, end.Stairs, root.position);
                    List<CutPoint> line = end.Line;
                    AlpineLedgesOwnSide(found, mirror, line[line.Count - 1].P.x >= mirror ? 1f : -1f);
                    if (!kept)
                    {
                        KeepLedges(place, found);
                        kept = true;
                    }
                    else
                    {
                        AlpineLedgesMore[place.Index] = found;
                    }
                    // Steps 1 to Steps are counted, not box 0, and only boxes with positive width
                    // add a ledge.
                    for (int step = 1; step <= end.Stairs.Steps; step++)
                    {
                        ledges += found.Box[step].width > 0f ? 1 : 0;
                    }
                }
            }
            // End pieces are placed in a second pass, after every end has been woven and its
            // ledges recorded.
            foreach (AlpineEndJob end in ends)
            {
                AlpineEndPieces(place, end, mirror);
            }

            int tops = 0;
            int lowered = 0;
            foreach (string path in AlpineRootTops)
            {
                Transform top = AlpineAt(root, path);
                if (top != null)
                {
                    Move(place, top, shift, true);
                    tops++;
                }
            }
            AlpineSplitPiles(place, root, shift);

            int stacked = 0;
            int squashed = 0;
            int shoulders = 0;
            foreach (string variant in AlpineVariants)
            {
                Transform holder = AlpineAt(segment, variant);
                if (holder == null)
                {
                    continue;
                }
                // Inactive spawners are included here; AlpineLive decides which are handled.
                foreach (PropSpawner spawner in holder.GetComponentsInChildren<PropSpawner>(true))
                {
                    if (!AlpineLive(spawner.transform, holder))
                    {
                        continue;
                    }
                    string below = AlpinePathBelow(spawner.transform.parent, holder);
                    string plain = FinalAscentNames.Plain(spawner.name);
                    // Each live spawner takes one path. A top moves by the shift. A pitch of zero
                    // or less is squashed only when sinking and marked as a foot. A positive pitch
                    // stacks when rising. When sinking it moves if keep is set, or is squashed
                    // otherwise. A positive pitch while rising, or a non-foot with no pitch, is
                    // left unchanged.
                    if (AlpineTopOf(below, plain))
                    {
                        Move(place, spawner.transform, shift, true);
                        tops++;
                        continue;
                    }
                    float pitch = AlpinePitchOf(below, plain, out bool keep);
                    if (pitch <= 0f)
                    {
                        if (rise < 0f && AlpineSquashFootOf(below, plain))
                        {
                            AlpineSquashSpawner(place, spawner, false);
                            squashed++;
                        }
                    }
                    else if (rise > 0f)
                    {
                        AlpineTileStack(place, spawner, pitch, rise, plan, AlpineAimOf(below, plain));
                        stacked++;
                        if (AlpineShoulderOf(below, plain))
                        {
                            shoulders += AlpineShoulders(place, spawner, pitch, rise, mirror, plan);
                        }
                    }
                    else if (keep)
                    {
                        Move(place, spawner.transform, shift, true);
                        int count = AlpineLowCountOf(below, plain);
                        // A negative count from AlpineLowCountOf leaves the spawner's existing
                        // count as it is.
                        if (count >= 0)
                        {
                            SetCount(spawner, count);
                        }
                        lowered++;
                    }
                    else
                    {
                        AlpineSquashSpawner(place, spawner, false);
                        squashed++;
                    }
                }
            }

            // The capybara herd is squashed only when sinking, and it is the only call here that
            // passes true.
            if (rise < 0f)
            {
                Transform capybara = AlpineAt(segment, "Capybara");
                PropSpawner herd = capybara != null ? capybara.GetComponent<PropSpawner>() : null;
                if (herd != null)
                {
                    AlpineSquashSpawner(place, herd, true);
                    squashed++;
                }
            }

            // Quads get a run only when rising; sinking passes 0.
            float run = rise > 0f ? place.Grow.z : 0f;
            int quads = AlpineGrowQuads(segment, rise, run);
            AlpineStretchStorm(place, root, rise);
            int tiles = TileCountOf(place);
            // The hash depends on this exact order: percent, rise, tops, lowered, stacked, tiles,
            // quads, then squashed or shoulders, then steps, run and ledges when a plan exists,
            // and last each wall's print.
            List<object> print = new List<object> { percent, rise, tops, lowered, stacked, tiles, quads };
            if (rise < 0f)
            {
                print.Add(squashed);
            }
            else
            {
                print.Add(shoulders);
            }
            string stairs = "";
            if (plan != null)
            {
                print.Add(plan.Steps);
                print.Add(plan.Run);
                print.Add(ledges);
                stairs = $"stairs {plan.Steps} steps depth {ShoreNum(plan.Depth)} pitch {ShoreNum(plan.Pitch)} dZ {ShoreNum(plan.Run)} "
                    + $"ledges {ledges}; ";
            }
            string text = "";
            foreach (AlpineWallLog log in walls)
            {
                print.Add(log.Print());
                text = text + (text.Length > 0 ? "; " : "") + log.Text();
            }
            LogPrint(place, $"walls {text}; {stairs}tops {tops} lowered {lowered} "
                + (rise < 0f ? $"squashed {squashed} " : "")
                + $"stacked {stacked} "
                + (rise > 0f ? $"shoulders {shoulders} " : "")
                + $"tiles {tiles} quads {quads}", Print(print.ToArray()));
        }

        /// <summary>
        /// Back gives the growth in the root's local frame; a zero vector returns before anything
        /// is touched. The wall is grown first, then the campfire and end point are lifted, then
        /// the spawners and the sun. Each helper appends to the shared print list, so the call
        /// order fixes the hash.
        /// </summary>
        private static void GrowMesa(ChainInstance place, int percent)
        {
            Of(ChainKind.Mesa);
            Transform root = place.Root.transform;
            Vector3 back = Back(place);
            if (back == Vector3.zero)
            {
                return;
            }
            List<object> print = new List<object> { percent };
            string wall = MesaGrowWall(place, root, back, print);
            int lifted = 0;
            foreach (string path in new[] { "Desert_Campfire/Snow_Campfire", "Desert_Segment/Misc/End Point" })
            {
                Transform part = root.Find(path);
                if (part == null)
                {
                    Plugin.Log.LogWarning($"{Tag} Grow Mesa slot {place.Index + 1}: '{path}' missing - not lifted.");
                    continue;
                }
                // TransformVector turns the local back vector into world space, applying rotation
                // and scale. At scale 1, a root turned 180° about y maps (0, 2, 5) to (0, 2, -5).
                Move(place, part, root.TransformVector(back), true);
                lifted++;
            }
            print.Add(lifted);
            string spawners = MesaGrowSpawners(place, root, back, print);
            string sun = MesaStretchSun(root, back, print);
            uint hash = Print(print.ToArray());
            LogPrint(place, $"{wall}, lifted {lifted}, {spawners}, {sun}", hash);
        }

        /// <summary>
        /// A missing beach segment throws instead of logging. Zero y growth returns even when z is
        /// non-zero. The gate's previous state is saved, the gate is opened for tile lines, the
        /// wreck or squashing, and the finally block restores the saved state even if one of those
        /// throws. Tops, ghosts, mood and ambience run after the gate is restored.
        /// </summary>
        private static void GrowNadir(ChainInstance place, int percent)
        {
            Transform segment = place.Root.transform.Find(NadirSegment);
            if (segment == null)
            {
                throw new InvalidOperationException("'Beach/Beach_Segment' missing in '" + place.Root.name + "'");
            }
            Vector3 grow = place.Grow;
            if (grow == Vector3.zero || grow.y == 0f)
            {
                Plugin.Log.LogWarning($"{Tag} Grow Nadir slot {place.Index + 1} p{percent:000}: no growth in the plan - left as is.");
                return;
            }
            NadirReport report = new NadirReport();
            report.Print.Add(percent);
            report.Print.Add(grow);
            bool open = FinalAscentNadir.Open;
            FinalAscentNadir.Gate(true);
            try
            {
                if (grow.y > 0f)
                {
                    NadirTileLines(place, segment, grow, report);
                    NadirMoveWreck(place, segment, grow, report);
                }
                else
                {
                    NadirSquashLines(place, segment, grow, report);
                }
            }
            finally
            {
                FinalAscentNadir.Gate(open);
            }
            NadirLiftTops(place, segment, grow, report);
            NadirGrowGhosts(place, grow, report);
            NadirStretchMood(segment, grow, report);
            NadirMoveAmbience(segment, grow, percent, report);
            uint hash = Print(report.Print.ToArray());
            // dY and dZ print signed with one decimal, so 2.5 shows as "+2.5" and -1 as "-1.0";
            // the hash prints as eight hex digits.
            Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "{0} Grow Nadir slot {1} p{2:000}: dY {3:+0.0;-0.0} dZ {4:+0.0;-0.0}, lines {5} ({6} content by route share), line tiles {7}, {8}, top {9}, {10}, {11}, ambience {12}, print {13:X8}",
                new object[] { Tag, place.Index + 1, percent, grow.y, grow.z, report.Lines, report.Content, report.Tiles, report.Wreck, report.Tops, report.Ghosts, report.Zone, report.Ambience, hash }));
        }

        /// <summary>
        /// Only the z of Back is used; zero returns. The back set moves by dz along z. Each listed
        /// field is then tiled forward when dz is positive, or shortened when negative. Every
        /// resulting spawner and its count is stored under the root in CalderaTiles. The rest,
        /// statue, lava, eruptions, zones, sound and rims follow, and the lava view end is
        /// extended. The print hash is chained through each step.
        /// </summary>
        private static void GrowCaldera(ChainInstance place, int percent)
        {
            float dz = Back(place).z;
            if (dz == 0f)
            {
                return;
            }
            Transform root = place.Root.transform;
            Vector3 origin = root.position;
            Vector3 shift = new Vector3(0f, 0f, dz);
            // The layout is derived from dz, percent and the slot's "rest" salt, and it decides
            // which later steps run and how many items they make.
            CalderaLayout plan = CalderaLayoutOf(dz, percent, SaltOf(place, "rest"));
            Plugin.Log.LogInfo($"{Tag} Grow Caldera slot {place.Index + 1} p{percent:000}: "
                + CalderaStep(place, "back-set check", () => CalderaCheckBackSet(place, root)));

            int moved = 0;
            foreach (string path in CalderaBackSet)
            {
                Transform part = root.Find(path);
                if (part == null)
                {
                    Plugin.Log.LogWarning($"{Tag} Grow Caldera slot {place.Index + 1}: back part '{path}' not found - stays.");
                    continue;
                }
                Move(place, part, shift, true);
                moved++;
            }

            List<KeyValuePair<PropSpawner, int>> made = new List<KeyValuePair<PropSpawner, int>>();
            Dictionary<string, List<PropSpawner>> byField = new Dictionary<string, List<PropSpawner>>(StringComparer.Ordinal);
            List<string> fields = new List<string>();
            uint print = Print(new object[] { "Caldera", percent, dz, moved });
            foreach (CalderaField field in CalderaFields)
            {
                Transform holder = root.Find(field.Path);
                PropSpawner spawner = holder != null ? holder.GetComponent<PropSpawner>() : null;
                if (spawner == null)
                {
                    Plugin.Log.LogWarning($"{Tag} Grow Caldera slot {place.Index + 1}: field '{field.Path}' not found - not tiled.");
                    continue;
                }
                Vector2 span = CalderaSpanOf(spawner, origin);
                string name = field.Path.Substring(field.Path.LastIndexOf('/') + 1);
                // Tolerance is 1 unit on each end, while the spawn count must match exactly. Table
                // 10 to 40 against a measured 10.6 to 41.5 warns, because the far end is off by
                // 1.5. The measured values are used either way.
                if (Mathf.Abs(span.x - field.A) > 1f || Mathf.Abs(span.y - field.B) > 1f || spawner.nrOfSpawns != field.N)
                {
                    Plugin.Log.LogWarning($"{Tag} Grow Caldera slot {place.Index + 1}: field '{name}' measures z {span.x:F1}-{span.y:F1} N "
                        + $"{spawner.nrOfSpawns}, table {field.A:F1}-{field.B:F1} N {field.N} - the measured rectangle is used.");
                }
                // The original spawner is recorded first, and the group for its field starts with
                // it.
                made.Add(new KeyValuePair<PropSpawner, int>(spawner, spawner.nrOfSpawns));
                List<PropSpawner> group = new List<PropSpawner> { spawner };
                byField[field.Path] = group;
                if (dz > 0f)
                {
                    List<PropSpawner> tiles = TileField(place, spawner, span.x, span.y, dz);
                    foreach (PropSpawner tile in tiles)
                    {
                        made.Add(new KeyValuePair<PropSpawner, int>(tile, tile.nrOfSpawns));
                        group.Add(tile);
                        // Each tile folds into the running hash with its name, count, area and z
                        // offset from the root.
                        print = Print(new object[] { print, tile.name, tile.nrOfSpawns, tile.area, tile.transform.position.z - origin.z });
                    }
                    fields.Add($"{name} {tiles.Count}");
                }
                else
                {
                    if (CalderaSignature(field.Path))
                    {
                        // -dz is the positive length to remove; signature fields take a clamped
                        // end and count, other fields shrink by that length.
                        CalderaClamp(span.x, span.y, spawner.nrOfSpawns, -dz, out float end, out int count);
                        CalderaEndAt(place, spawner, span.x, span.y, end, count);
                    }
                    else
                    {
                        ShrinkField(place, spawner, span.x, span.y, -dz);
                    }
                    Vector2 left = CalderaSpanOf(spawner, origin);
                    made[made.Count - 1] = new KeyValuePair<PropSpawner, int>(spawner, spawner.nrOfSpawns);
                    print = Print(new object[] { print, name, spawner.nrOfSpawns, left });
                    fields.Add($"{name} {left.x:F0}-{left.y:F0}/{spawner.nrOfSpawns}");
                }
            }

            List<GameObject> gone = new List<GameObject>();
            // Entries whose GameObject was destroyed compare equal to null. They are gathered
            // first and removed in a second loop, since the dictionary cannot change while it is
            // enumerated.
            foreach (GameObject key in CalderaTiles.Keys)
            {
                if (key == null)
                {
                    gone.Add(key);
                }
            }
            foreach (GameObject key in gone)
            {
                CalderaTiles.Remove(key);
            }
            CalderaTiles[place.Root] = made;

            // The rest step runs only when the layout has one; the other steps go through
            // CalderaStep, which returns the text used in the log.
            string rest = plan.Rest != null
                ? CalderaStep(place, "rest", () => CalderaRest(place, root, plan, byField, made, ref print))
                : null;
            string statue = CalderaStep(place, "statue", () => CalderaStatue(place, root, plan));
            string lava;
            // Lava is wrapped in its own try block, and a failure there becomes the text "lava
            // tiles failed" instead of stopping the remaining steps.
            try
            {
                lava = CalderaLava(place, root, plan, ref print);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"{Tag} Grow Caldera slot {place.Index + 1}: lava tiles failed: {ex}");
                lava = "lava tiles failed";
            }
            string eruptions = CalderaStep(place, "eruptions", () => CalderaErupt(place, root, plan));
            string zones = CalderaStep(place, "zones", () => CalderaZones(place, root, dz));
            string sound = CalderaStep(place, "sound", () => CalderaSound(place, root, plan));
            // rimPrint stays 0 when the layout has no rims, so the final hash still has a fixed
            // value there.
            uint rimPrint = 0u;
            string rims = plan.Rims > 0
                ? CalderaStep(place, "rim", () => CalderaRims(place, root, plan, out rimPrint))
                : null;
            Transform post = root.Find(CalderaPostPath);
            // ExtendEnd receives null when the post path or its LavaPost component is missing.
            bool extended = FinalAscentLavaPost.ExtendEnd(post != null ? post.GetComponent<LavaPost>() : null, dz);
            print = Print(new object[] { print, plan.Statue, plan.Lava.Count, plan.Windows.Count, plan.Sound.Count, extended, rimPrint });
            // dz prints signed without decimals, so 12.4 shows as "+12"; the lava view note
            // appears only when ExtendEnd returned true.
            LogPrint(place, $"z {dz:+0;-0} behind {CalderaCut:F0}, back set {moved}/{CalderaBackSet.Length} moved, "
                + "fields " + (dz > 0f ? "tiled" : "shortened") + " (" + string.Join(", ", fields) + "), "
                + statue + ", " + lava + ", " + eruptions + ", " + zones + ", " + sound
                + (rims != null ? ", " + rims : "")
                + (rest != null ? ", " + rest : "")
                + (extended ? $", lava view ends {dz:+0;-0} further" : ""), print);
        }
    }
}
