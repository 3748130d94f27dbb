/*
 * Readies the solo slots of a chain. It wraps a camp under a holder object, puts out its fires and
 * hides its campfire food. It decides which slot builds or lends its footing, and trims each kind
 * of slot (Caldera, Kiln, Gloom, Citadel) by hiding named parts and laying ribbon ground.
 * GateTitleAt writes _titleGate, which TitleGate later reads. Footing routes Kiln and Citadel
 * slots to their own solvers and falls back to the slot itself on any failure. The island helpers
 * turn an x position into the front and end of a join lip, relative to the nadir island.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentSolo
    {
        /// <summary>
        /// Moves the camp under a new holder named camp.name + HolderSuffix. The holder sits at the
        /// old parent's local origin as its last child. A null camp or a camp with no parent does
        /// nothing.
        /// </summary>
        internal static void OwnHolder(GameObject camp)
        {
            Transform p = camp != null ? camp.transform.parent : null;
            // A camp whose parent already carries the holder name has been wrapped before, so a
            // repeat call is a no-op.
            if (p == null || p.name == camp.name + HolderSuffix) return;
            GameObject h = new GameObject(camp.name + HolderSuffix);
            h.transform.SetParent(p, false);
            h.transform.SetAsLastSibling();
            // Passing true keeps the camp's world pose while its parent changes.
            camp.transform.SetParent(h.transform, true);
        }

        /// <summary>
        /// i is the zero-based slot index and is logged as i + 1. Every Campfire under the camp,
        /// inactive ones included, is reported to the food tracker before it is put out.
        /// </summary>
        internal static void Douse(GameObject camp, int i)
        {
            if (camp == null) return;
            int fires = 0, food = 0;
            foreach (Campfire f in camp.GetComponentsInChildren<Campfire>(true))
            {
                FinalAscentCampfireFood.NoteDoused(f.transform);
                // Turning off the camp object itself would hide everything under it, so a fire on
                // the camp is snuffed in place instead.
                if (f.gameObject == camp) { Snuff(f, camp); fires++; continue; }
                f.gameObject.SetActive(false);
                MarkHidden(f.gameObject);
                fires++;
            }
            foreach (BerryBush b in camp.GetComponentsInChildren<BerryBush>(true))
            {
                // Only bushes from the All spawn pool count as campfire food; the others, and a
                // bush on the camp object itself, stay.
                if (b.spawnPool != SpawnPool.All) continue;
                if (b.gameObject == camp) continue;
                b.gameObject.SetActive(false);
                MarkHidden(b.gameObject);
                food++;
            }
            Plugin.Log.LogInfo($"{Tag} Solo: exit '{camp.name}' of slot {i + 1} without fire ({fires}) and campfire food ({food}); the next block's own camp ends the stage.");
        }

        /// <summary>
        /// Leaves the fire spent, disabled and silent. It then gathers the fire's visual parts, its
        /// lit toggles and any direct children named in FireShellParts. It hides those that lie
        /// under the camp and carry no chest, luggage, berry bush or wide footing.
        /// </summary>
        internal static void Snuff(Campfire fire, GameObject camp)
        {
            fire.forceLit = false;
            fire.state = Campfire.FireState.Spent;
            fire.enabled = false;
            if (fire.loop != null) fire.loop.volume = 0f;
            List<string> hid = new List<string>();
            List<Transform> parts = new List<Transform>();
            // A missing component becomes a null entry, which the loop below skips.
            foreach (Component c in new Component[] { fire.logRoot, fire.fireParticles, fire.smokeParticlesOff, fire.smokeParticlesLit })
                parts.Add(c != null ? c.transform : null);
            parts.Add(fire.enableWhenLit != null ? fire.enableWhenLit.transform : null);
            parts.Add(fire.disableWhenLit != null ? fire.disableWhenLit.transform : null);
            for (int i = 0; i < fire.transform.childCount; i++)
            {
                Transform c = fire.transform.GetChild(i);
                // Only direct children are matched by name; deeper descendants are not.
                if (Array.IndexOf(FireShellParts, c.name) >= 0) parts.Add(c);
            }
            List<string> kept = new List<string>();
            foreach (Transform r in parts)
            {
                // IsChildOf is true for the camp transform itself, so the camp root needs its own
                // check to stay on.
                if (r == null || r == camp.transform || !r.IsChildOf(camp.transform)) continue;
                // Parts already inactive are neither marked hidden nor logged.
                if (!r.gameObject.activeSelf) continue;
                // Parts holding a chest, luggage or food are left alone.
                if (r.GetComponentInChildren<RespawnChest>(true) != null) continue;
                if (r.GetComponentInChildren<Luggage>(true) != null) continue;
                if (r.GetComponentInChildren<BerryBush>(true) != null) continue;
                // A part with wide terrain footing stays active and is listed as kept rather than
                // hidden.
                if (WideFooting(r)) { kept.Add(r.name); continue; }
                r.gameObject.SetActive(false);
                MarkHidden(r.gameObject);
                hid.Add(r.name);
            }
            // The toggle references are cleared only after they were read into parts above.
            fire.enableWhenLit = fire.disableWhenLit = null;
            Plugin.Log.LogInfo($"{Tag} Fire on '{camp.name}' itself spent" + (hid.Count > 0 ? ", " + string.Join(", ", hid) + " off" : ", nothing to hide")
                + (kept.Count > 0 ? ", footing kept (" + string.Join(", ", kept) + ")." : "."));
        }

        // Solid terrain-layer ground whose middle extent passes four metres.
        private static bool WideFooting(Transform part)
        {
            // Checks each non-trigger collider on a terrain-map layer and estimates its world size
            // by shape. The middle extent is the sum minus the largest and smallest. A 10 x 0.5 x
            // 6 box at unit scale gives 16.5 - 10 - 0.5 = 6, which passes; a 3 x 1 x 10 box gives
            // 3, which fails.
            foreach (Collider c2 in part.GetComponentsInChildren<Collider>(true))
            {
                // Shifting binds tighter than &, so this tests the collider's layer bit against
                // the terrain mask.
                if (c2.isTrigger || (1 << c2.gameObject.layer & HelperFunctions.terrainMapMask) == 0) continue;
                Vector3 scale = c2.transform.lossyScale;
                Vector3 ext;
                // Spheres use the diameter and capsules the longer of height and diameter, each
                // times the largest scale axis. All three axes come out equal, so the middle
                // extent is that one length. Other shapes fall back to the world bounds.
                if (c2 is BoxCollider box)
                    ext = Vector3.Scale(box.size, scale);
                else if (c2 is SphereCollider sphere)
                    ext = Vector3.one * (2f * sphere.radius * Mathf.Max(scale.x, scale.y, scale.z));
                else if (c2 is CapsuleCollider capsule)
                    ext = Vector3.one * (Mathf.Max(capsule.height, 2f * capsule.radius) * Mathf.Max(scale.x, scale.y, scale.z));
                else if (c2 is MeshCollider mesh && mesh.sharedMesh != null)
                    ext = Vector3.Scale(mesh.sharedMesh.bounds.size, scale);
                else
                    ext = c2.bounds.size;
                // Negative scale can make extents negative, hence the absolute values.
                float x = Mathf.Abs(ext.x), y = Mathf.Abs(ext.y), z = Mathf.Abs(ext.z);
                if (x + y + z - Mathf.Max(x, y, z) - Mathf.Min(x, Mathf.Min(y, z)) > 4f) return true;
            }
            return false;
        }

        /// <summary>
        /// Acts only for a slot after the first while the previous slot's stage runs. A gated hull
        /// registers a watcher and waits. Otherwise the root and every inactive ancestor are
        /// switched on, with the terrain left off for slots that are not Down.
        /// </summary>
        private static void ShowHullAhead(ChainInstance place, FinalAscentStage stage)
        {
            if (place.Index <= 0 || stage.Ordinal != place.Index - 1 || place.Root == null) return;
            if (HullGated(place.Index))
            {
                WatchHullGate();
                // 0.7f with P0 prints as "70 %" or similar, depending on culture.
                Plugin.Log.LogInfo($"{Tag} Solo {place.Kind} slot {place.Index + 1}: hull waits until slot {place.Index} is climbed "
                    + string.Format("to {0:P0}.", 0.7f));
                return;
            }
            // This runs before the active check, so a Down slot gets its terrain back even when
            // its hull already shows.
            if (place.Down && place.Terrain != null && !place.Terrain.activeSelf) place.Terrain.SetActive(true);
            if (place.Root.activeInHierarchy) return;
            if (!place.Down && place.Terrain != null && place.Terrain.activeSelf) place.Terrain.SetActive(false);
            // Walks up the parents because a single inactive ancestor keeps the root out of the
            // hierarchy.
            for (Transform t = place.Root.transform; t != null; t = t.parent)
                if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
            Plugin.Log.LogInfo($"{Tag} Solo {place.Kind} slot {place.Index + 1}: hull on while slot {place.Index} runs, terrain waits.");
        }

        /// <summary>
        /// Only the first dome with a known camp position sets the gate, storing that camp's z for
        /// TitleGate.
        /// </summary>
        private static void GateTitleAt(ChainInstance place, Vector3? camp, string what)
        {
            if (!FirstDome(place) || !camp.HasValue) return;
            _titleGate = camp.Value.z;
            Plugin.Log.LogInfo($"{Tag} Solo {place.Kind} slot 1: title {FinalAscentChain.Title(place.Kind)} waits for z {_titleGate:F1} "
                + "(" + what + " " + FinalAscentBuilder.Fmt(camp.Value) + ").");
        }

        /// <summary>
        /// A NaN gate means no gate. z is written out either way, and the result is also false
        /// unless the point is the first one.
        /// </summary>
        internal static bool TitleGate(MountainProgressHandler.ProgressPoint point, out float z)
        {
            z = _titleGate;
            return !float.IsNaN(z) && FinalAscentStartCamp.IsFirstPoint(point);
        }

        internal static bool OwnFooting(int i)
        {
            // True if the slot builds its own footing or the nadir front faces it.
            return BuildsFooting(i) || FinalAscentNadirFront.Faces(i);
        }

        internal static bool BuildsFooting(int i)
        {
            // Footing is worked out afresh on every call; the ground output is discarded here.
            Footing(i, out bool own, out int ground);
            return own;
        }

        internal static int GroundPlace(int i)
        {
            Footing(i, out bool own, out int ground);
            return ground;
        }

        /// <summary>
        /// Defaults to no own footing and ground on slot i. Non-solo slots and kinds other than
        /// Kiln and Citadel keep those defaults.
        /// </summary>
        private static void Footing(int i, out bool own, out int ground)
        {
            own = false;
            ground = i;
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
                }
            }
            catch (Exception ex)
            {
                // A failing solver is logged and both outputs reset, so callers always get a
                // usable answer.
                Fail("Footing", place, ex);
                own = false;
                ground = i;
            }
            // An index outside Instances, such as -1 or Count, falls back to the slot itself.
            if (ground < 0 || ground >= FinalAscentChain.Instances.Count) ground = i;
        }

        private static float IslandShare(float x)
        {
            // past is how far x lies outside -39.7 to 45.6 and is negative inside. x = 50 gives
            // 4.4, which is scaled by 7 m before Smooth.
            float past = Mathf.Max(-39.7f - x, x - 45.6f);
            return 1f - FinalAscentExitLip.Smooth(past / 7f);
        }

        private static void IslandJoin(float x, out float zFront, out float yFront, out float zEnd, out float yEnd)
        {
            // The tables hold samples every 2 m from IslandX0 and need at least two entries.
            int last = IslandFrontZ.Length - 1;
            // x is clamped to the table span. x = IslandX0 + 5 gives at = 2.5, so k = 2 and t =
            // 0.5, halfway between entries 2 and 3.
            float at = (Mathf.Clamp(x, IslandX0, IslandX0 + last * 2f) - IslandX0) / 2f;
            // At the right edge at equals last, so k is held at last - 1 with t = 1 to keep k + 1
            // in range.
            int k = Mathf.Min(Mathf.FloorToInt(at), last - 1);
            float t = at - k;
            zFront = Mathf.Lerp(IslandFrontZ[k], IslandFrontZ[k + 1], t);
            float y = Mathf.Lerp(IslandFrontY[k], IslandFrontY[k + 1], t);
            float rise = Mathf.Lerp(IslandRise[k], IslandRise[k + 1], t);
            float shore = 724.65f;
            float sea = FinalAscentExitLip.Smooth(shore - y);
            // The front sits at least 0.3 above the sampled ground and never below the 724.65
            // shore height.
            yFront = Mathf.Max(y + 0.3f, shore);
            // The end reaches at least 3 past the front, blended toward IslandSeaReach by the sea
            // weight. With zFront 100 and a reach of 130, up to 27 more is added.
            zEnd = zFront + 3f + Mathf.Max(0f, IslandSeaReach - zFront - 3f) * sea;
            // The end height follows the interpolated rise from front to end, is floored at the
            // shore, then drops 0.6.
            yEnd = Mathf.Max(y + rise * (zEnd - zFront), shore) - 0.6f;
        }

        private static float SeaBrink(Vector3 toNadir, out float shore)
        {
            // Uses the same 724.65 shore as IslandJoin, shifted by the offset to the nadir island.
            shore = 724.65f + toNadir.y;
            return 149f + toNadir.z;
        }

        private static float IslandJoinLip(Vector3 toNadir, float x, out float zFront, out float yFront, out float zEnd, out float yEnd)
        {
            // World x becomes island-local x. The sampled lip is shifted back by the offset, and
            // the share is taken at the local x.
            float local = x - toNadir.x;
            IslandJoin(local, out zFront, out yFront, out zEnd, out yEnd);
            zFront += toNadir.z;
            zEnd += toNadir.z;
            yFront += toNadir.y;
            yEnd += toNadir.y;
            return IslandShare(local);
        }

        private static List<ChainInstance> Places()
        {
            // Outside a chain build the list is empty; otherwise it holds the solo instances in
            // chain order.
            List<ChainInstance> solo = new List<ChainInstance>();
            if (!FinalAscentBuilder.ChainBuild) return solo;
            foreach (ChainInstance c in FinalAscentChain.Instances)
                if (c.Solo) solo.Add(c);
            return solo;
        }

        private static FinalAscentStage StageAt(FinalAscentStage[] stages, int i)
        {
            // A null array or an out-of-range index yields null rather than throwing.
            if (stages == null || i < 0 || i >= stages.Length) return null;
            return stages[i];
        }

        private static void Fail(string hook, ChainInstance place, Exception ex)
        {
            // Logs the slot as one-based along with the full exception text.
            Plugin.Log.LogError($"{Tag} Solo {place.Kind} slot {place.Index + 1}: {hook} failed: {ex}");
        }

        private static void TrimCaldera(ChainInstance place)
        {
            if (place.Root == null)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Caldera slot {place.Index + 1}: no root - nothing trimmed.");
                return;
            }
            // Only paths that HidePart actually found add to the hidden count.
            int hidden = 0;
            foreach (string path in CalderaHides)
                if (HidePart(place.Root, path) != null) hidden++;
            Transform postAt = place.Root.transform.Find("Volcano/LavaPost");
            LavaPost post = postAt != null ? postAt.GetComponent<LavaPost>() : null;
            if (post != null && post.lava1 != null)
            {
                // lava2 takes the lava1 reference before the post is handed to EndAt.
                post.lava2 = post.lava1;
                FinalAscentLavaPost.EndAt(post, place.Root.transform, CalderaLipBack);
            }
            else
            {
                Plugin.Log.LogWarning($"{Tag} Solo Caldera slot {place.Index + 1}: LavaPost not found - the lava view stays as it is.");
            }
            string zone = CalderaTrimZone(place);
            Plugin.Log.LogInfo($"{Tag} Solo Caldera slot {place.Index + 1}: {hidden}/{CalderaHides.Length} parts hidden, lava view on the lake, "
                + zone + "; exit planned " + FinalAscentBuilder.Fmt(place.Exit) + ".");
        }

        private static void TrimKiln(ChainInstance place)
        {
            GameObject root = place.Root;
            if (root == null)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Kiln slot {place.Index + 1}: no root - nothing trimmed.");
                return;
            }
            // The first dome keeps its Caldera light zone whole and its outdoor sound.
            bool first = FirstDome(place);
            Vector3 frame = KilnFrame(root);
            int hidden = 0, tried = 0;
            foreach (string path in KilnHides)
            {
                // The first dome keeps its outdoor sound.
                if (first && path == KilnAmbiencePath) continue;
                // tried leaves out the skipped ambience path, so the logged ratio covers only
                // attempted paths.
                tried++;
                if (HidePart(root, path) != null) hidden++;
            }
            List<string> unknown = KilnUnknownBackdrop(root, first);
            // print starts from a fixed seed. The hidden count, unknown count, first-dome flag
            // and, through ref, the zone and post steps are folded in, and it is logged as eight
            // hex digits.
            uint print = 2166136261u;
            print = KilnMix(print, hidden);
            print = KilnMix(print, unknown.Count);
            if (first) print = KilnMix(print, 1f);
            string zone = first ? "Caldera light zone kept whole over the start" : KilnDropZone(root, ref print);
            // Down slots use KilnDownTrim, which leaves print untouched; other slots retarget the
            // post against the frame.
            string post = place.Down ? KilnDownTrim(root) : KilnRetargetPost(root, frame, ref print);
            // Down slots map the lip through ToWorld; other slots only add the offset.
            Vector3 mouth = place.Down ? place.ToWorld(KilnLip) : KilnLip + place.Offset;
            string join = "";
            if (place.Index > 0)
            {
                Vector3 prev = FinalAscentChain.ExitAt(place.Index - 1);
                // Previous exit at z 100, y 50 and mouth at z 104, y 47 log as 4.0 ahead and 3.0
                // under.
                join = string.Format(", {0:F1} ahead of and {1:F1} under the previous exit ", mouth.z - prev.z, prev.y - mouth.y)
                    + FinalAscentBuilder.Fmt(prev);
            }
            else if (first)
            {
                // Reached only for slot 0, since later slots take the branch above.
                join = ", start plateau joins at " + FinalAscentBuilder.Fmt(KilnStartFront + place.Offset) + ", outdoor sound kept";
            }
            Plugin.Log.LogInfo($"{Tag} Solo Kiln slot {place.Index + 1}: mouth planned {FinalAscentBuilder.Fmt(mouth)}{join}; "
                + $"{hidden}/{tried} part(s) hidden; {zone}; {post}; print {print:x8}.");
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
            int hidden = 0;
            foreach (string path in GloomHides)
                if (HidePart(root, path) != null) hidden++;
            // The operands run left to right, so the camp is lowered before the fire, water,
            // fences and side rocks are changed.
            string done = GloomLowerCamp(place) + ", " + GloomPlainFire(place) + ", " + GloomShortenWater(place) + ", "
                + GloomShortenFences(place) + ", " + GloomShortenSideRocks(place);
            Material ground = GloomGroundMaterial(place);
            // Without the swamp floor material no lip object is created.
            if (ground == null)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Gloom slot {place.Index + 1}: {hidden}/{GloomHides.Length} parts hidden, {done}; "
                    + "no swamp floor material - no lip.");
                return;
            }
            GloomShape shape = GloomShapeOf(place);
            GameObject lip = new GameObject(GloomLipName(place));
            lip.transform.SetParent(root.transform, false);
            lip.transform.SetAsLastSibling();
            FinalAscentExitLip.Ribbon ribbon = FinalAscentExitLip.Weave(shape.Columns(), shape.Rows, shape.Column);
            uint print = FinalAscentExitLip.Print(ribbon);
            // A bank-laying shape stops the lip at ribbon.First(4); otherwise every row is laid.
            int last = shape.LaysBank ? ribbon.First(4) : ribbon.Count - 1;
            FinalAscentExitLip.Lay(ribbon, lip.transform, GloomGroundName, root.transform.position, ground, 0, last,
                new FinalAscentExitLip.Hems
                {
                    First = 14f,
                    Sides = shape.Variant == GloomVariant.Last ? 6f : 30f,
                    Last = shape.Sloped || shape.Variant == GloomVariant.Cone ? 12f : 6f
                },
                out int quads, out int triangles);
            // If the ribbon has no columns, reach stays at float.MinValue in the log.
            float reach = float.MinValue;
            for (int x = 0; x < ribbon.Xs.Length; x++)
                reach = Mathf.Max(reach, ribbon.Point[x, last].z);
            Plugin.Log.LogInfo($"{Tag} Solo Gloom slot {place.Index + 1}: {hidden}/{GloomHides.Length} parts hidden, {done}.");
            Plugin.Log.LogInfo($"{Tag} Solo Gloom slot {place.Index + 1}: lip ({shape.Variant}) {quads} quads, {triangles} triangles, z "
                + $"{GloomFront:F1}-{reach:F1} (back {shape.Back:F1}), plateau {GloomPlateau:F0}, material '{ground.name}' print {print:X8}");
        }

        private static void TrimCitadel(ChainInstance place)
        {
            GameObject root = place.Root;
            if (root == null)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Citadel slot {place.Index + 1}: no root - nothing trimmed.");
                return;
            }
            // The footing is remembered before any part of the root is hidden.
            FinalAscentCitadelFooting.Remember(place);
            HidePart(root, "Swamp_Segment");
            HidePart(root, "SleepyFog");
            HidePart(root, "GloomReverbCapZone");
            // Slots that are not Down lower the Citadel gloom; Down slots hide RisingGloom only at
            // the summit foot.
            if (!place.Down)
                LowerCitadelGloom(place);
            else if (FinalAscentChain.SummitFoot(place.Index))
                HidePart(root, "Temple_Segment/RisingGloom");
            // Down slots map the arrival through ToWorld; other slots only add the offset.
            Vector3 arrival = place.Down
                ? place.ToWorld(FinalAscentCitadelFooting.Arrival)
                : FinalAscentCitadelFooting.Arrival + place.Offset;
            Plugin.Log.LogInfo($"{Tag} Solo Citadel slot {place.Index + 1}: swamp, sleep field and swamp reverb off; arrival at the stairs "
                + FinalAscentBuilder.Fmt(arrival) + ".");
        }

        private static void AfterGenerationCaldera(ChainInstance place)
        {
            if (place.Root == null || place.Terrain == null)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Caldera slot {place.Index + 1}: no root or terrain - no lip.");
                return;
            }
            // The rock material comes from the cone's largest material, or from the terrain ground
            // when that is missing or lava-like. The cone is hidden only after it is read.
            Transform cone = place.Root.transform.Find(CalderaCone);
            Material rock = FinalAscentExitLip.Largest(cone != null ? cone.gameObject : null);
            string from = "cone";
            if (rock == null || CalderaLavaish(rock))
            {
                rock = FinalAscentGapFill.GroundMaterial(place.Terrain, FinalAscentGapFill.MapLayer);
                from = "rock";
            }
            HidePart(place.Root, CalderaCone);
            // The camp is moved before any lip exists, so a missing material still leaves the camp
            // moved.
            string camp = CalderaMoveCamp(place);
            if (rock == null || CalderaLavaish(rock))
            {
                Plugin.Log.LogWarning($"{Tag} Solo Caldera slot {place.Index + 1}: no rock material - no lip; {camp}");
                return;
            }
            CalderaShape shape = CalderaShapeOf(place);
            Vector3 frame = FinalAscentGrow.Frame(place);
            string ramp = shape.Ramp ? ", " + CalderaHideUnderRamp(place) : "";
            FinalAscentExitLip.Ribbon ribbon = FinalAscentExitLip.Weave(shape.Columns(), shape.Rows, shape.Column);
            uint print = FinalAscentExitLip.Print(ribbon);
            // Rim and deck both include row rimEnd, so the two meshes share an edge.
            int rimEnd = ribbon.First(2);
            Transform parent = FinalAscentChain.AddOnParent(place);
            GameObject rim = FinalAscentExitLip.Lay(ribbon, parent, CalderaRimName, frame, rock, 0, rimEnd,
                new FinalAscentExitLip.Hems { First = 14f, Sides = 24f },
                out int rimQuads, out int rimTriangles);
            // A ramp or apron gets a 10 m last hem instead of 20.
            GameObject deck = FinalAscentExitLip.Lay(ribbon, parent, CalderaDeckName, frame, rock, rimEnd, ribbon.Count - 1,
                new FinalAscentExitLip.Hems { First = 12f, Last = shape.Ramp || shape.Apron ? 10f : 20f, Sides = 24f },
                out int deckQuads, out int deckTriangles);
            camp = camp + " " + CalderaSeatFood(place, shape, frame);
            List<FinalAscentExitLip.Spot> spots = new List<FinalAscentExitLip.Spot>();
            // The height function samples the laid ribbon, and dressing and surface both use it.
            Func<float, float, float> height = FinalAscentExitLip.OnMesh(ribbon, shape.Height);
            string dress = CalderaDress(place, shape, height, rim.transform, deck.transform, frame, spots, ref print);
            FinalAscentExitLip.Dressing(CalderaSurface(place, shape, height, rim.transform, deck.transform, frame, spots));
            // Pushes the moved transforms to the physics engine so later queries see the new lip.
            Physics.SyncTransforms();
            string kind = shape.Ramp ? "with a ramp into the Gloom"
                : shape.Apron ? string.Format("with a back cliff onto an apron over slot {0}'s lava (top {1:F1}, lava {2:F1}, lake front z {3:F1})",
                    place.Index + 2, shape.ApronTop, shape.Lava, shape.LakeFront)
                : shape.Nadir ? string.Format("with a back slope onto slot {0}'s island ({1} to it), a back cliff beside it",
                    place.Index + 2, FinalAscentBuilder.Fmt(shape.ToNadir))
                : "with a back cliff";
            // A zero back vector is left out of the log.
            Vector3 back = FinalAscentGrow.Back(place);
            Plugin.Log.LogInfo($"{Tag} Solo Caldera slot {place.Index + 1}: lip {kind}, "
                + $"rim {rimQuads} quads, deck {deckQuads} quads, {rimTriangles + deckTriangles} triangles, {dress}, {from} material '{rock.name}'"
                + ramp + (back != Vector3.zero ? ", back " + FinalAscentBuilder.Fmt(back) : "") + $", print {print:X8}");
            Plugin.Log.LogInfo($"{Tag} Solo Caldera slot {place.Index + 1}: {camp}");
        }
    }
}
