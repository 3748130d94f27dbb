using System;
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    /// <summary>A single mid-route dome, alone: its continent may be gutted to its walls, the venue objects inside trimmed to read as being before the route, and (Gloom only) its back edge changed.</summary>
    internal static partial class FinalAscentSolo
    {
        /// <summary>Lays the lip's bank (or talus tail) past the ribbon's last row, in the lip ground's material.</summary>
        private static void GloomLayBank(ChainInstance place, GloomShape shape, Transform lip, FinalAscentExitLip.Ribbon r)
        {
            Transform ground = lip.Find(GloomGroundName);
            MeshRenderer groundRenderer = ground != null ? ground.GetComponentInChildren<MeshRenderer>(true) : null;
            // Falls back from the lip ground's own material to the slot's Gloom ground material.
            // With neither, nothing is laid.
            Material material = groundRenderer != null && groundRenderer.sharedMaterial != null ? groundRenderer.sharedMaterial : GloomGroundMaterial(place);
            if (material == null)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Gloom slot {place.Index + 1}: no lip material - no {(shape.Variant == GloomVariant.Talus ? "talus tail" : "bank into the Caldera")}.");
                return;
            }
            int quads, triangles;
            FinalAscentExitLip.Lay(r, lip, GloomBankName, FinalAscentGrow.Frame(place), material, r.First(4), r.Count - 1,
                new FinalAscentExitLip.Hems { First = 0f, Last = 6f, Sides = 30f }, out quads, out triangles);
            // These extents cover the last row across every column and are used only in the log
            // lines below.
            float zLo = float.MaxValue, zHi = float.MinValue, yLo = float.MaxValue, yHi = float.MinValue;
            for (int k = 0; k < r.Xs.Length; k++)
            {
                zLo = Mathf.Min(zLo, r.Point[k, r.Count - 1].z);
                zHi = Mathf.Max(zHi, r.Point[k, r.Count - 1].z);
                yLo = Mathf.Min(yLo, r.Point[k, r.Count - 1].y);
                yHi = Mathf.Max(yHi, r.Point[k, r.Count - 1].y);
            }
            if (shape.Variant == GloomVariant.Talus)
            {
                // A talus tail implies a following instance, so index + 1 is assumed to exist.
                ChainInstance next = FinalAscentChain.Instances[place.Index + 1];
                Plugin.Log.LogInfo($"{Tag} Solo Gloom slot {place.Index + 1}: talus tail down to slot {place.Index + 2} ({next.Kind}), {quads} quads, "
                                   + $"{triangles} triangles, foot y {yLo:F1}..{yHi:F1} at z {zLo:F1}..{zHi:F1} (edge {GloomFire.y - 12f - 18f:F1}), "
                                   + $"print {FinalAscentExitLip.Print(r):X8}{GloomBackNote(place)}.");
                return;
            }
            Plugin.Log.LogInfo($"{Tag} Solo Gloom slot {place.Index + 1}: bank into the Caldera's lake, {quads} quads, {triangles} triangles, "
                               + $"foot {shape.BankFoot:F1} at z {zLo:F1}..{zHi:F1} (lake {shape.Lake:F1}), print {FinalAscentExitLip.Print(r):X8}{GloomBackNote(place)}.");
        }
        /// <summary>True when a piece stands under the talus: on descent its pivot alone, else its pivot or any corner of its box.</summary>
        private static bool GloomUnderTalus(GloomShape shape, Vector3 pivot, Bounds box, Vector3 shift, float[] xs, bool descent)
        {
            if (descent)
            {
                // Columns sit 2 apart from xs[0] (see GloomLipXs), so this rounds to the nearest
                // column. Points outside the lip count as not under.
                int col = Mathf.RoundToInt((pivot.x - xs[0]) / 2f);
                if (col < 0 || col >= xs.Length) return false;
                GloomColumn column = shape.Column(xs[col]);
                float over = column.At(pivot.z) - pivot.y;
                // On descent, a piece counts only when the talus is more than 0.5 and at most 46
                // above its pivot, and its z lies in (Bound[4], Bound[5]].
                return pivot.z > column.Bound[4] && pivot.z <= column.Bound[5] && over > 0.5f && over <= 46f;
            }
            // The box is in world space and shifted, so the shift is taken off to reach the lip's
            // column frame. Corners are still compared against the pivot's height.
            float[] cx = { pivot.x, box.min.x - shift.x, box.max.x - shift.x };
            float[] cz = { pivot.z, box.min.z - shift.z, box.max.z - shift.z };
            for (int ix = 0; ix < cx.Length; ix++)
            {
                for (int iz = 0; iz < cz.Length; iz++)
                {
                    // Of the 3×3 pairs, only (pivot x, pivot z) and the four (min|max, min|max)
                    // box corners are tested.
                    if ((ix == 0) != (iz == 0)) continue;                            // the pivot itself, or one of the box's corners
                    int col = Mathf.RoundToInt((cx[ix] - xs[0]) / 2f);
                    if (col < 0 || col >= xs.Length) continue;
                    GloomColumn column = shape.Column(xs[col]);
                    float z = cz[iz];
                    if (z > column.Bound[4] && z <= column.Bound[5] && column.At(z) - pivot.y > 0.5f) return true;
                }
            }
            return false;
        }
        /// <summary>How far the lip's tail reaches ahead of the stage.</summary>
        internal static float GloomTailAhead(ChainInstance place)
        {
            GloomVariant variant = GloomVariantOf(place);
            if (variant == GloomVariant.Cone) return GloomConeLane + GloomShapeOf(place).ToKiln.z - GloomFire.z;
            if (variant != GloomVariant.Last && variant != GloomVariant.Nadir) return GloomEdgeAhead;
            return 21f;
        }
        private static string GloomBackNote(ChainInstance place)
        {
            Vector3 back = FinalAscentGrow.Back(place);
            return back != Vector3.zero ? " back " + FinalAscentBuilder.Fmt(back) : "";
        }
        /// <summary>The lip's free columns, pitch 2.</summary>
        private static float[] GloomLipXs()
        {
            float[] xs = new float[GloomColumns];
            for (int i = 0; i < xs.Length; i++) xs[i] = GloomLipX0 + i * 2f;
            return xs;
        }
        /// <summary>On a Cone lip, a free spot must also stay clear of the cone's foot, further still on the approach.</summary>
        private static Func<float, float, float, bool> GloomUnderCone(GloomShape shape, Func<float, float, float, bool> free)
        {
            if (shape.Variant != GloomVariant.Cone) return free;
            return (x, z, r) =>
            {
                if (!free(x, z, r)) return false;
                float foot = GloomFootUnder(shape, GloomConeFoot, x, r);
                // The spot's far edge must be at least 1 short of the cone's foot, or at least 16
                // short when it lies within 36 of the approach line.
                return z + r <= foot - 1f && (z + r <= foot - 16f || !GloomOnApproach(shape, x, r));
            };
        }
        /// <summary>The lowest cone foot across x-r..x+r.</summary>
        private static float GloomFootUnder(GloomShape shape, short[] table, float x, float r)
        {
            float foot = shape.ConeTable(table, x + r);
            // Samples every 2 units from x-r up to just short of x+r, plus x+r itself. With r = 0,
            // only x is read.
            for (float sx = x - r; sx < x + r; sx += 2f) foot = Mathf.Min(foot, shape.ConeTable(table, sx));
            return foot;
        }
        private static bool GloomOnApproach(GloomShape shape, float x, float r)
        {
            return Mathf.Abs(x - shape.ToKiln.x - 2f) - r < 36f;
        }
        /// <summary>A spot of radius r is free when it stays off the path, the fire and the lip's edges (and, on the Last, the brink).</summary>
        private static Func<float, float, float, bool> GloomFree(GloomShape shape)
        {
            float back = shape.DressBack;
            bool last = shape.Variant == GloomVariant.Last;
            return (x, z, r) =>
            {
                float lane, half, rest;
                GloomPath(z, out lane, out half, out rest);
                // The path clearance is its half width plus 2 beyond the spot's radius. The fire
                // needs 18.
                if (Mathf.Abs(x - lane) - r < half + 2f) return false;
                if (new Vector2(x - GloomFire.x, z - GloomFire.z).magnitude - r < 18f || x - r < GloomFreeLeft || x + r > GloomFreeRight
                    || z - r < GloomFront || z + r > back) return false;
                // On the Last, the spot must end 3 short of the lowest brink read at x-r, x and
                // x+r. rest is only a discard slot.
                return !last || z + r + 3f <= Mathf.Min(shape.LastBrink(x, out rest), Mathf.Min(shape.LastBrink(x - r, out rest), shape.LastBrink(x + r, out rest)));
            };
        }
        internal static bool HullGate(int i)
        {
            List<ChainInstance> run = FinalAscentChain.Instances;
            // Slot 0 has no lower neighbour, so it is never gated. Out-of-range ordinals (such as
            // the one past the last slot) return false rather than throwing.
            if (!FinalAscentBuilder.ChainBuild || i <= 0 || i >= run.Count) return false;
            ChainInstance place = run[i];
            ChainInstance below = run[i - 1];
            return place != null && below != null && place.Solo && place.Down && place.Root != null
                   && FinalAscentChain.IsDome(place.Kind) && FinalAscentChain.IsDome(below.Kind) && !below.Down
                   && GateEntry(i - 1).HasValue;
        }
        /// <summary>A mid-route Solo descent slot's hull is locked off until the party has climbed past its lower neighbour's dome.</summary>
        internal static bool HullGated(int i) { return !GateOpen.Contains(i) && HullGate(i); }
        /// <summary>Forgets every slot's gate and every hull held behind.</summary>
        internal static void ResetHullGate()
        {
            GateOpen.Clear();
            _gateNext = 0f;
            // _behindPass -1 matches no ordinal, so nothing is hidden until BehindStageChanged
            // arms a pass.
            BehindOff.Clear(); BehindItems.Clear(); _behindFlip = 0f; _behindPass = -1;
        }
        /// <summary>Where a slot is entered: its own entry camp's Campfire, else the lower neighbour's exit, else its own start marker.</summary>
        private static Vector3? GateEntry(int a)
        {
            List<ChainInstance> run = FinalAscentChain.Instances;
            GameObject camp = OwnEntryCamp(a);
            Campfire on = camp != null ? camp.GetComponentInChildren<Campfire>(true) : null;
            if (on != null) return on.transform.position;
            if (a > 0) return run[a - 1].Exit;
            Vector3? start = Of(run[a].Kind).StartFront;
            // Null only when the slot has no entry camp, no lower neighbour and no start marker.
            return start.HasValue ? (Vector3?)run[a].ToWorld(start.Value) : null;
        }
        /// <summary>Starts the persistent driver that ticks the hull gate.</summary>
        internal static void WatchHullGate()
        {
            // Guarded so repeated calls never add a second driver. DontDestroyOnLoad keeps it
            // ticking across scene loads.
            if (_gateDriver != null) return;
            GameObject driver = new GameObject("FA_HullGate");
            UnityEngine.Object.DontDestroyOnLoad(driver);
            _gateDriver = driver.AddComponent<FinalAscentHullGateDriver>();
        }

        /// <summary>Four times a second: hides or shows the hull behind, and opens the next slot's hull once a player has climbed 70% of the current one; until then that hull stays parked.</summary>
        internal static void GateTick()
        {
            // Unscaled time keeps the 0.25 s throttle running when the time scale is changed.
            if (Time.unscaledTime < _gateNext || !FinalAscent.Active || !FinalAscentBuilder.ChainBuild) return;
            _gateNext = Time.unscaledTime + 0.25f;
            FinalAscentStage current = FinalAscentPlace.InRun() ? FinalAscentSegments.CurrentStage : null;
            if (current == null || current.Ordinal < 0) return;
            // Runs before the gate check, so hulls behind are handled even when no slot ahead is
            // gated.
            BehindTick(current.Ordinal);
            // Slot b = current + 1, its gate opens once a party climbs past slot current's dome.
            int b = current.Ordinal + 1;
            if (!HullGated(b)) return;
            ChainInstance place = FinalAscentChain.Instances[b];
            float mark, bestY;
            if (Climbed(b - 1, out bestY, out mark))
            {
                // Added to GateOpen first, so later ticks see the slot as ungated and skip it.
                GateOpen.Add(b);
                FinalAscentParking.Release(place.Root);
                ShowHullAhead(place, current);
                Plugin.Log.LogInfo($"{Tag} Solo {place.Kind} slot {b + 1}: hull shows - slot {b} climbed past {0.7f:P0} "
                                    + $"(a player at y {bestY:F1}, mark {mark:F1}).");
            }
            else if (place.Root.activeSelf && !FinalAscentLight.Baking)
            {
                FinalAscentParking.Hold(place.Root,
                    $"single {place.Kind} slot {b + 1} waits for {0.7f:P0} of slot {b}");
            }
        }
        /// <summary>A living player stands at or above 70% of the way from slot a's entry to its exit (y only), within 100 of them along z.</summary>
        private static bool Climbed(int a, out float y, out float mark)
        {
            List<ChainInstance> run = FinalAscentChain.Instances;
            ChainInstance place = run[a];
            Vector3? entry = GateEntry(a);
            Vector3 start = entry.HasValue ? entry.Value : place.Exit;
            // Example: entry y 100 and exit y 300 give mark 240. With no entry, start is the exit,
            // so the mark is the exit's own height.
            mark = start.y + 0.7f * (place.Exit.y - start.y);
            y = float.NaN;
            float zLo = Mathf.Min(start.z, place.Exit.z) - 100f, zHi = Mathf.Max(start.z, place.Exit.z) + 100f;
            foreach (Character chara in Character.AllCharacters)
            {
                if (chara == null || chara.isBot || chara.isZombie || chara.isScoutmaster || chara.data == null || chara.data.dead) continue;
                Vector3 c = chara.Center;
                // The first qualifying player wins. y stays NaN when none qualifies.
                if (c.y >= mark && c.z >= zLo && c.z <= zHi) { y = c.y; return true; }
            }
            return false;
        }
        /// <summary>True for a gated slot whose lower neighbour has a hull of its own.</summary>
        internal static bool HullBehind(int k)
        {
            List<ChainInstance> run = FinalAscentChain.Instances;
            // Excludes a lower neighbour that shares this slot's root, since hiding it would hide
            // the current stage too.
            return HullGate(k) && run[k - 1].Root != null && run[k - 1].Root != run[k].Root;
        }
        /// <summary>On entering a stage, re-arms the hiding of the hull behind when any slot has one.</summary>
        internal static void BehindStageChanged(FinalAscentStage current)
        {
            if (current == null || current.Ordinal < 0 || !FinalAscentBuilder.ChainBuild) return;
            bool any = false;
            for (int k = 1; k < FinalAscentChain.Instances.Count && !any; k++) any = HullBehind(k);
            if (!any) return;
            WatchHullGate();
            // Zero lets the first tick act at once. The pass pins hiding to the stage just
            // entered.
            _behindFlip = 0f;
            _behindPass = current.Ordinal;
            BehindTick(current.Ordinal);
        }
        /// <summary>A hull behind comes back when the group is before its stage or a player stands on its crown again, and goes off once nobody is left inside it. <paramref name="at"/> is the current stage's ordinal.</summary>
        private static void BehindTick(int at)
        {
            List<ChainInstance> run = FinalAscentChain.Instances;
            for (int k = 1; k < run.Count; k++)
            {
                if (!HullBehind(k)) continue;
                bool off = BehindOff.ContainsKey(k);
                // Behind the group's position the hull is always shown. Past its stage (at > k) it
                // is left as it is.
                if (at < k) { if (off) ShowBehind(k, "the group is before its stage again"); continue; }
                if (at <= k)
                {
                    if (off)
                    {
                        // While nobody is on the crown, anything that woke is switched off again.
                        // A crown player brings it back.
                        float peak; if (!InDomeBefore(k, true, out peak)) HoldBehind(k);
                        else if (Time.unscaledTime >= _behindFlip) { _behindFlip = Time.unscaledTime + 1f; ShowBehind(k, $"a player stands on slot {k}'s crown again (y {peak:F1})"); }
                    }
                    else if (Time.unscaledTime >= _behindFlip && !FinalAscentLight.Baking && _behindPass == at)
                    {
                        float under; if (!InDomeBefore(k, false, out under)) { _behindFlip = Time.unscaledTime + 1f; HideBehind(k); }
                    }
                }
            }
        }
        /// <summary>A point not far below or behind the lower neighbour's entry and exit, xz nearer that exit than slot k's top.</summary>
        private static bool InDomeBefore(int k, Vector3 p)
        {
            List<ChainInstance> run = FinalAscentChain.Instances;
            ChainInstance below = run[k - 1];
            Vector3 start; if (GateEntry(k - 1) is Vector3 e) start = e; else start = below.Exit;
            Vector3 exit = below.Exit, arrival = run[k].Top;
            // Rejects points more than 100 behind the lower z of entry and exit, or more than 20
            // below the lower y.
            if (p.z < Mathf.Min(start.z, exit.z) - 100f || p.y < Mathf.Min(start.y, exit.y) - 20f) return false;
            Vector2 at = new Vector2(p.x, p.z);
            return Vector2.Distance(at, new Vector2(exit.x, exit.z)) < Vector2.Distance(at, new Vector2(arrival.x, arrival.z));
        }
        /// <summary>A living player inside the dome before slot k; with <paramref name="crown"/>, only one no more than BehindBand below its exit.</summary>
        private static bool InDomeBefore(int k, bool crown, out float y)
        {
            // With crown, only players at or above the exit height minus BehindBand count.
            float band = FinalAscentChain.Instances[k - 1].Exit.y - BehindBand;
            y = float.NaN;
            foreach (Character chara in Character.AllCharacters)
            {
                if (chara == null || chara.isBot || chara.isZombie || chara.isScoutmaster || chara.data == null || chara.data.dead) continue;
                Vector3 c = chara.Center;
                if (crown && c.y < band) continue;
                if (InDomeBefore(k, c)) { y = c.y; return true; }
            }
            return false;
        }
        private static void HideBehind(int k)
        {
            ChainInstance place = FinalAscentChain.Instances[k - 1];
            // The keep list is built before anything is switched off, so collection sees the
            // hierarchy as it is.
            List<Transform> keep = BehindKeep(k, out GameObject summitCamp);
            List<GameObject> off = new List<GameObject>();
            BehindCollect(place.Root.transform, place.Root.transform, keep, off);
            if (summitCamp != null && summitCamp.activeSelf && !Holds(summitCamp.transform, keep)) off.Add(summitCamp);
            List<Item> items = new List<Item>();
            foreach (Item item in Item.ALL_ACTIVE_ITEMS)
            {
                // Only grounded, non-kinematic items inside the dome are frozen, so they stay
                // where they lie while the hull under them is off.
                if (item == null || item.itemState != ItemState.Ground || item.rig == null || item.rig.isKinematic) continue;
                if (!InDomeBefore(k, item.transform.position)) continue;
                item.SetKinematic(true);
                items.Add(item);
            }
            // Deactivation happens after collecting, so it cannot change what the walk sees.
            foreach (GameObject g in off) g.SetActive(false);
            // The lists record exactly what this pass changed, so ShowBehind restores only that.
            BehindOff[k] = off; BehindItems[k] = items;
            // Syncs the transforms so physics queries in the same frame see the change.
            Physics.SyncTransforms();
            Plugin.Log.LogInfo($"{Tag} Solo {place.Kind} slot {k}: off while descending {FinalAscentChain.Instances[k].Kind} slot {k + 1} " +
                               $"runs - {off.Count} part(s) of its hull, interior and summit camp, {items.Count} loose item(s) held; {keep.Count} kept " +
                               "part(s) carry the top camp.");
        }
        private static void ShowBehind(int k, string why)
        {
            if (!BehindOff.TryGetValue(k, out List<GameObject> off)) return;
            BehindOff.Remove(k);
            int back = 0;
            foreach (GameObject g in off)
            {
                // Parked objects are skipped so a parking hold is not undone.
                if (g == null || g.activeSelf || FinalAscentParking.IsParked(g)) continue;
                g.SetActive(true);
                back++;
            }
            if (BehindItems.TryGetValue(k, out List<Item> items))
            {
                BehindItems.Remove(k);
                foreach (Item item in items)
                {
                    // Items picked up, or already moving again, since they were held are left
                    // alone.
                    if (item == null || item.itemState != ItemState.Ground || item.rig == null || !item.rig.isKinematic) continue;
                    item.SetKinematic(false);
                }
            }
            Physics.SyncTransforms();
            ChainInstance place = FinalAscentChain.Instances[k - 1];
            Plugin.Log.LogInfo($"{Tag} Solo {place.Kind} slot {k}: hull back on ({why}), {back} part(s).");
        }
        /// <summary>True while this object is held off as part of a hull behind (the players' radius pass must not wake it).</summary>
        internal static bool HeldBehind(GameObject one)
        {
            if (one == null || BehindOff.Count == 0) return false;
            foreach (List<GameObject> off in BehindOff.Values) if (off.Contains(one)) return true;
            return false;
        }
        /// <summary>Switches off again any part of a hull behind that something woke.</summary>
        private static void HoldBehind(int k)
        {
            int n = 0;
            // Callers reach this only when BehindOff holds k, so the indexer does not throw.
            foreach (GameObject g in BehindOff[k])
                if (g != null && g.activeSelf) { g.SetActive(false); n++; }
            if (n > 0)
            {
                Physics.SyncTransforms();
                ChainInstance place = FinalAscentChain.Instances[k - 1];
                Plugin.Log.LogInfo($"{Tag} Solo {place.Kind} slot {k}: {n} woken part(s) off again.");
            }
        }
        /// <summary>Every transform kept out of the hole, and the summit camp of the slot below (its own Campfire is kept).</summary>
        private static List<Transform> BehindKeep(int k, out GameObject summitCamp)
        {
            List<Transform> keep = new List<Transform>();
            summitCamp = null;
            void add(GameObject o) { if (o != null) keep.Add(o.transform); }
            add(FinalAscentSummitScree.DownRingOf(k));
            add(FinalAscentDescent.DomeFloorOf(k));
            foreach (FinalAscentStage stage in FinalAscentSegments.AllStages())
            {
                // The slot below keeps only its Campfire. Its dressing is the summit camp, which
                // goes off separately.
                if (stage.Ordinal == k - 1) { add(stage.Campfire); summitCamp = stage.Dressing; }
                else if (stage.Ordinal >= k) { add(stage.Root); add(stage.Terrain); add(stage.Campfire); add(stage.Dressing); add(stage.Stays); }
            }
            PeakHandler ph = Singleton<PeakHandler>.Instance;
            add(ph != null ? ph.gameObject : null);
            add(FinalAscentBuilder.SummitKeeper != null ? FinalAscentBuilder.SummitKeeper.gameObject : null);
            // Characters are kept so no player object is ever switched off with the hull.
            foreach (Character chara in Character.AllCharacters) add(chara != null ? chara.gameObject : null);
            return keep;
        }
        /// <summary>Depth-first, pruning subtrees that hold no kept transform (one pass builds the off-list; activations are left to the caller).</summary>
        private static void BehindCollect(Transform t, Transform root, List<Transform> keep, List<GameObject> off)
        {
            foreach (Transform k in keep)
            {
                // A kept node takes its whole subtree with it.
                if (t == k || t.IsChildOf(k)) return;                              // a kept node, or a part of one, stays
            }
            // A subtree with nothing kept below it goes off as one object at its top. The root
            // itself is never listed.
            if (t != root && !Holds(t, keep))
            {
                // Inactive objects are not listed, so showing the hull cannot wake what was
                // already off.
                if (t.gameObject.activeSelf) off.Add(t.gameObject);
                return;
            }
            for (int i = 0; i < t.childCount; i++) BehindCollect(t.GetChild(i), root, keep, off);
        }
        /// <summary>True when a kept transform lies below t.</summary>
        private static bool Holds(Transform t, List<Transform> keep)
        {
            // k != t excludes t itself, since IsChildOf is true for a transform and itself.
            foreach (Transform k in keep) if (k != t && k.IsChildOf(t)) return true;
            return false;
        }

        /// <summary>The Kiln anchor's offset from its level4 place, or zero when it is missing or within a unit of it.</summary>
        private static Vector3 KilnFrame(GameObject root)
        {
            Transform anchor = root.transform.Find(KilnAnchorPath);
            if (anchor == null) return Vector3.zero;
            Vector3 shift = anchor.position - KilnAnchor;
            // Offsets under one unit are treated as no shift, so small drift leaves the trim
            // constants where they are.
            if (shift.magnitude < 1f) return Vector3.zero;
            Plugin.Log.LogWarning($"{Tag} Solo Kiln: '{root.name}' stands {FinalAscentBuilder.Fmt(shift)} off its level4 place during the trim - the trim constants follow it.");
            return shift;
        }
        /// <summary>How far a placed Kiln stands from its level4 place, falling back to the plan offset.</summary>
        internal static Vector3 KilnShift(ChainInstance place)
        {
            Transform anchor = place.Root != null ? place.Root.transform.Find(KilnAnchorPath) : null;
            if (anchor == null)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Kiln slot {place.Index + 1}: '{KilnAnchorPath}' not found - placed by the plan offset.");
                // Without the anchor, the plan offset stands in for the measured shift.
                return place.Offset;
            }
            return anchor.position - KilnAnchor;
        }
        /// <summary>The names of active backdrop children not on the keep list (the Ambience too, unless this is the first Kiln).</summary>
        private static List<string> KilnUnknownBackdrop(GameObject root, bool first)
        {
            List<string> names = new List<string>();
            Transform backdrop = root.transform.Find(KilnBackdropPath);
            if (backdrop == null) return names;
            for (int i = 0; i < backdrop.childCount; i++)
            {
                Transform child = backdrop.GetChild(i);
                if (!child.gameObject.activeSelf || UnderHidden(child) || Array.IndexOf(KilnBackdropKeeps, child.name) >= 0) continue;
                // Only the first Kiln keeps its Ambience.
                if (first && child.name == KilnAmbienceName) continue;
                names.Add(child.name);
            }
            return names;
        }
        private static string KilnDropZone(GameObject root, ref uint print)
        {
            if (HidePart(root, "Volcano/SpecialDay Caldera (1)") == null) return "no Caldera light zone";
            // A fixed 2 is mixed in, so the print records that the zone went off.
            print = KilnMix(print, 2f);
            return "Caldera light zone off";
        }
        /// <summary>Ends the Caldera's light zone short of the Kiln's, so the tunnel between them keeps a blend of both.</summary>
        internal static void ClipCalderaAtKiln(SpecialDayZone zone)
        {
            if (zone == null || zone.globalZone || zone.name != "SpecialDay Caldera (1)" || !zone.gameObject.activeInHierarchy) return;
            Transform host = zone.transform.parent != null ? zone.transform.parent.parent : null;
            Transform anchor = host != null ? host.Find(KilnAnchorPath) : null;
            if (anchor == null || !anchor.gameObject.activeInHierarchy) return;
            Transform kilnZone = zone.transform.parent.Find("SpecialDay Volcano");
            SpecialDayZone kiln = kilnZone != null ? kilnZone.GetComponent<SpecialDayZone>() : null;
            // Without a Kiln zone, the stored box front is shifted by the anchor's offset from its
            // level4 place.
            float kilnFront = kiln != null ? kilnZone.position.z - kiln.bounds.size.z * 0.5f : KilnZoneBoxFront + anchor.position.z - KilnAnchor.z;
            float kilnBlend = kiln != null ? kiln.blendSize : 100f;
            float end = CalderaClipEnd(kilnFront, kilnBlend, zone.blendSize);
            Vector3 pos = zone.transform.position;
            float back = pos.z - zone.bounds.size.z * 0.5f;
            float front = pos.z + zone.bounds.size.z * 0.5f;
            // Leaves the zone alone when it already ends at or before the clip, or when under 10
            // units would remain.
            if (front <= end + 0.01f || end - back < 10f) return;
            // The box is centred on the transform, so recentring on (back + end) / 2 with depth
            // end - back keeps the back edge where it was.
            zone.transform.position = new Vector3(pos.x, pos.y, (back + end) * 0.5f);
            zone.bounds.size = new Vector3(zone.bounds.size.x, zone.bounds.size.y, end - back);
            float lowestAt;
            float least = TunnelLeastWeight(end, zone.blendSize, kilnFront, kilnBlend, out lowestAt);
            Plugin.Log.LogInfo($"{Tag} Caldera light zone ends at z {end:F1} (was {front:F1}), faded out at z {end + zone.blendSize * 0.5f:F1}; "
                               + $"Kiln zone {(kiln != null ? "box front" : "assumed front")} z {kilnFront:F1} (blend {kilnBlend:F0}): "
                               + $"tunnel keeps special weight >= {least:F2} (lowest at z {lowestAt:F1}).");
        }
        internal static float CalderaClipEnd(float kilnFront, float kilnBlend, float calderaBlend)
        {
            // Example: Kiln front 500, Kiln blend 100 and Caldera blend 40 give 500 - 25 - 5 =
            // 470.
            return kilnFront - kilnBlend * 0.25f - calderaBlend * 0.5f * 0.25f;
        }
        /// <summary>The weakest of the two zones' stronger weight between the Caldera's end and the Kiln's front, sampled every half unit.</summary>
        internal static float TunnelLeastWeight(float calderaEnd, float calderaBlend, float kilnFront, float kilnBlend, out float at)
        {
            float least = float.MaxValue;
            at = calderaEnd;
            float from = Mathf.Min(calderaEnd, kilnFront), to = Mathf.Max(calderaEnd, kilnFront);
            // Example: end 470 with blend 40, and Kiln front 500 with blend 100. At z 478.5 the
            // Caldera weight is 0.575 and the Kiln's is 0.57, so the least is about 0.575 there.
            for (float z = from; z <= to + 0.01f; z += 0.5f)
            {
                // Each zone's weight falls linearly from 1 at its edge to 0 half a blend size past
                // it. Max(0.01) keeps a zero blend from dividing by zero.
                float caldera = Mathf.Clamp01(1f - 2f * Mathf.Max(0f, z - calderaEnd) / Mathf.Max(0.01f, calderaBlend));
                float kiln = Mathf.Clamp01(1f - 2f * Mathf.Max(0f, kilnFront - z) / Mathf.Max(0.01f, kilnBlend));
                float weight = Mathf.Max(caldera, kiln);
                if (weight < least) { least = weight; at = z; }
            }
            return least != float.MaxValue ? least : 1f;
        }
        /// <summary>Points the lava screen effect at the Kiln lava and moves its start marker to the mouth.</summary>
        private static string KilnRetargetPost(GameObject root, Vector3 frame, ref uint print)
        {
            Transform postT = root.transform.Find("Volcano/LavaPost");
            LavaPost post = postT != null ? postT.GetComponent<LavaPost>() : null;
            if (post == null || post.lava2 == null || post.thresholdTransform == null)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Kiln: lava screen effect under '{root.name}' not found or incomplete - unchanged.");
                return "lava screen effect unchanged";
            }
            // Both lava slots now point at the Kiln lava, and the fade-in starts at the threshold.
            post.lava1 = post.lava2;
            post.lavaFadeIn = post.thresholdTransform;
            Transform start = post.lavaStart != null ? post.lavaStart : root.transform.Find(KilnLavaStartPath);
            if (start == null) return "lava screen effect on the Kiln lava, no start marker";
            // The start marker follows the same frame as the rest of the trim, and its new
            // position is folded into the print.
            start.position = KilnLip + frame;
            print = KilnMix(print, start.position.x);
            print = KilnMix(print, start.position.y);
            print = KilnMix(print, start.position.z);
            return "lava screen effect on the Kiln lava from the shaft, start at the mouth";
        }
        private static string KilnDownTrim(GameObject root)
        {
            int falls = 0;
            foreach (string name in KilnFallStarts.Keys)
                falls += HidePart(root, "Volcano/Caldera_Segment/" + name) != null ? 1 : 0;
            bool post = HidePart(root, "Volcano/LavaPost") != null;
            return $"descending: {falls} outer lava fall group(s) off, lava screen effect {(post ? "off" : "not found")}";
        }
        /// <summary>Folds a value, in sixteenths, into the trim's print byte by byte.</summary>
        private static uint KilnMix(uint hash, float value)
        {
            // Quantising to sixteenths means drift smaller than 1/32 of a unit leaves the print
            // unchanged.
            int q = Mathf.RoundToInt(value * 16f);
            // Feeds the four bytes of q, low byte first, through an FNV-1a step (xor, then
            // multiply by the 32-bit FNV prime). For example, 2f becomes q = 32, which folds in
            // the bytes 32, 0, 0, 0. Negative values fold in their two's-complement bytes.
            for (int i = 0; i < 4; i++) hash = (hash ^ (uint)((q >> (8 * i)) & 255)) * 16777619u;
            return hash;
        }
        /// <summary>A plain climbing Solo Kiln right after a plain Gloom.</summary>
        internal static bool KilnOnGloom(IList<ChainBlock> run, int i)
        {
            // Mod null on both blocks means neither slot is modified. A descending Kiln does not
            // qualify.
            return run != null && i > 0 && i < run.Count && run[i].Kind == ChainKind.Kiln && run[i].Mod == null
                   && run[i - 1].Kind == ChainKind.Gloom && run[i - 1].Mod == null && FinalAscentChain.IsSolo(run, i) && !run[i].Down;
        }
    }
}
