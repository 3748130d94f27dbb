/*
 * Runs the canyon's spring effects, its sinking-object tracking, its diagnostics and its ambient
 * sound. Spring bubbles are not stored: each frame rebuilds them from a shared clock and per-vent
 * seeds and writes them straight into one particle system. Only popped bubbles are remembered,
 * keyed by vent seed and time slot, and old ones are swept out. Loose rigidbodies found in a
 * canyon are appended to the parallel lists `_cpSinking` and `_cpSinkWhere`, which must stay
 * index-aligned, and skeletons also go into `_cpBones`. Status strings and logs read this shared
 * state, and a hiss loop and a deep bed are faded by camera position and `Under`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    internal sealed partial class FinalAscentFlood : MonoBehaviour
    {
        /// <summary>
        /// Fog share written into the bubble material when its shader has that property (see
        /// SpringPuffSystem).
        /// </summary>
        private const float FogThin = 0.35f;
        /// <summary>
        /// Changes the shared rim material itself, so every renderer using it follows; missing
        /// material or property means nothing happens.
        /// </summary>
        private static void SpringRimPulse(float burst)
        {
            Material rim = FinalAscentGrow.CanyonSpringRim;
            if (rim == null || !rim.HasProperty(HaloTintId))
            {
                return;
            }

            // A 1.6 base plus 0.5 per unit of burst, wobbled ±10% by a sine of period about 3.7 s;
            // burst 0 gives 1.44 to 1.76, and burst 1 gives about 1.89 to 2.31.
            float glow = (1.6f + (0.5f * burst))
                       * (0.9f + (0.1f * Mathf.Sin(1.7f * Time.time)));
            rim.SetColor(HaloTintId, new Color(0.5f * glow, 0.5f * glow, 0.5f * glow, 0.5f));
        }

        /// <summary>
        /// Draws one upright glow strip at `at`, brightness scaled by `k`; `index` picks a property
        /// block of its own, so strips drawn in the same frame keep separate tints.
        /// </summary>
        private void SpringStrip(int index, bool plume, Vector3 at, float k, Vector3 cam)
        {
            // Strips at or below FoamFrozen brightness are skipped, as is everything once material
            // setup has failed.
            if ((k <= FoamFrozen) || _cpWispOff)
            {
                return;
            }

            // Both materials are built lazily on first use with the same cap.
            if (_cpWispLook == null || _cpPlumeLook == null)
            {
                float cap = 0.7f;
                _cpWispLook = GlowMaterial("TFA_SpringWisp", cap);
                _cpPlumeLook = GlowMaterial("TFA_SpringPlume", cap);
                // Both must set up; if either fails, both are dropped and `_cpWispOff` latches so
                // creation is not retried on every call.
                if (!GlowWisp(_cpWispLook, 1f, 1.6f, 2.5f, 0f)
                    || !GlowWisp(_cpPlumeLook, 1f, 0.9f, 2.2f, 7f))
                {
                    _cpWispLook = null;
                    _cpPlumeLook = null;
                    _cpWispOff = true;
                    return;
                }
            }

            if (_cpWisp == null)
            {
                _cpWisp = SpringWispMesh();
            }

            // Grows the block list until `index` is valid; blocks are reused across frames and
            // never removed.
            while (_cpGlowProps.Count <= index) { _cpGlowProps.Add(new MaterialPropertyBlock()); }
            MaterialPropertyBlock mpb = _cpGlowProps[index];
            Color hue = plume ? Color.Lerp(SpringHalo, SpringCore, 0.35f) : SpringHalo;
            // Tint is half strength times `k` at a fixed 0.5 alpha; a plume's hue sits 35% of the
            // way from halo toward core.
            mpb.SetColor(HaloTintId, new Color(0.5f * k * hue.r, 0.5f * k * hue.g, 0.5f * k * hue.b, 0.5f));
            // Only the horizontal offset is used, so the strip turns about the vertical axis and
            // stays upright; with the camera straight overhead the offset is near zero and
            // identity is used instead of LookRotation on a zero vector.
            Vector3 flat = new Vector3(cam.x - at.x, 0f, cam.z - at.z);
            Quaternion turn = flat.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(flat.normalized, Vector3.up) : Quaternion.identity;
            RenderParams rp = new RenderParams(plume ? _cpPlumeLook : _cpWispLook)
            {
                layer = 0,
                shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false,
                lightProbeUsage = LightProbeUsage.Off, reflectionProbeUsage = ReflectionProbeUsage.Off,
                matProps = mpb
            };
            // The mesh spans 1 wide and 0 to 1 high, so these are world sizes: a plume 3.4 by 12,
            // a wisp 1.3 by 5, rising from `at`.
            Vector3 scale = plume ? new Vector3(3.4f, 12f, 1f) : new Vector3(1.3f, 5f, 1f);
            Graphics.RenderMesh(ref rp, _cpWisp, 0, Matrix4x4.TRS(at, turn, scale), null);
        }

        /// <summary>
        /// Builds a unit vertical strip cut into 8 bands: 9 rows of 2 vertices (18) and 8 quads of
        /// 2 triangles (48 indices), with its base at y 0 so it grows up from its origin.
        /// </summary>
        private static Mesh SpringWispMesh()
        {
            var verts = new Vector3[18];
            var uvs = new Vector2[verts.Length];
            var cols = new Color[verts.Length];
            var quad = new int[48];
            for (int i = 0; i <= 8; i++)
            {
                float u = i / 8f;
                verts[(2 * i) + 0] = new Vector3(-0.5f, u, 0f);
                verts[(2 * i) + 1] = new Vector3(0.5f, u, 0f);
                uvs[(2 * i) + 0] = new Vector2(0f, u);
                uvs[(2 * i) + 1] = new Vector2(1f, u);
                cols[(2 * i) + 0] = Color.white;
                cols[(2 * i) + 1] = Color.white;
                if (i < 8)
                {
                    var o = 2 * i;
                    // Each band joins row i to row i+1 with triangles (o, o+2, o+1) and (o+1, o+2,
                    // o+3).
                    quad[6 * i] = o; quad[(6 * i) + 1] = o + 2; quad[(6 * i) + 2] = o + 1;
                    quad[(6 * i) + 3] = o + 1; quad[(6 * i) + 4] = o + 2; quad[(6 * i) + 5] = o + 3;
                }
            }

            // Bounds match the 0 to 1 height, centred at 0.5.
            return new Mesh
            {
                name = "TFA_SpringWisp",
                vertices = verts, uv = uvs, colors = cols, triangles = quad,
                bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 1f))
            };
        }

        // Bubbles rise from each spring near the camera, nearest first; one that touches a
        // living player pops, and one that reaches the surface breaks into small bubbles.
        private void SpringPuffs(Vector3 cam)
        {
            // Null until the bubble shader exists; no bubbles are drawn until then.
            ParticleSystem ps = SpringPuffSystem();
            if (ps == null)
            {
                return;
            }

            // Bubbles come from this clock and each vent's seed, so the same time yields the same
            // bubbles.
            double clock = FishClock();
            int count = 0;
            // Refreshes the player list that SpringTouched tests against below.
            SpringBodies();
            Character local = Character.localCharacter;
            _cpPuffOrder.Clear();
            _cpPuffFar.Clear();
            // Bounded by the shorter of the seed and vent lists.
            for (int v = 0; v < _cpVentSeed.Count && v < _cpVents.Count; v++)
            {
                float dx = _cpVents[v].x - cam.x;
                float dz = _cpVents[v].z - cam.z;
                float far = (dx * dx) + (dz * dz);
                // 14400 is 120 squared: only vents within 120 units horizontally are considered.
                if (far > 14400f)
                {
                    continue;
                }

                // Insertion sort: the new vent goes in at the end and shifts left past every
                // farther one, keeping `_cpPuffOrder` and `_cpPuffFar` aligned in ascending
                // distance; ties keep arrival order. Nearest first matters because the particle
                // buffer can fill and cut off later vents.
                int slot = _cpPuffOrder.Count;
                _cpPuffOrder.Add(v);
                _cpPuffFar.Add(far);
                for (; slot > 0 && _cpPuffFar[slot - 1] > far; slot--)
                {
                    _cpPuffOrder[slot] = _cpPuffOrder[slot - 1];
                    _cpPuffFar[slot] = _cpPuffFar[slot - 1];
                }

                _cpPuffOrder[slot] = v;
                _cpPuffFar[slot] = far;
            }

            foreach (int v in _cpPuffOrder)
            {
                // Bubbles start a little above the vent point.
                Vector3 mouth = _cpVents[v] + (Vector3.up * 0.34999996f);
                float column = SurfaceAt(mouth) - mouth.y;
                // NaN from SurfaceAt, or under 1 unit of water, means no bubbles at this vent.
                if (float.IsNaN(column) || column < 1f)
                {
                    continue;
                }

                uint seed = _cpVentSeed[v];
                // Bubbles rise through half the water column; `life` is the time to reach that
                // height at 1.425 u/s plus 2 s. A column of 10 gives top 5 and life about 5.51 s.
                float top = column * 0.5f;
                double life = (top / 1.425f) + 2d;
                // Time is cut into 1.3 s slots, each holding at most one bubble; every slot whose
                // bubble could still be alive is visited. With clock 100 and life 5.51, q runs
                // from 72 to 76. The loop also stops once the particle buffer is full.
                for (long now = (long)Math.Floor(clock / 1.3f), q = (long)Math.Floor((clock - life) / 1.3f);
                     q <= now && count < _cpPuffParts.Length; q++)
                {
                    // One hash of seed and slot; Roll with different second arguments gives the
                    // separate values used below.
                    uint roll = FinalAscentSummitScree.Mix(seed, 23307u, (uint)q);
                    // Only slots whose roll is below 0.3 hold a bubble.
                    if (FinalAscentSummitScree.Roll(roll, 2) >= 0.3f)
                    {
                        continue;
                    }

                    // Spawn time is offset inside its slot by a rolled fraction of the slot
                    // length; `age` is seconds since spawn.
                    float age = (float)(clock - ((q + FinalAscentSummitScree.Roll(roll, 1)) * 1.3f));
                    if (age <= 0f || age > life)
                    {
                        continue;
                    }

                    float size = Mathf.Lerp(0.3f, 0.65f, FinalAscentSummitScree.Roll(roll, 4));
                    float speed = 1.9f * Mathf.Lerp(0.9f, 1.1f, FinalAscentSummitScree.Roll(roll, 8));
                    // Starts from rest and eases toward full speed with a 0.6 s time constant; at
                    // speed 1.9 and age 1.2, rise is about 1.9 × 0.68 ≈ 1.29.
                    float rise = speed * (age - (0.6f * (1f - Mathf.Exp(-age / 0.6f))));
                    // Half a unit past the top the bubble is finished and drawn no more.
                    if (rise > top + 0.5f)
                    {
                        continue;
                    }

                    // Seed in the high 32 bits and slot in the low 32, so a popped bubble stays
                    // popped on later frames while its slot is still scanned.
                    long key = ((long)seed << 32) ^ (q & 4294967295L);
                    // The Count check skips the lookup when nothing has popped.
                    if (_cpPopped.Count > 0 && _cpPopped.ContainsKey(key))
                    {
                        continue;
                    }

                    float phase = 6.2832f * FinalAscentSummitScree.Roll(roll, 12);
                    float sway = 0.05f + (0.12f * size);
                    Vector3 p = mouth + new Vector3(sway * Mathf.Cos((4.2f * age) + phase), rise, sway * Mathf.Sin((3.7f * age) + phase));
                    // Bubbles under 1.2 s old cannot pop, so they clear the vent first; reach is
                    // half the size plus 0.7. The pop time is kept for the sweep in SpringBodies,
                    // and the flag passed to Popped is true when the living local player is within
                    // 3 units (9 is 3 squared).
                    if (age > 1.2f && rise <= top && SpringTouched(p, (0.5f * size) + 0.7f))
                    {
                        _cpPopped[key] = Time.time;
                        Popped(p, local != null && local.data != null && !local.data.dead && (local.Center - p).sqrMagnitude < 9f);
                    }
                    else if (rise > top)
                    {
                        // Bursts only in the frame the bubble crosses the top, when last frame's
                        // approximate rise was still at or below it, and only within 80 units of
                        // the camera (6400); six emits, the last three with the third argument
                        // true.
                        if (rise - (speed * Time.deltaTime) <= top && _bubbles != null && (p - cam).sqrMagnitude < 6400f)
                        {
                            for (int b = 0; b < 6; b++)
                            {
                                Emit(p + (UnityEngine.Random.insideUnitSphere * (0.5f * size)), 4f, b > 2, false);
                            }
                        }
                    }
                    else
                    {
                        // Zero until the bubble is 0.25 below the top, then ramps to 1 at the top;
                        // 0.1 below the top gives 0.6.
                        float fade = Mathf.Clamp01((rise - top + 0.25f) / 0.25f);
                        // Scales from 1× beside the camera to 3× at 60 units or more.
                        float grow = Mathf.Lerp(1f, 3f, Mathf.Clamp01(Vector3.Distance(cam, p) / 60f));
                        // Near 1 at the mouth and fading with a 9 unit scale, so young bubbles
                        // lean toward the warm colour; light is floored at 0.6.
                        float low = Mathf.Exp(-rise / 9f);
                        float light = Mathf.Max(DeepLight(p), 0.6f);
                        Color tint = Color.Lerp(new Color(0.85f * light, 0.95f * light, light, 0.9f), new Color(1f, 0.9f, 0.7f, 1f), 0.85f * low);
                        // Fades in over the first 0.15 s and loses up to 60% of alpha near the
                        // top.
                        tint.a *= Mathf.Clamp01(age / 0.15f) * (1f - (0.6f * fade));
                        // Written fresh each frame with zero velocity and a 1 s life; the system
                        // only displays them.
                        _cpPuffParts[count++] = new ParticleSystem.Particle
                        {
                            position = p,
                            velocity = Vector3.zero,
                            startSize = size * grow * (1f + (0.45f * fade)) * (1f + (0.06f * Mathf.Sin((DarkFrom * age) + phase))),
                            startColor = tint,
                            startLifetime = 1f,
                            remainingLifetime = 1f,
                            randomSeed = 1u
                        };
                    }
                }
            }

            // Replaces all live particles, so any bubble not written this frame vanishes.
            ps.SetParticles(_cpPuffParts, count);
            _cpPuffCount = count;
        }

        // The living players' centres for the pop test; old pops are swept out now and then.
        private void SpringBodies()
        {
            // Rebuilt on every call, so only currently living players count.
            _cpBodies.Clear();
            foreach (Character chr in PlayerHandler.GetAllPlayerCharacters())
            {
                if (chr != null && chr.data != null && !chr.data.dead)
                {
                    _cpBodies.Add(chr.Center);
                }
            }

            // The popped-bubble sweep runs at most once every 30 s.
            if (_cpPopped.Count == 0 || Time.time < _cpPopSweep)
            {
                return;
            }

            _cpPopSweep = Time.time + 30f;
            PuffGone.Clear();
            foreach (KeyValuePair<long, float> pop in _cpPopped)
            {
                // Entries older than CritterCheckNear seconds are collected first and removed
                // after, since removing while enumerating a Dictionary throws.
                if (Time.time - pop.Value > CritterCheckNear)
                {
                    PuffGone.Add(pop.Key);
                }
            }

            foreach (long key in PuffGone)
            {
                _cpPopped.Remove(key);
            }
        }

        /// <summary>
        /// True if any stored body lies strictly within `reach`; squared distances avoid a square
        /// root, and an empty list gives false.
        /// </summary>
        private bool SpringTouched(Vector3 p, float reach)
        {
            foreach (Vector3 body in _cpBodies)
            {
                if ((body - p).sqrMagnitude < reach * reach)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Created once; until `_bubbleShader` exists it returns null, and creation is tried again
        /// on each call.
        /// </summary>
        private ParticleSystem SpringPuffSystem()
        {
            if (_cpPuffs != null || _bubbleShader == null)
            {
                return _cpPuffs;
            }

            var go = new GameObject("FA_CanyonSpringPuffs");
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before setup, then started at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Capacity equals the buffer size, so every particle SpringPuffs writes can be kept.
            main.maxParticles = _cpPuffParts.Length;
            main.startLifetime = 1f;
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            var emission = ps.emission; emission.enabled = false;
            var shape = ps.shape; shape.enabled = false; // SetParticles supplies positions

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            var mat = new Material(_bubbleShader) { renderQueue = 3502 };
            if (mat.HasProperty(GlowFogShareId))
            {
                mat.SetFloat(GlowFogShareId, FogThin);
            }

            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Caps each billboard at four times the viewport size, a fraction Unity measures
            // against the view.
            r.maxParticleSize = 4f;
            ps.Play();
            _cpPuffs = ps;
            return ps;
        }

        /// <summary>
        /// Hides all bubbles by writing zero particles; the system itself is kept.
        /// </summary>
        private void SpringPuffsOff()
        {
            if (_cpPuffs != null)
            {
                _cpPuffs.SetParticles(_cpPuffParts, 0);
            }
        }

        /// <summary>
        /// Resets the lit count and disables the enabled lights stored for `_cpLitPlace`; a
        /// negative place means none.
        /// </summary>
        private void CanyonLightsOff()
        {
            _cpLitCount = 0;
            if (_cpLitPlace >= 0 && FinalAscentGrow.CanyonSpringLights.TryGetValue(_cpLitPlace, out var hanging))
            {
                foreach (var light in hanging)
                {
                    if (light != null && light.enabled)
                    {
                        light.enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Removes entry i from both parallel lists together so they stay aligned, and drops the
        /// body from `_cpBones`.
        /// </summary>
        private void CanyonSinkDrop(int i, Rigidbody rig)
        {
            _cpSinking.RemoveAt(i);
            _cpSinkWhere.RemoveAt(i);
            if (rig != null) { _cpBones.Remove(rig); }
        }

        private void CanyonSinkScanAll()
        {
            // Does nothing unless ChainBuild is set.
            if (!FinalAscentBuilder.ChainBuild) { return; }
            // Every 2 s every canyon is scanned; between those times only canyons with a character
            // nearby are.
            bool far = Time.time >= _cpSinkFarAt;
            if (far) { _cpSinkFarAt = Time.time + 2f; }
            for (int h = 0; h < FinalAscentChain.Instances.Count; h++)
            {
                if (!FinalAscentShoreFlat.CanyonAt(h, out var lay, out var origin))
                {
                    continue;
                }

                if (far || CanyonVisited(lay, origin))
                {
                    CanyonSinkScan(lay, origin);
                }
            }
        }

        /// <summary>
        /// True if any character is within 316 units sideways of the origin and within 120 units
        /// past either end of the canyon's Zn to Zf span.
        /// </summary>
        private static bool CanyonVisited(FinalAscentShoreFlat.Layout lay, Vector3 origin)
        {
            const float ColdNear = 316f;
            foreach (var chr in Character.AllCharacters)
            {
                if (chr == null) { continue; }
                var cp = chr.transform.position;
                try
                {
                    // Center is read inside a try; if it throws, the transform position is kept.
                    cp = chr.Center;
                }
                catch (Exception) { }
                cp -= origin;
                if (Mathf.Abs(cp.x) < ColdNear && cp.z > lay.Canyon.Zn - 120f && cp.z < lay.Canyon.Zf + 120f)
                {
                    return true;
                }
            }

            return false;
        }

        private void CanyonSinkScan(FinalAscentShoreFlat.Layout lay, Vector3 origin)
        {
            var ca = lay.Canyon;

            // The box spans 196 units each side in x, from 6 below FloorLow to 2 above the lip,
            // and 4 past each end.
            var bo = origin + new Vector3(-196f, ca.FloorLow - 6f, ca.Zn - 4f);
            var bh = origin + new Vector3(196f, ca.LipY + 2f, ca.Zf + 4f);
            // The inverted TerrainMap mask excludes terrain layers, and trigger colliders are
            // ignored.
            int n = Physics.OverlapBoxNonAlloc(0.5f * (bo + bh), 0.5f * (bh - bo),
                                               CanyonHits, Quaternion.identity, ~FinalAscentWeather.TerrainMap,
                                               QueryTriggerInteraction.Ignore);
            // A count equal to the buffer length may mean hits were dropped; the warning is logged
            // once per component.
            if (n >= CanyonHits.Length && !_cpScanFull)
            {
                _cpScanFull = true;
                Plugin.Log.LogWarning("[FinalAscent] Canyon: sinking scan buffer full, some things may fall unbraked.");
            }

            for (int i = 0; i < n; i++)
            {
                Collider c = CanyonHits[i];
                // Clearing the slot keeps the shared buffer free of stale references between
                // scans.
                CanyonHits[i] = null;
                Rigidbody rig = c != null ? c.attachedRigidbody : null;
                // Skips colliders with no body, kinematic bodies and bodies already tracked.
                if (rig == null || rig.isKinematic || _cpSinking.Contains(rig))
                {
                    continue;
                }

                if (rig.GetComponentInParent<Character>() != null)
                {
                    continue; // a player's own body
                }

                if (FinalAscentBallBody.Remote(rig))
                {
                    continue;
                }

                // Skeleton bodies are taken even when jointed or owned remotely; others must have
                // no Joint and either no PhotonView or one owned locally.
                bool skel = rig.GetComponentInParent<Skelleton>() != null;
                if (!skel)
                {
                    if (rig.GetComponent<Joint>() != null)
                    {
                        continue; // a jointed part
                    }
                    var pv = rig.GetComponentInParent<PhotonView>();
                    if (pv != null && !pv.IsMine)
                    {
                        continue;
                    }
                }

                _cpSinking.Add(rig);
                // Added in step with `_cpSinking`; the same index gives the canyon a body belongs
                // to.
                _cpSinkWhere.Add(new CanyonSinkPlace { Lay = lay, Origin = origin });
                if (skel)
                {
                    _cpBones.Add(rig);
                }
            }
        }

        /// <summary>
        /// Puts back the collision mode saved in `_cpModes` and forgets it; nothing happens if none
        /// was saved.
        /// </summary>
        private void CanyonRestore(Rigidbody rig)
        {
            if (rig != null && _cpModes.TryGetValue(rig, out CollisionDetectionMode mode))
            {
                _cpModes.Remove(rig);
                if (rig.collisionDetectionMode != mode)
                {
                    rig.collisionDetectionMode = mode;
                }
            }
        }
        /// <summary>
        /// Restores every tracked body's collision mode, then empties all four collections.
        /// </summary>
        private void CanyonRelease()
        {
            foreach (Rigidbody rig in _cpSinking)
            {
                CanyonRestore(rig);
            }

            _cpSinking.Clear();
            _cpSinkWhere.Clear();
            _cpBones.Clear();
            _cpModes.Clear();
        }

        private void CanyonJoins()
        {
            // Offline, or without a room, the count is 1.
            int players = (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                ? PhotonNetwork.CurrentRoom.PlayerCount : 1;
            // A rise over a known count schedules a log 6 s later; a negative `_cpPlayers` is not
            // compared.
            if (_cpPlayers >= 0 && players > _cpPlayers)
            {
                CanyonLogSoon("a player joined", 6f);
            }

            _cpPlayers = players;
            // A negative `_cpLogAt` means nothing pending; the due log fires once and is then
            // cleared.
            if (_cpLogAt >= 0f && Time.time >= _cpLogAt)
            {
                _cpLogAt = -1f;
                CanyonLogSunk(_cpLogWhy, false);
            }
        }

        /// <summary>
        /// A later call replaces any pending log's time and reason.
        /// </summary>
        private void CanyonLogSoon(string why, float after)
        {
            _cpLogAt = Time.time + after;
            _cpLogWhy = why;
        }

        // Logs what the canyon is holding: every loose item and skeleton below its lip.
        private void CanyonLogSunk(string why, bool always)
        {
            // Needs a known canyon.
            if (!_cpHas || _cpLay is null) { return; }
            var ca = _cpLay.Canyon;
            var inv = CultureInfo.InvariantCulture;
            var lines = new List<string>();
            foreach (Item it in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
            {
                // Only items lying on the ground are listed.
                if (it == null || it.itemState != ItemState.Ground) { continue; }
                Vector3 q = it.transform.position - _cpOrigin;
                // Positions are relative to the canyon origin; items above the lip or outside
                // InCanyon (with 4 passed) are left out.
                if (q.y > ca.LipY || !FinalAscentShoreFlat.InCanyon(_cpLay, q.x, q.z, 4f))
                {
                    continue;
                }

                Rigidbody rg = it.GetComponent<Rigidbody>();
                PhotonView pv = it.GetComponent<PhotonView>();
                lines.Add(string.Format(inv, "'{0}' root {1} ({2:0.#} over the floor, {3}{4}, view {5} owner {6})",
                    it.name.Replace("(Clone)", ""), FinalAscentBuilder.Fmt(q), (q.y - FinalAscentShoreFlat.CanyonFloorAt(ca, q.x, q.z)),
                    rg == null ? "no body" : rg.IsSleeping() ? "asleep" : "moving", rg != null && rg.isKinematic ? ", kinematic" : "",
                    pv != null ? pv.ViewID : 0, (pv != null && pv.Owner != null) ? pv.Owner.ActorNumber : -1));
            }

            int skels = 0;
            foreach (Skelleton sk in UnityEngine.Object.FindObjectsByType<Skelleton>(FindObjectsSortMode.None))
            {
                // Uses the hip if present, else the skeleton's root.
                Vector3 q = ((sk.hip != null ? sk.hip.position : sk.transform.position) - _cpOrigin);
                if (q.y > ca.LipY || !FinalAscentShoreFlat.InCanyon(_cpLay, q.x, q.z, 4f))
                {
                    continue;
                }

                skels++;
                lines.Add(string.Format(inv, "skeleton root {0} ({1:0.#} over the floor, local copy)",
                    FinalAscentBuilder.Fmt(q), (q.y - FinalAscentShoreFlat.CanyonFloorAt(ca, q.x, q.z))));
            }

            // With `always` the header is logged even when nothing is found.
            if (lines.Count == 0 && !always) { return; }
            // Counts cover everything found, even past the 40 detail lines printed below.
            Plugin.Log.LogInfo($"{Tag} Canyon: sunk things ({why}): {lines.Count - skels} item(s), {skels} skeleton(s), {_cpSinking.Count} sinking now.");
            for (int i = 0; i < lines.Count && i < 40; i++)
            {
                Plugin.Log.LogInfo($"[FinalAscent] Canyon:   {lines[i]}");
            }
        }

        /// <summary>
        /// Only raises the `_cpAskCold` request flag.
        /// </summary>
        internal static void ToolCanyonCold() => _cpAskCold = true;

        /// <summary>
        /// Does nothing when there is no instance.
        /// </summary>
        internal static void ToolCanyonLogSunk() => _instance?.CanyonLogSunk("test menu", true);

        internal static string CanyonColdState()
        {
            var f = _instance;
            var chr = Character.localCharacter;
            if (f == null || !f._cpHas || chr == null) { return ""; }
            float rise = FinalAscentShoreFlat.CanyonColdY - (chr.Center - f._cpOrigin).y;
            var band = rise > 0f ? "BELOW THE COLD LINE" : "ABOVE THE COLD LINE";
            // WARM takes precedence over COLD; with neither set the state is MILD.
            return string.Format(CultureInfo.InvariantCulture, "{0} ({1:0} U), {2}",
                                 band, rise, f._cpWarm ? "WARM" : (f._cpDeep ? "COLD" : "MILD"));
        }

        internal static string CanyonStaminaState()
        {
            var f = _instance;
            var chr = Character.localCharacter;
            // Empty without an instance, a canyon or a local character.
            if (f == null || !f._cpHas || chr == null) { return ""; }
            Vector3 q = chr.Center - f._cpOrigin;
            return string.Format(CultureInfo.InvariantCulture, "X{0:0} ({1:0.#} U FROM THE LIP LINE), PULL {2:0.00} U/S",
                                 FinalAscentShoreFlat.CanyonEdgeFactor(f._cpLay, q.x, q.y, q.z),
                                 FinalAscentShoreFlat.CanyonEdge3(f._cpLay, q.x, q.y, q.z), f.PullOn(chr));
        }

        internal static string CanyonSpringState()
        {
            var f = _instance;
            Camera cam = Eye();
            if (f == null || !f._cpHas || cam == null) { return ""; }
            var cp = cam.transform.position;
            float near = float.PositiveInfinity;
            int inRange = 0;
            foreach (var vent in f._cpVents)
            {
                // Full 3D distance from the camera; springs within 150 units count as glowing.
                float d = Vector3.Distance(vent, cp);
                near = Mathf.Min(near, d);
                inRange += d < 150f ? 1 : 0;
            }

            // With no vents the nearest distance shows as 0 rather than infinity.
            return string.Format(CultureInfo.InvariantCulture, "{0} SPRINGS, NEAREST {1:0} U, {2} GLOWING, {3} LIT, {4} BUBBLES",
                                 f._cpVents.Count, float.IsInfinity(near) ? 0f : near, inRange, f._cpLitCount, f._cpPuffCount);
        }

        internal static string CanyonSinkState()
        {
            var f = _instance;
            return (f != null && f._cpHas)
                ? string.Format(CultureInfo.InvariantCulture, "{0} SINKING, {1} ROPE HOLDS", f._cpSinking.Count, FinalAscentCanyonClimb.Holds)
                : "";
        }

        /// <summary>
        /// The bed counts as on only in mode 0 with its clip loaded.
        /// </summary>
        private bool NadirBedOn => CanyonBedMode == 0 && _nadirClip != null;

        /// <summary>
        /// With the canyon active, a smoothed ramp over 133 units of camera depth below 0.5;
        /// otherwise the deluge's share.
        /// </summary>
        private float CanyonDeepShare => _cOn
            ? FinalAscentExitLip.Smooth((0.5f - _cCam.y) / 133f)
            : DelugeDeepShare;

        /// <summary>
        /// Lerps the cutoff toward CanyonDeepMuffled by depth share times `Under`; the Min keeps it
        /// from ever raising the cutoff.
        /// </summary>
        private float CanyonMuffle(float cutoff)
        {
            float deep = CanyonDeepShare * Under;
            return deep > 0f ? Mathf.Min(cutoff, Mathf.Lerp(cutoff, CanyonDeepMuffled, deep)) : cutoff;
        }

        /// <summary>
        /// At full depth the hum goes to zero when the bed plays, else to 45%, and the hum filter's
        /// cutoff is pulled toward 200 Hz by the same share.
        /// </summary>
        private void CanyonHum(ref float want)
        {
            float deep = CanyonDeepShare;
            if (deep <= 0f)
            {
                return;
            }

            want *= Mathf.Lerp(1f, NadirBedOn ? 0f : 0.45f, deep);
            if (_humDull != null)
            {
                _humDull.cutoffFrequency = Mathf.Lerp(_humDull.cutoffFrequency, 200f, deep);
            }
        }

        private void CanyonSound(Camera eye)
        {
            // Needs an active canyon, a camera and unmuted water.
            bool sound = _cOn && eye != null && !WaterMuted;
            float want = 0f;
            float echo = 0f;
            if (sound)
            {
                var ca = _cLay.Canyon;

                float route = FinalAscentShoreFlat.CanyonD(ca, _cCam.x, _cCam.z);
                // Fades as the camera's route distance goes past 30 units.
                float beside = 1f - FinalAscentExitLip.Smooth((route - 30f) / 10f);
                // Fades once the depth magnitude passes 4 units, so the hiss is heard only near
                // the surface; the peak target is 0.20.
                float surface = 1f - FinalAscentExitLip.Smooth((Mathf.Abs(_cDepth) - 4f) / 2f);
                want = 0.20f * beside * surface;

                // Echo grows with depth below the lip, measured against 60% of the lip-to-bottom
                // height, and with `Under`.
                echo = NadirBedLoud * Under * FinalAscentExitLip.Smooth((ca.LipY - _cCam.y) / (0.6f * (ca.LipY - ca.FloorBottom)));

                WreckCreaks(ca);
            }

            // The bed is updated on every call, even with sound off, so it is driven to zero or to
            // the deluge's value.
            NadirBed(CanyonBedMode == 0 ? Mathf.Max(echo, DelugeBed()) : 0f);

            // A zero target when sound is off lets CanyonLoop fade the hiss out rather than cut
            // it.
            CanyonLoop(ref _cHiss, HissClips, HissPitch, sound ? want : 0f, "FA_CanyonHiss");

            // Filters are added once; the high-pass is fixed and the low-pass follows `Under`,
            // from 7000 Hz dry to Muffled fully under.
            if (_cHiss != null && _cHissDull == null)
            {
                var go = _cHiss.gameObject;
                var low = go.AddComponent<AudioLowPassFilter>();
                var high = go.AddComponent<AudioHighPassFilter>();
                high.cutoffFrequency = HissHighPass;
                _cHissDull = low;
            }

            if (_cHissDull != null)
            {
                _cHissDull.cutoffFrequency = Mathf.Lerp(7000f, Muffled, Under);
            }
        }

        /// <summary>
        /// Makes the source lazily only when a positive volume is wanted and a clip loads; it
        /// loops, non-spatial, starting silent.
        /// </summary>
        private void CanyonLoop(ref AudioSource source, string[] clips, float[] pitches, float want, string name)
        {
            if (source == null)
            {
                if (want <= 0f)
                {
                    return;
                }

                int pick = CanyonClip(clips, out AudioClip clip);
                if (clip == null)
                {
                    return; // CanyonClip's failure note is where the name surfaces once
                }

                var go = new GameObject(name);
                go.transform.SetParent(transform, false);
                source = go.AddComponent<AudioSource>();
                source.clip = clip;
                source.loop = true;
                source.spatialBlend = 0f;
                source.playOnAwake = false;
                source.volume = 0f;
                // Pitch uses the same index as the chosen clip, so `pitches` must be at least as
                // long as `clips`.
                source.pitch = pitches[pick];
                source.outputAudioMixerGroup = FinalAscentLarder.Bus();
                Plugin.Log.LogInfo($"[FinalAscent] Canyon sound: {name} plays '{clip.name}'.");
            }

            // Moves 0.5 volume per second, so 0 to 0.2 takes 0.4 s; it plays while above zero and
            // stops at zero.
            source.volume = Mathf.MoveTowards(source.volume, want, 0.5f * Time.deltaTime);
            if (source.volume > 0f && !source.isPlaying)
            {
                source.Play();
            }
            else if (source.volume <= 0f && source.isPlaying)
            {
                source.Stop();
            }
        }

        /// <summary>
        /// Returns the index of the first clip that loads; if none do, warns once per first name
        /// (HashSet.Add is false on repeats) and returns -1. `clips` must not be empty.
        /// </summary>
        private int CanyonClip(string[] clips, out AudioClip clip)
        {
            for (int i = 0; i < clips.Length; i++)
            {
                clip = FinalAscentLarder.Sound(clips[i]);
                if (clip != null)
                {
                    return i;
                }
            }

            clip = null;
            if (_cMissing.Add(clips[0]))
            {
                Plugin.Log.LogWarning($"[FinalAscent] Canyon sound: none of {string.Join(", ", clips)} is loaded - left out.");
            }

            return -1;
        }
    }
}
