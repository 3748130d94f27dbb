/*
 * Runs a shark in the flood. On the host, ThinkShark moves it between the modes In, Hunt, Away,
 * Lurk and Out, and Hunt decides the bites; MoveShark steers, paces and sets the depth of
 * _sharkPos inside the tide box. SendShark passes the place, position, velocity, mode and any
 * bitten view id by RPC to other players that SharkCapable accepts; HearShark and Heard store that
 * state on a client, and DrawShark carries it forward and draws it. Bitten gives sound, splash and
 * bubbles near the box on host and clients, while ApplyBite harms only the bitten Character's own
 * client. SpectateDive separately pulls a spectator's camera under water when the watched
 * Character's head is submerged.
 */
using System;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;


namespace TrueFinalAscent
{
    using Player = Photon.Realtime.Player;
    internal sealed partial class FinalAscentFlood
    {
        /// <summary>
        /// The Character the camera follows for a spectating local player: non-null only while the
        /// local Character is dead or fully passed out and the camera is on someone else.
        /// </summary>
        internal static Character Spectated
        {
            get
            {
                Character me = Character.localCharacter;
                Character one = MainCameraMovement.specCharacter;
                // A living, conscious local player gets null, so SpectateDive leaves the normal
                // camera alone.
                if (me == null || me.data == null
                    || (!me.data.dead && !me.data.fullyPassedOut)
                    || one == null || one == me)
                {
                    return null;
                }

                return one;
            }
        }

        // While a watched Character's head is under water, the camera is
        // pulled down below the surface toward the head, blended in over the
        // first 0.8 m of depth.
        internal static void SpectateDive(Transform cam)
        {
            FinalAscentFlood flood = _instance;
            Character one = Spectated;
            if (flood == null || !flood._active || cam == null || one == null
                || one.refs == null || one.refs.ragdoll == null)
            {
                return;
            }

            // depth is how far the head sits under its own surface sample; with the surface at 10
            // and the head at 9, depth is 1 and the dive goes ahead.
            Vector3 head = one.Head;
            float surface = flood.SurfaceAt(head);
            float depth = surface - head.y;
            if (depth <= 0f)
            {
                return;
            }

            Vector3 at = cam.position;
            float water = flood.SurfaceAt(at);
            // When the surface sampled at the camera is lower than the head, the head's surface
            // (depth + head.y) is used instead, so the camera is still judged against water that
            // covers the head.
            if (water < head.y)
            {
                water = depth + head.y;
            }

            // The camera must end up at least 0.3 m under the surface; one already there is not
            // moved.
            float ceiling = water - 0.3f;
            if (at.y <= ceiling)
            {
                return;
            }

            // where is the fraction of the head-to-camera line at which that line reaches the
            // ceiling height. With the head at 9, the camera at 12 and water at 10, the ceiling is
            // 9.7 and where = 0.7 / 3 ≈ 0.23. If the ceiling is below the head, the clamp gives 0
            // and the point is the head itself.
            float drop = at.y - head.y;
            float where = drop > 0.001f
                ? Mathf.Clamp01((ceiling - head.y) / drop) : 0f;

            // SmoothStep clamps its input, so the pull is 0.5 at 0.4 m of depth and complete from
            // 0.8 m down; the camera is lerped from its spot toward the point on the head line.
            float blend = Mathf.SmoothStep(0f, 1f, (depth / 0.8f));
            cam.position = Vector3.Lerp(at, Vector3.Lerp(head, at, where), blend);
        }

