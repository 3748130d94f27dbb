/*
 * Draws and animates the shore creatures for the place index in _drawPlace. Critters creates the
 * material, instance batch and property block on first use, drops per-member state when the drawn
 * place changes, and refreshes the cave group list every five seconds. It then runs Pass over the
 * planned groups and the cave groups, adds squids, and submits everything in one batch draw. Pass
 * culls groups by distance and limits placement checks per frame, then hands each member to
 * Member, which runs a reaction state machine for its kind that is driven by the nearest fish
 * body. Members keep their state in the group's parallel arrays, and some reactions emit ink or
 * sand puffs through a particle system that is built when first needed.
 */
using System.Collections.Generic;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace TrueFinalAscent
{
    internal sealed partial class FinalAscentFlood : MonoBehaviour
    {
        /// <summary>
        /// Fills and submits one frame of creature instances. It returns early when no place is
        /// chosen, the sea-life shader is missing, there is no camera, the index is past the live
        /// chain list, or the layout is null.
        /// </summary>
        private void Critters()
        {
            if (_drawPlace < 0 || _seaLifeShader == null)
            {
                return;
            }
            Camera cam = Eye();
            List<ChainInstance> living = FinalAscentChain.Instances;
            if (cam == null || _drawPlace >= living.Count)
            {
                return;
            }
            List<FinalAscentShoreFlat.CritterGroup> plan = FinalAscentShoreFlat.CritterPlan(_drawPlace);
            FinalAscentShoreFlat.Layout lay = FinalAscentShoreFlat.CritterLayout(_drawPlace);
            if (lay == null)
            {
                return;
            }
            // Real time is read before any per-group work and handed to CritterCost at the very
            // end.
            float wall = Time.realtimeSinceStartup;
            // The material, batch and property block are created together, so this single null
            // check on _critterLook guards all three.
            if (_critterLook == null)
            {
                _critterLook = FinalAscentSeaLife.MaterialOf(_seaLifeShader, Tag);
                _critterLook.name = "FA_Critters";
                _critterBatch = new FinalAscentCritterLook.Batch();
                _haloProps = new MaterialPropertyBlock();
            }
            // On a place change, old member state is dropped and the new index recorded.
            // ResetCritters(false) only clears the batch and keeps its buffers. Zeroing
            // _caveCrittersAt forces the cave list to be rebuilt in this same call.
            if (_critterOf != _drawPlace)
            {
                ResetCritters(false);
                _critterOf = _drawPlace;
                _caveCrittersAt = 0f;
                LogCritters(plan);
            }
            // Cave groups are recomputed at most every 5 s of game time. Between refreshes the
            // same group objects, with their member state, are reused.
            if (Time.time >= _caveCrittersAt)
            {
                _caveCrittersAt = Time.time + 5f;
                _caveCritters = FinalAscentShoreFlat.CaveCritters(lay);
            }
            // t drives the scripted poses from CritterAt and the cucumber glow. The reactions use
            // Time.time instead.
            double t = FishClock();
            // Group and member positions are local to this chain instance's offset, so o is added
            // to them to reach world space.
            Vector3 origin = living[_drawPlace].Offset;
            Vector3 eye = cam.transform.position;
            float lit = Lit();
            FinalAscentSeaLife.Light(_critterLook, lit, DelugeBandFar);
            Bodies(eye, 110f);
            // The frustum planes are refreshed before the passes, because Pass tests each group's
            // box against them.
            GeometryUtility.CalculateFrustumPlanes(cam, _critterPlanes);
            // The batch is emptied every frame and refilled by both passes and Squids before the
            // single Draw call.
            _critterBatch.Clear();
            // checks is passed by reference through both passes, so planned and cave groups
            // together get at most three CritterCheck calls per frame.
            int checks = 0;
            Pass(plan, lay, t, origin, eye, lit, ref checks);
            Pass(_caveCritters, lay, t, origin, eye, lit, ref checks);
            Squids(t, origin, eye);
            // The bounds reach 110 units from the eye on each axis. That covers the 100-unit
            // distance at which members fade out completely.
            _critterBatch.Draw(cam, _critterLook, new Bounds(eye, Vector3.one * 220f));
            // The puff material only gets the light level once the puff system exists and holds
            // live particles.
            if (_critterPuffLook != null && _critterPuff != null && _critterPuff.particleCount > 0)
            {
                _critterPuffLook.SetFloat(LightId, lit);
            }
            CritterCost(wall);
        }

        /// <summary>
        /// Distances here are flat (XZ) and taken in the chain's local space. The camera is shifted
        /// into local coordinates once, as ox and oz, and compared with each group's centre.
        /// </summary>
        private void Pass(List<FinalAscentShoreFlat.CritterGroup> list, FinalAscentShoreFlat.Layout lay, double t,
            Vector3 o, Vector3 cam, float lit, ref int checks)
        {
            float ox = cam.x - o.x;
            float oz = cam.z - o.z;
            for (int i = 0; i < list.Count; i++)
            {
                FinalAscentShoreFlat.CritterGroup g = list[i];
                float dx = g.X - ox;
                float dz = g.Z - oz;
                float apart = Mathf.Sqrt(dx * dx + dz * dz);
                // State 0 groups have not been checked yet. One is checked only when its edge
                // distance (centre distance minus Reach) is within CritterCheckNear and fewer than
                // three checks have run this frame. For example, centre 30 and Reach 4 give an
                // edge distance of 26.
                if (g.State == 0)
                {
                    if (apart - g.Reach > CritterCheckNear || checks >= 3)
                    {
                        continue;
                    }
                    FinalAscentShoreFlat.CritterCheck(lay, g);
                    checks++;
                }
                // State is read again after the check, so a group that CritterCheck moves to 1 is
                // drawn in the same frame. Groups whose edge is more than 100 units away are
                // skipped.
                if (g.State != 1 || apart - g.Reach > 100f)
                {
                    continue;
                }
                // Member arrays are rebuilt when they are missing (ResetCritters nulls Step) or
                // when Count no longer matches their length.
                if (g.Step == null || g.Step.Length != g.Count)
                {
                    WakeGroup(g);
                }
                // The visibility box is centred 1 unit above the first member's PY height,
                // measures 2*Reach+2 across and is 6 tall; Reach 3 gives an 8×6×8 box. Unseen
                // groups still run Member, so their reactions keep advancing and only drawing is
                // skipped.
                Vector3 groupAt = o + new Vector3(g.X, g.PY[0] + 1f, g.Z);
                bool seen = GeometryUtility.TestPlanesAABB(_critterPlanes, new Bounds(groupAt, new Vector3(2f * g.Reach + 2f, 6f, 2f * g.Reach + 2f)));
                for (int k = 0; k < g.Count; k++)
                {
                    Member(g, k, lay, t, o, cam, lit, seen);
                }
                if (seen && g.Kind == FinalAscentShoreFlat.CritterKind.Cucumber)
                {
                    Halo(g, t, o, apart);
                }
            }
        }

        /// <summary>
        /// Allocates fresh zeroed arrays sized to Count. Each member therefore starts at Step 0
        /// with no offset, Hide 0, and Calm and Mark at time 0. Size, Tint and Roll are left
        /// untouched.
        /// </summary>
        private static void WakeGroup(FinalAscentShoreFlat.CritterGroup g)
        {
            int n = g.Count;
            g.Step = new int[n];
            g.Mark = new float[n];
            g.Calm = new float[n];
            g.Off = new Vector3[n];
            g.Start = new Vector3[n];
            g.Aim = new Vector3[n];
            g.Hide = new float[n];
        }

        /// <summary>
        /// Scans _fishBodies linearly by squared distance and takes one square root at the end.
        /// With no bodies it returns positive infinity and who stays at, so every "d &lt;" trigger
        /// in the reactions fails.
        /// </summary>
        private float NearBody(Vector3 at, out Vector3 who)
        {
            float best = float.PositiveInfinity;
            who = at;
            foreach (Vector3 p in _fishBodies)
            {
                float d = (p - at).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    who = p;
                }
            }
            return Mathf.Sqrt(best);
        }

        private void Member(FinalAscentShoreFlat.CritterGroup g, int k,
            FinalAscentShoreFlat.Layout lay, double t, Vector3 o, Vector3 cam, float lit, bool seen)
        {
            // CritterAt supplies the member's scripted local pose at time t. The reactions then
            // layer the stored Off displacement on top of it.
            FinalAscentShoreFlat.CritterAt(g, k, t, out Vector3 pos, out Vector3 fwd, out float phase,
                out float stride, out float hide, out float claw);
            // fade stays at 1 up to 84 units from the camera and falls linearly to 0 at 100; at 92
            // units it is (100-92)/16 = 0.5. Members at or beyond 100 return before any reaction
            // runs, so their state freezes there.
            float fade = Mathf.Clamp01((100.0f - Vector3.Distance(o + pos, cam)) / 16.0f);
            if (fade <= 0.0f)
            {
                return;
            }
            float now = Time.time;
            // dt is capped at 0.1 s so a long frame hitch cannot make the MoveTowards and decay
            // steps jump.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            float scale = g.Size[k] * fade;
            Color tint = g.Tint[k];
            // Distance is measured from the displaced position (pos plus Off), so a creature that
            // has fled reacts to where it is now, not to its scripted spot.
            float d = NearBody(o + pos + g.Off[k], out Vector3 who);
            // The nearest body is converted to local space so the reactions can compare it with
            // local positions.
            Vector3 whoRoot = who - o;
            switch (g.Kind)
            {
                case FinalAscentShoreFlat.CritterKind.Crab:
                {
                    CrabReact(g, k, lay, pos, whoRoot, d, now, dt, ref stride, ref phase);
                    Vector3 at = o + pos + g.Off[k];
                    // The crab sinks by Hide times its size. Beach groups with a positive AR use
                    // 0.04 per unit of size; all others use LapLoudHigh.
                    at.y -= (g.AR > 0.0f && g.Home == FinalAscentShoreFlat.CritterHome.Beach ? 0.04f : LapLoudHigh) * g.Size[k] * g.Hide[k];
                    // The claw instance gets the hide value from CritterAt only while the crab
                    // rests in step 0; in every other step it gets 0.
                    if (g.Step[k] != 0)
                    {
                        hide = 0.0f;
                    }
                    if (seen)
                    {
                        _critterBatch.Add(FinalAscentCritterLook.Kind.Crab, at, scale, fwd, phase, tint, stride);
                        _critterBatch.Add(FinalAscentCritterLook.Kind.CrabClaw, at, scale, fwd, claw, tint, hide);
                    }
                    break;
                }
                case FinalAscentShoreFlat.CritterKind.Snail:
                case FinalAscentShoreFlat.CritterKind.Hermit:
                {
                    bool isSnail = g.Kind == FinalAscentShoreFlat.CritterKind.Snail;
                    // Snails are scared within 1 unit and stay in for 3 s plus 2*Roll. Hermits are
                    // scared within 1.2 units and stay in for 5 s plus 2*Roll.
                    ShellReact(g, k, pos, d, now, dt, isSnail ? 1.0f : 1.2f, isSnail ? 3.0f : 5.0f);
                    // Once Hide passes 0.5 the "Out" look is chosen and its last value is 0. Below
                    // that, the last value is 1 while the member is displaced, or the scripted
                    // stride when it sits at its home spot.
                    bool out2 = g.Hide[k] > 0.5f;
                    if (seen)
                    {
                        FinalAscentCritterLook.Kind look = isSnail
                            ? (out2 ? FinalAscentCritterLook.Kind.SnailOut : FinalAscentCritterLook.Kind.SnailShell)
                            : (out2 ? FinalAscentCritterLook.Kind.HermitOut : FinalAscentCritterLook.Kind.HermitShell);
                        _critterBatch.Add(look, o + pos + g.Off[k], scale, fwd, phase,
                            tint, out2 ? 0.0f : (g.Off[k].sqrMagnitude > 0.0001f ? 1.0f : stride));
                    }
                    break;
                }
                case FinalAscentShoreFlat.CritterKind.Duster:
                {
                    // A body within 1.5 refreshes Calm. The duster stays buried for 3 + 2*Roll
                    // seconds after the last contact, so Roll 0.5 gives 4 s. Hide rises to 1 in
                    // 0.12 s and takes 1.2 s to fall back.
                    if (d < 1.5f)
                    {
                        g.Calm[k] = now;
                    }
                    bool buried = now - g.Calm[k] < 3.0f + 2.0f * g.Roll[k];
                    g.Hide[k] = buried ? Mathf.MoveTowards(g.Hide[k], 1.0f, dt / 0.12f) : Mathf.MoveTowards(g.Hide[k], 0.0f, dt / 1.2f);
                    if (seen)
                    {
                        Vector3 at = o + pos;
                        _critterBatch.Add(FinalAscentCritterLook.Kind.DusterTube, at, scale, fwd, 0, Color.white, 0.0f);
                        float hp = g.Hide[k];
                        // The crown sits 0.12*scale above the tube and is lowered by FloatCost
                        // times Hide. At full hide it shrinks to 10% of its scale and its last
                        // value drops to 0.
                        _critterBatch.Add(FinalAscentCritterLook.Kind.DusterCrown, at + Vector3.up * (0.12f * scale - FloatCost * hp), scale * (1.0f - 0.9f * hp), fwd, phase, tint, 1.0f - hp);
                    }
                    break;
                }
                case FinalAscentShoreFlat.CritterKind.Cucumber:
                {
                    float k2 = 0f;
                    Color drawn = default;
                    if (seen)
                    {
                        // Cave cucumbers weight the glow by 0.85. Elsewhere the weight runs from
                        // 0.25 in full day (Day 1) to 0.85 at Day 0.
                        k2 = CucumberGlow(g, t, k) * (g.Home == FinalAscentShoreFlat.CritterHome.Cave ? 0.85f : Mathf.Lerp(0.25f, 0.85f, 1.0f - Day));
                        // Dividing by lit, floored at 0.3, scales the glow colour up as light
                        // falls, to at most 1/0.3 times.
                        drawn = g.Glow * (1.3f * FinalAscentFlood.SelfLit / Mathf.Max(lit, 0.3f));
                        _critterBatch.Add(FinalAscentCritterLook.Kind.Cucumber, o + pos, scale, fwd, phase,
                            Color.Lerp(tint, drawn, k2), stride);
                    }
                    break;
                }
                case FinalAscentShoreFlat.CritterKind.Octopus:
                {
                    FinalAscentCritterLook.Kind look = FinalAscentCritterLook.Kind.Octopus;
                    // The member is drawn at tenAt from OctopusReact. Its tint is blended toward
                    // OctopusAlarm by the returned ink amount.
                    float ink = OctopusReact(g, k, lay, o, pos, whoRoot, d, now, dt, ref fwd, ref stride, ref phase, ref look, out Vector3 tenAt);
                    if (seen)
                    {
                        _critterBatch.Add(look, tenAt, scale, fwd, phase, Color.Lerp(tint, OctopusAlarm, ink), stride);
                    }
                    break;
                }
                case FinalAscentShoreFlat.CritterKind.Ray:
                {
                    Vector3 at = RayReact(g, k, lay, o, pos, whoRoot, d, now, dt, ref fwd, ref stride, ref phase);
                    if (seen)
                    {
                        _critterBatch.Add(FinalAscentCritterLook.Kind.Ray, at, scale, fwd, phase, tint, stride);
                    }
                    break;
                }
                default:
                {
                    // Seahorse: drifts free and is nudged away from anything that comes close.
                    Vector3 push = g.Off[k];
                    // shun points from the nearest body to the seahorse.
                    Vector3 shun = o + pos + push - who;
                    // Within 1.4 units the seahorse is pushed away, harder when closer. At d 0.7
                    // the rate is 0.8*(1-0.25) = 0.6 per second times dt. The d > 0.001 guard
                    // keeps the division away from zero.
                    if (d < 1.4f && d > 0.001f)
                    {
                        push += shun / d * (0.8f * dt * (1.0f - 0.5f * d / 1.4f));
                    }
                    // The offset then decays with a 3 s time constant and is capped at length 1.
                    push *= Mathf.Exp(-dt / 3.0f);
                    if (push.sqrMagnitude > 1.0f)
                    {
                        push = push.normalized;
                    }
                    g.Off[k] = push;
                    Vector3 world = o + pos + push;
                    // Kept below the water surface.
                    world.y = Mathf.Min(world.y, _tideLevel - 0.3f - 0.10f);
                    // Fades away as the tide drops.
                    float show = 1.0f - Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(0.3f, 0.7f, _tideDrop));
                    if (seen && show > 0.0f)
                    {
                        _critterBatch.Add(FinalAscentCritterLook.Kind.Seahorse, world, scale * show, fwd, phase, tint, 1.0f);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Each group gets a phase from its seed, scaled to a full turn, plus 0.6*Roll for the
        /// member. The glow is a 0.25-amplitude sine around ClamSeat at 0.8976 rad per unit of t.
        /// Halo calls this with member 0.
        /// </summary>
        private static float CucumberGlow(FinalAscentShoreFlat.CritterGroup g, double t, int k)
        {
            float phase = FinalAscentSummitScree.Roll(g.Seed, 40) * 6.2832f + 0.6f * g.Roll[k];
            return ClamSeat + 0.25f * Mathf.Sin((float)FinalAscentShoreFlat.Wrap(t * 0.8976 + phase));
        }
        /// <summary>
        /// Crab steps are 0 resting, 1 running and burying, 2 buried, and 3 emerging and drifting
        /// home. Any body within 1.6 refreshes Calm every frame.
        /// </summary>
        private void CrabReact(FinalAscentShoreFlat.CritterGroup g, int k, FinalAscentShoreFlat.Layout lay,
            Vector3 pos, Vector3 whoRoot, float d, float now, float dt,
            ref float stride, ref float phase)
        {
            if (d < 1.6f)
            {
                g.Calm[k] = now;
            }
            switch (g.Step[k])
            {
                case 0:
                case 3:
                    // From rest or while emerging, a body within 1.6 starts a run. Beach crabs
                    // with a positive AR run toward the AX/AZ circle, stopping 0.15 short of its
                    // edge, clamped to 0.3..1.4; standing 2 units from the centre with AR 1 gives
                    // 0.85. Other crabs sidestep 0.5 directly away, or along +Z when the body is
                    // right on top.
                    if (d < 1.6f)
                    {
                        Vector3 here = pos + g.Off[k];
                        Vector2 away;
                        if (g.AR > 0.0f && g.Home == FinalAscentShoreFlat.CritterHome.Beach)
                        {
                            away = new Vector2(g.AX - here.x, g.AZ - here.z);
                            float reach = Mathf.Clamp(away.magnitude - g.AR - 0.15f, 0.3f, 1.4f);
                            away.Normalize();
                            Vector3 close = here + new Vector3(away.x, 0.0f, away.y) * reach;
                            close.y = FinalAscentShoreFlat.MeshGround(lay, close.x, close.z);
                            // Start keeps the current offset and Aim stores the target relative to
                            // the home pos, so step 1 can interpolate offsets.
                            g.Start[k] = g.Off[k];
                            g.Aim[k] = close - pos;
                            g.Mark[k] = now;
                            g.Step[k] = 1;
                            break;
                        }
                        Vector3 flee = here - whoRoot;
                        flee.y = 0.0f;
                        Vector3 side = flee.sqrMagnitude > 0.0001f ? flee.normalized : Vector3.forward;
                        Vector3 on = here + side * 0.5f;
                        on.y = FinalAscentShoreFlat.MeshGround(lay, on.x, on.z);
                        g.Start[k] = g.Off[k];
                        g.Aim[k] = on - pos;
                        g.Mark[k] = now;
                        g.Step[k] = 1;
                        break;
                    }
                    // While emerging, Hide falls over 0.6 s; only then does the offset decay home
                    // with a 1.2 s constant. stride follows the remaining offset, so 0.05 gives
                    // 0.4. The crab returns to rest once the offset is below 0.01 and it is fully
                    // out.
                    if (g.Step[k] == 3)
                    {
                        g.Hide[k] = Mathf.MoveTowards(g.Hide[k], 0.0f, dt / 0.6f);
                        if (g.Hide[k] <= 0.0f)
                        {
                            g.Off[k] *= Mathf.Exp(-dt / 1.2f);
                            stride = Mathf.Max(stride, Mathf.Clamp01(g.Off[k].magnitude * 8.0f));
                        }
                        if (g.Off[k].sqrMagnitude < 0.0001f && g.Hide[k] <= 0.0f)
                        {
                            g.Off[k] = Vector3.zero;
                            g.Step[k] = 0;
                        }
                    }
                    break;
                // The offset eases to Aim over 0.45 s. Burying starts at 0.35 s and takes 0.4 s,
                // and after 0.8 s in total the crab enters step 2.
                case 1:
                {
                    float u = now - g.Mark[k];
                    const float DepartAt = 0.35f;
                    const float DepartFor = 0.4f;
                    const float RunFor = 0.45f;
                    g.Off[k] = Vector3.Lerp(g.Start[k], g.Aim[k], Mathf.SmoothStep(0.0f, 1.0f, u / RunFor));
                    g.Hide[k] = Mathf.SmoothStep(0.0f, 1.0f, (u - DepartAt) / DepartFor);
                    stride = 2.5f;
                    phase = (float)FinalAscentShoreFlat.Wrap(now * 40.0);
                    if (u > RunFor + DepartAt)
                    {
                        g.Step[k] = 2;
                    }
                    break;
                }
                // A buried crab stays fully hidden with no stride until 4 s pass with no body
                // within 1.6.
                default:
                    g.Hide[k] = 1.0f;
                    stride = 0.0f;
                    if (now - g.Calm[k] > 4.0f)
                    {
                        g.Step[k] = 3;
                    }
                    break;
            }
        }

        /// <summary>
        /// Within scare distance the member enters step 1 and Aim records its current spot. Setting
        /// Off to Aim minus pos then pins it there while the scripted pos moves on.
        /// </summary>
        private static void ShellReact(FinalAscentShoreFlat.CritterGroup g, int k, Vector3 pos,
            float d, float now, float dt, float scare, float calm)
        {
            if (d < scare)
            {
                g.Calm[k] = now;
                if (g.Step[k] != 1)
                {
                    g.Step[k] = 1;
                    g.Aim[k] = pos + g.Off[k];
                }
            }
            if (g.Step[k] == 1)
            {
                g.Hide[k] = Mathf.MoveTowards(g.Hide[k], 1.0f, dt / 0.25f);
                g.Off[k] = g.Aim[k] - pos;
                // The member stays in until calm + 2*Roll seconds have passed since the last
                // scare. Calm is re-stamped on every scare, so any new scare extends the wait.
                if (now - g.Calm[k] > calm + 2.0f * g.Roll[k])
                {
                    g.Step[k] = 2;
                }
                return;
            }
            // Outside step 1 Hide falls over 1.5 s. Once it is below 0.5, the pinned offset decays
            // back toward the scripted path.
            g.Hide[k] = Mathf.MoveTowards(g.Hide[k], 0.0f, dt / 1.5f);
            if (g.Hide[k] < 0.5f)
            {
                g.Off[k] *= Mathf.Exp(-dt / 1.5f);
            }
            // Only a member coming out of hiding (step 2) is reset, and only once fully out and
            // back on its path.
            if (g.Step[k] == 2 && g.Hide[k] <= 0.0f && g.Off[k].sqrMagnitude < 0.00001f)
            {
                g.Off[k] = Vector3.zero;
                g.Step[k] = 0;
            }
        }
        /// <summary>
        /// Calm is refreshed within 4.2. A flight starts within 2.2 unless one is already under
        /// way, targeting a spot 7 units off through Flight and releasing ink at the start. Step 2
        /// waits until 20 s pass with no body within 4.2, and step 3 crawls back.
        /// </summary>
        private float OctopusReact(FinalAscentShoreFlat.CritterGroup g, int k, FinalAscentShoreFlat.Layout lay,
            Vector3 o, Vector3 pos, Vector3 whoRoot, float d, float now, float dt,
            ref Vector3 fwd, ref float stride, ref float phase, ref FinalAscentCritterLook.Kind look,
            out Vector3 at)
        {
            if (d < 4.2f)
            {
                g.Calm[k] = now;
            }
            float ink = 0.0f;
            int step = g.Step[k];
            if (d < 2.2f && step != 1)
            {
                Vector3 self = pos + g.Off[k];
                Vector3 aim = Flight(lay, self, whoRoot, 7.0f);
                g.Start[k] = g.Off[k];
                g.Aim[k] = aim - pos;
                g.Mark[k] = now;
                g.Step[k] = step = 1;
                Ink(o + pos + g.Off[k] + Vector3.up * LapLoudHigh);
            }
            float u = now - g.Mark[k];
            switch (step)
            {
                case 1:
                {
                    // The ink tint rises over the first 0.25 s of the flight.
                    ink = Mathf.SmoothStep(0.0f, 1.0f, u / 0.25f);
                    const float Go = 0.3f;
                    const float Stop = 1.9f;
                    float s = Mathf.Clamp01((u - Go) / (Stop - Go));
                    // This is an ease-out, so s 0.5 gives 0.75. The arc adds up to 0.8 of height
                    // at mid-flight.
                    float eased = 1.0f - (1.0f - s) * (1.0f - s);
                    Vector3 drift = Vector3.Lerp(g.Start[k], g.Aim[k], eased);
                    drift.y += 0.8f * Mathf.Sin(Mathf.PI * s);
                    g.Off[k] = drift;
                    // The jet look and a heading along the flight line apply only between 0.3 and
                    // 1.9 s.
                    if (u > Go && u < Stop)
                    {
                        look = FinalAscentCritterLook.Kind.OctopusJet;
                        Vector3 away = g.Aim[k] - g.Start[k];
                        away.y = 0.0f;
                        if (away.sqrMagnitude > 0.0001f)
                        {
                            fwd = away.normalized;
                        }
                        stride = 1.0f;
                        phase = (float)FinalAscentShoreFlat.Wrap(now * 7.0);
                    }
                    if (u > Stop)
                    {
                        g.Off[k] = g.Aim[k];
                        g.Step[k] = 2;
                        g.Mark[k] = now;
                    }
                    break;
                }
                case 2:
                    // After landing the ink fades over 4 s.
                    ink = 1.0f - Mathf.SmoothStep(0.0f, 1.0f, u / 4.0f);
                    if (now - g.Calm[k] > 20.0f)
                    {
                        g.Step[k] = 3;
                    }
                    break;
                case 3:
                {
                    Vector3 push = g.Off[k];
                    Vector2 drift = new Vector2(push.x, push.z);
                    float len = drift.magnitude;
                    const float DriftBack = 0.35f;
                    // The crawl back covers at most 0.35 units per second, so a 0.02 s frame moves
                    // it 0.007.
                    float aim = Mathf.Min(len, DriftBack * dt);
                    if (len > 0.0001f)
                    {
                        drift -= drift / len * aim;
                        fwd = (new Vector3(-push.x, 0.0f, -push.z)).normalized;
                    }
                    Vector3 world = pos + new Vector3(drift.x, 0.0f, drift.y);
                    float rest = FinalAscentShoreFlat.MeshGround(lay, world.x, world.z);
                    // The vertical offset is chosen so the member rests on the mesh ground at its
                    // new spot.
                    g.Off[k] = new Vector3(drift.x, rest - pos.y, drift.y);
                    stride = 1.4f;
                    phase = (float)FinalAscentShoreFlat.Wrap(now * 2.5);
                    // The offset snaps to zero once the remaining flat distance is 0.02 or less.
                    if (len <= 0.02f)
                    {
                        g.Off[k] = Vector3.zero;
                        g.Step[k] = 0;
                    }
                    break;
                }
            }
            at = o + pos + g.Off[k];
            return ink;
        }

        /// <summary>
        /// This works like the octopus reaction with wider ranges. Calm is refreshed within 4,
        /// flight starts within 2 and targets 9 units off, and a sand puff marks the take-off.
        /// </summary>
        private Vector3 RayReact(FinalAscentShoreFlat.CritterGroup g, int k, FinalAscentShoreFlat.Layout lay,
            Vector3 o, Vector3 pos, Vector3 whoRoot, float d, float now, float dt,
            ref Vector3 fwd, ref float stride, ref float phase)
        {
            const float RaiseOff = 0.02f;
            if (d < 4.0f)
            {
                g.Calm[k] = now;
            }
            float lift = RaiseOff * g.Size[k];
            int step = g.Step[k];
            if (d < 2.0f && step != 1)
            {
                Vector3 self = pos + g.Off[k];
                g.Start[k] = g.Off[k];
                g.Aim[k] = Flight(lay, self, whoRoot, 9.0f) - pos;
                g.Mark[k] = now;
                g.Step[k] = step = 1;
                SandPuff(o + pos + g.Off[k], 1.0f);
            }
            float u = now - g.Mark[k];
            Vector3 seat = pos + g.Off[k];
            switch (step)
            {
                case 1:
                case 3:
                {
                    float eased;
                    if (step == 1)
                    {
                        // The glide lasts 3.2 s with a sine arch up to 1.1 above the ground at its
                        // midpoint.
                        eased = Mathf.SmoothStep(0.0f, 1.0f, u / 3.2f);
                        g.Off[k] = Vector3.Lerp(g.Start[k], g.Aim[k], eased);
                    }
                    else
                    {
                        // In step 3 the ray returns at 1.2 units per second, hovering 0.2 ± 0.1
                        // above the ground.
                        Vector3 away = g.Off[k];
                        float rest = new Vector2(away.x, away.z).magnitude;
                        const float Back = 1.2f;
                        float seek = Mathf.Min(rest, Back * dt);
                        eased = rest > 0.0001f ? seek / rest : 1.0f;
                        g.Off[k] = Vector3.Lerp(away, Vector3.zero, eased);
                        eased = 0.5f;
                    }
                    Vector3 heading = step == 1 ? g.Aim[k] - g.Start[k] : -g.Off[k];
                    heading.y = 0.0f;
                    if (heading.sqrMagnitude > 0.0001f)
                    {
                        fwd = heading.normalized;
                    }
                    seat = pos + g.Off[k];
                    float ground = step == 1
                        ? 1.1f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(u / 3.2f))
                        : 0.2f + 0.1f * Mathf.Sin(now * 1.3f);
                    seat.y = FinalAscentShoreFlat.MeshGround(lay, seat.x, seat.z) + lift + 0.12f + ground;
                    stride = step == 1 ? 1.4f : 0.8f;
                    phase = (float)FinalAscentShoreFlat.Wrap(now * 6.0);
                    // Step 1 ends after 3.2 s. Step 3 ends once the flat offset is below 0.01.
                    bool arrived = step == 1
                        ? u > 3.2f
                        : new Vector2(g.Off[k].x, g.Off[k].z).sqrMagnitude < 0.0001f;
                    if (arrived)
                    {
                        // On landing the offset is set so the resting seat sits lift below the
                        // ground at Aim. A return home zeroes the offset. Either way a
                        // half-strength puff is emitted.
                        g.Off[k] = step == 1
                            ? new Vector3(g.Aim[k].x, FinalAscentShoreFlat.MeshGround(lay, pos.x + g.Aim[k].x, pos.z + g.Aim[k].z) - lift - pos.y, g.Aim[k].z)
                            : Vector3.zero;
                        g.Step[k] = step == 1 ? 2 : 0;
                        g.Mark[k] = now;
                        SandPuff(o + pos + g.Off[k], 0.5f);
                    }
                    break;
                }
                case 2:
                    // A landed ray waits for 25 s without a body within 4 before heading home.
                    if (now - g.Calm[k] > 25.0f)
                    {
                        g.Step[k] = 3;
                    }
                    break;
            }
            // In steps 0 and 2 the seat is simply pos plus Off, with no ground snap.
            return o + seat;
        }

        /// <summary>
        /// Tries flat directions rotated away from the body, in the listed angle order, first at
        /// full length and then at half; length 9 tries 9 and then 4.5. The first spot with |x|
        /// under 138, ground top at most 5.95 and FloorFree passing is returned at ground height.
        /// If none qualifies the creature stays where it is.
        /// </summary>
        private static Vector3 Flight(FinalAscentShoreFlat.Layout lay, Vector3 from, Vector3 who, float length)
        {
            Vector3 away = from - who;
            away.y = 0.0f;
            away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.forward;
            float[] angles = { 0.0f, 0.6f, SpringBeaconUp, 1.2f, -1.2f, 2.0f, -2.0f };
            foreach (float scale in new[] { 1.0f, 0.5f })
            {
                foreach (float ang in angles)
                {
                    float c = Mathf.Cos(ang);
                    float s = Mathf.Sin(ang);
                    // This rotates the away direction about the Y axis by ang.
                    Vector3 dir = new Vector3(away.x * c - away.z * s, 0.0f, away.x * s + away.z * c);
                    Vector3 at = from + dir * (length * scale);
                    float top = FinalAscentShoreFlat.MeshGround(lay, at.x, at.z);
                    if (Mathf.Abs(at.x) >= 138.0f || top > 5.95f || !FinalAscentShoreFlat.FloorFree(lay, at.x, at.z, 0.2f, false))
                    {
                        continue;
                    }
                    return new Vector3(at.x, top, at.z);
                }
            }
            return from;
        }

        /// <summary>
        /// The strength comes from 1 in caves or 1-Day elsewhere, mapped into 0.10..0.55. It is
        /// then multiplied by member 0's glow and by the same 84..100 distance fade the members
        /// use. Anything at or below 0.005 is skipped.
        /// </summary>
        private void Halo(FinalAscentShoreFlat.CritterGroup g, double t, Vector3 o, float apart)
        {
            if (g.Halo == null || !HaloLook())
            {
                return;
            }
            float at = g.Home == FinalAscentShoreFlat.CritterHome.Cave ? 1.0f : 1.0f - Day;
            float lift = Mathf.Lerp(0.10f, 0.55f, at) * CucumberGlow(g, t, 0) * Mathf.Clamp01((100.0f - apart) / 16.0f);
            if (lift <= 0.005f)
            {
                return;
            }
            // Meshes are cached per group and rebuilt if Unity destroyed them.
            if (!_halos.TryGetValue(g, out Mesh mesh) || mesh == null)
            {
                mesh = HaloMesh(g);
                _halos[g] = mesh;
            }
            // The colour goes to whichever property the shader has.
            if (_haloLook.HasProperty(HaloTintId))
            {
                _haloProps.SetColor(HaloTintId, new Color(0.5f * lift, 0.5f * lift, 0.5f * lift, 0.5f));
            }
            else
            {
                _haloProps.SetColor(HaloColorId, new Color(lift, lift, lift, 1.0f));
            }
            RenderParams roll = new RenderParams(_haloLook)
            {
                layer = 0,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
                lightProbeUsage = LightProbeUsage.Off,
                reflectionProbeUsage = ReflectionProbeUsage.Off,
                matProps = _haloProps
            };
            // The halo vertices are local, so the mesh is translated by the chain offset.
            Graphics.RenderMesh(in roll, mesh, 0, Matrix4x4.Translate(o), null);
        }

        /// <summary>
        /// Vertex 0 is the centre at full alpha, vertices 1 to 8 form an inner ring at 0.45, and
        /// vertices from 9 on have alpha 0. Each of the 8 segments adds a centre triangle and a
        /// quad from ring vertex a to a+8. Halo must therefore hold at least 17 vertices.
        /// </summary>
        private static Mesh HaloMesh(FinalAscentShoreFlat.CritterGroup g)
        {
            Vector3[] v = g.Halo;
            Color[] col = new Color[v.Length];
            col[0] = new Color(g.Glow.r, g.Glow.g, g.Glow.b, 1.0f);
            for (int i = 1; i < v.Length; i++)
            {
                col[i] = new Color(g.Glow.r, g.Glow.g, g.Glow.b, i <= 8 ? 0.45f : 0.0f);
            }
            List<int> tri = new List<int>();
            for (int a = 0; a < 8; a++)
            {
                int a0 = 1 + a;
                int a1 = 1 + (a + 1) % 8;
                tri.Add(0); tri.Add(a1); tri.Add(a0);
                tri.Add(a0); tri.Add(a1); tri.Add(a1 + 8);
                tri.Add(a0); tri.Add(a1 + 8); tri.Add(a0 + 8);
            }
            Mesh m = new Mesh { name = "FA_CucumberGlow", vertices = v, colors = col, uv = new Vector2[v.Length] };
            m.SetTriangles(tri, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// The search runs once; _haloSought latches, so a failed search is neither repeated nor
        /// logged again. The first shader found, in the listed order, is wrapped by FogGlow.
        /// </summary>
        private bool HaloLook()
        {
            if (_haloSought)
            {
                return _haloLook != null;
            }
            _haloSought = true;
            foreach (string path in new[] { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Sprites/Default" })
            {
                Shader sh = Shader.Find(path);
                if (sh == null)
                {
                    continue;
                }
                _haloLook = FogGlow(new Material(sh)
                {
                    name = "FA_CucumberGlow",
                    renderQueue = 3500,
                    enableInstancing = false,
                });
                Plugin.Log.LogInfo(Tag + " Sea cucumber glow drawn with '" + _haloLook.shader.name + "'.");
                return true;
            }
            Plugin.Log.LogWarning(Tag + " No unlit shader for the sea cucumber glow - bodies glow without discs.");
            return false;
        }

        /// <summary>
        /// Emits 22 puffs from directions on the unit sphere folded into the upper half, with y
        /// scaled by 0.6. Speeds are 0.3 to 1.1, sizes 0.25 to 0.6 and lifetimes 2.5 to 4 s. _inks
        /// counts only bursts that had a system to emit into.
        /// </summary>
        private void Ink(Vector3 at)
        {
            ParticleSystem ps = PuffSystem();
            if (ps == null)
            {
                return;
            }
            _inks++;
            for (int i = 0; i < 22; i++)
            {
                Vector3 v = Random.onUnitSphere;
                v.y = Mathf.Abs(v.y) * 0.6f;
                CritterPuff(ps, at + Random.insideUnitSphere * 0.15f, v * Random.Range(0.3f, 1.1f), Random.Range(0.25f, 0.6f),
                    Random.Range(2.5f, 4.0f), InkColor);
            }
        }

        /// <summary>
        /// The particle count is 16*strength, rounded: 16 at take-off and 8 at landing. Each
        /// particle moves outward on a flat ring, plus an upward push of 0.25 to 0.7.
        /// </summary>
        private void SandPuff(Vector3 at, float strength)
        {
            ParticleSystem ps = PuffSystem();
            if (ps == null)
            {
                return;
            }
            _sandPuffs++;
            int n = Mathf.RoundToInt(16.0f * strength);
            for (int i = 0; i < n; i++)
            {
                Vector2 ring = Random.insideUnitCircle.normalized;
                Vector3 velocity = new Vector3(ring.x, 0.0f, ring.y) * Random.Range(0.4f, 1.0f) * strength
                    + Vector3.up * Random.Range(0.25f, 0.7f);
                CritterPuff(ps, at + new Vector3(ring.x, 0.05f, ring.y) * 0.15f, velocity, Random.Range(0.2f, 0.5f),
                    Random.Range(1.5f, 2.5f), SandColor);
            }
        }

        /// <summary>
        /// When Under is below 0.5, the colour is passed through CloudFromAbove with the puff's
        /// depth below _tideLevel.
        /// </summary>
        private void CritterPuff(ParticleSystem ps, Vector3 p, Vector3 v, float size, float life, Color tint)
        {
            if (Under < 0.5f)
            {
                tint = CloudFromAbove(tint, _tideLevel - p.y, TideHue().Body);
            }
            ps.Emit(new ParticleSystem.EmitParams
            {
                position = p,
                velocity = v,
                startSize = size,
                startLifetime = life,
                startColor = tint
            }, 1);
        }

        /// <summary>
        /// Built once and cached. It returns null while _sprayShader is missing, and Ink and
        /// SandPuff then emit nothing.
        /// </summary>
        private ParticleSystem PuffSystem()
        {
            if (_critterPuff != null)
            {
                return _critterPuff;
            }
            if (_sprayShader == null)
            {
                return null;
            }
            _critterPuffLook = new Material(_sprayShader) { name = "FA_CritterPuff" };
            Lend(_critterPuffLook, NoiseId, "_SeaNoise");
            _critterPuffLook.renderQueue = 3500;
            _critterPuff = Particles("FA_CritterPuff", _critterPuffLook, VeilProps, 0f, ParticleSystemRenderMode.Billboard);
            Fade(_critterPuff, 0.1f);
            ParticleSystem.SizeOverLifetimeModule size = _critterPuff.sizeOverLifetime;
            size.enabled = true;
            // Particles grow from 0.6 to 1.7 times their start size over their life.
            size.size = new ParticleSystem.MinMaxCurve(1.0f, AnimationCurve.Linear(0.0f, 0.6f, 1.0f, 1.7f));
            ParticleSystem.LimitVelocityOverLifetimeModule limit = _critterPuff.limitVelocityOverLifetime;
            limit.enabled = true;
            // The limit of 100 is rarely reached. The drag of 2 is what slows the puffs after
            // launch.
            limit.limit = 100f;
            limit.dampen = 0.0f;
            limit.drag = new ParticleSystem.MinMaxCurve(2.0f);
            limit.multiplyDragByParticleSize = false;
            limit.multiplyDragByParticleVelocity = false;
            return _critterPuff;
        }

        /// <summary>
        /// Nulls Step on the previous place's groups and on the cave groups, so Pass calls
        /// WakeGroup before they animate again. Setting _critterOf to int.MinValue makes the next
        /// Critters call treat the place as new.
        /// </summary>
        private void ResetCritters(bool release)
        {
            if (_critterOf >= 0)
            {
                foreach (FinalAscentShoreFlat.CritterGroup g in FinalAscentShoreFlat.CritterPlan(_critterOf))
                {
                    g.Step = null;
                }
            }
            foreach (FinalAscentShoreFlat.CritterGroup g in _caveCritters)
            {
                g.Step = null;
            }
            _caveCritters = new List<FinalAscentShoreFlat.CritterGroup>();
            _critterOf = int.MinValue;
            ResetSquids();
            // Halo meshes are destroyed here because they are built per group.
            foreach (Mesh mesh in _halos.Values)
            {
                if (mesh != null)
                {
                    Destroy(mesh);
                }
            }
            _halos.Clear();
            if (_critterBatch != null)
            {
                // With release true the batch's resources are released and live puffs cleared.
                // With false only the batch contents are cleared for reuse.
                if (release)
                {
                    _critterBatch.Release();
                }
                else
                {
                    _critterBatch.Clear();
                }
            }
            if (release && _critterPuff != null)
            {
                _critterPuff.Clear();
            }
        }
    }
}
