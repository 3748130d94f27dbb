/*
 * Runs an underwater canyon alongside the flood. It builds lathed mesh pieces into a BuoyShape.
 * Each frame it records whether a canyon is drawn at the current place, where its origin is and
 * where the camera sits relative to it. Shader globals, material uniforms, bubble and mote
 * colours, schools and sound then read those cached _c and _deep fields, so their values come from
 * the latest CanyonLook pass. Separate passes handle play (cold, springs, anglers), oxygen (giant
 * bubbles, leaks and bladder lists shared through Photon player properties) and physics, where a
 * throttled scan picks rigidbodies that fixed updates then slow and cap. Each area has a Reset
 * method that clears its state.
 */
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace TrueFinalAscent
{
    using Player = Photon.Realtime.Player;
    internal sealed partial class FinalAscentFlood : MonoBehaviour
    {
        /// <summary>
        /// Adds a thin straight tube, radius 0.03 and 2 units long, running along +z from a point
        /// BuoyAxis high, shaded with texture column 3. Six sides are enough at this radius. Each
        /// profile entry carries a purely radial normal (0, 1).
        /// </summary>
        private static void Rope(BuoyShape shape)
        {
            Lathe(shape, new Vector3(0f, BuoyAxis, 0f), Vector3.forward, Vector3.right,
                new[] { new Vector4(0f, 0.03f, 0f, 1f), new Vector4(2f, 0.03f, 0f, 1f) }, 3, 6);
        }

        /// <summary>
        /// Builds a lathe profile along half an ellipse with semi-axes a (along the lathe axis) and
        /// b (radius). from and to are fractions of PI, and steps must be positive because it is a
        /// divisor. Example: from 0, to 1, steps 2 gives points (-a,0), (0,b), (a,0).
        /// </summary>
        private static Vector4[] Spheroid(float a, float b, float from, float to, int steps)
        {
            Vector4[] profile = new Vector4[steps + 1];
            for (int step = 0; step <= steps; step++)
            {
                float angle = Mathf.PI * Mathf.Lerp(from, to, (float)step / steps);
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                // The normal is the ellipse gradient (x/a², y/b²) at the point, rescaled. It is
                // exact for the ellipse even when a differs from b, where the radial direction
                // would be wrong.
                Vector2 normal = new Vector2(-cos / a, sin / b).normalized;
                profile[step] = new Vector4(-a * cos, b * sin, normal.x, normal.y);
            }
            return profile;
        }

        /// <summary>
        /// Spins a profile around an axis and appends the result to shape. Each Vector4 in the
        /// profile is (distance along axis, radius, normal along axis, normal outward). Each entry
        /// becomes a ring of `sides` vertices, and neighbouring rings are stitched into quads.
        /// Indices are offset by the shape's existing vertex count, so several lathes can share one
        /// BuoyShape.
        /// </summary>
        private static void Lathe(BuoyShape shape, Vector3 origin, Vector3 axis, Vector3 side, Vector4[] profile, int cell, int sides)
        {
            Vector3 up = Vector3.Cross(axis, side);
            // All vertices get one UV at the middle of column `cell` of a 4-column strip. For
            // example, cell 3 gives u = 0.875. The piece therefore takes a flat colour from that
            // column.
            Vector2 uv = new Vector2((cell + 0.5f) / 4f, 0.5f);
            int first = shape.Verts.Count;
            bool flip;
            foreach (Vector4 ring in profile)
            {
                for (int k = 0; k < sides; k++)
                {
                    float angle = 2f * Mathf.PI * k / sides;
                    Vector3 dir = side * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                    shape.Verts.Add(origin + axis * ring.x + dir * ring.y);
                    shape.Normals.Add((axis * ring.z + dir * ring.w).normalized);
                    shape.Uvs.Add(uv);
                }
            }
            // The winding is chosen from the geometry rather than fixed, because profiles can run
            // in either direction along the axis. The check uses the first pair of rings that both
            // have radius. Zero-radius rings are poles, where all vertices coincide and the cross
            // product would be zero. If no such pair exists, the default winding stays.
            flip = false;
            for (int row = 0; row + 1 < profile.Length; row++)
            {
                if (profile[row].y > 0.0001f && profile[row + 1].y > 0.0001f)
                {
                    int v0 = first + row * sides;
                    int v1 = v0 + 1;
                    int v2 = v0 + sides;
                    // A triangle whose face normal points against the summed vertex normals would
                    // show its back to the outside, so the winding is flipped.
                    flip = Vector3.Dot(
                        Vector3.Cross(shape.Verts[v1] - shape.Verts[v0], shape.Verts[v2] - shape.Verts[v0]),
                        shape.Normals[v0] + shape.Normals[v1] + shape.Normals[v2]) < 0f;
                    break;
                }
            }
            for (int row = 0; row + 1 < profile.Length; row++)
            {
                for (int k = 0; k < sides; k++)
                {
                    int a = first + row * sides + k;
                    // The modulo closes each ring: the last side joins back to vertex 0 of the
                    // same ring.
                    int b = first + row * sides + (k + 1) % sides;
                    int c = a + sides;
                    int d = b + sides;
                    if (flip)
                    {
                        shape.Tris.AddRange(new[] { a, c, b, b, c, d });
                    }
                    else
                    {
                        shape.Tris.AddRange(new[] { a, b, c, b, d, c });
                    }
                }
            }
        }

        /// <summary>
        /// Per-frame view pass. The canyon counts as shown only with a live camera and a canyon
        /// drawn at _drawPlace. Only changes of state are logged. The results are cached into _c
        /// fields for this class and into the static _deep fields read by DeepLight. Off is logged
        /// without touching lay, which is null then.
        /// </summary>
        private void CanyonLook()
        {
            FinalAscentShoreFlat.Layout lay = null;
            Vector3 origin = Vector3.zero;
            Camera cam = Eye();
            bool on = cam != null && CanyonDrawn(out lay, out origin);
            if (on != _cOn)
            {
                Plugin.Log.LogInfo(on
                    ? string.Format("{0} Canyon look: on at chain place {1} (width {2:0.#} u, flow {3}).", Tag, _drawPlace, lay.Canyon.Width, lay.Canyon.FlowDir > 0 ? "+x" : "-x")
                    : "[FinalAscent] Canyon look: off.");
            }
            _cOn = on;
            _cLay = lay;
            _cOrigin = origin;
            _deepOn = on;
            _deepOrigin = origin;
            _deepCanyon = on ? lay.Canyon : null;
            bool dim = false;
            if (on)
            {
                Vector3 camPos = cam.transform.position;
                // _cCam is the camera in canyon-local coordinates, and _cDepth is how far it sits
                // under the water surface (positive below).
                _cCam = camPos - origin;
                _cDepth = SurfaceAt(camPos) - camPos.y;
                _cRay = FinalAscentShoreFlat.CanyonRayDepth(lay.Canyon, _cCam, _cDepth);
                float dist = FinalAscentShoreFlat.CanyonD(lay.Canyon, _cCam.x, _cCam.z);
                // Closeness ramps smoothly from 1 on the canyon to 0 at 20 units away. For
                // example, at distance 10, InverseLerp gives 0.5, SmoothStep keeps 0.5, and _cNear
                // is 0.5.
                _cNear = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 20f, dist));
                dim = dist < 60f;
                _cBubbleNear = dist < 100f;
            }
            else
            {
                // 6 is the same ray depth CanyonWaterLook falls back to when canyon water is off.
                _cRay = 6f;
                _cBubbleNear = false;
                _cNear = 0f;
            }
            // CanyonMurk and the helpers after it read the fields set above, so they must come
            // after the caching.
            CanyonMurk();
            Shader.SetGlobalFloat(BubbleDimId, dim ? 1f : 0f);
            CanyonBubbleLight(false);
            AirSchools(cam);
            CanyonSound(cam);
        }

        private void CanyonPlay()
        {
            // The quiet pass runs only when there are vents or anglers to stop, so an idle frame
            // away from the canyon does nothing.
            if (!CanyonPlayPlace())
            {
                if (_cpVents.Count > 0 || _anglers.Count > 0)
                {
                    CanyonPlayQuiet();
                }
                return;
            }
            Character me = Character.localCharacter;
            CanyonCold(me);
            CanyonSprings();
            Anglers(_cpLay, _cpOrigin);
            CanyonJoins();
        }

        /// <summary>
        /// Oxygen pass: giant bubbles, leaks, bladder visibility and the sound for them. With no
        /// canyon drawn, only the giant bubbles are switched off.
        /// </summary>
        private void CanyonOxy()
        {
            FinalAscentShoreFlat.Layout lay;
            Vector3 origin;
            if (!CanyonDrawn(out lay, out origin))
            {
                GiantBubblesOff();
                return;
            }
            // On a change of canyon place, the bubble slots are reloaded and the per-bubble timing
            // tables are cleared, so entries keyed to the old canyon's slots do not carry over.
            if (_drawPlace != _oxyPlace)
            {
                _oxyPlace = _drawPlace;
                _oxyCracks = new List<FinalAscentShoreFlat.CanyonSlot>(FinalAscentShoreFlat.CanyonSlotsOf(lay, FinalAscentShoreFlat.CanyonSlotKind.Bubble));
                _bubbleRelease.Clear();
                _bubbleAge.Clear();
                _bubbleFizzed.Clear();
            }
            Camera cam = Eye();
            // With no camera, the canyon origin stands in as the viewing point.
            Vector3 camPos = cam != null ? cam.transform.position : origin;
            // The bladder list is refreshed (throttled) before BladderLook uses the hidden set.
            // Own bladders are sent last, after this pass has changed them.
            BladderRead(false);
            BladderLook(_drawPlace, lay, camPos);
            GiantBubbles(lay, origin, camPos);
            Leaks(lay, origin, camPos);
            OxyVoicesTick();
            BladderSend();
        }

        private void ResetCanyonLook()
        {
            // Passing true makes CanyonBubbleLight rewrite every bubble at full light, undoing any
            // canyon dimming before the flags are cleared.
            CanyonBubbleLight(true);
            _cOn = false;
            _cLay = null;
            // Clearing _tintFor forces CanyonBand to rebuild and log the band for the next canyon.
            _tintFor = null;
            _deepOn = false;
            _deepCanyon = null;
            _cRay = 6f;
            _cFogShade = 1f;
            _cNear = 0f;
            Shader.SetGlobalVector(MurkDepthId, Vector4.zero);
            Shader.SetGlobalFloat(BubbleDimId, 0f);
            ResetAirSchools(true);
            ResetCanyonSound();
        }

        private void ResetCanyonPlay()
        {
            CanyonPlayQuiet();
            ResetAnglers(true);
            CanyonRelease();
            AnglerFled.Clear();
            _anglerGone.Clear();
            // Sends the angler state after the lists have been emptied.
            AnglerSend();
            _cpPlace = int.MinValue;
            _cpHas = false;
            _cpLay = null;
        }

        private void ResetCanyonOxy()
        {
            if (_giantBubbles != null)
            {
                Object.Destroy(_giantBubbles.gameObject);
                _giantBubbles = null;
            }
            if (_oxyVoices != null)
            {
                foreach (AudioSource voice in _oxyVoices)
                {
                    if (voice != null)
                    {
                        Object.Destroy(voice.gameObject);
                    }
                }
                _oxyVoices = null;
            }
            // -1 differs from _drawPlace unless _drawPlace itself is -1, so the next CanyonOxy
            // reloads the bubble slots.
            _oxyPlace = -1;
            _oxyCracks.Clear();
            _bubbleRelease.Clear();
            _bubbleAge.Clear();
            _bubbleFizzed.Clear();
            _canyonBursts.Clear();
            _testBubbleAt = -1f;
            _testBubbleWant = false;
            BladderHidden.Clear();
            // A network update goes out only if there were own bladders to withdraw.
            if (BladderOwn.Count > 0)
            {
                BladderOwn.Clear();
                BladderSend();
            }
        }

        /// <summary>
        /// Physics pass for bodies in canyon water. A rescan of all bodies runs at most every 0.5 s
        /// and is timed under the CanyonScan frame part. Every fixed step then adjusts the bodies
        /// already listed, together with their saved place (layout and origin) in the parallel
        /// _cpSinkWhere list.
        /// </summary>
        private void CanyonFixed()
        {
            float dt;
            if (Time.time >= _cpSinkAt)
            {
                _cpSinkAt = Time.time + 0.5f;
                long start = FinalAscentLagoonFrames.Begin();
                CanyonSinkScanAll();
                FinalAscentLagoonFrames.End(FinalAscentLagoonFrames.Part.CanyonScan, start);
            }
            if (_cpSinking.Count == 0)
            {
                return;
            }
            dt = Time.fixedDeltaTime;
            // Walks backwards so that dropping entry k does not shift entries still to be visited.
            for (int k = _cpSinking.Count - 1; k >= 0; k--)
            {
                Rigidbody body = _cpSinking[k];
                CanyonSinkPlace where = _cpSinkWhere[k];
                FinalAscentShoreFlat.Canyon canyon = where.Lay != null ? where.Lay.Canyon : null;
                if (body == null || canyon == null)
                {
                    CanyonRestore(body);
                    CanyonSinkDrop(k, body);
                    continue;
                }
                Vector3 center = body.worldCenterOfMass;
                float height = center.y - where.Origin.y;
                bool bone = _cpBones.Contains(body);
                // A body leaves the list once it turns kinematic, rises more than 2 units above
                // the canyon lip, or moves more than 4 units outside the canyon outline.
                if (body.isKinematic || height > canyon.LipY + 2f
                    || !FinalAscentShoreFlat.InCanyon(where.Lay, center.x - where.Origin.x, center.z - where.Origin.z, 4f))
                {
                    CanyonRestore(body);
                    CanyonSinkDrop(k, body);
                    continue;
                }
                Vector3 velocity = body.linearVelocity;
                // A body that is asleep, nearly still, or out of water is restored but stays
                // listed, so it is handled again once it moves or gets wet.
                if (body.IsSleeping()
                    || (velocity.sqrMagnitude < FoamFrozen && body.angularVelocity.sqrMagnitude < FoamFrozen)
                    || !Wet(center))
                {
                    CanyonRestore(body);
                    continue;
                }
                // The body's own collision mode is saved only once, so a later step cannot save
                // ContinuousDynamic as the original.
                if (!_cpModes.ContainsKey(body))
                {
                    _cpModes[body] = body.collisionDetectionMode;
                    body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                }
                if (bone)
                {
                    // Bones keep normal gravity but their fall speed is eased toward 3 u/s at up
                    // to 40 u/s² of change. For example, with dt 0.02, a fall of 5 u/s becomes 4.2
                    // u/s after one step.
                    if (velocity.y < -3f)
                    {
                        velocity.y = Mathf.MoveTowards(velocity.y, -3f, 40f * dt);
                        body.linearVelocity = velocity;
                    }
                }
                else if (!_things.Contains(body))
                {
                    // Other bodies, except those in _things, cancel ColdPace of gravity, lose 2.5
                    // per second of linear and angular speed, and fall no faster than 1.5 u/s. For
                    // example, with dt 0.02, damp is 0.95.
                    if (body.useGravity)
                    {
                        body.AddForce(-Physics.gravity * ColdPace, ForceMode.Acceleration);
                    }
                    float damp = Mathf.Clamp01(1f - 2.5f * dt);
                    velocity *= damp;
                    if (velocity.y < -1.5f)
                    {
                        velocity.y = -1.5f;
                    }
                    body.linearVelocity = velocity;
                    body.angularVelocity *= damp;
                }
            }
        }

        /// <summary>
        /// Each of these hooks leaves the caller's value untouched unless a canyon play place is
        /// active, the character exists and TideOnly holds. Positions are taken relative to the
        /// canyon origin. Here effort is scaled by the edge factor.
        /// </summary>
        private void CanyonEffort(Character me, ref float effort)
        {
            if (!_cpHas || me == null || _cpLay == null || !TideOnly)
            {
                return;
            }
            Vector3 local = me.Center - _cpOrigin;
            effort = effort * FinalAscentShoreFlat.CanyonEdgeFactor(_cpLay, local.x, local.y, local.z);
        }

        private void CanyonPull(Character me, ref float pull)
        {
            if (!_cpHas || me == null || _cpLay == null || !TideOnly)
            {
                return;
            }
            Vector3 local = me.Center - _cpOrigin;
            // Unlike effort, pull is replaced rather than scaled: 0.55 of the canyon's pull at the
            // character.
            pull = 0.55f * FinalAscentShoreFlat.CanyonPullAt(_cpLay, local.x, local.y, local.z);
        }

        private void CanyonInside(Character me, ref bool inside)
        {
            if (!_cpHas || me == null || _cpLay == null || !TideOnly)
            {
                return;
            }
            Vector3 local = me.Center - _cpOrigin;
            inside = FinalAscentShoreFlat.InCanyon(_cpLay, local.x, local.z, 0f);
        }

        /// <summary>
        /// Gives 0 whenever CanyonPull's guards leave pull untouched.
        /// </summary>
        private float PullOn(Character me)
        {
            float pull = 0f;
            CanyonPull(me, ref pull);
            return pull;
        }

        private void CanyonAir(Character me, bool under)
        {
            // Each burst is xyz = position and w = time of bursting. Only bursts at most 0.5 s old
            // count, and at most one grant is made per call.
            if (_canyonBursts.Count > 0)
            {
                float now = Time.time;
                foreach (Vector4 burst in _canyonBursts)
                {
                    if (now - burst.w <= 0.5f && FinalAscentShoreFlat.BubbleReaches(me.Head, (Vector3)burst))
                    {
                        float before = _air;
                        _air = FinalAscentShoreFlat.BubbleGrant(_air, AirMax);
                        Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                            "{0} Canyon air: a giant bubble burst at the own head ({1:0.0} u off) - air {2:0.0} -> {3:0.0} s.",
                            Tag, Vector3.Distance(me.Head, (Vector3)burst), before, _air));
                        break;
                    }
                }
                // The list is emptied every call, so each burst gets one chance to reach the head.
                _canyonBursts.Clear();
            }
            BladderGrab(me);
        }

        /// <summary>
        /// Tells whether a point lies in canyon water outside the tide box. Cheap checks run first:
        /// the point must be inside the box's z range and between 155 and 196 units from the box's
        /// x centre. For example, with X 0..100 and at.x 220, the offset is 170 and the point
        /// passes. Only then is the canyon looked up.
        /// </summary>
        private static bool CanyonWetBeyond(TideBox box, Vector3 at)
        {
            if (at.z < box.Z.x || at.z > box.Z.y)
            {
                return false;
            }
            float off = Mathf.Abs(at.x - 0.5f * (box.X.x + box.X.y));
            FinalAscentShoreFlat.Layout lay;
            Vector3 origin;
            if (off <= 155f || off > 196f || !FinalAscentShoreFlat.CanyonAt(box.Place, out lay, out origin))
            {
                return false;
            }
            return FinalAscentShoreFlat.CanyonWaterBeyond(lay, at.x - origin.x, at.z - origin.z);
        }

        private bool CanyonDrawn(out FinalAscentShoreFlat.Layout lay, out Vector3 origin)
        {
            return FinalAscentShoreFlat.CanyonAt(_drawPlace, out lay, out origin);
        }

        private bool CanyonLocal(Vector3 world, out FinalAscentShoreFlat.Layout lay, out Vector3 local)
        {
            local = Vector3.zero;
            Vector3 origin;
            if (!CanyonDrawn(out lay, out origin))
            {
                return false;
            }
            local = world - origin;
            return true;
        }

        /// <summary>
        /// Weight of canyon darkening: closeness times tide depth while the canyon is shown, but
        /// never below the deluge look.
        /// </summary>
        private float CanyonShare
        {
            get { return Mathf.Max(_cOn ? _cNear * _tideDepth : 0f, _delugeLook); }
        }

        /// <summary>
        /// Writes canyon uniforms into a water material. A material without the DeepDark property
        /// gets nothing and logs one warning, only while the canyon is shown. When `sheet` is true,
        /// rays and brightness are set and the method returns before the abyss, band and flow
        /// uniforms.
        /// </summary>
        private void CanyonWaterLook(Material look, float surface, bool sheet)
        {
            if (!look.HasProperty(DeepDarkId))
            {
                if (_cOn && !_canyonOldBundle)
                {
                    _canyonOldBundle = true;
                    Plugin.Log.LogWarning("[FinalAscent] Canyon look: the flood bundle has no canyon uniforms (old bundle) - the canyon water looks like the flats.");
                }
                return;
            }
            FinalAscentShoreFlat.CanyonWater water = CanyonWaterNow(surface);
            if (look.HasProperty(FogShadeId))
            {
                look.SetFloat(FogShadeId, _cFogShade);
            }
            look.SetFloat(DarkFromId, water.DarkFrom);
            look.SetFloat(DarkAtId, water.DarkAt);
            look.SetFloat(DarkById, water.DarkBy);
            look.SetVector(DeepDarkId, water.DeepDark);
            look.SetFloat(CamDepthMaxId, water.CamDepthMax);
            Color hue = FinalAscentShoreFlat.CanyonIndigo;
            hue.a = water.HueWeight;
            look.SetColor(CanyonHueId, hue);
            look.SetFloat(CanyonHueFromId, water.HueFrom);
            look.SetFloat(CanyonHueSpanId, water.HueSpan);
            if (sheet)
            {
                look.SetFloat(RayDepthId, water.On ? _cRay : 6f);
                look.SetFloat(RayFadeId, 1f);
                Brightness(look, water);
                return;
            }
            Color abyss = FinalAscentShoreFlat.CanyonAbyss;
            abyss.a = water.Abyss;
            look.SetColor(AbyssColorId, abyss);
            look.SetVector(AbyssGapId, new Vector4(CanyonSpringBurst, 45f, 0f, 0f));
            FinalAscentShoreFlat.Canyon canyon = water.On && _cOn ? _cLay.Canyon : null;
            // With tint mode other than 1 and a material that supports it, the band comes from the
            // cached tint band shifted into world space, with its lead-in.
            if (canyon != null && CanyonTintMode != 1 && look.HasProperty(CanyonTintId))
            {
                FinalAscentShoreFlat.CanyonTintBand band = CanyonBand(canyon);
                look.SetVector(CanyonBandId, new Vector4(_cOrigin.z + band.Z0, _cOrigin.z + band.Z1, band.XHalf, _cOrigin.x + band.XMid));
                look.SetVector(CanyonTintId, new Vector4(band.Lead, 0.3f, 10f, -15f));
            }
            else
            {
                // Otherwise a coarse box reaching 12 units past the canyon's ends is used, or the
                // deluge band when no canyon is shown. A zero lead-in is written in that case.
                look.SetVector(CanyonBandId, canyon != null
                    ? new Vector4(_cOrigin.z + canyon.Zn - 12f, _cOrigin.z + canyon.Zf + 12f, canyon.XEnd + 12f, _cOrigin.x)
                    : DelugeBand());
                if (look.HasProperty(CanyonTintId))
                {
                    look.SetVector(CanyonTintId, new Vector4(0f, 0.3f, 10f, -15f));
                }
            }
            // Flow direction defaults to +1 when no canyon is shown.
            look.SetVector(CanyonFlowId, new Vector4(0.9f, canyon != null ? canyon.FlowDir : 1f, water.Streaks, 0f));
        }

        /// <summary>
        /// Picks the water values for a given surface height. The canyon's own values apply when
        /// the canyon is shown and dark mode is not 1. Deluge values apply when the canyon is off
        /// and deluge look is above 0. Plain values apply otherwise. Dark mode 1 keeps the canyon's
        /// values but without deep darkening and with GapFar as the camera depth limit.
        /// </summary>
        private FinalAscentShoreFlat.CanyonWater CanyonWaterNow(float surface)
        {
            FinalAscentShoreFlat.CanyonWater water = _cOn && CanyonDarkMode != 1
                ? FinalAscentShoreFlat.CanyonWaterOf(_cLay.Canyon, surface - _cOrigin.y, CanyonFogOld)
                : FinalAscentShoreFlat.CanyonWaterPlain();
            if (!_cOn && _delugeLook > 0f && CanyonDarkMode != 1)
            {
                water = DelugeWater();
            }
            float depthShare;
            if (_cOn && CanyonDarkMode == 1)
            {
                FinalAscentShoreFlat.CanyonWater flat = FinalAscentShoreFlat.CanyonWaterOf(_cLay.Canyon, surface - _cOrigin.y, CanyonFogOld);
                flat.DeepDark = Vector4.zero;
                flat.CamDepthMax = GapFar;
                water = flat;
            }
            depthShare = DepthLookOld ? 0f : _tideDepth;
            // The dark range eases from the shallow 5..50 toward the canyon values by tide depth.
            // For example, tide depth 0.5 and DarkFrom 20 give 12.5. With DepthLookOld, the share
            // is 0 and 5..50 holds.
            water.DarkFrom = Mathf.Lerp(5f, water.DarkFrom, depthShare);
            water.DarkAt = Mathf.Lerp(50f, water.DarkAt, depthShare);
            water.DarkBy = Mathf.Lerp(0.1f, water.DarkBy, CanyonShare);
            water.DeepDark.z *= _tideDepth;
            water.CamDepthMax = Mathf.Lerp(Mathf.Min(water.CamDepthMax, 40f), water.CamDepthMax, CanyonShare);
            // Dark mode 2 and tint mode 2 zero their effects after the blending, so the blending
            // cannot bring them back.
            if (CanyonDarkMode == 2)
            {
                water.DarkBy = 0f;
                water.DeepDark = Vector4.zero;
            }
            if (CanyonTintMode == 2)
            {
                water.Abyss = 0f;
            }
            return water;
        }

        /// <summary>
        /// Caches the tint band by canyon identity. The band is rebuilt, and logged, only when a
        /// different canyon object arrives.
        /// </summary>
        private FinalAscentShoreFlat.CanyonTintBand CanyonBand(FinalAscentShoreFlat.Canyon canyon)
        {
            if (!ReferenceEquals(_tintFor, canyon))
            {
                _tintFor = canyon;
                _tintBand = FinalAscentShoreFlat.CanyonTintBandOf(canyon);
                Plugin.Log.LogInfo(string.Format("{0} Canyon look: tint and murk band x {1:0.#}..{2:0.#}, lips z {3:0.#}/{4:0.#}, lead-in {5:0.#} u.",
                    Tag, _tintBand.XMid - _tintBand.XHalf, _tintBand.XMid + _tintBand.XHalf, _tintBand.Z0, _tintBand.Z1, _tintBand.Lead));
            }
            return _tintBand;
        }

        /// <summary>
        /// Sets the murk shader globals and this frame's fog shade. Murk runs only while the canyon
        /// is shown, the old fog is off and dark mode is 0. Otherwise MurkDepth is zeroed and the
        /// shade stays 1.
        /// </summary>
        private void CanyonMurk()
        {
            _cFogShade = 1f;
            if (!_cOn || CanyonFogOld || CanyonDarkMode != 0)
            {
                Shader.SetGlobalVector(MurkDepthId, Vector4.zero);
                return;
            }
            FinalAscentShoreFlat.Canyon canyon = _cLay.Canyon;
            FinalAscentShoreFlat.CanyonTintBand band = CanyonBand(canyon);
            float floorDepth = 0.5f - canyon.FloorBottom;
            Shader.SetGlobalVector(MurkBandId, new Vector4(_cOrigin.z + band.Z0, _cOrigin.z + band.Z1, band.XHalf, _cOrigin.x + band.XMid));
            Shader.SetGlobalVector(MurkDepthId, new Vector4(_cOrigin.y + 0.5f - 33f, _cOrigin.y + canyon.FloorBottom, 0f, FinalAscentShoreFlat.CanyonMurkFloorExtra * _tideDepth));
            Shader.SetGlobalVector(MurkShapeId, new Vector4(6f, 1f, 0f, 12f));
            float plan = FinalAscentShoreFlat.CanyonMurkPlan(FinalAscentShoreFlat.CanyonTintPlan(band, _cCam.x, _cCam.z));
            // The fog shade moves from 1 toward the depth-based shade by the camera's share of the
            // murk band, scaled by tide depth.
            _cFogShade = Mathf.Lerp(1f, FinalAscentShoreFlat.CanyonFogShade(0.5f - _cCam.y, floorDepth), plan * _tideDepth);
        }

        internal static string CanyonFogName
        {
            get { return CanyonFogOld ? "OLD (R16)" : "MURK"; }
        }

        internal static void ToggleCanyonFog()
        {
            CanyonFogOld = !CanyonFogOld;
            Plugin.Log.LogInfo("[FinalAscent] Test menu: canyon fog " + CanyonFogName + ".");
        }

        /// <summary>
        /// Light factor for any world point, for per-particle use. Points farther than 206 units
        /// across, or more than 44 units beyond the canyon lips along z, get 1. Inside, the depth
        /// light is blended in by tide depth, in full when there is no instance.
        /// </summary>
        internal static float DeepLight(Vector3 world)
        {
            if (!_deepOn || _deepCanyon == null)
            {
                return 1f;
            }
            Vector3 local = world - _deepOrigin;
            if (Mathf.Abs(local.x) > 206f || local.z < _deepCanyon.Zn - 34f - 10f || local.z > _deepCanyon.Zf + 34f + 10f)
            {
                return 1f;
            }
            return Mathf.Lerp(1f, FinalAscentShoreFlat.CanyonLight(local.y), _instance != null ? _instance._tideDepth : 1f);
        }

        /// <summary>
        /// Dims bubble particles by canyon depth. It rebuilds each colour from its hue and the base
        /// brightness instead of multiplying the current colour, so repeated passes do not
        /// compound. With restore true, every particle returns to base brightness.
        /// </summary>
        private void CanyonBubbleLight(bool restore = false)
        {
            if (_bubbles == null)
            {
                return;
            }
            // The system's start colour is captured once, before any tinting, and is the
            // brightness reference from then on.
            if (!_bubbleBaseSet)
            {
                _bubbleBase = _bubbles.main.startColor.color;
                _bubbleBaseSet = true;
            }
            bool tint = _deepOn && _cBubbleNear && !restore;
            // Nothing is tinted, so there is nothing to undo.
            if (!tint && !_bubblesTinted)
            {
                return;
            }
            // Once tinted, particles are updated only on even frames, halving the per-particle
            // work.
            if (tint && _bubblesTinted && (Time.frameCount & 1) == 1)
            {
                return;
            }
            int count = _bubbles.particleCount;
            if (count == 0)
            {
                _bubblesTinted = tint;
                return;
            }
            if (_bubbleBuf == null || _bubbleBuf.Length < count)
            {
                // Grows the buffer to at least maxParticles so it does not regrow as the count
                // rises.
                _bubbleBuf = new ParticleSystem.Particle[Mathf.Max(count, _bubbles.main.maxParticles)];
            }
            count = _bubbles.GetParticles(_bubbleBuf, count);
            float baseBright = Mathf.Max(0.001f, Mathf.Max(_bubbleBase.r, Mathf.Max(_bubbleBase.g, _bubbleBase.b)));
            for (int k = 0; k < count; k++)
            {
                float light = tint ? DeepLight(_bubbleBuf[k].position) : 1f;
                Color color = _bubbleBuf[k].startColor;
                float bright = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
                // Each colour is normalised so its brightest channel is 1, and black particles
                // take the base hue. Example: base (0.6,0.8,1) and particle (0.3,0.4,0.5) give hue
                // (0.6,0.8,1). With light 0.4, the result is (0.24,0.32,0.4), keeping alpha.
                Color hue = bright > 0.001f
                    ? new Color(color.r / bright, color.g / bright, color.b / bright)
                    : new Color(_bubbleBase.r / baseBright, _bubbleBase.g / baseBright, _bubbleBase.b / baseBright);
                float scale = baseBright * light;
                _bubbleBuf[k].startColor = new Color(hue.r * scale, hue.g * scale, hue.b * scale, color.a);
            }
            _bubbles.SetParticles(_bubbleBuf, count);
            _bubblesTinted = tint;
        }

        /// <summary>
        /// Darkens dust motes with depth and drifts them along world x with the canyon flow. Drift
        /// fades once the camera is past 30 units from the canyon or deeper than 20 under the
        /// surface, each over a 15-unit span via Smooth.
        /// </summary>
        private void CanyonMotes(ParticleSystem motes)
        {
            if (motes == null)
            {
                return;
            }
            ParticleSystem.MainModule main = motes.main;
            if (!_moteBaseSet)
            {
                _moteBase = main.startColor.color;
                _moteBaseSet = true;
            }
            float light = _cOn
                ? FinalAscentShoreFlat.CanyonLight(_cCam.y)
                : Mathf.Lerp(1f, FinalAscentShoreFlat.CanyonLookLight(Depth - 10f), _delugeLook);
            main.startColor = new Color(_moteBase.r * light, _moteBase.g * light, _moteBase.b * light, _moteBase.a);
            float drift = 0f;
            ParticleSystem.VelocityOverLifetimeModule velocity;
            if (_cOn)
            {
                float dist = FinalAscentShoreFlat.CanyonD(_cLay.Canyon, _cCam.x, _cCam.z);
                float inside = 1f - FinalAscentExitLip.Smooth((dist - 30f) / 15f);
                float shallow = 1f - FinalAscentExitLip.Smooth((_cDepth - 20f) / 15f);
                drift = _cLay.Canyon.FlowDir * 0.9f * inside * shallow;
            }
            velocity = motes.velocityOverLifetime;
            // The velocity module is switched off when drift is negligible, and `enabled` is
            // written only when it changes.
            if (Mathf.Abs(drift) < FoamFrozen)
            {
                if (velocity.enabled)
                {
                    velocity.enabled = false;
                }
                return;
            }
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(drift);
            velocity.y = new ParticleSystem.MinMaxCurve(0f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f);
        }

        internal static string CanyonDarkName
        {
            get
            {
                if (CanyonDarkMode == 0)
                {
                    return "CANYON";
                }
                return CanyonDarkMode == 1 ? "FLAT VALUES" : "OFF";
            }
        }

        internal static void CycleCanyonDark()
        {
            // Cycles 0 → 1 → 2 → 0.
            CanyonDarkMode = (CanyonDarkMode + 1) % 3;
            Plugin.Log.LogInfo("[FinalAscent] Test menu: canyon darkness " + CanyonDarkName + ".");
        }

        internal static string CanyonTintName
        {
            get
            {
                if (CanyonTintMode == 0)
                {
                    return "SMOOTH";
                }
                return CanyonTintMode == 1 ? "WATER COLUMN" : "OFF";
            }
        }

        internal static void CycleCanyonTint()
        {
            CanyonTintMode = (CanyonTintMode + 1) % 3;
            Plugin.Log.LogInfo("[FinalAscent] Test menu: canyon surface tint " + CanyonTintName + ".");
        }

        /// <summary>
        /// Debug line rebuilt from the same inputs the shaders get. It returns an empty string when
        /// there is no instance or the canyon is not shown.
        /// </summary>
        internal static string CanyonLookReadout()
        {
            FinalAscentFlood flood = _instance;
            if (flood == null || !flood._cOn)
            {
                return "";
            }
            FinalAscentShoreFlat.CanyonWater water = flood.CanyonWaterNow(flood._view);
            float belowFloor = 0.5f - flood._cCam.y;
            float hue = water.HueWeight * FinalAscentExitLip.Smooth((flood._cDepth - water.HueFrom) / Mathf.Max(water.HueSpan, FoamFrozen));
            // Tint is read only when the cached band belongs to the current canyon and tint mode
            // is 0.
            float tint = ReferenceEquals(flood._tintFor, flood._cLay.Canyon) && CanyonTintMode == 0
                ? water.Abyss * FinalAscentShoreFlat.CanyonTintAt(flood._tintBand, flood._cCam.x, flood._cCam.z)
                : 0f;
            float murk = water.Murk && CanyonDarkMode == 0
                ? FinalAscentShoreFlat.CanyonMurkPlan(FinalAscentShoreFlat.CanyonTintPlan(flood.CanyonBand(flood._cLay.Canyon), flood._cCam.x, flood._cCam.z))
                : 0f;
            float halfSight = FinalAscentShoreFlat.CanyonHalfSight(belowFloor, 0.5f - flood._cLay.Canyon.FloorBottom, murk);
            return string.Format(CultureInfo.InvariantCulture,
                "BELOW FLOOR {0:0.0} U  LIGHT {1:0.00}  DEEPBY {2:0.000}  RAYS {3:0.0}  HUE {4:0.00}  TINT {5:0.00}  HALF SIGHT {6:0.0} U  FOG {7:0.00}",
                belowFloor, FinalAscentShoreFlat.CanyonLight(flood._cCam.y), water.DeepDark.z, flood._cRay, hue, tint, halfSight, flood._cFogShade);
        }

        internal static void ToolCanyonSchools()
        {
            if (_instance != null)
            {
                _instance.ResetAirSchools(false);
                Plugin.Log.LogInfo("[FinalAscent] Test menu: canyon air schools rebuilt.");
            }
        }

        internal static bool CanyonLookOn
        {
            get { return _instance != null && _instance._cOn; }
        }

        /// <summary>
        /// Rebuilds the set of hidden bladder ids at most every 0.5 s, unless `now` forces it.
        /// BladderOwn is a flat list of (id, bucket) pairs.
        /// </summary>
        private void BladderRead(bool now)
        {
            if (!now && Time.time < _bladderReadAt)
            {
                return;
            }
            _bladderReadAt = Time.time + 0.5f;
            int bucket = FinalAscentShoreFlat.BladderBucketOf(FinalAscentWeatherCycle.Raw());
            // Own pairs at least 2 buckets older than the current one are dropped. For example, in
            // bucket 10, a pair from bucket 8 goes and one from 9 stays. Stepping back by pairs
            // keeps RemoveRange from disturbing pairs still to be visited.
            for (int k = BladderOwn.Count - 2; k >= 0; k -= 2)
            {
                if (bucket >= BladderOwn[k + 1] + 2)
                {
                    BladderOwn.RemoveRange(k, 2);
                }
            }
            BladderHidden.Clear();
            BladderAdd(BladderOwn, bucket);
            if (PhotonNetwork.InRoom)
            {
                // Other players publish the same pair layout as an int[] custom property, and
                // values of any other type are skipped.
                foreach (Player player in PhotonNetwork.PlayerListOthers)
                {
                    object value;
                    if (player != null && player.CustomProperties != null && player.CustomProperties.TryGetValue(BladderProp, out value))
                    {
                        int[] pairs = value as int[];
                        if (pairs != null)
                        {
                            BladderAdd(pairs, bucket);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads (id, bucket) pairs and hides an id when its bucket is above _bladderIgnoreUpTo and
        /// BladderGone holds for the current bucket. A trailing odd entry is ignored.
        /// </summary>
        private static void BladderAdd(IList<int> pairs, int bucket)
        {
            for (int k = 0; k + 1 < pairs.Count; k += 2)
            {
                if (pairs[k + 1] > _bladderIgnoreUpTo && FinalAscentShoreFlat.BladderGone(pairs[k + 1], bucket))
                {
                    BladderHidden.Add(pairs[k]);
                }
            }
        }
    }
}