        /// <summary>
        /// Host-side mode logic, called with the current time, the shark's tide box and its water
        /// level. The leave checks run before the switch, so a mode's own step can run in the same
        /// call that sends it Out.
        /// </summary>
        private void ThinkShark(float now, TideBox b, float level)
        {
            // Where the group is tells when the shark can tell the group is gone.
            Vector3 group;
            // A found group refreshes _sharkGroup and clears the lonely timer to -1; a missing
            // group starts the timer only once and keeps its first start time.
            if (GroupIn(b, out group))
            {
                _sharkGroup = group;
                _sharkLonelySince = -1f;
            }
            else if (_sharkLonelySince < 0f)
            {
                _sharkLonelySince = now;
            }

            if (_sharkMode != SharkMode.Out)
            {
                // The reasons are tested in order and the first match is logged. Time runs out at
                // _sharkUntil, SharkCalm returning false comes next, and last is a group missing
                // for more than 15 s.
                string gone = now >= _sharkUntil
                    ? "time is up"
                    : !SharkCalm() ? "the water changed or a pause holds"
                    : _sharkLonelySince >= 0f
                        && now - _sharkLonelySince > 15f ? "the group left"
                    : null;
                if (gone != null)
                {
                    Plugin.Log.LogInfo("[FinalAscent] Shark: leaves (" + gone + ").");
                    SharkTo(SharkMode.Out);
                }
            }

            switch (_sharkMode)
            {
                // In: from 2 s into the mode, a pick is tried every 0.25 s. A pick sets a 30–50 s
                // active time and breaks out before the lurk test below.
                case SharkMode.In:
                    // After 2 s a Character in the water is picked; with
                    // nobody, the shark lurks once near the group or after 25 s.
                    if (now - _sharkModeAt >= 2f && now >= _sharkPreyAt)
                    {
                        _sharkPreyAt = now + 0.25f;
                        _sharkPrey = PickPrey(b, level);
                        if (_sharkPrey != null)
                        {
                            _sharkUntil = now + UnityEngine.Random.Range(30f, 50f);
                            SharkTo(SharkMode.Hunt);
                            Plugin.Log.LogInfo(string.Format(
                                "{0} Shark: picked {1}, active for {2:0} s.",
                                Tag, _sharkPrey.characterName,
                                _sharkUntil - now));
                            break;
                        }
                    }

                    // With no pick, the shark starts lurking once it is within 45 m flat of the
                    // group or has spent more than 25 s in this mode. _sharkPreyAt = now lets Lurk
                    // try a pick at once.
                    if (Flat(_sharkPos - _sharkGroup) < 45f
                        || now - _sharkModeAt > 25f)
                    {
                        _sharkUntil = now + UnityEngine.Random.Range(30f, 50f);
                        _sharkPreyAt = now;
                        SharkTo(SharkMode.Lurk);
                        Plugin.Log.LogInfo(string.Format(
                            "{0} Shark: arrived with nobody in the water,"
                            + " lurking for {1:0} s.", Tag,
                            _sharkUntil - now));
                    }

                    break;

                case SharkMode.Hunt:
                    Hunt(now, b, level);
                    break;

                // Away: _sharkUntil is not renewed here, so the time set on entering Hunt or Lurk
                // still bounds the whole visit.
                case SharkMode.Away:
                    // 10 s after the bite: someone in the water means hunt
                    // again, nobody means lurk.
                    if (now - _sharkModeAt >= 10f)
                    {
                        _sharkPrey = PickPrey(b, level);
                        _sharkPreyAt = now;
                        SharkTo(_sharkPrey != null
                            ? SharkMode.Hunt : SharkMode.Lurk);
                    }

                    break;

                // Lurk repicks every 0.25 s, but only once now passes _sharkPreyAt, which
                // LoseTarget pushes 5–10 s ahead.
                case SharkMode.Lurk:
                    if (now >= _sharkPreyAt)
                    {
                        _sharkPreyAt = now + 0.25f;
                        _sharkPrey = PickPrey(b, level);
                        if (_sharkPrey != null)
                        {
                            SharkTo(SharkMode.Hunt);
                        }
                    }

                    break;

                // Out ends the shark when it is more than 4 m past either x end of the box, or
                // after 40 s in this mode if it never gets there. Only Out lifts MoveShark's x
                // clamp, so only Out can reach those ends.
                case SharkMode.Out:
                    if (_sharkPos.x < b.X.x - 4f || _sharkPos.x > b.X.y + 4f
                        || now - _sharkModeAt > 40f)
                    {
                        EndShark(true, "swam out");
                    }

                    break;
            }
        }

        /// <summary>
        /// One hunting step. It drops the prey if the Character no longer counts as prey, has
        /// stayed deep too long or is not being closed on. Otherwise it bites once the mouth is
        /// close enough.
        /// </summary>
        private void Hunt(float now, TideBox b, float level)
        {
            if (!Prey(_sharkPrey, b, level))
            {
                LoseTarget(now, "left the water");
                return;
            }

            // A chased Character who stays below the canyon's twilight line
            // for more than 6 s is off the menu for 8 s.
            if (SharkDeep(_sharkPrey))
            {
                // _sharkDeepSince marks when the prey first went deep and goes back to -1 whenever
                // it comes up, so only an unbroken stay of more than 6 s counts.
                if (_sharkDeepSince < 0f)
                {
                    _sharkDeepSince = now;
                }
                else if (now - _sharkDeepSince > 6f)
                {
                    // The ignore entry is keyed by ViewID and holds an expiry in Time.time
                    // seconds. Prey checks it, so PickPrey skips this Character until then.
                    _sharkIgnore[_sharkPrey.photonView.ViewID]
                        = now + 8f;
                    LoseTarget(now, "stays below the canyon's twilight line");
                    return;
                }
            }
            else
            {
                _sharkDeepSince = -1f;
            }

            // The mouth is 2 m ahead on the heading; within 1.7 m of the
            // chased Character is the bite.  5 s without getting at least
            // 1 m closer puts him off the menu for 8 s.
            Vector3 mouth = _sharkPos + SharkHeading() * 2f;
            // The mouth follows SharkHeading, which includes the dive tilt, so a shark sloping
            // down bites below its own depth.
            Vector3 target = _sharkPrey.Center;
            if (Vector3.Distance(mouth, target) <= 1.7f)
            {
                Bite(_sharkPrey, mouth);
                return;
            }

            float range = Vector3.Distance(_sharkPos, target);
            // Progress only counts when the range drops more than 1 m below the best range so far.
            // With a best of 20 m set at t = 0, ranges of 19.5 m do not count, and at t > 5 s the
            // prey is dropped.
            if (range < _sharkPreyBest - 1f)
            {
                _sharkPreyBest = range;
                _sharkPreyBestAt = now;
            }
            else if (now - _sharkPreyBestAt > 5f)
            {
                _sharkIgnore[_sharkPrey.photonView.ViewID] = now + 8f;
                LoseTarget(now, "is out of reach");
            }
        }

        private void LoseTarget(float now, string why)
        {
            // The 5–10 s relief goes into _sharkPreyAt, which Lurk waits out before picking again.
            float relief = UnityEngine.Random.Range(5f, 10f);
            Plugin.Log.LogInfo(string.Format(
                "{0} Shark: target {1} {2} - lurks {3:0} s.", Tag,
                _sharkPrey != null ? _sharkPrey.characterName : "?", why,
                relief));
            _sharkPrey = null;
            _sharkPreyAt = now + relief;
            SharkTo(SharkMode.Lurk);
        }

