/*
 * Runs the flood's per-frame extras: bubble springs near the camera, a breathing boost above a
 * fully swelled spring, and squid critters that are validated, drawn, startled into fleeing and
 * that ink nearby characters. It also sets water material parameters and moves registered weather
 * renderers' and materials' render queues above the water while the camera is above it. While the
 * camera stays above the water, a depth-only second material is attached to each surface.
 * OverWaterFrame decides that each frame and also feeds the rain global and the underwater sound
 * values. The Air and Effort properties map the weather key's settings and level to breath limits
 * and cost.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent
{
    internal sealed partial class FinalAscentFlood : MonoBehaviour
    {
        /// <summary>
        /// Returns early, clearing the nearby list, when there are no bubbles or no place is drawn.
        /// Each kept spot counts a deadline down at 5 to 10 units per second by swell strength.
        /// Every expiry adds about one unit back and emits one bubble, so at strength 0 a spot
        /// emits about five bubbles per second. _springDue needs an entry for each of the up to six
        /// picked spots.
        /// </summary>
        private void Springs()
        {
            if (_bubbles == null || _drawPlace < 0) { _springNear.Clear(); return; }
            Camera eye = Eye();
            if (eye == null) return;
            Vector3 camAt = eye.transform.position;
            // Re-picks nearby springs at most once per second, or at once when the drawn place
            // changes.
            if (Time.time >= _springPick || _springOf != _drawPlace)
            {
                _springPick = Time.time + 1f; _springOf = _drawPlace;
                PickSprings(camAt);
            }
            float strength = SpringSwellNow;
            float rate = Mathf.Lerp(5f, 10f, strength);
            for (int i = 0; i < _springNear.Count; i++)
            {
                Vector3 spot = _springNear[i];
                // Depth of water over the spot; spots less than 0.3 under the surface are skipped
                // and their timers do not run.
                float aboveCam = SurfaceAt(spot) - spot.y;
                if (aboveCam < 0.3f) continue;
                _springDue[i] -= Time.deltaTime * rate;
                // At most four bubbles per spot per frame, so a long frame cannot release a large
                // burst at once.
                for (int k = 0; _springDue[i] <= 0f && k < 4; k++)
                {
                    _springDue[i] += 1f + Random.Range(-0.3f, 0.3f);
                    Emit(spot + new Vector3(Random.Range(-0.12f, 0.12f), LapLoudHigh, Random.Range(-0.12f, 0.12f)),
                        aboveCam - LapLoudHigh, strength < 0.5f, strength < 0.5f);
                }
            }
        }

        /// <summary>
        /// Keeps up to six spring spots within 80 units horizontally of the given point, nearest
        /// first. Squared distances avoid a square root; a spot 50 units away gives 2500, under the
        /// 6400 limit, so it is kept.
        /// </summary>
        private void PickSprings(Vector3 at)
        {
            _springNear.Clear();
            IReadOnlyList<Vector3> all = FinalAscentShoreFlat.SpringSpots(_drawPlace);
            List<KeyValuePair<float, Vector3>> near = new List<KeyValuePair<float, Vector3>>();
            for (int i = 0; i < all.Count; i++)
            {
                float dx = all[i].x - at.x, dz = all[i].z - at.z, d = dx * dx + dz * dz;
                if (d < 80f * 80f) near.Add(new KeyValuePair<float, Vector3>(d, all[i]));
            }
            near.Sort((a, b) => a.Key.CompareTo(b.Key));
            for (int i = 0; i < near.Count && i < 6; i++) _springNear.Add(near[i].Value);
        }

        /// <summary>
        /// Extra air for this frame, only while the swell is at full strength. The character must
        /// be within 1.3 units horizontally of a picked spring and no more than half a unit below
        /// it. It gets 9 per second capped at room, so a 0.02 s frame gives 0.18, or 0.1 if room is
        /// 0.1.
        /// </summary>
        private float SpringAir(Character me, float room)
        {
            if (room <= 0f || me == null || SpringSwellNow < 1f) return 0f;
            Vector3 p = me.Center;
            for (int i = 0; i < _springNear.Count; i++)
            {
                float dx = p.x - _springNear[i].x, dz = p.z - _springNear[i].z;
                if (dx * dx + dz * dz < 1.3f * 1.3f && p.y > _springNear[i].y - 0.5f)
                    return Mathf.Min(room, 9f * Time.deltaTime);
            }
            return 0f;
        }

        /// <summary>
        /// Draws the squids of the current place into the critter batch, with positions relative to
        /// the origin o. A place change first resets the old place's squids. State 0 squids are
        /// checked one per frame, and only near the camera. Only state 1 squids within 100 units of
        /// their reach edge are animated. All fade out together as the tide drop goes from 0.3 to
        /// 0.7.
        /// </summary>
        private void Squids(double t, Vector3 o, Vector3 cam)
        {
            List<FinalAscentShoreFlat.Squid> plan = FinalAscentShoreFlat.SquidPlan(_drawPlace);
            FinalAscentShoreFlat.Layout lay = FinalAscentShoreFlat.SquidLayout(_drawPlace);
            if (plan.Count == 0 || lay == null) return;
            FinalAscentInkScreen.Warm();
            if (_squidOf != _drawPlace)
            {
                ResetSquids();
                _squidOf = _drawPlace;
                Plugin.Log.LogInfo(string.Format("{0} Squids: chain place {1}, {2} planned; validated near the camera.", Tag, _drawPlace, plan.Count));
            }
            // Water level in o-relative space, lowered 0.35 while the tide is frozen.
            float level = _tideLevel - o.y - (TideFrozen ? 0.35f : 0f);
            float together = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.7f, _tideDrop));
            // Camera offset from o, so it can be compared with the o-relative squid centres.
            float dxc = cam.x - o.x, dzc = cam.z - o.z;
            bool tried = false;
            for (int i = 0; i < plan.Count; i++)
            {
                FinalAscentShoreFlat.Squid s = plan[i];
                float dx = s.CX - dxc, dz = s.CZ - dzc, dist = Mathf.Sqrt(dx * dx + dz * dz);
                if (s.State == 0)
                {
                    // The tried flag limits SquidCheck to one squid per frame.
                    if (tried || dist - s.Reach > CritterCheckNear) continue;
                    WithSolid(o, () => FinalAscentShoreFlat.SquidCheck(lay, s, plan.Count));
                    tried = true;
                }
                if (s.State != 1 || dist - s.Reach > 100f || together <= 0f) continue;
                Vector3 root; Vector3 fwd; float phase; float stroke;
                FinalAscentShoreFlat.SquidAt(s, t, level, out root, out fwd, out phase, out stroke);
                FinalAscentCritterLook.Kind kind = SquidReact(s, lay, o, level, ref root, ref fwd, ref phase, ref stroke);
                Vector3 at = o + root;
                // Full size within 84 units of the camera, shrinking to zero at 100; at 92 units
                // this gives 8/16 = 0.5.
                float near = Mathf.Clamp01((100f - Vector3.Distance(at, cam)) / 16f);
                float size = s.Size * near * s.Show * together;
                // Skips near-zero sizes and squids whose 1.6-unit box lies outside the critter
                // frustum planes.
                if (size <= 0.001f || !GeometryUtility.TestPlanesAABB(_critterPlanes, new Bounds(at, Vector3.one * 1.6f))) continue;
                _critterBatch.Add(kind, at, size, fwd, phase, s.Tint, stroke);
            }
        }

        /// <summary>
        /// Runs the squid's step machine and may override the scripted pose. Step 1 jets from From
        /// to Aim, then hides. Step 2 stays hidden at least 30 s and until no body has been within
        /// 12 units for 3 s. Step 3 fades back in over 2.5 s and returns to step 0. Steps 1 and 2
        /// return early; steps 0 and 3 start a flee when a body comes within 2.5 units.
        /// </summary>
        private FinalAscentCritterLook.Kind SquidReact(FinalAscentShoreFlat.Squid s, FinalAscentShoreFlat.Layout lay,
            Vector3 o, float level, ref Vector3 root, ref Vector3 fwd, ref float phase, ref float stroke)
        {
            float now = Time.time;
            switch (s.Step)
            {
                case 1:
                    // Cubic ease-out over 1.3 s: at half time k = 0.5 gives 1 - 0.125 = 0.875 of
                    // the way to Aim.
                    float e = now - s.Mark, k = Mathf.Clamp01(e / 1.3f), my = 1f - (1f - k) * (1f - k) * (1f - k);
                    root = Vector3.Lerp(s.From, s.Aim, my); fwd = s.Way;
                    phase = FinalAscentShoreFlat.Wrap(now * 9.0); stroke = Mathf.Lerp(1f, 0.3f, k);
                    // Fades out over the 0.7 s after the jet ends, before it is hidden at 2 s.
                    s.Show = 1f - Mathf.SmoothStep(0f, 1f, (e - 1.3f) / 0.7f);
                    if (e > 2f) { s.Step = 2; s.Mark = now; s.Show = 0f; }
                    return FinalAscentCritterLook.Kind.SquidJet;
                case 2:
                    s.Show = 0f;
                    Vector3 hisNow;
                    // Calm is restamped every frame a body is within 12 units, which keeps the 3 s
                    // quiet wait from finishing.
                    if (NearBody(o + root, out hisNow) < 12f) s.Calm = now;
                    if (now - s.Mark > 30f && now - s.Calm > 3f) { s.Step = 3; s.Mark = now; }
                    return FinalAscentCritterLook.Kind.Squid;
                case 3:
                    s.Show = Mathf.SmoothStep(0f, 1f, (now - s.Mark) / 2.5f);
                    if (s.Show >= 1f) s.Step = 0;
                    break;
            }
            Vector3 who;
            if (NearBody(o + root, out who) < 2.5f) { SquidFlee(s, lay, o, level, root, who - o, fwd); return FinalAscentCritterLook.Kind.SquidJet; }
            return FinalAscentCritterLook.Kind.Squid;
        }

        /// <summary>
        /// Picks a jet target away from the body and switches the squid to step 1. It then inks the
        /// spot and blackens the screen of the local character, or else the spectated one, when
        /// either is within 4 units. Targets are tried 12 units out, then 6, rotating the away
        /// direction through the angle list. When no target fits, Aim stays at root and the squid
        /// jets in place.
        /// </summary>
        private void SquidFlee(FinalAscentShoreFlat.Squid s, FinalAscentShoreFlat.Layout lay,
            Vector3 o, float level, Vector3 root, Vector3 whoRoot, Vector3 fwd)
        {
            // Limits the away direction's slope to between 0.3 downward and 0.4 upward of its
            // length; a near-zero vector falls back to fwd.
            Vector3 away = root - whoRoot; away.y = Mathf.Clamp(away.y, -0.3f * away.magnitude, 0.4f * away.magnitude);
            away = away.sqrMagnitude > 1e-4f ? away.normalized : fwd;
            Vector3 aim = root;
            float[] angles = { 0f, 0.6f, SpringBeaconUp, 1.2f, -1.2f, 2f, -2f };
            foreach (float reach in new[] { 1f, 0.5f })
            {
                bool onTheLake = false;
                for (int j = 0; j < angles.Length; j++)
                {
                    float c = Mathf.Cos(angles[j]), si = Mathf.Sin(angles[j]);
                    // Rotates the horizontal part of the direction by the angle about the vertical
                    // axis and keeps its height.
                    Vector3 d = new Vector3(away.x * c - away.z * si, away.y, away.x * si + away.z * c);
                    Vector3 cand = root + d * (12f * reach);
                    Vector3 mid = 0.5f * (root + cand);
                    // Uses the higher ground of the target and the midpoint, so the path does not
                    // cut through a bump.
                    float floor = Mathf.Max(FinalAscentShoreFlat.MeshGround(lay, cand.x, cand.z), FinalAscentShoreFlat.MeshGround(lay, mid.x, mid.z));
                    // The target must lie at least 0.6 above that ground and at least 0.6 below
                    // the water level.
                    float ceil = level - 0.5f - 0.1f, min = floor + 0.6f;
                    // Accepts only targets inside the lake bounds and with room between floor and
                    // ceiling; the height is clamped into that room.
                    if (Mathf.Abs(cand.x) < JellyNearUnder && cand.z > 165f && cand.z < lay.BasinEnd && ceil > min) { cand.y = Mathf.Clamp(cand.y, min, ceil); aim = cand; onTheLake = true; break; }
                }
                if (onTheLake) break;
            }
            s.From = root; s.Aim = aim; Vector3 dv = aim - root; s.Way = dv.sqrMagnitude > 1e-4f ? dv.normalized : fwd;
            s.Mark = Time.time; s.Step = 1; s.Show = Mathf.Max(s.Show, FoamFrozen);
            Vector3 spot = o + root; SquidInk(spot);
            Character mine = Character.localCharacter;
            // Compares squared distances: 16 means within 4 units. The return stops a second
            // splash for the spectated character on the same flee.
            if (InkCan(mine) && (mine.Center - spot).sqrMagnitude < 16f)
            {
                float secs = Random.Range(12f, 25f);
                FinalAscentInkScreen.Splash(secs, 0);
                _inkHits++;
                Plugin.Log.LogInfo(string.Format("{0} Squids: squid {1} squirted ink at the own scout ({2:0.0} u) - ink for {3:0.0} s.", Tag, s.Slot, Vector3.Distance(mine.Center, spot), secs));
                return;
            }
            Character shown = Spectated;
            if (shown != null && shown.photonView != null && InkCan(shown) && (shown.Center - spot).sqrMagnitude < 16f)
                FinalAscentInkScreen.Splash(Random.Range(12f, 25f), shown.photonView.ViewID);
        }

        /// <summary>
        /// Only living characters that the rest pause does not spare can be inked.
        /// </summary>
        private static bool InkCan(Character one) { return Living(one) && !FinalAscentRestPause.Spares(one); }

        /// <summary>
        /// Emits 40 ink puffs from within 0.3 units of the spot, in random directions and with
        /// random sizes and speeds.
        /// </summary>
        private void SquidInk(Vector3 at)
        {
            ParticleSystem p = PuffSystem();
            if (p == null) return;
            _squidInks++;
            for (int i = 0; i < 40; i++)
            {
                Vector3 d = Random.onUnitSphere;
                CritterPuff(p, at + Random.insideUnitSphere * 0.3f, d * Random.Range(0.4f, 1.6f),
                    Random.Range(0.5f, 1.1f), Random.Range(4f, 6.5f), SquidInkColor);
            }
        }

        /// <summary>
        /// Restores every squid of the previously drawn place to step 0 and full visibility;
        /// int.MinValue marks no place.
        /// </summary>
        private void ResetSquids()
        {
            if (_squidOf >= 0) foreach (FinalAscentShoreFlat.Squid s in FinalAscentShoreFlat.SquidPlan(_squidOf)) { s.Step = 0; s.Show = 1f; }
            _squidOf = int.MinValue;
        }

        /// <summary>
        /// Mirror test mode 1 turns the reflection reach to zero; other modes keep it.
        /// </summary>
        private static float MirrorNow(float reach) { return _mirrorTest == 1 ? 0f : reach; }
        /// <summary>
        /// Applies the fixed water shader settings when the second look is enabled. Strict
        /// mirroring is on only in mirror test mode 2. Optional properties are set only when the
        /// material has them.
        /// </summary>
        private static void Realism(Material look)
        {
            if (!_look2 || look == null) return;
            look.SetFloat(ChannelSightId, 0.25f);
            look.SetFloat(GlitterId, 1f); look.SetFloat(GlintSpreadId, GlintSpread);
            look.SetFloat(GlintMaxId, 5f); look.SetFloat(GlintLowId, 2f); look.SetFloat(GustsId, 1f);
            look.SetFloat(SkyMirrorId, 0.6f); look.SetFloat(GlassId, 0f); look.SetFloat(MirrorStrictId, _mirrorTest == 2 ? 1f : 0f);
            if (look.HasProperty(PeakFogId)) look.SetFloat(PeakFogId, 1f);
            if (look.HasProperty(UnderMirrorId))
            { look.SetFloat(UnderMirrorId, 0.55f); look.SetFloat(UnderGlintsId, 0.25f); look.SetFloat(UnderSunId, 0.6f); }
            if (look.HasProperty(UnderLookId)) { look.SetFloat(UnderLookId, UnderPlain ? 0f : 1f); look.SetFloat(UnderWobbleId, 0.06f); }
        }

        internal static string UnderName { get { return UnderPlain ? "PLAIN WINDOW" : "FRESNEL WINDOW"; } }
        internal static void ToggleUnder() { UnderPlain = !UnderPlain; Plugin.Log.LogInfo("[FinalAscent] Water from below A/B: " + UnderName + "."); }
        /// <summary>
        /// The box fade is 15 divided by the half width, clamped to 1. A half width of 30 gives
        /// 0.5; anything up to 15 gives 1; the floor of 1 keeps the division finite.
        /// </summary>
        private static void TideSides(Material look, float halfWidth)
        {
            if (!_sideFogOk || look == null) return;
            look.SetVector(SideFogId, TideSideFog);
            look.SetFloat(BoxFadeId, Mathf.Clamp01(15f / Mathf.Max(halfWidth, 1f)));
        }
        /// <summary>
        /// k blends the sky mirror from 0.6 to 0.85 and scales the glass amount up to 0.7; a frozen
        /// surface gets no glass.
        /// </summary>
        private static void CalmRealism(Material look, float k, bool frozen)
        {
            if (!_look2 || look == null) return;
            look.SetFloat(SkyMirrorId, Mathf.Lerp(0.6f, 0.85f, k));
            look.SetFloat(GlassId, frozen ? 0f : 0.7f * k);
        }
        internal static string MirrorName { get { return _mirrorTest == 1 ? "OFF" : (_mirrorTest == 2 ? "strict (silhouette test)" : "as built"); } }
        internal static bool MirrorChanged { get { return _mirrorTest != 0; } }
        /// <summary>
        /// Cycles the modes 0 as built, 1 off and 2 strict.
        /// </summary>
        internal static void CycleMirror() { _mirrorTest = (_mirrorTest + 1) % 3; Plugin.Log.LogInfo("[FinalAscent] Water mirror A/B: " + MirrorName + "."); }

        /// <summary>
        /// Registers a renderer to be drawn over the water. For own renderers, the shared material
        /// itself is raised. Other renderers get raised copies when lifting is already active. Dead
        /// entries are pruned once the count reaches the threshold.
        /// </summary>
        internal static void OverWater(Renderer skin, bool own)
        {
            if (skin == null) return;
            if (AirSkins.Count >= _airPruneAt) PruneAir();
            Airborne one = new Airborne(); one.Skin = skin; one.Own = own;
            AirSkins.Add(one);
            if (own) OverWater(skin.sharedMaterial);
            else if (_airUp) Wear(skin, true);
        }
        internal static void OverWater(Material own)
        {
            // Ignores duplicates. Pruning drops destroyed materials and sets the next prune at
            // twice the survivors, at least AirPrune. 40 survivors put the next prune at 80, so
            // pruning cost stays spread out.
            if (own == null || AirOwn.Contains(own)) return;
            if (AirOwn.Count >= _airOwnPruneAt)
            {
                AirOwn.RemoveAll(delegate(Material one) { return one == null; });
                _airOwnPruneAt = Mathf.Max(AirPrune, 2 * AirOwn.Count);
            }
            AirOwn.Add(own);
            if (_airUp) Lift(own, true);
        }
        /// <summary>
        /// Drops destroyed renderers and forgets copies whose source material is gone. The keys are
        /// collected first because a dictionary cannot change while it is enumerated. Clearing
        /// hideFlags lets the engine unload the orphaned copy.
        /// </summary>
        private static void PruneAir()
        {
            AirSkins.RemoveAll(delegate(Airborne one) { return one.Skin == null; });
            _airPruneAt = Mathf.Max(AirPrune, 2 * AirSkins.Count);
            AirDead.Clear();
            foreach (KeyValuePair<Material, Material> kv in AirCopies) if (kv.Key == null) AirDead.Add(kv.Key);
            foreach (Material old in AirDead)
            {
                Material copy = AirCopies[old];
                AirCopies.Remove(old); AirSources.Remove(copy);
                if (copy != null) copy.hideFlags = HideFlags.None;
            }
            AirDead.Clear();
        }
        /// <summary>
        /// Registers every particle renderer under root, including inactive ones, as not owning its
        /// materials.
        /// </summary>
        internal static void OverWaterAll(GameObject root)
        {
            if (root == null || !Active) return;
            ParticleSystemRenderer[] all = root.GetComponentsInChildren<ParticleSystemRenderer>(true);
            for (int i = 0; i < all.Length; i++) OverWater(all[i], false);
        }
        internal static bool WeatherOver { get { return _airUp; } }
        internal static void AirShown() { _airShown = Time.frameCount; }

        /// <summary>
        /// Reports the queue a material would have while weather is lifted.
        /// </summary>
        internal static int OverQueue(int queue)
        {
            return (_airUp && Liftable(queue)) ? queue + AirLift : queue;
        }
        /// <summary>
        /// Only queues strictly between 2500 and 3355 are raised.
        /// </summary>
        private static bool Liftable(int queue) { return queue > 2500 && queue < 3355; }

        /// <summary>
        /// Raises a liftable queue. Lowering subtracts the lift only from queues above the depth
        /// pass queue.
        /// </summary>
        private static void Lift(Material look, bool up)
        {
            int q = look.renderQueue;
            if (up && Liftable(q))
                look.renderQueue = q + AirLift;
            else if (!up && q > AirDepthQueue)
                look.renderQueue = q - AirLift;
        }

        /// <summary>
        /// Lifting swaps each liftable material for a cached copy with the raised queue. Each time,
        /// the copy's properties are refreshed from its source. Lowering puts the source materials
        /// back through the copy-to-source map. The renderer's materials are assigned only when
        /// something changed.
        /// </summary>
        private static void Wear(Renderer skin, bool up)
        {
            Material[] mats = skin.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < mats.Length; i++)
            {
                Material one = mats[i];
                if (one == null) continue;
                if (!up)
                {
                    Material original;
                    if (!AirSources.TryGetValue(one, out original) || original == null) continue;
                    mats[i] = original;
                    changed = true;
                    continue;
                }
                int q = one.renderQueue;
                if (!Liftable(q)) continue;
                Material copy;
                if (!AirCopies.TryGetValue(one, out copy) || copy == null)
                {
                    copy = new Material(one) { name = one.name + " (over water)", hideFlags = HideFlags.DontUnloadUnusedAsset };
                    AirCopies[one] = copy; AirSources[copy] = one;
                }
                else copy.CopyPropertiesFromMaterial(one);
                copy.renderQueue = q + AirLift;
                mats[i] = copy; changed = true;
            }
            if (changed) skin.sharedMaterials = mats;
        }

        /// <summary>
        /// Acts only on a change of lift state. It logs the first lift that has something
        /// registered. It walks the lists backward so removals do not skip entries.
        /// </summary>
        private static void AirQueues(bool up)
        {
            if (up == _airUp) return;
            _airUp = up;
            if (up && !_airTold && AirSkins.Count + AirOwn.Count > 0)
            {
                _airTold = true;
                Plugin.Log.LogInfo(string.Format("{0} Weather drawn over the water: {1} renderer(s), {2} own material(s), queue +{3}.", Tag, AirSkins.Count, AirOwn.Count, AirLift));
            }
            for (int i = AirSkins.Count - 1; i >= 0; i--)
            {
                if (AirSkins[i].Skin == null) { AirSkins.RemoveAt(i); continue; }
                if (!AirSkins[i].Own) Wear(AirSkins[i].Skin, up);
            }
            for (int i = AirOwn.Count - 1; i >= 0; i--)
            {
                if (AirOwn[i] == null) { AirOwn.RemoveAt(i); continue; }
                Lift(AirOwn[i], up);
            }
        }

        /// <summary>
        /// True when any registered renderer is visible. Destroyed entries are removed by swapping
        /// in the last one, which does not preserve order.
        /// </summary>
        private static bool AnyAir()
        {
            for (int i = AirSkins.Count - 1; i >= 0; i--)
            {
                Renderer skin = AirSkins[i].Skin;
                if (skin == null) { AirSkins[i] = AirSkins[AirSkins.Count - 1]; AirSkins.RemoveAt(AirSkins.Count - 1); continue; }
                if (skin.isVisible) return true;
            }
            return false;
        }

        /// <summary>
        /// The camera counts as above water when it is above both the weather water and the tide.
        /// Before lifting it must be 0.15 higher, so at water 10 a camera at 10.1 lifts only if
        /// already lifted. With neither water active the camera counts as above, with zero depth.
        /// </summary>
        private void OverWaterFrame()
        {
            Camera cam = Eye();
            bool over = false;
            float deep = 0f;
            if (cam != null)
            {
                Vector3 p = cam.transform.position;
                float water = _weather ? WeatherAt(p) : float.MinValue;
                water = _tideOn ? Mathf.Max(water, TideAt(p)) : water;
                over = p.y > water + (_airUp ? 0f : 0.15f);
                deep = Mathf.Max(0f, water - p.y);
            }
            _openDeep = deep;
            // The underwater blend moves at 6 per second, about a sixth of a second from one end
            // to the other.
            _openUnder = Mathf.MoveTowards(_openUnder, deep > 0f ? 1f : 0f, 6f * Time.deltaTime);
            AirQueues(over);
            // Depth masking also needs over-water weather drawn this or the previous frame, or a
            // registered renderer visible.
            bool mask = over && (Time.frameCount - _airShown <= 1 || AnyAir());
            AirDepth(_surface, _surfaceLook, ref _surfaceSkin, ref _surfaceDepth, mask);
            AirDepth(_tideSurface, _tideLook, ref _tideSkin, ref _tideDepthLook, mask);
            // Rain is off while the tide is frozen or the frost is stronger than FoamFrozen. The
            // global is sent only when the value changes.
            float rain = TideFrozen || FinalAscentShockFrost.Strength01 > FoamFrozen ? 0f : Mathf.Clamp01(FinalAscentWindStorm.RainStrength * FinalAscentRainVisual.Density);
            if (!Mathf.Approximately(rain, _rainSet)) { _rainSet = rain; Shader.SetGlobalVector(RainId, new Vector4(rain, 0f, 0f, 0f)); }
            if (_openUnder > 0f)
            {
                FinalAscentRainVolume.Dive();
                FinalAscentSandVoice.Dive();
                FinalAscentSandPatter.Dive();
            }
        }

        /// <summary>
        /// While on, the surface renderer holds its look plus a depth-only copy at the depth pass
        /// queue, in the second slot. While off, it is set back to the look alone. Clip, box and
        /// wave values are copied each call so the depth pass matches the visible surface.
        /// </summary>
        private static void AirDepth(GameObject surface, Material look, ref MeshRenderer skin, ref Material depth, bool on)
        {
            if (surface == null || look == null || !look.HasProperty(DepthOnlyId)) return;
            if (skin == null || skin.gameObject != surface)
            {
                skin = surface.GetComponent<MeshRenderer>();
                if (skin == null) return;
            }
            bool wears = depth != null && Wears(skin, depth);
            if (!on)
            {
                if (wears) { AirSingle[0] = look; skin.sharedMaterials = AirSingle; }
                return;
            }
            if (depth == null)
            {
                depth = new Material(look) { name = "FA_FloodDepth", renderQueue = AirDepthQueue };
                depth.SetFloat(DepthOnlyId, 1f); depth.SetFloat(DepthWriteId, 1f); depth.SetFloat(DepthMaskId, 0f);
            }
            if (!wears) { AirPair[0] = look; AirPair[1] = depth; skin.sharedMaterials = AirPair; }
            depth.SetVector(ClipId, look.GetVector(ClipId));
            depth.SetVector(Clip2Id, look.GetVector(Clip2Id));
            depth.SetVector(BoxId, look.GetVector(BoxId));
            depth.SetFloat(BoxModeId, look.GetFloat(BoxModeId));
            depth.SetFloat(WaveHeightId, look.GetFloat(WaveHeightId));
            depth.SetFloat(StillAtId, look.GetFloat(StillAtId));
            depth.SetFloat(CamDepthId, look.GetFloat(CamDepthId));
        }

        /// <summary>
        /// The depth material counts as worn only in the second slot.
        /// </summary>
        private static bool Wears(Renderer skin, Material look)
        {
            AirWorn.Clear(); skin.GetSharedMaterials(AirWorn);
            return AirWorn.Count > 1 && AirWorn[1] == look;
        }

        /// <summary>
        /// Lowers all lifted queues, destroys the two depth materials, resets the cached state and
        /// zeroes the rain global.
        /// </summary>
        private void ClearOverWater()
        {
            AirQueues(false);
            Material[] made = { _surfaceDepth, _tideDepthLook };
            for (int i = 0; i < made.Length; i++) if (made[i] != null) Destroy(made[i]);
            _surfaceDepth = null; _tideDepthLook = null; _surfaceSkin = null; _tideSkin = null; _rainSet = 0f;
            _openDeep = 0f; _openUnder = 0f;
            Shader.SetGlobalVector(RainId, Vector4.zero);
        }

        /// <summary>
        /// Volume factor: 1 above water. Fully under, it is 0.9 times the share of HeardDeep not
        /// yet reached, so half of HeardDeep gives 0.45.
        /// </summary>
        internal static float WeatherHeard { get { return _openUnder <= 0f ? 1f : Mathf.Lerp(1f, 0.9f * (1f - Mathf.Clamp01(_openDeep / HeardDeep)), _openUnder); } }
        /// <summary>
        /// Low-pass cutoff: 22000 above water. Under water it falls from HeardCutTop toward 600
        /// with depth, blended by the square root of the underwater blend. At a blend of 0.25 it is
        /// already halfway.
        /// </summary>
        internal static float WeatherCut { get { return _openUnder <= 0f ? 22000f : Mathf.Lerp(22000f, Mathf.Lerp(HeardCutTop, 600f, Mathf.Clamp01(_openDeep / HeardDeep)), Mathf.Sqrt(_openUnder)); } }

        /// <summary>
        /// Tide-only mode uses TideAir. A positive configured air value wins. Otherwise the level
        /// gives 60, 45 or TideAir, and a permanent key multiplies it by 1.5, so Extreme becomes
        /// 90.
        /// </summary>
        private static float AirMax
        {
            get
            {
                if (TideOnly) return TideAir;
                float set = FinalAscentWeatherApi.F(Key, "air", 0f);
                if (set > 0f) return set;
                float level;
                switch (FinalAscentWeatherApi.Level(Key))
                {
                    case ApoLevel.Extreme: level = 60f; break;
                    case ApoLevel.Impossible: level = 45f; break;
                    default: level = TideAir; break;
                }
                return FinalAscentPerma.Is(Key) ? level * 1.5f : level;
            }
        }

        /// <summary>
        /// True when the rest pause is active. It is also true when owned weather is harmless or
        /// has a configured air value of zero or below. Otherwise it follows the relaxed setting,
        /// and tide-only mode never disables air.
        /// </summary>
        private static bool NoAir
        {
            get
            {
                if (FinalAscentRestPause.Paused) return true;
                if (TideOnly) return false;
                if (FinalAscentWeatherApi.Owns(Key))
                {
                    if (FinalAscentWeatherApi.Harmless(Key)) return true;
                    if (FinalAscentWeatherApi.Has(Key, "air"))
                        return FinalAscentWeatherApi.F(Key, "air", 0f) <= 0f;
                }
                return FinalAscentWeatherApi.Relaxed(Key);
            }
        }

        /// <summary>
        /// Breath cost multiplier: 1.25 at Extreme, 1.5 at Impossible, 1 otherwise or in tide-only
        /// mode.
        /// </summary>
        private static float Effort
        {
            get
            {
                if (TideOnly) return 1f;
                switch (FinalAscentWeatherApi.Level(Key))
                {
                    case ApoLevel.Extreme: return 1.25f;
                    case ApoLevel.Impossible: return 1.5f;
                    default: return 1f;
                }
            }
        }
    }
}
