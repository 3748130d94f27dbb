using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        // The practice stack: a foot rock and a flatter cap rock on a level site, a big bag seated
        // on the cap's mesh apex and, where the style asks for it, a bounce mushroom beside it.
        private static void Camp0Climb(PlateauPlot plot, Camp0Plan plan, List<Spot> placed, Camp0Tally tally)
        {
            StartClimb cl = plot.Style.Climb;
            Field f = plot.F;
            if (cl == null || cl.Rocks == null || cl.Rocks.Length == 0) { tally.Practice = "no practice in this style"; return; }
            if (plan.StackT < 0) { tally.Practice = "no room for the practice stack"; return; }

            // The style's named rocks lead; any rock of the style if none of them is in the pool.
            List<FinalAscentSummitScree.Look> pool = FinalAscentStartPool.Named(plot.Place, cl.Rocks);
            if (pool.Count == 0) { pool = FinalAscentStartPool.Rocks(plot.Place, plot.Style); }
            if (pool.Count == 0) { tally.Practice = "no rock template for the practice stack"; return; }
            string material = cl.Material ?? plot.Style.RockMaterial;

            // The planned site first, then up to nine more draws until one is clear and stands.
            Vector2 foot = default; int footT = -1;
            for (int r = 0; r < 10; r++)
            {
                // Later tries use consecutive site indices from the planned one, so the retry
                // sequence is fixed by the seed and the plan.
                int t = plan.StackT + r;
                Vector2 at = r == 0 ? plan.Stack : Camp0StackAt(f, plot.Seed, t);
                // The planned site was already checked for clearance by the plan, so only redrawn
                // sites need the clear test; every site must still pass the standing test.
                if (r > 0 && !Camp0StackOk(f, plan, placed, false, at)) { continue; }
                if (!Camp0StackStands(plot, at)) { continue; }
                foot = at; footT = t; break;
            }
            if (footT < 0) { tally.Practice = "no flat ground for the practice stack"; Plugin.Log.LogWarning($"[FinalAscent] Start practice: no flat ground near the planned site - no stack."); return; }

            int fs = footT;
            // The foot and cap draws differ only in their offsets from the site index, so both
            // change together when a later site is taken and stay repeatable for the same seed.
            FinalAscentSummitScree.Look footSource = FinalAscentSummitScree.Pick(pool, FinalAscentSummitScree.Mix(plot.Seed, Camp0SaltStack, (uint)(MaxHits + fs)), true, true);
            FinalAscentSummitScree.Look capSource = FinalAscentSummitScree.Pick(pool, FinalAscentSummitScree.Mix(plot.Seed, Camp0SaltStack, (uint)(512 + fs)), true, true);
            if (footSource == null || capSource == null) { tally.Practice = "no rock template for the practice stack"; return; }
            // Both draws may land on the same template; the foot is tumbled to a rolled face while
            // the cap always lies on its flattest face so the bag has a top to sit on.
            FinalAscentStartPool.Face foot0 = FinalAscentStartPool.Tumbled(footSource, plot.Roll(Camp0SaltStack, 768 + fs, 5));
            FinalAscentStartPool.Face cap0 = FinalAscentStartPool.Flattest(capSource);

            // The wanted height is rolled between the style's bounds; the foot radius grows by a metre
            // per retry until the stack reaches the lower bound.
            float top = cl.TopMin + (cl.TopMax - cl.TopMin) * plot.Roll(Camp0SaltStack, 768 + fs, 0);
            float footR = 4f + 1f * plot.Roll(Camp0SaltStack, 768 + fs, 1);
            float s1 = 0f, s2 = 0f, height = 0f;
            // At most three sizings with the foot radius growing 0, 1 and 2 m; if none reaches
            // TopMin the last sizes are used anyway, so the stack can stand below the style's
            // lower bound.
            for (int bump = 0; bump < 3; bump++)
            {
                Camp0StackSizes(foot0, cap0, top, footR + 1f * bump, out s1, out s2, out height);
                if (height >= cl.TopMin) { break; }
            }
            float a1 = 0.35f;
            float footRadius = foot0.Radius * s1;
            float capRadius = cap0.Radius * s2;
            // The base is buried a fraction of the body; the stack is then measured from its meshes.
            float footBase = plot.Lowest(foot.x, foot.y, 0.6f * footRadius);
            // The foot is sunk by 35% of its scaled height below the lowest ground under 60% of
            // its radius, and its mesh's own low offset is removed so that offset does not float
            // it.
            float footLow = footBase - a1 * foot0.Tall * s1 - foot0.Low * s1;
            float footRot = plot.Roll(Camp0SaltStack, 768 + fs, 2) * 360f;
            GameObject footMade = plot.Put(footSource.Source, "FA_StartPracticeFoot", new Vector3(foot.x, footLow, foot.y), footRot, 0f, Vector3.zero, foot0.Turn, s1, StartKeep.Visual, solid: true, standest: true, text: material, kind: "rock", col: 'k');
            if (footMade == null) { tally.Practice = "practice stack refused by the budget"; return; }
            // The ground is reserved only after the foot was accepted, so a refused foot leaves
            // the plot untouched; a refused cap later still leaves foot and reserve in place.
            plot.Reserve(foot.x, foot.y, 7f, rock: true, label: "practice stack");
            List<Vector3> footCloud = Camp0Cloud(footMade);
            // The apex is searched within half the foot's radius of the axis so a high edge vertex
            // does not pull the cap off-centre; without a mesh it falls back to the computed top
            // of the foot.
            Vector3 footApex = Camp0Apex(footCloud, foot.x, foot.y, 0.5f * footRadius, new Vector3(foot.x, footLow + (foot0.Low + foot0.Tall) * s1, foot.y), out bool apexMesh);
            // The cap rests on the foot's apex, buried the same fraction.
            float capBase = footApex.y - a1 * cap0.Tall * s2 - cap0.Low * s2;
            float capRot = plot.Roll(Camp0SaltStack, 768 + fs, 3) * 360f;
            GameObject capMade = plot.Put(capSource.Source, "FA_StartPracticeCap", new Vector3(footApex.x, capBase, footApex.z), capRot, 0f, Vector3.zero, cap0.Turn, s2, StartKeep.Visual, solid: true, standest: true, text: material, kind: "rock", col: 'k');
            if (capMade == null) { tally.Practice = "practice stack: the cap rock was refused by the budget"; return; }
            // The cap's cloud top is the whole stack's height.
            List<Vector3> capCloud = Camp0Cloud(capMade);
            Vector3 top2 = Camp0Apex(capCloud, footApex.x, footApex.z, 0.5f * capRadius, new Vector3(footApex.x, capBase + (cap0.Low + cap0.Tall) * s2, footApex.z), out bool capMeshTop);
            // Height is measured from the foot's buried base ground, not from its lowest vertex,
            // so it matches what a player climbs.
            float height2 = top2.y - footBase;

            // One bag at the tip, laid down on the cap's own vertex cloud.
            string bagNote = "no bag";
            GameObject farBag = Camp0TakeBag(plot.Group, Camp0ClimbBag, Camp0BigFamily, out bool farSleeper);
            if (farBag != null)
            {
                float bagRot = plot.Roll(Camp0SaltStack, 768 + fs, 4) * 360f;
                // The pose failing only logs; the bag is still noted and released from the pool at
                // whatever place came back.
                if (!Camp0Pose(farBag, top2.x, top2.z, bagRot, Vector3.up, (wx, wz) => Camp0Perched(capCloud, wx, wz), 0.1f, float.PositiveInfinity, out Vector3 place, out float bagLift, out float bagBottom, top2.y))
                {
                    Plugin.Log.LogWarning("[FinalAscent] Start practice: the big bag has no mesh to lay down.");
                }
                FinalAscentSegments.FromPool(farBag, SpawnPool.Deep);
                Camp0Note(plot, farBag, Camp0ClimbBag, farSleeper, true, SpawnPool.Deep, place, top2, height2, bagRot);
                // Each bag counts once, either as a sleeper taken from the wreck or as a fallback
                // clone.
                tally.Sleepers += farSleeper ? 1 : 0;
                tally.Clones += farSleeper ? 0 : 1;
                bagNote = Camp0ClimbBag + (capMeshTop ? " on the mesh apex" : " on the bounds top")
                    + string.Format(CultureInfo.InvariantCulture, " (bag bottom {0:+0.0;-0.0} m to the apex, lifted {1:F1} m)", bagBottom - top2.y, bagLift);
            }
            else { tally.Missing++; Plugin.Log.LogWarning($"[FinalAscent] Start practice: no big bag in the wreck - the stack stays empty."); }

            string bgo = "";
            if (cl.Bounce) { bgo = ", " + Camp0Mushroom(plot, plan, placed, foot, height2); }
            // The stack's disc goes into placed only after the mushroom ran, so the mushroom's
            // clearance test sees the plan's keep radius for the stack, not this disc.
            placed.Add(new Spot { X = foot.x, Z = foot.y, R = 7f, Rock = true, Hard = true });
            tally.Practice = string.Format(CultureInfo.InvariantCulture, "practice stack {0:F1} m (wanted {1:F0}-{2:F0}) of {3} r {4:F1} / {5} r {6:F1}{7}, {8}{9}",
                height2, cl.TopMin, cl.TopMax, footSource.Name, footRadius, capSource.Name, capRadius,
                apexMesh && capMeshTop ? "" : " (bounds top)", bagNote, bgo);
        }

        // Scales for the two rocks: the foot's drawn band is capped at 75% of the wanted top, the
        // cap fills the rest but never grows past 75% of the foot's scaled radius.
        private static void Camp0StackSizes(FinalAscentStartPool.Face foot, FinalAscentStartPool.Face cap, float top, float footR, out float s1, out float s2, out float height)
        {
            // Both rocks count only 0.65 of their mesh height: the 0.35 buried by the caller plus
            // the base below the band stays out of the height, so a rock's visible part is what
            // the wanted top is built from.
            float frac = 0.65f;                         // drawn fraction - buried slabs must not count as height
            s1 = footR / foot.Radius;
            float band = frac * foot.Tall * s1;
            // Example: a foot of tall 10 at scale 1 with a wanted top of 8 gives a band of 6.5,
            // under the cap of 6; if the band were 8 it is shrunk by 6/8 so it is exactly 6,
            // leaving at least a quarter of the top to the cap.
            if (band > 0.75f * top) { s1 *= 0.75f * top / band; band = 0.75f * top; }
            // The cap takes the remaining height but is also held to 75% of the foot's scaled
            // radius, so a short foot can leave the stack below the wanted top; the caller's retry
            // loop widens the foot for that case.
            s2 = Mathf.Min((top - band) / (frac * cap.Tall), 0.75f * foot.Radius * s1 / cap.Radius);
            height = band + frac * cap.Tall * s2;
        }

        // Support check on the base disc: the centre and four points around it lie on kept floor,
        // and the ground at the centre faces up.
        private static bool Camp0StackStands(PlateauPlot plot, Vector2 at)
        {
            const float Spread = 3.5f;
            if (!plot.Laid(at.x, at.y) || !plot.Laid(at.x - Spread, at.y) ||
                !plot.Laid(at.x + Spread, at.y) || !plot.Laid(at.x, at.y - Spread) || !plot.Laid(at.x, at.y + Spread)) { return false; }
            // Only the centre's normal is checked; the four side points just need kept floor. A
            // normal with y of at least 0.8 is roughly 37 degrees from vertical or less.
            plot.MeshHeight(at.x, at.y, out Vector3 normal);
            return normal.y >= 0.8f;
        }

        // Every active mesh collider under the object as one world-space vertex list; the visible
        // meshes stand in when there are no colliders.
        private static List<Vector3> Camp0Cloud(GameObject made)
        {
            List<Vector3> cloud = new List<Vector3>();
            foreach (MeshCollider mc in made.GetComponentsInChildren<MeshCollider>(true))
            {
                if (!mc.enabled || !FinalAscentStartPool.Active(mc.transform, made.transform)) { continue; }
                Camp0Add(cloud, mc.sharedMesh, mc.transform.localToWorldMatrix);
            }
            // Visible meshes are read only when no enabled active collider yielded vertices, so a
            // rock with colliders is never mixed with its render mesh.
            if (cloud.Count == 0)
            {
                foreach (MeshFilter mf in made.GetComponentsInChildren<MeshFilter>(true))
                {
                    MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                    if (mr != null && !mr.enabled) { continue; }
                    if (!FinalAscentStartPool.Active(mf.transform, made.transform)) { continue; }
                    Camp0Add(cloud, mf.sharedMesh, mf.transform.localToWorldMatrix);
                }
            }
            return cloud;
        }

        // The highest cloud vertex within 0.75 m of the point, NaN if there is none.
        private static float Camp0Perched(List<Vector3> cloud, float x, float z)
        {
            float y = float.NaN;
            foreach (Vector3 v in cloud)
            {
                float dx = v.x - x, dz = v.z - z;
                // A 0.75 m reach; NaN tells the pose search that no cap vertex lies under that
                // point.
                if (dx * dx + dz * dz > 0.75f * 0.75f) { continue; }
                if (float.IsNaN(y) || v.y > y) { y = v.y; }
            }
            return y;
        }

        private static void Camp0Add(List<Vector3> cloud, Mesh mesh, Matrix4x4 toWorld)
        {
            // Meshes without CPU-readable vertices add nothing, which can leave the cloud empty
            // and force the bounds fallbacks.
            if (mesh == null || !mesh.isReadable) { return; }
            foreach (Vector3 v in mesh.vertices) { cloud.Add(toWorld.MultiplyPoint3x4(v)); }
        }

        // The highest cloud vertex within the given reach of the axis; the fallback when there is
        // none, with the mesh flag telling the caller which one it got.
        private static Vector3 Camp0Apex(List<Vector3> cloud, float x, float z, float within, Vector3 fallback, out bool mesh)
        {
            Vector3 best = fallback;
            mesh = false;
            foreach (Vector3 v in cloud)
            {
                float dx = v.x - x, dz = v.z - z;
                if (dx * dx + dz * dz > within * within) { continue; }
                // The first vertex in reach always replaces the fallback, even if it is lower;
                // after that only higher vertices win.
                if (mesh && v.y <= best.y) { continue; }
                best = v; mesh = true;
            }
            return best;
        }

        // The bounce mushroom beside the stack: up to ten sites, each must be clear and level; the
        // grown tree is lifted so its cap top sits 1.2 m over the ground and its cap made bouncy.
        private static string Camp0Mushroom(PlateauPlot plot, Camp0Plan plan, List<Spot> placed, Vector2 stack, float stackHeight)
        {
            Field f = plot.F;
            FinalAscentSummitScree.Look source = FinalAscentStartPool.Find(plot.Place, Camp0MushName);
            if (source == null) { return "no bounce mushroom template"; }
            for (int a = 0; a < 10; a++)
            {
                Vector2 at = Camp0MushAt(f, plot.Seed, stack, a);
                // The scale is rolled per try, so each site has its own size and base spread.
                float scale = 0.30f + 0.05f * plot.Roll(Camp0SaltCap, MaxHits + a, 0);
                float r = source.Radius * scale;
                if (!Camp0Clear(f, plan, placed, false, plan.StackKeep, at.x, at.y, Camp0MushDisc, 14f)) { continue; }
                if (!Camp0MushStands(plot, at, r, out float ground)) { continue; }
                float rot = plot.Roll(Camp0SaltCap, MaxHits + a, 1) * 360f;
                GameObject made = plot.Put(source.Source, "FA_StartBounceMushroom", new Vector3(at.x, ground - source.Low * scale, at.y), rot, 0f, Vector3.zero, scale, StartKeep.Visual, solid: true, standest: true, text: null, kind: "tall", col: 'k');
                if (made == null) { return "bounce mushroom refused by the budget"; }
                if (!Camp0Hat(made, out Transform hat, out float top)) { return "bounce mushroom without a hat part"; }
                // The tree is placed first at the ground and then shifted by the measured hat top,
                // so the cap ends 1.2 m above the centre's ground whatever the template's pivot.
                made.transform.position += Vector3.up * (ground + 1.2f - top);
                FinalAscentShroomTrees.Bounce(hat.gameObject, Camp0MushName);
                plot.Print?.At('k', made.transform.position.y);
                plot.Reserve(at.x, at.y, Camp0MushDisc, false, "bounce mushroom");
                placed.Add(new Spot { X = at.x, Z = at.y, R = Camp0MushDisc, Rock = false, Hard = true });
                float hop = Mathf.Max(0f, plot.FrontAt(at.x) - at.y);
                Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "{0} Start bounce: {1} cap at +{2:F1} m, {3:F0} m from the nearest open front (to the plateau front), {4:F1} m from the stack (top {5:F1} m).",
                    Tag, Camp0MushName, 1.2f, hop, Mathf.Sqrt((at.x - stack.x) * (at.x - stack.x) + (at.y - stack.y) * (at.y - stack.y)), stackHeight));
                return string.Format(CultureInfo.InvariantCulture, "bounce mushroom scale {0:F2} cap +{1:F1} m", scale, 1.2f);
            }
            return "no level ground for the bounce mushroom";
        }

        // Fit rule for the mushroom's base: the centre and four +-0.7 r points all on kept floor,
        // their mesh heights within 0.6 m of each other.
        private static bool Camp0MushStands(PlateauPlot plot, Vector2 at, float r, out float ground)
        {
            ground = 0f;
            float spread = 0.7f * r;
            float lo = float.PositiveInfinity, hi = float.NegativeInfinity;
            foreach (Vector2 ring in new[] { Vector2.zero, new Vector2(spread, 0f), new Vector2(-spread, 0f), new Vector2(0f, spread), new Vector2(0f, -spread) })
            {
                if (!plot.Laid(at.x + ring.x, at.y + ring.y)) { return false; }
                float g = plot.MeshHeight(at.x + ring.x, at.y + ring.y, out _);
                lo = Mathf.Min(lo, g); hi = Mathf.Max(hi, g);
            }
            // The returned ground is the centre's height, not the lowest sample, so on uneven
            // ground up to 0.6 m of the base can float or sink.
            ground = plot.MeshHeight(at.x, at.y, out _);
            return hi - lo <= 0.6f;
        }

        // The cap's Transform and top world Y: a child named "Flat Top Mush", else the first convex
        // MeshCollider; the top is the highest corner of its mesh bounds.
        private static bool Camp0Hat(GameObject made, out Transform hat, out float top)
        {
            hat = null; top = 0f;
            foreach (Transform t in made.GetComponentsInChildren<Transform>(true))
            {
                if (FinalAscentStartPool.Plain(t.name) == Camp0MushHat) { hat = t; break; }
            }
            if (hat == null)
            {
                foreach (MeshCollider mc in made.GetComponentsInChildren<MeshCollider>(true))
                {
                    // Only a convex collider is taken as the hat when no child carries the hat
                    // name.
                    if (!mc.convex) { continue; }
                    hat = mc.transform; break;
                }
            }
            if (hat == null) { return false; }

            MeshCollider hatCollider = hat.GetComponent<MeshCollider>();
            Mesh mesh = hatCollider != null ? hatCollider.sharedMesh : null;
            if (mesh == null)
            {
                MeshFilter hatFilter = hat.GetComponent<MeshFilter>();
                mesh = hatFilter != null ? hatFilter.sharedMesh : null;
            }
            if (mesh == null) { return false; }
            Bounds cap = mesh.bounds;
            top = float.NegativeInfinity;
            // The eight corners of the local bounds are transformed so a rotated or scaled hat
            // still gives its highest world point.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = hat.TransformPoint(cap.center + Vector3.Scale(cap.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)));
                top = Mathf.Max(top, corner.y);
            }
            return true;
        }

        // The planned supply sites: each gets up to twelve tries at clear, upright floor, then a
        // berry bush or an item spawner; the tally line counts both and the drops.
        private static void Camp0Supplies(PlateauPlot plot, Camp0Plan plan, List<Spot> placed, Camp0Tally tally)
        {
            StartSupply[] defs = plot.Style.Supplies;
            // A plan with sites but no supply definitions, or the reverse, places nothing and
            // leaves the tally line unset.
            if (defs == null || plan.Supplies.Count == 0) { return; }
            CultureInfo inv = CultureInfo.InvariantCulture;
            List<string> notes = new List<string>();
            foreach (Camp0Supply site in plan.Supplies)
            {
                StartSupply def = defs[site.Def];
                float x = site.X, z = site.Z; bool hard = false;
                for (int attempt = 0; attempt < 12 && !hard; attempt++)
                {
                    if (attempt > 0)
                    {
                        // Retries cycle through sixteen draws from the site's own index, masked by
                        // 15, so the attempts wrap instead of running off.
                        Vector2 at = Camp0SupplyAt(plot.F, plot.Seed, plan.Side, def, site.Def, site.Index, (site.T + attempt) & 15);
                        x = at.x; z = at.y;
                        if (!Camp0Clear(plot.F, plan, placed, false, -1, x, z, site.R, 14f)) { continue; }
                    }
                    hard = plot.Laid(x, z);
                    if (hard)
                    {
                        plot.MeshHeight(x, z, out Vector3 there);
                        // Supplies need steeper-free ground than the stack: a normal y of at least
                        // 0.85.
                        hard = there.y >= 0.85f;
                    }
                }
                // A site whose twelve tries found no upright floor is counted as dropped and
                // reserves nothing.
                if (!hard) { tally.Dropped++; continue; }
                bool made = def.Item != null ? Camp0ItemSpawner(plot, def, site, x, z, notes, tally)
                    : Camp0Bush(plot, def, site, x, z, notes, tally);
                if (!made) { continue; }
                plot.Reserve(x, z, site.R, rock: false, label: "supply");
                placed.Add(new Spot { X = x, Z = z, R = site.R, Rock = false, Hard = true });
            }
            tally.Supplies = string.Format(inv, "{0} berry bush(es) + {1} item spawner(s) planned{2}{3}",
                tally.Bushes, tally.Items,
                tally.Dropped > 0 ? ", " + tally.Dropped + " dropped" : "",
                notes.Count > 0 ? " (" + string.Join("; ", notes.ToArray()) + ")" : "");
        }

        // One berry bush from the pool, tilted to the ground; its spawner is gated open and takes
        // the stated chance.
        private static bool Camp0Bush(PlateauPlot plot, StartSupply def, Camp0Supply site, float x, float z, List<string> notes, Camp0Tally tally)
        {
            FinalAscentSummitScree.Look source = FinalAscentStartPool.Find(plot.Place, def.Template);
            if (source == null) { notes.Add("'" + def.Template + "' not in the pool"); tally.Dropped++; return false; }
            int body = 1024 + site.Def * 16 + site.Index;
            float scale = 0.70f + 0.15f * plot.Roll(Camp0SaltSupply, body, 2);
            float rot = plot.Roll(Camp0SaltSupply, body, 3) * 360f;
            float ground = Mathf.Min(plot.MeshHeight(x, z, out Vector3 here), plot.Lowest(x, z, 0.5f * source.Radius * scale));
            float tilt = plot.NormalTilt(source, here, out Vector3 normal);
            GameObject made = plot.Put(source.Source, "FA_StartBush", new Vector3(x, ground - 0.05f, z), rot, tilt, normal, scale, StartKeep.Supply, solid: true, standest: true, text: null, kind: "plant", col: 'k');
            if (made == null) { tally.Dropped++; return false; }
            BerryBush bush = made.GetComponentInChildren<BerryBush>(true);
            // Returns true on purpose: the bush was placed and keeps its reserve, while the
            // missing spawner is counted as a drop.
            if (bush == null) { tally.Dropped++; notes.Add("a bush lost its spawner (cap or template)"); return true; }
            Camp0Gate(bush);
            bush.baseSpawnChance = def.Chance;
            tally.Bushes++;
            return true;
        }

        // A single-item spawner on its own holder just above the ground, taken from the spawner budget.
        private static bool Camp0ItemSpawner(PlateauPlot plot, StartSupply def, Camp0Supply site, float x, float z, List<string> notes, Camp0Tally tally)
        {
            GameObject item = Resources.Load<GameObject>(Camp0ItemFolder + def.Item);
            if (item == null) { notes.Add("item '" + def.Item + "' not found"); tally.Dropped++; return false; }
            // The spawner budget is taken only after the item loaded, so a missing item uses no
            // budget.
            if (!FinalAscentStartBudget.TakeSpawner()) { tally.Dropped++; return false; }
            GameObject holder = new GameObject("FA_StartItem_" + def.Item);
            holder.transform.SetParent(plot.Group, false);
            holder.transform.position = new Vector3(x, plot.MeshHeight(x, z, out _) + 0.05f, z);
            SingleItemSpawner spawner = holder.AddComponent<SingleItemSpawner>();
            spawner.prefab = item;
            spawner.isKinematic = true;
            Camp0Gate(spawner);
            StartPrint print = plot.Print;
            if (print != null) { print.Add('k', FinalAscentGeneration.StableHash(def.Item)); print.At('k', x); print.At('k', holder.transform.position.y); print.At('k', z); }
            tally.Items++;
            return true;
        }

        // Opens a spawner's gates: it spawns on start, in any run, at any ascent and player count.
        internal static void Camp0Gate(Spawner spawner)
        {
            spawner.spawnOnStart = true;
            spawner.normalRunsOnly = false;
            spawner.belowAscentRequirement = -1;
            spawner.playersInRoomRequirement = 0;
        }
        internal static void Camp0Gate(SingleItemSpawner spawner)
        {
            spawner.belowAscentRequirement = -1;
            spawner.playersInRoomRequirement = 0;
        }

        // Whether a part sits inside the holder under one of the camp's own groups.
        internal static bool Camp0Owns(Transform part)
        {
            Transform holder = Holder;
            if (holder == null || part == null || !part.IsChildOf(holder)) { return false; }
            Transform group = part;
            // Climbs to the direct child of the holder; a part whose group is not one of the
            // camp's group names is not owned.
            while (group.parent != null && group.parent != holder) { group = group.parent; }
            return Array.IndexOf(Camp0Groups, group.name) >= 0;
        }

        // Once per scene: one line on the placed bags' network views, a warning if any is off.
        internal static void VerifyKit()
        {
            // With no bags recorded nothing is logged, and the list is cleared only after a
            // report, so each scene's bags are reported once.
            if (Camp0Bags.Count == 0) { return; }
            CultureInfo inv = CultureInfo.InvariantCulture;
            List<string> walked = new List<string>();
            string climb = "no climb bag";
            bool wrong = false;
            foreach (Camp0Record record in Camp0Bags)
            {
                PhotonView view = record.Bag != null ? record.Bag.GetComponent<PhotonView>() : null;
                string line;
                if (view == null)
                {
                    line = record.Label + " has no PhotonView";
                    wrong = true;
                }
                else if (!record.Sleeper)
                {
                    line = record.Label + " fallback clone, path view " + view.ViewID.ToString();
                }
                else if (view.ViewID != 0 && view.ViewID == view.sceneViewId)
                {
                    line = record.Label + " view " + view.ViewID.ToString() + " = sceneViewId";
                }
                else
                {
                    line = record.Label + " view " + view.ViewID.ToString() + " differs from sceneViewId " + view.sceneViewId.ToString();
                    wrong = true;
                }
                // Only the last climb bag is reported if more than one was recorded.
                if (record.Climb) { climb = "climb bag " + line + " on a " + record.Stack.ToString("F1", inv) + " m stack"; }
                else { walked.Add(line + ", pool " + record.Pool.ToString() + " at " + FinalAscentBuilder.Fmt(record.At)); }
            }
            Camp0Bags.Clear();
            string message = "[FinalAscent] Start kit: " + string.Join(", ", walked) + ", wreck luggage as vanilla, " + climb + ".";
            if (wrong) { Plugin.Log.LogWarning(message); return; }
            Plugin.Log.LogInfo(message);
        }

        internal static bool LandmarkFallback
        {
            get { return _markTwin; }
        }

        // A landmark's pick window: its own bounds where it sets them, else the main or grove
        // defaults; depth counts from the anchor, the far edge or the far edge less the run.
        private static void MarkRanges(Field f, StartLandmark def, bool grove, out float dxMin, out float dxMax, out float zMin, out float zMax, out float zBase)
        {
            bool ownDx = def != null && (def.DxMin > 0f || def.DxMax > 0f);
            // Depth bounds count as set when either is nonzero, while sideways bounds need a
            // positive value, so negative depths are allowed.
            bool ownZ = def != null && (def.ZMin != 0f || def.ZMax != 0f);
            dxMin = ownDx ? Mathf.Min(def.DxMin, def.DxMax) : grove ? 38f : 28f;
            dxMax = ownDx ? Mathf.Max(def.DxMin, def.DxMax) : grove ? MarkGroveDxMax : MarkDxMax;
            zMin = ownZ ? Mathf.Min(def.ZMin, def.ZMax) : grove ? MarkGroveZMin : MarkZMin;
            zMax = ownZ ? Mathf.Max(def.ZMin, def.ZMax) : grove ? MarkGroveZMax : MarkZMax;
            // The anchor counts first; own depth bounds measure from the far edge, defaults from
            // the far edge less the run.
            zBase = def != null && def.FromAnchor ? f.Anchor.z : ownZ ? f.Zf : f.Zf - f.Run;
        }

        // The landmark's own radius: footprint or cut, 6 m when it sets neither.
        private static float MarkBody(StartLandmark def)
        {
            float body = Mathf.Max(def.Footprint, def.CutRadius);
            return body > 0f ? body : 6f;
        }

        // The clearance a landmark needs: its body or the widest part's reach plus 3 m.
        private static float MarkClear(StartLandmark def)
        {
            float clear = MarkBody(def);
            if (def.Parts != null)
            {
                foreach (StartLayer part in def.Parts)
                {
                    if (part != null) { clear = Mathf.Max(clear, part.GroupReach + 3f); }
                }
            }
            return clear;
        }

        private static float MarkStand(Field f, StartLandmark def, float z, int side, float dx)
        {
            return (def.FromAnchor ? f.Cx : PathX(f, z)) + side * dx;
        }

        // Inside the walls and ends, off the anchor, off the path lane when asked, and clear of
        // every keep-out disc.
        private static bool MarkFits(Field f, float x, float z, float body, float clear, bool lane)
        {
            if (x < f.WallL + clear + 2f || x > f.WallR - clear - 2f || z < f.Z0 + clear + 4f || z > f.Zf - clear) { return false; }
            Vector3 anchor = f.Anchor;
            float ax = x - anchor.x;
            float az = z - anchor.z;
            float away = 24f + body;
            if (ax * ax + az * az < away * away) { return false; }
            if (lane && Mathf.Abs(x - PathX(f, z)) < 12f + body) { return false; }
            foreach (Spot spot in f.KeepOut)
            {
                float dx = x - spot.X;
                float dz = z - spot.Z;
                float reach = clear + spot.R;
                if (dx * dx + dz * dz < reach * reach) { return false; }
            }
            return true;
        }

        // Up to sixteen draws in the landmark's window (both sides when it comes in pairs); the
        // first draw when none fits. Each copy becomes a slot, a pad where it levels or cuts the
        // ground, and a keep-out disc.
        private static void MarkPlan(Field f, PlateauPlot plot, StartLandmark def, bool grove, int side)
        {
            uint salt = MarkSalt(def, grove);
            MarkRanges(f, def, grove, out float dxMin, out float dxMax, out float zMin, out float zMax, out float zBase);
            float body = MarkBody(def);
            float clear = MarkClear(def);
            // Wide windows, reaching 20 m or more, also keep 12 m plus the body off the path.
            bool lane = dxMax >= 20f;
            float dx = 0f, z = 0f, x = 0f;
            bool fits = false;
            for (int t = 0; t < 16 && !fits; t++)
            {
                dx = dxMin + (dxMax - dxMin) * plot.Roll(salt, t, 0);
                z = zBase + zMin + (zMax - zMin) * plot.Roll(salt, t, 1);
                x = MarkStand(f, def, z, side, dx);
                // For a pair both mirrored copies must fit at the same depth and offset.
                fits = MarkFits(f, x, z, body, clear, lane) && (!def.Pair || MarkFits(f, MarkStand(f, def, z, -side, dx), z, body, clear, lane));
            }
            if (!fits)
            {
                // With no fit the first draw is reused and then clamped into the walls and ends,
                // so the landmark is always placed, marked as not fitting.
                dx = dxMin + (dxMax - dxMin) * plot.Roll(salt, 0, 0);
                z = zBase + zMin + (zMax - zMin) * plot.Roll(salt, 0, 1);
            }
            z = MarkInside(z, f.Z0 + clear + 4f, f.Zf - clear);
            for (int copy = 0; copy < (def.Pair ? 2 : 1); copy++)
            {
                x = MarkInside(MarkStand(f, def, z, copy == 0 ? side : -side, dx), f.WallL + clear + 2f, f.WallR - clear - 2f);
                MarkSlot slot = new MarkSlot { Def = def, Grove = grove, Copy = copy, X = x, Z = z, Fits = fits, Lane = lane };
                if (def.Footprint > 0f || (def.CutRadius > 0f && def.CutDepth > 0f))
                {
                    slot.Pad = new MarkPad { X = x, Z = z, Flat = def.Footprint, Rim = def.Pedestal > 0f ? def.Pedestal : 8f, CutRadius = def.CutRadius, CutDepth = def.CutDepth };
                    MarkPads.Add(slot.Pad);
                }
                // The keep-out disc is 1 m wider than the clearance and joins the field's list, so
                // later landmarks and copies avoid it.
                Spot own = new Spot { X = x, Z = z, R = clear + 1f, Hard = true };
                f.KeepOut.Add(own);
                MarkOwn.Add(own);
                MarkSlots.Add(slot);
            }
        }

        private static uint MarkSalt(StartLandmark def, bool grove)
        {
            if (def.Salt == 0u) { return grove ? MarkSaltGrove : MarkSaltMain; }
            return def.Salt;
        }

        // Clamped into the range; the middle when the range is empty.
        private static float MarkInside(float value, float low, float high)
        {
            // Written as a negated compare so a NaN bound also gives the middle instead of
            // clamping.
            if (!(low <= high)) { return (low + high) * 0.5f; }
            return Mathf.Clamp(value, low, high);
        }

        // A pad's ground height, sampled once while the pads are kept out of the sampling.
        private static float MarkPadLevel(Field f, MarkPad pad)
        {
            if (float.IsNaN(pad.Height) && f.Plot != null)
            {
                // The busy flag is cleared in finally so a throwing sample cannot leave pads
                // excluded from later sampling; NaN marks an unsampled pad.
                _markPadBusy = true;
                try { pad.Height = Surface(f, pad.X, pad.Z, f.Plot.Seed); }
                finally { _markPadBusy = false; }
            }
            return pad.Height;
        }
    }
}