        private Character PickPrey(TideBox b, float level)
        {
            // One Character picked at random among those in the tide and not
            // below the twilight line.
            Character pick = null;
            int seen = 0;
            foreach (Character one in Character.AllCharacters)
            {
                if (!Prey(one, b, level) || SharkDeep(one))
                {
                    continue;
                }

                // Reservoir choice in one pass: the k-th eligible Character replaces the pick with
                // chance 1/k (Random.Range on ints excludes its max). With three eligible, each
                // ends as the pick with chance 1/3. With none, the result is null.
                if (UnityEngine.Random.Range(0, ++seen) == 0)
                {
                    pick = one;
                }
            }

            return pick;
        }

        /// <summary>
        /// Prey when alive, networked, not a ball, not spared by a rest pause, shark-capable,
        /// outside the dive cave, not on an unexpired ignore and in the tide.
        /// </summary>
        private bool Prey(Character one, TideBox b, float level)
        {
            if (!Living(one) || one.photonView == null
                || FinalAscentBallBody.IsBall(one)
                || FinalAscentRestPause.Spares(one) || !SharkCapable(one)
                || FinalAscentShoreFlat.InDiveCave(one.Center))
            {
                return false;
            }

            float until;
            // The expiry is compared with Time.time, the same clock as the now passed to
            // ThinkShark and Hunt.
            if (_sharkIgnore.TryGetValue(one.photonView.ViewID, out until)
                && Time.time < until)
            {
                return false;
            }

            return InTide(one, b, level);
        }

        /// <summary>
        /// In the tide means the center is inside the box with no margin and is either below the
        /// level, or within 0.6 m above it for a floating Character, or else the head is more than
        /// 0.05 m under.
        /// </summary>
        private static bool InTide(Character one, TideBox b, float level)
        {
            Vector3 center = one.Center;
            if (!b.Holds(center, 0f))
            {
                return false;
            }

            if (center.y < level || (FinalAscentSizeWater.Floats(one)
                && center.y < level + 0.6f))
            {
                return true;
            }

            // The head test covers a Character whose center is above the level; with no ragdoll or
            // no head part, the answer is false.
            var parts = one.refs.ragdoll != null ? one.refs.ragdoll.partDict : null;
            Bodypart head;
            return parts != null && parts.TryGetValue(BodypartType.Head, out head)
                && head != null && head.transform.position.y < level - 0.05f;
        }

        private void Bite(Character prey, Vector3 mouth)
        {
            Plugin.Log.LogInfo("[FinalAscent] Shark: bites " + prey.characterName + ".");

            // The escape direction runs flat from the prey to the shark, so the shark turns away
            // from the bite. When the shark is straight above or below, it falls back to the
            // reverse of the heading. A random ±40° yaw spreads the exits, and the target lies 30
            // m out.
            Vector3 dir = _sharkPos - prey.Center;
            dir.y = 0f;
            dir = dir.sqrMagnitude > FoamFrozen ? dir.normalized : -_sharkDir;
            dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-40f, 40f), 0f) * dir;
            _sharkAway = _sharkPos + dir * 30f;
            _sharkPrey = null;
            SharkTo(SharkMode.Away);

