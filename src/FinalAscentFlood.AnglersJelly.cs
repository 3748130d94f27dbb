/*
 * Runs the Canyon anglers and the blue jelly clusters for the flood behaviour. An angler lunges at
 * the local character's head, holds there briefly, then swims off. Only the client that owns the
 * angler applies the bite and records the angler in a flat list of key/time pairs. That list is
 * published as a Photon player property, and AnglerRead merges it with other players' lists into
 * _anglerGone. Blue jellies work off a per-place plan: each call places at most one nearby
 * cluster, checks stings with per-cluster cooldown gates, and queues the bells, bundles and
 * surface halos into one batch. A set of static flags lets a debug tool ask for a reset, an angler
 * placed in front of the camera, or a bite; AnglerTool carries these out on its next call.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    internal sealed partial class FinalAscentFlood : MonoBehaviour
    {
        private void AnglerBiteStep(Angler a, Character me, FinalAscentShoreFlat.Layout lay, Vector3 o)
        {
            // Seconds spent in the current step, since a.Mark is restamped at each step change.
            float el = Time.time - a.Mark;
            // With no ragdoll the head falls back to a.Pos + a.Fwd, so d equals the current facing
            // and the turn below leaves it as it is.
            Vector3 head = (me != null && me.refs != null && me.refs.ragdoll != null)
                ? me.Head : a.Pos + a.Fwd;
            Vector3 d = head - a.Pos;
            if (d.sqrMagnitude > 1e-4f)
            {
                // The turn rate is clamped to 1. At 60 fps 12 * deltaTime is 0.2, so each frame
                // covers a fifth of the remaining angle.
                a.Fwd = Vector3.Slerp(a.Fwd, d.normalized, Mathf.Clamp01(12f * Time.deltaTime));
            }
            // rest is the mouth offset from the fish's origin plus 0.2 along the facing. Setting
            // Pos to head - rest therefore puts the mouth 0.2 short of the head along Fwd.
            Vector3 rest = FinalAscentShoreFlat.AnglerPoint(Vector3.zero, a.Fwd, 1.8f,
                FinalAscentShoreFlat.AnglerMouthAt) + a.Fwd * 0.2f;
            Vector3 target = head - rest;
            // Step 1 is the lunge from a.From, eased with smoothstep over 0.35 s. For example, el
            // = 0.175 gives t = 0.5 and e = 0.5*0.5*(3 - 1) = 0.5, so the fish is halfway there.
            if (a.Step == 1)
            {
                float t = Mathf.Clamp01(el / 0.35f);
                float e = t * t * (3f - 2f * t);
                a.Pos = Vector3.Lerp(a.From, target, e);
                // Mark is restamped here, so the hold in step 2 counts from the moment of contact.
                // Only the owning client (Mine) applies the bite and reports it.
                if (t >= 1f)
                {
                    a.Step = 2;
                    a.Mark = Time.time;
                    if (a.Mine) AnglerBitten(a, me);
                }
            }
            else
            {
                // While latched, the fish follows the head every frame. After 0.5 s it switches to
                // fleeing, which sets Step 3.
                a.Pos = target;
                if (el >= 0.5f) AnglerFleeFrom(a, lay, o, head);
            }
        }

        private void AnglerBitten(Angler a, Character me)
        {
            // Effects come from the world mouth position, which is not the same as the head.
            Vector3 at = FinalAscentShoreFlat.AnglerPoint(a.Pos, a.Fwd, 1.8f,
                FinalAscentShoreFlat.AnglerMouthAt);
            AnglerSound(at);
            if (_bubbles != null)
            {
                // Emits DolphinMostDrawn bubbles within 0.4 of the mouth. Every third one (i % 3
                // == 0) is passed false, and the depth argument is never below 0.5.
                for (int i = 0; i < DolphinMostDrawn; i++)
                {
                    Emit(at + UnityEngine.Random.insideUnitSphere * 0.4f,
                        Mathf.Max(0.5f, SurfaceAt(at) - at.y), i % 3 != 0);
                }
            }
            // The bite is applied before the report, so the fled record is sent even when
            // ApplyAnglerBite returns early because the character is dead or spared.
            ApplyAnglerBite(me);
            AnglerReport(a.Key);
        }

        /// <summary> The bite itself: one Injury, added through the vanilla status path while
        /// TideDrowse is set, with bone harm marked first. </summary>
        private void ApplyAnglerBite(Character me)
        {
            // The guard returns on a missing or dead character, missing afflictions, or a
            // character that FinalAscentRestPause spares. In that case no bone harm is marked and
            // the bite counter stays unchanged.
            if (me == null || me.data == null || me.data.dead || me.refs == null
                || me.refs.afflictions == null || FinalAscentRestPause.Spares(me)) return;
            FinalAscentBoneHarm.Mark(1f);
            TideDrowse = true;
            try
            {
                me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury,
                    0.15f, false, true, true);
            }
            finally
            {
                // Clearing TideDrowse in finally means an exception inside AddStatus cannot leave
                // the flag set for later status changes.
                TideDrowse = false;
            }
            _anglerBites++;
            Plugin.Log.LogInfo($"{Tag} Canyon anglers: bitten (Injury {0.15f:0.00}), {_anglerBites} bite(s) this run.");
        }

        private void AnglerFleeFrom(Angler a, FinalAscentShoreFlat.Layout lay, Vector3 o, Vector3 who)
        {
            FinalAscentShoreFlat.Canyon c = lay.Canyon;
            // Flee planning works in the layout's local frame (relative to o), and a.To is
            // converted back to world space at the end.
            Vector3 me = a.Pos - o;
            Vector3 away = a.Pos - who;
            away.y = 0f;
            // Flat direction away from the bitten head. If the head sits straight above or below
            // the fish, it uses the reverse of the home facing.
            away = away.sqrMagnitude > 1e-4f ? away.normalized : -a.Home.Face;
            // Fallback goal: 4 units straight away, used when none of the probe directions below
            // qualifies.
            Vector3 best = me + away * 4f;
            // Turn angles are in radians and alternate sides, widening from straight away (0) to
            // nearly straight back (3.1). The first probe point 16 units out whose CanyonD is
            // below -CanyonLeanAt - 4 is taken.
            foreach (float turn in new[] { 0f, 0.7f, -0.7f, 1.4f, -1.4f, 2.2f, -2.2f, 3.1f })
            {
                float cs = Mathf.Cos(turn), sn = Mathf.Sin(turn);
                // Rotates away about the vertical axis by turn, using the standard 2D rotation on
                // x/z.
                Vector3 dir = new Vector3(away.x * cs - away.z * sn, 0f, away.x * sn + away.z * cs);
                Vector3 look = me + dir * 16f;
                if (c != null && FinalAscentShoreFlat.CanyonD(c, look.x, look.z)
                        < -FinalAscentShoreFlat.CanyonLeanAt(c, look.x) - 4f)
                {
                    best = look;
                    break;
                }
            }
            float floor = c != null ? FinalAscentShoreFlat.CanyonFloorAt(c, best.x, best.z) : me.y - 10f;
            // The goal never drops more than 3 below the current height and stays 1.2 above the
            // floor. For example, me.y = 10 and floor = 2 give max(7, 3.2) = 7.
            best.y = Mathf.Max(me.y - 3f, floor + 1.2f);
            a.From = a.Pos;
            a.To = o + best;
            a.Step = 3;
            a.Mark = Time.time;
            // Once fleeing, the fish is no longer owned for biting, and any pinned in-front
            // placement is cancelled.
            a.Mine = false;
            a.FrontUntil = -1f;
        }

        private void AnglerReport(int key)
        {
            // Times use the shared room clock from FinalAscentWeatherCycle, so entries from
            // different clients can be compared.
            int now = (int)FinalAscentWeatherCycle.Raw();
            // AnglerFled is a flat list of key, time pairs. Any older pair for this key is removed
            // first, so each key appears at most once.
            for (int i = 0; i + 1 < AnglerFled.Count; i += 2)
            {
                if (AnglerFled[i] == key) { AnglerFled.RemoveRange(i, 2); break; }
            }
            AnglerFled.Add(key);
            AnglerFled.Add(now);
            _anglerGone[key] = now;
            AnglerSend();
            Plugin.Log.LogInfo($"{Tag} Canyon anglers: angler {key} fled at room second {now}, back after {900f:0} s.");
        }

        private void AnglerRead(double now)
        {
            // Merges key/time pairs into _anglerGone, keeping the newest time for each key. A
            // trailing odd element is ignored.
            void Take(IList<int> pairs)
            {
                for (int i = 0; i + 1 < pairs.Count; i += 2)
                {
                    int cur;
                    if (!_anglerGone.TryGetValue(pairs[i], out cur) || pairs[i + 1] > cur)
                        _anglerGone[pairs[i]] = pairs[i + 1];
                }
            }
            // Walks backwards in pairs so RemoveRange does not shift entries that are still to be
            // visited. Entries 900 s old or more expire, which matches the 900 s in the report
            // log. Times over 60 s in the future are also dropped.
            for (int i = AnglerFled.Count - 2; i >= 0; i -= 2)
            {
                double age = now - AnglerFled[i + 1];
                if (age >= 900d || age < -60d) AnglerFled.RemoveRange(i, 2);
            }
            // _anglerGone is rebuilt from scratch each call: own list first, then every other
            // player's published array.
            _anglerGone.Clear();
            Take(AnglerFled);
            if (!PhotonNetwork.InRoom || PhotonNetwork.PlayerList == null) return;
            foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerList)
            {
                if (p == null || p.IsLocal || p.CustomProperties == null) continue;
                if (p.CustomProperties.TryGetValue(AnglerKey, out object v) && v is int[] ours)
                    Take(ours);
            }
        }

        private static void AnglerSend()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.LocalPlayer == null)
            {
                // Forgetting the room when offline makes the list resend on the next call made
                // while in a room.
                _anglerSentRoom = null;
                return;
            }
            // Cheap change check: the count seeded into a 31-multiplier rolling hash over every
            // key and time.
            int h = AnglerFled.Count;
            foreach (int v in AnglerFled) h = h * 31 + v;
            string room = PhotonNetwork.CurrentRoom.Name;
            if (room == _anglerSentRoom && h == _anglerSentHash) return;
            bool fresh = room != _anglerSentRoom;
            _anglerSentRoom = room;
            _anglerSentHash = h;
            // On entering a new room with an empty list, nothing is written unless the player
            // already carries a non-empty array. In that case an empty array is sent to clear it.
            if (fresh && AnglerFled.Count == 0
                && !(PhotonNetwork.LocalPlayer.CustomProperties != null
                    && PhotonNetwork.LocalPlayer.CustomProperties.TryGetValue(AnglerKey, out object old)
                    && old is int[] o && o.Length > 0)) return;
            PhotonNetwork.LocalPlayer.SetCustomProperties(
                new ExitGames.Client.Photon.Hashtable { { AnglerKey, AnglerFled.ToArray() } });
        }

        /// <summary> Debug tool for the angler set-piece: forgets the own fled anglers, or takes the
        /// free angler nearest the camera and brings it in front of the camera or has it strike. </summary>
        private void AnglerTool(double now, Camera eye)
        {
            Character me = Character.localCharacter;
            // Resets only the local list and the gone map, and puts every angler back to step 0
            // and fully shown. Other players' entries return through AnglerRead until they expire.
            if (_anglerAskReset)
            {
                _anglerAskReset = false;
                AnglerFled.Clear();
                _anglerGone.Clear();
                foreach (Angler a in _anglers) { a.Step = 0; a.Show = 1f; a.FrontUntil = -1f; }
                Plugin.Log.LogInfo($"{Tag} Tool: own fled anglers forgotten (other players' reports stay until they expire).");
            }
            // Requests are read and cleared together, so each one is carried out at most once.
            bool bite = _anglerAskBite;
            bool front = _anglerAskFront;
            _anglerAskBite = false;
            _anglerAskFront = false;
            if (!bite && !front) return;
            Vector3 at = eye.transform.position;
            Vector3 fwd = eye.transform.forward;
            Angler best = null;
            float bestSq = float.PositiveInfinity;
            foreach (Angler a in _anglers)
            {
                float sq = (a.Pos - at).sqrMagnitude;
                // Only anglers in step 0 or step 4 and above count as free; anglers lunging,
                // latched or fleeing are skipped. Among the free ones the nearest to the camera
                // wins.
                if ((a.Step == 0 || a.Step >= 4) && sq < bestSq)
                {
                    bestSq = sq;
                    best = a;
                }
            }
            if (front)
            {
                if (best != null)
                {
                    best.Step = 0;
                    best.Show = 1f;
                    best.Front = at + fwd * 4f;
                    // Faces the fish back toward the camera on the flat plane. When the camera
                    // looks straight up or down the flattened vector is near zero, so Vector3.back
                    // is used instead.
                    best.FrontFwd = new Vector3(-fwd.x, 0f, -fwd.z);
                    best.FrontFwd = best.FrontFwd.sqrMagnitude > 1e-4f
                        ? best.FrontFwd.normalized : Vector3.back;
                    best.FrontUntil = Time.time + 60f;
                    Plugin.Log.LogInfo($"{Tag} Tool: angler {best.Key} brought 4 u in front of the camera for {60f:0} s (local).");
                }
                else Plugin.Log.LogInfo($"{Tag} Tool: no angler at this canyon to bring.");
            }
            if (bite)
            {
                if (best != null && AnglerCan(me))
                {
                    best.Step = 0;
                    best.Show = 1f;
                    Vector3 head = me.Head;
                    // Places the fish 2 units along the camera's forward from the head, facing the
                    // head, and pins it there for 1 s before AnglerStrike.
                    best.Pos = head + fwd * 2f;
                    best.Fwd = (head - best.Pos).normalized;
                    best.Front = best.Pos;
                    best.FrontFwd = best.Fwd;
                    best.FrontUntil = Time.time + 1f;
                    AnglerStrike(best, me);
                }
                else
                {
                    // No angler free (or the own scout cannot be bitten) - test the bite alone.
                    Plugin.Log.LogInfo($"{Tag} Tool: no angler free or the own scout cannot be bitten - bite applied without a fish.");
                    ApplyAnglerBite(me);
                }
            }
        }

        private void AnglerSound(Vector3 at)
        {
            if (_anglerVoice == null)
            {
                // The voice is a child object made on first use and moved to each bite point. It
                // is fully 3D with logarithmic falloff from 4 to 60, no doppler, pitch 0.7, and a
                // 2200 Hz low-pass filter.
                GameObject go = new GameObject("FA_AnglerVoice");
                go.transform.SetParent(transform, false);
                _anglerVoice = go.AddComponent<AudioSource>();
                _anglerVoice.spatialBlend = 1f;
                _anglerVoice.playOnAwake = false;
                _anglerVoice.rolloffMode = AudioRolloffMode.Logarithmic;
                _anglerVoice.minDistance = 4f;
                _anglerVoice.maxDistance = 60f;
                _anglerVoice.dopplerLevel = 0f;
                _anglerVoice.pitch = 0.7f;
                _anglerVoice.outputAudioMixerGroup = FinalAscentLarder.Bus();
                go.AddComponent<AudioLowPassFilter>().cutoffFrequency = 2200f;
            }
            _anglerVoice.transform.position = at;
            AudioClip c = SharkSound(AnglerBiteSounds);
            // Plays nothing if SharkSound returns no clip for AnglerBiteSounds.
            if (c != null) _anglerVoice.PlayOneShot(c, 1f);
        }

        private void AnglerHalo(int index, Vector3 at, float radius, float k, Vector3 cam)
        {
            // Near-zero strength halos are skipped before any mesh or property block is made.
            if (k <= 0.005f || !HaloLook()) return;
            if (_anglerGlow == null) _anglerGlow = HaloDisc(FinalAscentAnglerLook.LureColor);
            // Grown lazily, one property block per halo.
            while (_anglerGlowProps.Count <= index) _anglerGlowProps.Add(new MaterialPropertyBlock());
            MaterialPropertyBlock b = _anglerGlowProps[index];
            // Shaders with the tint property get half strength and alpha 0.5; otherwise the colour
            // property is set to full strength.
            if (_haloLook.HasProperty(HaloTintId)) b.SetColor(HaloTintId, new Color(0.5f * k, 0.5f * k, 0.5f * k, 0.5f));
            else b.SetColor(HaloColorId, new Color(k, k, k, 1f));
            RenderParams rp = new RenderParams(_haloLook)
            {
                layer = 0,
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                receiveShadows = false,
                lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off,
                reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off,
                matProps = b,
            };
            Vector3 toCam = cam - at;
            // Turns the disc's up axis toward the camera so the halo faces the viewer. It falls
            // back to identity when the camera sits on the point.
            Quaternion q = toCam.sqrMagnitude > 1e-6f
                ? Quaternion.FromToRotation(Vector3.up, toCam.normalized) : Quaternion.identity;
            // Scales only x and z, so radius sets the disc's width and its thickness is left
            // alone.
            Graphics.RenderMesh(ref rp, _anglerGlow, 0,
                Matrix4x4.TRS(at, q, new Vector3(radius, 1f, radius)));
        }

        private void ResetAnglers(bool release)
        {
            _anglers.Clear();
            // int.MinValue means no place is loaded, so the next place always differs from it.
            _anglerOf = int.MinValue;
            // Switches off every lure light from index 0.
            AnglerLightsOff(0);
            if (_anglerBatch != null)
            {
                // release frees the batch's resources; otherwise its contents are only cleared for
                // reuse.
                if (release) _anglerBatch.Release();
                else _anglerBatch.Clear();
            }
        }

        /// <summary> Lights one lure with a small point light from the pool, made on first use. </summary>
        private void AnglerLightAt(int index, Vector3 at, float k)
        {
            // index must be inside _anglerLights; the pool does not grow. A caller lights indexes
            // 0..n-1 and then calls AnglerLightsOff(n) to darken the rest.
            Light l = _anglerLights[index];
            if (l == null)
            {
                GameObject go = new GameObject("FA_AnglerLure");
                go.transform.SetParent(transform, false);
                l = go.AddComponent<Light>();
                l.type = LightType.Point;
                l.range = 3f;
                l.color = FinalAscentAnglerLook.LureColor;
                l.shadows = LightShadows.None;
                _anglerLights[index] = l;
            }
            l.transform.position = at;
            // For example, k = 0.5 and SelfLit = 1 give intensity 0.8.
            l.intensity = 1.6f * k * SelfLit;
            if (!l.enabled) l.enabled = true;
        }

        private void AnglerLightsOff(int from)
        {
            for (int j = from; j < _anglerLights.Length; j++)
            {
                if (_anglerLights[j] != null && _anglerLights[j].enabled) _anglerLights[j].enabled = false;
            }
        }

        /// <summary>
        /// These only set requests; AnglerTool carries them out on its next call.
        /// </summary>
        internal static void ToolAnglerBite() { _anglerAskBite = true; }
        internal static void ToolAnglerFront() { _anglerAskFront = true; }
        internal static void ToolAnglerReset() { _anglerAskReset = true; }

        /// <summary> This client's view of the Canyon anglers: how many lurk, how many are gone,
        /// and how many the own fled list holds. </summary>
        internal static string AnglerState()
        {
            FinalAscentFlood f = _instance;
            // Returns an empty string when there is no instance or no anglers are loaded.
            if (f == null || f._anglers.Count == 0) return "";
            int lurking = 0, gone = 0;
            foreach (Angler a in f._anglers)
            {
                // Step 0 and step 5 count as lurking; every other step counts as gone. The own
                // count halves the list because it holds pairs.
                if (a.Step == 0 || a.Step == 5) lurking++;
                else gone++;
            }
            return $"{lurking} LURKING, {gone} GONE (OWN {AnglerFled.Count / 2})";
        }

        /// <summary> The blue jelly clusters: one nearby planned cluster is placed per call, then
        /// contact is checked by day and the jellies are drawn. </summary>
        private void BlueJelly()
        {
            BlueJellyTool();
            List<ChainInstance> inst = FinalAscentChain.Instances;
            // Returns when the draw place index is outside the chain instances.
            if (_drawPlace < 0 || _drawPlace >= inst.Count) return;
            bool hell = JellyHellAt(_drawPlace);
            List<FinalAscentShoreFlat.BlueCluster> plan = FinalAscentShoreFlat.BluePlan(_drawPlace, hell);
            FinalAscentShoreFlat.Layout lay = FinalAscentShoreFlat.BlueLayout(_drawPlace);
            if (plan.Count == 0 || lay == null) return;
            // Cooldown gates are keyed by cluster slot, so they are cleared when the place
            // changes. Otherwise slots from the old place would block stings at the new one.
            if (_blueOf != _drawPlace)
            {
                _blueOf = _drawPlace;
                _blueGate.Clear();
                _blueWatchGate.Clear();
                // a new chain place must not inherit a stale lure pick
                _blueLure = -1;
                Plugin.Log.LogInfo($"{Tag} Blue jellies: chain place {_drawPlace}, {plan.Count} clusters planned"
                    + (hell ? " (JellyHell)" : "") + "; placed near the camera.");
            }
            double t = JellyClock();
            Vector3 off = inst[_drawPlace].Offset;
            float level = _tideLevel - off.y;
            bool frozen = TideFrozen;
            // day is 1 while _tideDrop is at or below 0.3 and 0 at or above 0.7, with smoothstep
            // in between. For example, 0.5 gives 0.5, exactly the sting cutoff below.
            float day = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.7f, _tideDrop));
            Camera eye = Eye();
            Character me = Character.localCharacter;
            Vector3 cam = eye != null ? eye.transform.position
                : (me != null ? me.Center : off);
            foreach (FinalAscentShoreFlat.BlueCluster c in plan)
            {
                // State 0 is unplaced, 1 is placed, and any other value was left out.
                if (c.State != 0) continue;
                Vector3 d = new Vector3(c.CX, 0f, c.CZ)
                    + new Vector3(off.x, 0f, off.z) - new Vector3(cam.x, 0f, cam.z);
                // 115600 is 340 squared, so only clusters within 340 units of the camera
                // horizontally are placed.
                if (d.sqrMagnitude >= 115600f) continue;
                WithSolid(inst[_drawPlace].Offset,
                    () => FinalAscentShoreFlat.BlueCheck(lay, c, hell));
                Plugin.Log.LogInfo(c.State == 1
                    ? $"{Tag} Blue jellies: cluster {c.Slot} placed at ({c.CX:0}, {c.CZ:0}), radius {c.Area:0} u, {c.Placed} of {c.Count} jellies."
                    : $"{Tag} Blue jellies: cluster {c.Slot} found no deep water - left out.");
                // Only the first nearby unplaced cluster is placed per call, which spreads the
                // placement cost over frames.
                break;
            }
            // An expired lure is dropped.
            if (_blueLure >= 0 && Time.time > _blueLureUntil) _blueLure = -1;
            if (day > 0.5f) BlueFeel(plan, t, off, level, frozen);
            if (eye != null && _seaLifeShader != null)
                DrawBlues(plan, t, off, level, frozen, day, eye);
        }

        /// <summary> A cluster's offset toward the lure point - zero unless it is the lured cluster. </summary>
        private Vector3 BlueShift(FinalAscentShoreFlat.BlueCluster c)
        {
            if (c.Slot != _blueLure) return Vector3.zero;
            // The lure point keeps its z in the .y component.
            return new Vector3(_blueLureAt.x - c.CX, 0f, _blueLureAt.y - c.CZ);
        }

        /// <summary> Who stings. The local character gets the sting; while spectating, only the
        /// sting sound plays for the watched one. </summary>
        private void BlueFeel(
            List<FinalAscentShoreFlat.BlueCluster> plan, double t, Vector3 o,
            float level, bool frozen)
        {
            // Stings are not checked during a build.
            if (FinalAscentBuilder.Building) return;
            Character me = Character.localCharacter;
            if (StingCan(me))
            {
                int hit = BlueTouched(me, _blueGate, plan, t, o, level, frozen);
                if (hit >= 0) BlueSting(me, hit);
                // The spectated character is checked only when the local character cannot be
                // stung. It has its own gate and gets the sound alone.
                return;
            }
            Character watched = Spectated;
            if (watched != null && StingCan(watched)
                && BlueTouched(watched, _blueWatchGate, plan, t, o, level, frozen) >= 0)
                PlaySeaSting();
        }

        private int BlueTouched(
            Character who, Dictionary<int, float> gate, List<FinalAscentShoreFlat.BlueCluster> plan,
            double t, Vector3 o, float level, bool frozen)
        {
            _jellyFeel.Clear();
            // Samples each JellyFeelers body part that exists. With no ragdoll or no matching
            // parts, the body centre is the one test point.
            Dictionary<BodypartType, Bodypart> part = who.refs.ragdoll != null
                ? who.refs.ragdoll.partDict : null;
            foreach (BodypartType bt in JellyFeelers)
            {
                if (part != null && part.TryGetValue(bt, out Bodypart b) && b != null)
                    _jellyFeel.Add(b.transform.position - o);
            }
            if (_jellyFeel.Count == 0) _jellyFeel.Add(who.Center - o);
            float now = Time.time;
            foreach (FinalAscentShoreFlat.BlueCluster c in plan)
            {
                if (c.State != 1) continue;
                // A cluster that stung within the last 6 s is skipped for this character.
                if (gate.TryGetValue(c.Slot, out float until) && now < until) continue;
                Vector3 shift = BlueShift(c);
                for (int i = 0; i < _jellyFeel.Count; i++)
                {
                    // Subtracting the lure shift moves the test point into the cluster's unshifted
                    // frame, where BlueTouches works.
                    if (!FinalAscentShoreFlat.BlueTouches(c, t, level, frozen, _jellyFeel[i] - shift))
                        continue;
                    gate[c.Slot] = now + 6f;
                    // Returns the first touching cluster, so at most one sting happens per call.
                    return c.Slot;
                }
            }
            return -1;
        }

        private void BlueSting(Character me, int slot)
        {
            TideDrowse = true;
            // OwnFault is raised and TideDrowse set only for the duration of VenomSting. Both are
            // restored in finally, even if it throws.
            FinalAscentOxygen.OwnFault++;
            try { FinalAscentGhostVote.VenomSting(me); }
            finally
            {
                FinalAscentOxygen.OwnFault--;
                TideDrowse = false;
            }
            FinalAscentGhostVote.MakeDrunk();
            PlaySeaSting();
            Plugin.Log.LogInfo($"{Tag} Blue jellies: stung by cluster {slot} - poison sting and drunk.");
        }

        private void PlaySeaSting()
        {
            // Plays the first sting sound that FinalAscentLarder can load and nothing when none
            // loads.
            for (int i = 0; i < SeaStingSounds.Length; i++)
            {
                if (FinalAscentLarder.Sound(SeaStingSounds[i]) != null)
                {
                    Play(SeaStingSounds[i], 0.9f);
                    return;
                }
            }
        }

        private void DrawBlues(
            List<FinalAscentShoreFlat.BlueCluster> plan, double t, Vector3 o, float level,
            bool frozen, float drain, Camera eye)
        {
            // The material and batch are created together on first draw.
            if (_blueLook == null)
            {
                _blueLook = FinalAscentSeaLife.MaterialOf(_seaLifeShader, Tag);
                _blueLook.name = "FA_BlueJelly";
                _blueBatch = new FinalAscentFireJellyLook.Batch();
            }
            float k = Lit();
            FinalAscentSeaLife.Light(_blueLook, k, _tideLevel);
            Vector3 cam = eye.transform.position;
            // skip is the draw distance: 120 above water, rising to 140 when fully under.
            float skip = Mathf.Lerp(120f, 140f, Under);
            float night = Mathf.Lerp(0.8f, 1f, 1f - Day);
            float glow = Mathf.Lerp(1f, 1.35f * SelfLit / Mathf.Max(k, 0.3f), night);
            bool halo = Under < 0.5f && HaloLook();
            float haloK = Mathf.Lerp(0.3f, 0.85f, 1f - Day) * drain;
            GeometryUtility.CalculateFrustumPlanes(eye, _bluePlanes);
            _blueBatch.Clear();
            int lures = 0;
            foreach (FinalAscentShoreFlat.BlueCluster c in plan)
            {
                if (c.State != 1) continue;
                Vector3 shift = BlueShift(c);
                Vector3 cAt = o + shift + new Vector3(c.CX, level - 5f, c.CZ);
                Vector3 flat = new Vector3(cAt.x, cam.y, cAt.z);
                // A cluster is culled when its horizontal distance minus its reach exceeds skip.
                // The frustum test uses a box 2*Reach wide and 12 tall, centred 5 below the water
                // level.
                if (Vector3.Distance(flat, cam) - c.Reach > skip) continue;
                float full = 2f * c.Reach;
                if (!GeometryUtility.TestPlanesAABB(_bluePlanes,
                        new Bounds(cAt, new Vector3(full, 12f, full))))
                    continue;
                for (int i = 0; i < c.Count; i++)
                {
                    // A size of zero or less marks a jelly that was not placed.
                    if (c.Size[i] <= 0f) continue;
                    FinalAscentShoreFlat.BlueAt(c, i, t, level, frozen,
                        out Vector3 rel, out Vector3 travel, out float s, out float s2, out float bell);
                    Vector3 p = o + shift + rel;
                    float d = Vector3.Distance(p, cam);
                    // Jellies fade over the last 25 units before skip. For example, skip = 120 and
                    // d = 110 give fade = 0.4 * drain.
                    float fade = drain * Mathf.Clamp01((skip - d) / 25f);
                    if (fade <= FoamFrozen) continue;
                    float gr = glow * (ColdPace + 0.12f * Mathf.Sin(bell));
                    Color g = new Color(gr, gr, gr, 1f);
                    _blueBatch.Add(FinalAscentFireJellyLook.Kind.BlueBell, p, s * fade, travel,
                        bell, g, frozen ? 0f : 1f);
                    float phase = FinalAscentShoreFlat.Wrap(0.4f * t + c.Phase[i]);
                    // The bundle hangs 0.45 of the faded bell size below the bell.
                    _blueBatch.Add(FinalAscentFireJellyLook.Kind.BlueBundle,
                        p + Vector3.down * (0.45f * s * fade), s2 * fade, travel, phase, g,
                        frozen ? 0.1f : 1f);
                    if (halo && d < 90f)
                    {
                        // Halo strength falls off with depth below the tide (one e-fold per 1.6
                        // units, so 1.6 deep leaves about 0.37) and fades between 65 and 90 units
                        // away.
                        float hk = haloK * fade * Mathf.Exp(-Mathf.Max(0f, _tideLevel - p.y) / 1.6f)
                            * Mathf.Clamp01((90f - d) / 25f);
                        // The halo sits just above the surface. lures gives each halo its own
                        // property block index in this frame.
                        BlueHalo(lures++, new Vector3(p.x, _tideLevel + 0.03f, p.z), 3.5f * s, hk);
                    }
                }
            }
            // One draw covers the whole batch, bounded by a cube of side 2*skip + 20 around the
            // camera.
            _blueBatch.Draw(eye, _blueLook, new Bounds(cam, Vector3.one * (2f * skip + 20f)));
        }

        private void BlueHalo(int index, Vector3 at, float radius, float k)
        {
            if (k <= 0.005f) return;
            if (_blueHalo == null) _blueHalo = HaloDisc(BlueHaloColor);
            while (_blueHaloProps.Count <= index) _blueHaloProps.Add(new MaterialPropertyBlock());
            MaterialPropertyBlock b = _blueHaloProps[index];
            if (_haloLook.HasProperty(HaloTintId)) b.SetColor(HaloTintId, new Color(0.5f * k, 0.5f * k, 0.5f * k, 0.5f));
            else b.SetColor(HaloColorId, new Color(k, k, k, 1f));
            RenderParams rp = new RenderParams(_haloLook)
            {
                layer = 0,
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                receiveShadows = false,
                lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off,
                reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off,
                matProps = b,
            };
            // Unlike the angler halo, this disc is not turned toward the camera; it keeps its
            // identity rotation on the surface.
            Graphics.RenderMesh(ref rp, _blueHalo, 0,
                Matrix4x4.TRS(at, Quaternion.identity, new Vector3(radius, 1f, radius)));
        }
    }
}