            // The forced send carries the bitten ViewID to clients, while the host runs Bitten
            // itself for its own effects and for its own Character.
            int view = prey.photonView.ViewID;
            SendShark(true, view);
            Bitten(_sharkPlace, view, mouth);
        }

        private void EndShark(bool sound, string why)
        {
            // The place is kept before the reset so the all-clear can still look up the box.
            // SendShark also runs before _sharkPlace becomes -1, so clients are told the old place
            // with mode None.
            int place = _sharkPlace;
            Plugin.Log.LogInfo("[FinalAscent] Shark: gone (" + why + ").");
            _sharkMode = SharkMode.None;
            _sharkPrey = null;
            // The next roll is 50–70 s later by Time.time.
            _sharkRollAt = Time.time + UnityEngine.Random.Range(50f, 70f);
            SendShark(true, 0);
            _sharkPlace = -1;
            if (sound)
            {
                SharkGone(place);
            }
        }

        private void MoveShark(float now, float dt, TideBox b, float level)
        {
            // reach is the turn rate in degrees per second, 70 unless a mode changes it.
            float reach = 70f;
            Vector3 target;
            float speed;
            switch (_sharkMode)
            {
                case SharkMode.Hunt:
                    target = _sharkPrey != null
                        ? _sharkPrey.Center : _sharkGroup;
                    speed = SharkHuntSpeed;
                    // Within 6 m flat of the target, the turn rate jumps to 200°/s so the shark
                    // can swing onto a nearby prey.
                    reach = Flat(target - _sharkPos) < 6f
                        ? 200f : SharkTurnHunt;
                    break;

                case SharkMode.Away:
                    target = _sharkAway;
                    // Swimming away, the speed eases from 3.4 to 1.9 m/s over the first 10 s of
                    // Away; Lerp clamps beyond that.
                    speed = Mathf.Lerp(3.4f, 1.9f,
                        (now - _sharkModeAt) / 10f);
                    break;

                case SharkMode.Lurk:
                    // Circling the group at 18 m in the lurk turn direction,
                    // the point kept to the water's edge.
                    _sharkLurkAngle += _sharkLurkTurn * 1.9f
                        / 18f * dt;
                    target = _sharkGroup + new Vector3(
                        Mathf.Cos(_sharkLurkAngle), 0f,
                        Mathf.Sin(_sharkLurkAngle)) * 18f;
                    target = SharkLurkEdge(target);
                    speed = 1.9f;
                    break;

                case SharkMode.Out:
                    // Out past the nearer end of the box, at the same depth.
                    {
                        // The nearer x end is picked by comparing with the box's middle; the point
                        // lies 30 m past it, beyond the 4 m margin that ThinkShark's Out test ends
                        // on.
                        float mid = 0.5f * (b.X.x + b.X.y);
                        target = new Vector3(
                            _sharkPos.x >= mid
                                ? b.X.y + 30f : b.X.x - 30f,
                            _sharkPos.y, _sharkPos.z);
                    }
                    speed = SharkOutSpeed;
                    break;

                default:
                    // Every other mode, In included, heads for the group, at 6 m/s while more than
                    // 70 m away flat.
                    target = _sharkGroup;
                    speed = Flat(_sharkGroup - _sharkPos) > 70f
                        ? 6f : SharkHuntSpeed;
                    break;
            }

            Vector3 flat = target - _sharkPos;
            flat.y = 0f;
            // A target straight above or below gives no flat direction, so the current heading is
            // kept.
            Vector3 wish = flat.sqrMagnitude > FoamFrozen
                ? flat.normalized : _sharkDir;

            // The steering probe runs at 10 Hz; between two probes the last
            // answer stands.  While hunting, the probe reaches no further
            // than the target.
            if (now >= _sharkSteerAt)
            {
                _sharkSteerAt = now + 0.1f;
                // While hunting, the probe stops 0.5 m short of the target (at least 1.5 m), so
                // floor and terrain past the prey do not reject the heading straight at it.
                float wall = _sharkMode == SharkMode.Hunt
                    ? Mathf.Max(1.5f, Flat(target - _sharkPos) - 0.5f)
                    : float.MaxValue;
                _sharkSteer = SteerClear(wish, b, level, wall);
            }

            // With the max magnitude change at 0, RotateTowards only turns. At 70°/s and dt =
            // 0.02, that is 1.4° per step toward the last steering answer.
            _sharkDir = Vector3.RotateTowards(
                _sharkDir, _sharkSteer, reach * Mathf.Deg2Rad * dt, 0f);
            _sharkDir.y = 0f;
            _sharkDir = _sharkDir.sqrMagnitude > 0.0001f
                ? _sharkDir.normalized : wish;
            // Speed moves toward the mode's speed at 3 m/s per second.
            _sharkSpeed = Mathf.MoveTowards(_sharkSpeed, speed,
                3f * dt);

            Vector3 next = _sharkPos + _sharkDir * (_sharkSpeed * dt);
            // z always stays 2 m inside the box; x is left free only in Out, so the shark can swim
            // out past the ends.
            next.z = Mathf.Clamp(next.z, b.Z.x + 2f,
                b.Z.y - 2f);
            if (_sharkMode != SharkMode.Out)
            {
                next.x = Mathf.Clamp(next.x, b.X.x + 2f,
                    b.X.y - 2f);
            }

            float floor = SharkFloorAt(next.x, next.z);

            // Too shallow at the step or 2 m ahead, or terrain in the way:
            // hold the step and halve the speed.
            Vector3 ahead = next + _sharkDir * 2f;
            // 0.84 m of water under the step and 2 m ahead is the least allowed. The sphere cast
            // reaches 2 m past this step's travel.
            if (level - floor < 0.84f
                || level - SharkFloorAt(ahead.x, ahead.z) < 0.84f
                || SharkBlocked(_sharkPos, _sharkDir, 2f + _sharkSpeed * dt))
            {
                next.x = _sharkPos.x;
                next.z = _sharkPos.z;
                // The floor is sampled again at the held spot, since the depth limits below use
                // it.
                _sharkSpeed *= 0.5f;
                floor = SharkFloorAt(next.x, next.z);
            }

            float ceiling = SharkCeiling(level);
            float deep = SharkCanyonLow(next.x, next.z);

            // Already deeper than the canyon allows at the step: hold it.
            if (_sharkPos.y < deep - 0.5f)
            {
                next.x = _sharkPos.x;
                next.z = _sharkPos.z;
                _sharkSpeed *= 0.5f;
                floor = SharkFloorAt(next.x, next.z);
                deep = SharkCanyonLow(next.x, next.z);
            }

            // The depth goes toward the prey's height (hunting), a little
            // below the ceiling (swimming away) or the ceiling, kept between
            // the floor clearance and the ceiling.
            float stall = Mathf.Max(Mathf.Max(floor, SharkDecorAt(next.x, next.z))
                + 0.65f, deep);
            float rival = _sharkMode == SharkMode.Hunt && _sharkPrey != null
                ? _sharkPrey.Center.y
                : _sharkMode == SharkMode.Away
                    ? Mathf.Lerp(stall, ceiling, 0.4f) : ceiling;
            // When the lowest allowed height reaches the ceiling, the shark is pinned to the
            // ceiling. Otherwise the wanted height is clamped into that band.
            rival = stall < ceiling ? Mathf.Clamp(rival, stall, ceiling) : ceiling;
            // Vertical speed is 1.5 × the height gap, capped at ±2.5 m/s; a gap of 2 m gives -3,
            // capped to -2.5.
            _sharkVy = Mathf.Clamp((rival - _sharkPos.y) * 1.5f,
                -2.5f, 2.5f);
            next.y = _sharkPos.y + _sharkVy * dt;
            next.y = stall < ceiling
                ? Mathf.Clamp(next.y, stall, ceiling) : ceiling;

            _sharkPos = next;
        }

        // The first of the tried turns whose look-ahead stays inside the
        // box, keeps 1.4 m of water at the point and halfway there, and has
        // no terrain in the way; with none, the way it came.
        private Vector3 SteerClear(Vector3 wish, TideBox b, float level,
            float reach)
        {
            // The look-ahead is at least 4 m and grows with speed (6 m/s gives 7.2 m), but never
            // past reach, which Hunt caps at the target.
            float look = Mathf.Min(
                Mathf.Max(4f, _sharkSpeed * 1.2f), reach);
            for (int i = 0; i < SharkTries.Length; i++)
            {
                // The tried angles are scaled by _sharkLurkTurn, so the side tried for a given
                // entry follows the lurk turn direction.
                float turn = SharkTries[i] * _sharkLurkTurn;
                Vector3 heading = Quaternion.Euler(0f, turn, 0f) * wish;
                Vector3 ahead = _sharkPos + heading * look;
                Vector3 near = _sharkPos + heading * (0.5f * look);
                // Only the z bounds are tested here; x is left to MoveShark's clamp. The 1.4 m
                // depth asked here is stricter than MoveShark's 0.84 m step check.
                if (ahead.z < b.Z.x + 2f
                    || ahead.z > b.Z.y - 2f
                    || level - SharkFloorAt(ahead.x, ahead.z) < 1.4f
                    || level - SharkFloorAt(near.x, near.z) < 1.4f
                    || SharkBlocked(_sharkPos, heading, look + 2f))
                {
                    continue;
                }

                return heading;
            }

            // Turning back is the answer when every tried heading fails.
            return -_sharkDir;
        }

        // The terrain along the swim line, swept with the hull's sphere.
        private static bool SharkBlocked(Vector3 from, Vector3 dir, float reach)
        {
            // A 0.55 m sphere is swept against the terrain mask only, with triggers ignored.
            RaycastHit hit;
            return Physics.SphereCast(from, 0.55f, dir, out hit, reach,
                HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Length in the horizontal plane, ignoring y.
        /// </summary>
        private static float Flat(Vector3 v)
        {
            return Mathf.Sqrt(v.x * v.x + v.z * v.z);
        }

        // The swim line plus the dive tilt, for the mouth and the draw.
        private Vector3 SharkHeading()
        {
            // Speed is floored at 0.5 so a stopped shark still points along _sharkDir and vertical
            // speed does not fully take over. The y part is held within ±0.35 of the length; with
            // 2 m/s flat and -2.5 m/s vertical, the length is ≈ 3.2 and y is clamped to ≈ -1.12.
            Vector3 heading = _sharkDir * Mathf.Max(_sharkSpeed, 0.5f)
                + Vector3.up * _sharkVy;
            heading.y = Mathf.Clamp(heading.y,
                -0.35f * heading.magnitude,
                0.35f * heading.magnitude);
            return heading.sqrMagnitude > 0.0001f ? heading.normalized : _sharkDir;
        }

        // The host sends the place, position, velocity, mode and the view
        // id of a Character just bitten (0 for none) to every other player
        // who has the mod: forced on changes, else at most every 0.2 s or
        // when the mode changed.
        private void SendShark(bool force, int bite)
        {
            // Nothing is sent outside a room, and the send time is not renewed then.
            if (!PhotonNetwork.InRoom)
            {
                return;
            }

            float now = Time.time;
            // An unforced call sends only when 0.2 s have passed since the last send or the mode
            // differs from the one last sent.
            if (!force && now < _sharkSendAt && _sharkMode == _sharkSent)
            {
                return;
            }

            Character me = Character.localCharacter;
            // The RPC goes out on the local Character's PhotonView; with no local Character
            // nothing is sent and the throttle is left as it was.
            PhotonView anchor = me != null && me.refs != null
                ? me.refs.view : null;
            if (anchor == null)
            {
                return;
            }

            _sharkSendAt = now + 0.2f;
            _sharkSent = _sharkMode;
            // move is a velocity, the tilted heading times speed (at least 0.1), and zero with no
            // shark, which is what clients carry the position forward with.
            Vector3 move = _sharkMode == SharkMode.None
                ? Vector3.zero : SharkHeading() * Mathf.Max(_sharkSpeed, 0.1f);
            foreach (Player other in PhotonNetwork.PlayerListOthers)
            {
                if (!SharkCapable(other))
                {
                    continue;
                }

                // Each capable player gets the RPC addressed to them alone; players that
                // SharkCapable rejects get nothing.
                anchor.RPC(SharkRpc, other,
                    _sharkPlace, _sharkPos, move, (int)_sharkMode, bite);
            }
        }

        // The host's shark message, received on a client.
        internal static void HearShark(int place, Vector3 at, Vector3 move,
            int mode, int bite)
        {
            FinalAscentFlood flood = _instance;
            // The shark's host ignores these messages.
            if (flood == null || SharkHosting)
            {
                return;
            }

            // The received integer is clamped to 0–5 before the enum cast, so an out-of-range
            // value lands on an end value.
            flood.Heard(place, at, move, (SharkMode)Mathf.Clamp(mode, 0, 5), bite);
        }

        private void Heard(int place, Vector3 at, Vector3 move, SharkMode mode,
            int bite)
        {
            // first is true when a shark was already being heard within the last 2.5 s; only when
            // it is false does the draw position snap and a new In raise the warning.
            bool first = _sharkHeard != SharkMode.None
                && Time.time - _sharkHeardAt < 2.5f;
            if (bite != 0)
            {
                // Clients are not sent the mouth, so it is rebuilt 2 m ahead of the position along
                // the velocity, or along world forward when still.
                Bitten(place, bite, at + (move.sqrMagnitude > 0.0001f
                    ? move.normalized : Vector3.forward) * 2f);
            }

            if (mode == SharkMode.None)
            {
                // The all-clear plays only if a shark was being heard, so repeated None messages
                // stay silent.
                if (_sharkHeard != SharkMode.None)
                {
                    SharkGone(_sharkHeardPlace);
                }

                _sharkHeard = SharkMode.None;
                return;
            }

            if (!first)
            {
                _sharkDrawPos = at;
                _sharkDrawDir = move.sqrMagnitude > 0.0001f
                    ? move.normalized : Vector3.forward;
                if (mode == SharkMode.In)
                {
                    SharkWarn(place);
                }
            }

            _sharkHeard = mode;
            _sharkHeardPlace = place;
            _sharkHeardPos = at;
            _sharkHeardVel = move;
            _sharkHeardAt = Time.time;
        }

        // A bite as seen from this client: sounds, splash and bubbles when
        // near the place, and the bite itself only on the bitten
        // Character's own client.
        private void Bitten(int place, int view, Vector3 mouth)
        {
            // The level is NaN when the place names no known box; splash and bubbles are then
            // skipped, but the bite sound and the harm are not.
            int at = IndexOf(place);
            float level = at >= 0 ? LevelOf(_boxes[at].Floor) : float.NaN;
            if (AtSharkPlace(place))
            {
                bool swallowed = Swallows(view);
                SharkVoices();
                _sharkNear.transform.position = mouth;
                SharkPlay(_sharkNear, SharkSound(SharkBiteSounds), 1f, "bite");
                if (swallowed)
                {
                    SharkPlay(_sharkNear, SharkSound(SharkGulpSounds), 1f, "gulp");
                }

                // A splash only when the tide is not frozen and the mouth is less than 2.5 m under
                // the level, or above it.
                if (!float.IsNaN(level) && !TideFrozen && level - mouth.y
                    < 2.5f)
                {
                    AudioClip clip = SharkSound(SharkSplashSounds);
                    if (clip != null)
                    {
                        _sharkNear.PlayOneShot(clip, 0.7f);
                    }

                    Splash(new Vector3(mouth.x, level, mouth.z),
                        swallowed ? 1f : ClamSeat, 1f, true);
                }

                if (_bubbles != null && !float.IsNaN(level))
                {
                    // Swallowing gives 48 bubbles; the flag i % 3 != 0 is true for two of every
                    // three.
                    int most = swallowed ? 48 : AttachMost;
                    for (int i = 0; i < most; i++)
                    {
                        Emit(mouth + UnityEngine.Random.insideUnitSphere * 0.5f,
                            level - mouth.y, i % 3 != 0, false);
                    }
                }
            }

            // The harm is checked apart from the distance test, so the bitten player is hurt
            // wherever their camera is.
            Character me = Character.localCharacter;
            if (me != null && me.refs != null && me.refs.view != null
                && me.refs.view.ViewID == view)
            {
                ApplyBite(me);
            }
        }

        // Swallowed whole: floating at a small size, not shielded and not
        // spared by a rest pause.
        private static bool Eaten(Character one)
        {
            return FinalAscentSizeWater.Floats(one)
                && !FinalAscentThunder.Shielded(one)
                && !FinalAscentRestPause.Spares(one);
        }

        /// <summary>
        /// Looks up the Character by ViewID and reports a swallow only when FinalAscentSizeBody.Any
        /// holds, that Character is alive and Eaten holds for it. An unknown id gives false.
        /// </summary>
        private static bool Swallows(int view)
        {
            if (!FinalAscentSizeBody.Any)
            {
                return false;
            }

            foreach (Character one in Character.AllCharacters)
            {
                if (one == null || one.photonView == null
                    || one.photonView.ViewID != view)
                {
                    continue;
                }

                return one.data != null && !one.data.dead && Eaten(one);
            }

            return false;
        }

        // On the bitten Character's own client: Injury 0.3 and a 30 s air
        // cut, or full Injury and death when swallowed.
        private void ApplyBite(Character me)
        {
            // Dead, afflictions-less or rest-spared Characters take nothing.
            if (me.data == null || me.data.dead
                || me.refs.afflictions == null
                || FinalAscentRestPause.Spares(me))
            {
                return;
            }

            bool swallowed = Eaten(me);

            FinalAscentBoneHarm.Mark(1f, false);
            // TideDrowse is set only around AddStatus, and the finally clears it even if AddStatus
            // throws.
            TideDrowse = true;
            try
            {
                me.refs.afflictions.AddStatus(
                    CharacterAfflictions.STATUSTYPE.Injury,
                    swallowed ? 1f : 0.3f, false, true, true, false, false);
            }
            finally
            {
                TideDrowse = false;
            }

            if (swallowed)
            {
                FinalAscentMiniRules.Kill(me, "eaten by the shark");
                return;
            }

            if (!NoAir)
            {
                // Air drops by 30 s but not below 0.05, unless it was already lower. 40 s becomes
                // 10 s, 20 s becomes 0.05 and 0.02 stays 0.02.
                _air = Mathf.Max(Mathf.Min(_air, 0.05f), _air - 30f);
                _airSend = 0f;
            }

            Plugin.Log.LogInfo(string.Format(
                "{0} Shark: bitten (Injury {1:0.00}, air -{2:0} s).",
                Tag, 0.3f, 30f));
        }

        // The host draws its own shark; a client draws the last heard
        // position carried ahead by its velocity for up to 2.5 s, then fades
        // it out over 2 s.  A wake ring trails behind it near the surface.
        private void DrawShark(bool hosting)
        {
            // dt is capped at 0.1 s so a long frame does not jump the smoothing or the swim phase.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            Vector3 place;
            Vector3 tilted;
            float speed;
            int at;
            float fade = 1f;
            if (hosting && _sharkMode != SharkMode.None)
            {
                place = _sharkPos;
                tilted = SharkHeading();
                speed = _sharkSpeed;
                at = _sharkPlace;
            }
            else if (!hosting && _sharkHeard != SharkMode.None)
            {
                float quiet = Time.time - _sharkHeardAt;
                if (quiet > 2.5f)
                {
                    // Silence past 2.5 s fades the shark out linearly over the next 2 s. At 4.5 s
                    // the heard state is dropped and the all-clear plays.
                    fade = 1f - (quiet - 2.5f) / 2f;
                    if (fade <= 0f)
                    {
                        _sharkHeard = SharkMode.None;
                        SharkGone(_sharkHeardPlace);
                        return;
                    }
                }

                // The heard position is carried forward by the heard velocity for at most 2.5 s. A
                // gap of more than 6 m (36 squared) snaps the drawn position; smaller gaps close
                // at 1 − e^(−6·dt), about 9.5% per frame at 60 fps.
                Vector3 projected = _sharkHeardPos + _sharkHeardVel
                    * Mathf.Min(quiet, 2.5f);
                _sharkDrawPos = (projected - _sharkDrawPos).sqrMagnitude
                        > 36f
                    ? projected
                    : Vector3.Lerp(_sharkDrawPos, projected,
                        1f - Mathf.Exp(-6f * dt));
                if (_sharkHeardVel.sqrMagnitude > FoamFrozen)
                {
                    // The drawn heading turns toward the heard velocity at rate 5 and stays put
                    // while the shark is nearly still.
                    _sharkDrawDir = Vector3.Slerp(_sharkDrawDir,
                        _sharkHeardVel.normalized,
                        1f - Mathf.Exp(-5f * dt));
                }

                place = _sharkDrawPos;
                tilted = _sharkDrawDir;
                speed = _sharkHeardVel.magnitude;
                at = _sharkHeardPlace;
            }
            else
            {
                return;
            }

            int index = IndexOf(at);
            Camera eye = Eye();
            if (index < 0 || eye == null || _seaLifeShader == null)
            {
                return;
            }

            float level = LevelOf(_boxes[index].Floor);
            float near = Vector3.Distance(eye.transform.position, place);
            // Sharks more than 160 m from the camera are not drawn.
            if (near > 160f)
            {
                return;
            }

            tilted.y = Mathf.Clamp(tilted.y, -0.35f, 0.35f);
            tilted = tilted.sqrMagnitude > 0.0001f ? tilted.normalized : Vector3.forward;
            // The swim phase advances faster with speed, with the factor clamped to 0.6–2.2 of the
            // 1.9 m/s lurk speed.
            _sharkPhase += FinalAscentSeaLife.RateOf(FinalAscentSeaLife.Kind.Shark)
                * Mathf.Clamp(speed / 1.9f, 0.6f, 2.2f) * dt;
            // 400π is 200 whole turns of 2π; taking it off keeps the phase small.
            if (_sharkPhase > 400f * Mathf.PI)
            {
                _sharkPhase -= 400f * Mathf.PI;
            }

            // The material and batch are made once, on the first draw.
            if (_sharkLook == null)
            {
                _sharkLook = FinalAscentSeaLife.MaterialOf(_seaLifeShader, Tag);
                _sharkBatch = new FinalAscentSeaLife.Batch();
            }

            FinalAscentSeaLife.Light(_sharkLook, Lit(),
                TideFrozen ? level : level + 50f);
            // The stroke grows from 0.6 when still to 1.2 at hunt speed, capped at 1.4.
            float stroke = Mathf.Clamp(
                0.6f + 0.6f * speed / SharkHuntSpeed,
                0.6f, 1.4f);
            _sharkBatch.Clear();
            _sharkBatch.Add(FinalAscentSeaLife.Kind.Shark, place,
                1.6f * fade, tilted, _sharkPhase, Color.white, stroke);
            _sharkBatch.Draw(eye, _sharkLook,
                new Bounds(place, Vector3.one * 8f));

            // The wake point sits just under a metre up and a little behind the drawn center. A
            // ring is emitted only when that point is above the level, the shark is within 80 m
            // and moving faster than 0.5 m/s, at most every 0.35 s.
            Vector3 tail = place + Vector3.up * 0.992f
                - tilted * 0.24f;
            if (!TideFrozen && tail.y > level && near < 80f
                && speed > 0.5f && Time.time >= _sharkWakeAt)
            {
                _sharkWakeAt = Time.time + 0.35f;
                EmitRing(new Vector3(tail.x, level, tail.z),
                    0.8f + 0.15f * speed, 0.3f * fade, 1.6f);
            }
        }

        // Whether the camera is within 30 m of the shark's box.
        private bool AtSharkPlace(int place)
        {
            // An unknown place or a missing camera counts as not at the place.
            int at = IndexOf(place);
            Camera eye = Eye();
            return at >= 0 && eye != null
                && _boxes[at].Holds(eye.transform.position, 30f);
        }

        /// <summary>
        /// The warning is heard only within 30 m of the box; the flat voice is reset to normal
        /// pitch because the all-clear raises it.
        /// </summary>
        private void SharkWarn(int place)
        {
            if (!AtSharkPlace(place))
            {
                return;
            }

            SharkVoices();
            _sharkFlat.pitch = 1f;
            AudioClip clip = SharkSound(SharkWarnSounds);
            SharkPlay(_sharkFlat, clip, 1f, "warning");
            if (clip != null)
            {
                _sharkFlat.PlayOneShot(clip);
            }
        }

        private void SharkGone(int place)
        {
            if (!AtSharkPlace(place))
            {
                return;
            }

            SharkVoices();
            // The all-clear plays the flat voice at 1.25 pitch and volume 0.6, with a quiet splash
            // on its own source.
            _sharkFlat.pitch = 1.25f;
            SharkPlay(_sharkFlat, SharkSound(SharkGoneSounds), 0.6f, "all-clear");
            SharkPlay(_sharkSplash, SharkSound(SharkGoneSplashSounds), 0.2f,
                "all-clear splash");
        }

        /// <summary>
        /// Loads one sound set per call, in the listed order; after all seven sets, the counter
        /// stays at 7 and further calls do nothing.
        /// </summary>
        private void WarmSharkSounds()
        {
            if (_sharkWarm >= 7)
            {
                return;
            }

            string[][] sets =
            {
                SharkWarnSounds, SharkGoneSounds, SharkBiteSounds,
                SharkSplashSounds, SharkEyeSounds, SharkGoneSplashSounds,
                SharkGulpSounds
            };
            SharkSound(sets[_sharkWarm++]);
        }

        // The first clip found under any of the names, its audio data
        // loaded if it was not yet.
        private static AudioClip SharkSound(string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                // Names are tried in order, and the first one found wins even if later names would
                // also resolve; with none, the result is null.
                AudioClip hit = FinalAscentLarder.Sound(names[i]);
                if (hit != null)
                {
                    // Unloaded audio data is asked to load, so a clip found here is on its way to
                    // being playable.
                    if (hit.loadState == AudioDataLoadState.Unloaded)
                    {
                        hit.LoadAudioData();
                    }

                    return hit;
                }
            }

            return null;
        }

        private static void SharkPlay(AudioSource source, AudioClip clip,
            float volume, string what)
        {
            // A missing clip is logged by what it was for and nothing plays.
            if (clip == null)
            {
                Plugin.Log.LogInfo("[FinalAscent] Shark sound: " + what
                    + " has no clip.");
                return;
            }

            source.PlayOneShot(clip, volume);
        }

        private void SharkVoices()
        {
            // The three sources are made on first use; they stay unless one of the three is lost,
            // in which case all three are made again.
            if (_sharkFlat != null && _sharkNear != null && _sharkSplash != null)
            {
                return;
            }

            GameObject flat = new GameObject("FA_SharkVoice");
            flat.transform.SetParent(transform, false);
            // The voice and splash sources are 2D and top priority, so warnings and all-clears are
            // heard the same anywhere near the box.
            _sharkFlat = flat.AddComponent<AudioSource>();
            _sharkFlat.spatialBlend = 0f;
            _sharkFlat.priority = 0;
            _sharkFlat.playOnAwake = false;
            _sharkFlat.outputAudioMixerGroup = FinalAscentLarder.Bus();

            GameObject glued = new GameObject("FA_SharkSplash");
            glued.transform.SetParent(transform, false);
            _sharkSplash = glued.AddComponent<AudioSource>();
            _sharkSplash.spatialBlend = 0f;
            _sharkSplash.priority = 0;
            _sharkSplash.playOnAwake = false;
            _sharkSplash.outputAudioMixerGroup = FinalAscentLarder.Bus();

            GameObject near = new GameObject("FA_SharkBite");
            near.transform.SetParent(transform, false);
            // The bite source is 3D with log rolloff from 6 to 90 m and no doppler. Its pitch is
            // ClamSeat, and a low-pass filter sits on it; Bitten moves it to the mouth before each
            // bite.
            _sharkNear = near.AddComponent<AudioSource>();
            _sharkNear.spatialBlend = 1f;
            _sharkNear.playOnAwake = false;
            _sharkNear.rolloffMode = AudioRolloffMode.Logarithmic;
            _sharkNear.priority = 0;
            _sharkNear.minDistance = 6f;
            _sharkNear.maxDistance = 90f;
            _sharkNear.dopplerLevel = 0f;
            _sharkNear.pitch = ClamSeat;
            _sharkNear.outputAudioMixerGroup = FinalAscentLarder.Bus();
            near.AddComponent<AudioLowPassFilter>().cutoffFrequency = EelCutWet;
        }
    }
}
