/*
 * Runs the flooded shore's dolphins and sting eels. For dolphins, the host starts visits and
 * blessings in the per-place arrays of _dolStates and writes each changed array with DolphinWrite.
 * Every client smooths each dolphin's motion, adds splashes and wake rings, and queues three
 * Vector4 records per dolphin in _dolInst for DrawDolphins to submit in one instanced draw. A
 * blessing gives the local scout a timed super swim, tracked by _superUntil. For eels, Eels culls
 * and poses each group per frame and tests it for a shock; EelState reads shock times from
 * _eelFled, and _eelParalysedUntil drives the sink and the early end of the paralysis.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

internal sealed partial class FinalAscentFlood : MonoBehaviour
{
    // ---------------------------------------------------------------- dolphin

    /// <summary>
    /// The debug tool: the host summons the nearest free dolphin of the tide the own scout
    /// swims in.
    /// </summary>
    private void DolphinTool(bool hosting)
    {
        // Nothing happens unless the dolphin tool was asked for this frame.
        if (!Asked(FloodTool.Dolphin))
        {
            return;
        }
        if (!hosting)
        {
            // Only the host goes on, because StartVisit writes the shared dolphin state for the
            // room.
            Plugin.Log.LogInfo("[FinalAscent] Tool: only the host summons a dolphin.");
            return;
        }

        Character me = Character.localCharacter;
        // The clock is read once, so the visit's start time T0 and every later comparison use the
        // same weather-cycle time.
        double raw = FinalAscentWeatherCycle.Raw();
        // The loop also stops at once when there is no local scout. The first box that the living
        // scout swims in and that has dolphin state decides the outcome, because every branch
        // below returns.
        for (int i = 0; me != null && i < _boxes.Count; i++)
        {
            TideBox b = _boxes[i];
            // Skips boxes whose tide does not hold the scout, and places that have no dolphin
            // state yet.
            if (!Living(me) || !InTide(me, b, LevelOf(b.Floor)) || !_dolStates.ContainsKey(b.Place))
            {
                continue;
            }
            List<FinalAscentShoreFlat.DolphinPlan> plans = FinalAscentShoreFlat.DolphinPlans(b.Place);
            // The run key packs place and index as place*256+index; for example, place 3 and
            // dolphin 5 give 773.
            int best = -1;
            float bestDist = float.MaxValue;
            for (int j = 0; j < plans.Count; j++)
            {
                // The nearest one that is ready to swim; failing that, the first ready one.
                if (plans[j].State == 1 && _dolRuns.TryGetValue(b.Place * 256 + j, out DolphinRun dr) && dr.Has)
                {
                    // Distance is measured from the smoothed drawn position, which is where the
                    // player sees the dolphin.
                    float d = Vector3.Distance(dr.Draw, me.Center);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = j;
                    }
                }
                else if (plans[j].State == 1 && best < 0)
                {
                    // A ready dolphin with no drawn run is kept only as a fallback. bestDist stays
                    // at MaxValue, so a drawn ready one found later still replaces it. Once a
                    // drawn one is chosen, undrawn ones are ignored.
                    best = j;
                }
            }
            // StartVisit can still refuse, for example when this dolphin is already out, and then
            // the log below explains why.
            if (best >= 0 && StartVisit(b.Place, best, me, raw, "summoned"))
            {
                Plugin.Log.LogInfo("[FinalAscent] Tool: dolphin summoned.");
                return;
            }
            // Returns even on failure, so later boxes are not tried.
            Plugin.Log.LogInfo("[FinalAscent] Tool: no free dolphin at chain place " + b.Place + " (still planning or visiting).");
            return;
        }
        // Reached when there is no local scout or no box matched.
        Plugin.Log.LogInfo("[FinalAscent] Tool: no dolphin - swim in the tide water of a Flat Shore first.");
    }

    /// <summary>
    /// Start one visit. Returns false if the dolphin is already out: one visit at a time,
    /// however many players are asking.
    /// </summary>
    private bool StartVisit(int place, int index, Character who, double raw, string why)
    {
        // IndexOf is -1 when the place has no tide at all.
        List<FinalAscentShoreFlat.DolphinPlan> plans = FinalAscentShoreFlat.DolphinPlans(place);
        List<ChainInstance> set = FinalAscentChain.Instances;
        // idx indexes _boxes, while place indexes the chain instances and the dolphin tables.
        int idx = IndexOf(place);
        // Refuses for an unknown place, an out-of-range or not-ready plan, missing state, or a
        // scout without a PhotonView, whose ViewID is needed for Target.
        if (idx < 0 || index >= plans.Count || plans[index].State != 1
            || !_dolStates.TryGetValue(place, out DolphinState[] states) || index >= states.Length
            || who.photonView == null)
        {
            return false;
        }

        FinalAscentShoreFlat.Layout lo = FinalAscentShoreFlat.LayoutFor(set[place]);
        FinalAscentShoreFlat.DolphinPlan plan = plans[index];
        Vector3 origin = set[place].Offset;
        // Dolphin poses are worked out relative to the place's offset, so the tide height is
        // turned into the same local frame.
        float level = LevelOf(_boxes[idx].Floor) - origin.y;
        DolphinState cur = states[index];
        // A non-negative T0 marks a visit in progress, so a second request for the same dolphin is
        // refused.
        if (cur.T0 >= 0d)
        {
            return false;
        }
        // The state is built on a copy and put back into the array only after every field is set.
        DolphinState st = cur.Copy();
        st.T0 = raw;
        // Time since the dolphin's base gives its current planned position, from which the visit
        // begins.
        double since = raw - st.Base;
        bool flood = TideFrozen;
        Vector3 from = FinalAscentShoreFlat.DolphinPose(lo, plan, since, level, flood, !flood, out _, out _);
        // Aim for the player, kept just under the tide.
        Vector3 there = who.Center - origin;
        // The target is kept 0.3 u under the tide: a player standing at level+1 gives a target
        // height of level-0.3.
        there.y = Mathf.Min(there.y, level - 0.3f);
        // Spin is -1 or 1 with even odds. It is passed to DolphinEntry and kept in the state.
        st.Spin = UnityEngine.Random.value < 0.5f ? -1 : 1;
        Vector3 lapAt = FinalAscentShoreFlat.DolphinCircle(
            lo, there, FinalAscentShoreFlat.DolphinEntry(from, there, st.Spin), level, flood, 4f);
        // The approach takes as long as the swim out does, at dolphin speed, and never instantly.
        st.Approach = Mathf.Clamp(Vector3.Distance(from, lapAt) / 9f, 0.6f, 40f);
        st.Stay = UnityEngine.Random.Range(60f, 120f);
        // Lap is the clock time when the dolphin reaches its circle. Bless later checks the
        // current time against it.
        st.Lap = raw + st.Approach;
        st.Back = 7f;
        st.Flee = float.NaN;
        // The target is stored as a ViewID so that every client can resolve it with ByView.
        st.Target = who.photonView.ViewID;
        // "-" marks a visit that has not blessed yet; Bless writes either "0" or a list of
        // ViewIDs.
        st.Blessed = "-";
        states[index] = st;
        // The whole array for the place is written, not just the changed dolphin.
        DolphinWrite(place, states);
        // Slot is shown one-based, for example "2/3".
        Plugin.Log.LogInfo("[FinalAscent] Dolphin: " + (plan.Slot + 1) + "/" + plan.Of + " at chain place " + place
            + " visits " + who.characterName + " (" + why + "), "
            + Vector3.Distance(from, there).ToString("0") + " u away, approach " + st.Approach.ToString("0.0") + " s, stays "
            + st.Stay.ToString("0") + " s.");
        return true;
    }

    /// <summary>
    /// After its two laps the dolphin blesses every scout close enough to it who is not
    /// cooling down, and the result is written for the room.
    /// </summary>
    private void Bless(TideBox b, int place, int index, DolphinState st, double since, DolphinRun run, Vector3 origin, float level)
    {
        // The result is written on a copy of the state, which then replaces the live entry.
        DolphinState copy = st.Copy();
        // Rebuilds the current clock time from the visit start and the elapsed time.
        double raw = st.T0 + since;
        Character to = ByView(st.Target);
        // The blessing centres on the target while it lives; otherwise it centres on the run's
        // centre moved into world space by origin.
        Vector3 at = to != null && Living(to) ? to.Center : run.Centre + origin;
        List<string> names = new();
        List<string> blessed = new();
        // Blessings happen only when a lap time is set and the Gap between it and now is under 17.
        // Otherwise the result is "0", meaning nobody.
        if (st.Lap >= 0d && FinalAscentWeatherCycle.Gap(st.Lap, raw) < 17d)
        {
            foreach (Character player in Character.AllCharacters)
            {
                // Skips players who are not valid prey in this tide, or who are still cooling down
                // for this particular dolphin.
                if (!DolphinPrey(player, b, level) || Cooling(place, index, player.photonView.ViewID, raw))
                {
                    continue;
                }
                Vector3 d = player.Center - at;
                // The reach is a cylinder: more than 6 by Flat, or more than 4 up or down, is too
                // far.
                if (Flat(d) > 6f || Mathf.Abs(d.y) > 4f)
                {
                    continue;
                }
                // ViewIDs are written with the invariant culture, so every client parses the same
                // comma-separated text.
                names.Add(player.photonView.ViewID.ToString(CultureInfo.InvariantCulture));
                blessed.Add(player.characterName);
            }
        }
        copy.Blessed = names.Count > 0 ? string.Join(",", names.ToArray()) : "0";
        // The live array gets the copy before it is written, so the local state and the room's
        // state agree.
        _dolStates[place][index] = copy;
        DolphinWrite(place, _dolStates[place]);
        Plugin.Log.LogInfo("[FinalAscent] Dolphin: " + (index + 1) + " at chain place " + place
            + " circled twice - blessed "
            + (blessed.Count > 0 ? string.Join(", ", blessed.ToArray()) : "nobody") + ".");
    }

    /// <summary>
    /// Smooths one dolphin's drawn position, splashes and sounds where it crosses the surface,
    /// leaves a wake ring and queues it for drawing.
    /// </summary>
    private void ShowDolphin(DolphinRun run, Vector3 at, float level, Vector3 cam, float dt)
    {
        // Snaps on first sight, or when the target jumps more than 30 u (900 is 30 squared) in one
        // frame, instead of gliding across the gap.
        if (!run.Has || (at - run.Last).sqrMagnitude > 900f)
        {
            Vector3 fastVel = at - run.Last;
            // After a jump, the facing takes the jump's direction. On first sight, or for a tiny
            // move, the old direction is kept.
            Vector3 glide = run.Has && fastVel.sqrMagnitude > 0.0001f ? fastVel.normalized : run.Dir;
            run.Dir = glide;
            run.Has = true;
            run.Draw = at;
            run.Err = Vector3.zero;
            run.Last = at;
            run.PrevY = at.y;
        }
        else
        {
            Vector3 fastPace = at - run.Last;
            // Moving faster than 25 u/s counts as a jump. The offset from the drawn position to
            // the new target becomes an error that fades out. At dt 0.02 the threshold is 0.6 u.
            if (fastPace.magnitude > 25f * dt + 0.1f)
            {
                run.Err = run.Draw - at;
            }
            // The error decays at rate 4, halving in about 0.17 s, so the drawing eases onto the
            // true path.
            run.Err *= Mathf.Exp(-4f * dt);
            Vector3 mark = at + run.Err;
            Vector3 vel = (mark - run.Draw) / dt;
            // The facing turns only while the drawn speed is over 0.2 u/s (the square root of
            // 0.04), so a near-still dolphin does not spin.
            if (vel.sqrMagnitude > 0.04f)
            {
                Vector3 d = vel.normalized;
                // Clamping the vertical part keeps the dolphin from pointing straight up or down.
                d.y = Mathf.Clamp(d.y, -0.85f, 0.85f);
                // Exponential factors such as this one make the smoothing independent of the frame
                // rate.
                run.Dir = Vector3.Slerp(run.Dir, d.normalized, 1f - Mathf.Exp(-8f * dt));
            }
            run.Speed = Mathf.Lerp(run.Speed, vel.magnitude, 1f - Mathf.Exp(-4f * dt));
            run.Draw = mark;
            run.Last = at;
        }
        Vector3 pos = run.Draw;
        if (pos.y < level)
        {
            // The swim cycle advances only under water, at a rate scaled by speed/3.5 within 0.6
            // to 2.6; a speed of 7 gives twice the base rate.
            run.Phase += FinalAscentSeaLife.DolphinMotion.Rate * Mathf.Clamp(run.Speed / 3.5f, 0.6f, 2.6f) * dt;
            const float TAU = 2f * Mathf.PI;
            // Wrapping by 200 whole turns keeps the phase value small without a visible jump in
            // the cycle.
            if (run.Phase > 200f * TAU)
            {
                run.Phase -= 200f * TAU;
            }
        }
        float pullAt = Vector3.Distance(cam, pos);
        // A splash is made when the drawn centre crossed the surface since last frame, within 90 u
        // of the camera, at most once every 0.4 s.
        if (!TideFrozen && pullAt < 90f && run.PrevY < level != pos.y < level
            && Time.time >= run.SplashAt)
        {
            run.SplashAt = Time.time + 0.4f;
            // Surfacing gives the smaller splash and the quieter sound; diving gives the bigger
            // splash and the louder sound.
            bool up = pos.y >= level;
            Splash(new Vector3(pos.x, level, pos.z), up ? 0.35f : 0.5f, 1f, true);
            DolphinVoice();
            _dolVoice.transform.position = pos;
            AudioClip a = SharkSound(up ? SurfaceSounds : DiveSounds);
            if (a != null)
            {
                _dolVoice.PlayOneShot(a, up ? 0.45f : 0.6f);
            }
        }
        // PrevY is updated every frame, so each crossing is seen once.
        run.PrevY = pos.y;
        // The wake ring, only while the fish is just under the surface and moving.
        Vector3 anchor = pos + Vector3.up * 0.272f;
        // A ring is emitted only when the point 0.272 u above the centre is above the level while
        // the centre is below it, so the back breaks the surface. It also needs a speed over 0.5,
        // a distance under 80 u, and at most one ring every 0.35 s.
        if (!TideFrozen && anchor.y > level && pos.y < level && pullAt < 80f
            && run.Speed > 0.5f && Time.time >= run.WakeAt)
        {
            run.WakeAt = Time.time + 0.35f;
            // Ring size grows with speed: a speed of 3 gives 0.8.
            EmitRing(new Vector3(anchor.x, level, anchor.z), 0.5f + 0.1f * run.Speed, 0.25f, 1.4f);
        }
        // Past DolphinMostDrawn the dolphin is still smoothed and still splashes, but it is not
        // queued for drawing.
        if (_dolDrawn >= DolphinMostDrawn)
        {
            return;
        }
        Vector3 swim = run.Dir.sqrMagnitude > 0.0001f ? run.Dir.normalized : Vector3.forward;
        // Each record takes three Vector4 slots: position with 0.8 in w, swim direction with the
        // phase in w, and white colour with brightness in w.
        int j = _dolDrawn * 3;
        _dolInst[j] = new Vector4(pos.x, pos.y, pos.z, 0.8f);
        _dolInst[j + 1] = new Vector4(swim.x, swim.y, swim.z, run.Phase);
        // Brightness rises with speed.
        _dolInst[j + 2] = new Vector4(1f, 1f, 1f,
            Mathf.Clamp(0.6f + 0.12f * run.Speed, 0.6f, 1.6f));
        _dolDrawn++;
    }

    /// <summary>
    /// All queued dolphins in one instanced draw, bounded by their centres.
    /// </summary>
    private void DrawDolphins(Camera eye)
    {
        if (_dolDrawn == 0 || eye == null || _seaLifeShader == null)
        {
            return;
        }
        if (_dolLook == null)
        {
            // The material is made once and reused on later frames.
            _dolLook = FinalAscentSeaLife.MaterialOf(_seaLifeShader, Tag);
        }
        // The buffer is sized to the whole _dolInst array once, with a 16-byte stride for one
        // Vector4.
        _dolBuffer ??= new GraphicsBuffer(GraphicsBuffer.Target.Structured, _dolInst.Length, 16);
        FinalAscentSeaLife.Light(_dolLook, Lit(), TideFrozen ? _tideLevel : _tideLevel + 50f);
        // The bounds are the union of every centre padded by 2 u on each side, so the whole group
        // is culled as one box.
        Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
        for (int i = 0; i < _dolDrawn; i++)
        {
            // Index 0 of every record is its centre.
            Vector4 c = _dolInst[i * 3];
            lo = Vector3.Min(lo, new Vector3(c.x, c.y, c.z) - Vector3.one * 2f);
            hi = Vector3.Max(hi, new Vector3(c.x, c.y, c.z) + Vector3.one * 2f);
        }
        Bounds bounds = new(0.5f * (lo + hi), hi - lo);
        Bounds near = default;
        // NearFirst is called before SetData, so whatever it leaves in _dolInst is what gets
        // uploaded. Without shadows, no dolphin casts.
        int casters = FinalAscentSeaLife.CastsShadows(_dolLook)
            ? FinalAscentSeaLife.NearFirst(_dolInst, _dolDrawn, eye.transform.position, out near)
            : 0;
        // Only the records used this frame are uploaded: _dolDrawn times 3 Vector4s.
        _dolBuffer.SetData(_dolInst, 0, 0, _dolDrawn * 3);
        FinalAscentSeaLife.DrawKind(eye, _dolLook, FinalAscentSeaLife.DolphinMesh(), _dolBuffer,
            FinalAscentSeaLife.DolphinMotion, 0, _dolDrawn, casters, bounds, near, _dolProps, 0);
    }

    // ---------------------------------------------------------------- its voice and its life

    /// <summary>
    /// Builds the dolphin's two sound sources on first use: a 3D one for splashes and a flat
    /// one for the blessing.
    /// </summary>
    private void DolphinVoice()
    {
        // Both sources are built together, once.
        if (_dolVoice != null && _dolFlat != null)
        {
            return;
        }
        GameObject o = new("FA_DolphinSplash");
        o.transform.SetParent(transform, false);
        _dolVoice = o.AddComponent<AudioSource>();
        // The splash source is fully 3D, with logarithmic falloff from 5 u to 80 u and no doppler
        // pitch shift.
        _dolVoice.spatialBlend = 1f;
        _dolVoice.playOnAwake = false;
        _dolVoice.rolloffMode = AudioRolloffMode.Logarithmic;
        _dolVoice.minDistance = 5f;
        _dolVoice.maxDistance = 80f;
        _dolVoice.dopplerLevel = 0f;
        _dolVoice.outputAudioMixerGroup = FinalAscentLarder.Bus();
        GameObject f = new("FA_DolphinBlessing");
        f.transform.SetParent(transform, false);
        _dolFlat = f.AddComponent<AudioSource>();
        // The blessing source is flat 2D, and priority 0 is the highest Unity gives.
        _dolFlat.spatialBlend = 0f;
        _dolFlat.priority = 0;
        _dolFlat.playOnAwake = false;
        _dolFlat.outputAudioMixerGroup = FinalAscentLarder.Bus();
    }

    /// <summary>
    /// Starts or restarts the local super swim. The end time is always reset to now plus left, even
    /// when that is sooner than before, and the blessing sound plays each time.
    /// </summary>
    private void StartSuperSwim(float left)
    {
        Character me = Character.localCharacter;
        if (me == null || me.data == null || me.data.dead || left <= 0f)
        {
            return;
        }
        // Read before _superUntil changes, so it reflects whether the bar was already open.
        bool bar = SuperSwimming;
        _superUntil = Time.time + left;
        DolphinVoice();
        SharkPlay(_dolFlat, SharkSound(SuperSounds), 0.8f, "dolphin blessing");
        // The bar is only opened when it is not open already.
        if (!bar && GUIManager.instance != null)
        {
            GUIManager.instance.StartEnergyDrink();
        }
        Plugin.Log.LogInfo("[FinalAscent] Dolphin: blessed - super swimming for " + left.ToString("0") + " s.");
    }

    private void SuperSwim()
    {
        // A value of zero or less means no super swim is running; EndSuperSwim sets -1.
        if (_superUntil <= 0f)
        {
            return;
        }
        Character me = Character.localCharacter;
        if (Time.time >= _superUntil)
        {
            EndSuperSwim("time is up");
        }
        else if (me == null || me.data == null || me.data.dead)
        {
            EndSuperSwim("the scout is gone");
        }
    }

    private static void EndSuperSwim(string why)
    {
        _superUntil = -1f;
        Character me = Character.localCharacter;
        // The bar stays open while an energy drink of the game's own still holds it.
        if (!(me != null && me.refs != null && me.refs.afflictions != null
            && me.refs.afflictions.HasAfflictionType(Affliction.AfflictionType.FasterBoi, out _))
            && GUIManager.instance != null)
        {
            GUIManager.instance.EndEnergyDrink();
        }
        Plugin.Log.LogInfo("[FinalAscent] Dolphin: super swimming over (" + why + ").");
    }

    /// <summary>
    /// Bubble trails behind every blessed scout in the water while the blessing lasts.
    /// </summary>
    private void SuperTrails(Vector3 cam)
    {
        // Trails are emitted at most every 0.05 s, about 20 times a second.
        if (_dolTrail.Count == 0 || Time.time < _superTrailAt)
        {
            return;
        }
        _superTrailAt = Time.time + 0.05f;
        // Expired entries are collected first and removed after the loop, because a dictionary
        // cannot change while it is being enumerated.
        _dolGone.Clear();
        foreach (KeyValuePair<int, float> kv in _dolTrail)
        {
            // Each value is the time at which that scout's trail ends.
            if (Time.time >= kv.Value)
            {
                _dolGone.Add(kv.Key);
                continue;
            }
            Character who = ByView(kv.Key);
            if (_bubbles == null || who == null || !Living(who)
                || Vector3.Distance(cam, who.Center) > 60f || !Wet(who.Center))
            {
                continue;
            }
            Vector3 dir = who.data.lookDirection;
            dir.y = 0f;
            // Bubbles start 0.4 u behind the horizontal look direction and 0.2 u down. When
            // looking straight up or down, only the drop applies.
            Vector3 wash = who.Center
                - (dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.zero) * 0.4f + Vector3.down * 0.2f;
            // The rise height is the depth to the surface, at least 0.5.
            float to = Mathf.Max(0.5f, SurfaceAt(wash) - wash.y);
            Emit(wash + UnityEngine.Random.insideUnitSphere * 0.15f, to, true, who.IsLocal);
            Emit(wash + UnityEngine.Random.insideUnitSphere * 0.15f, to, true, who.IsLocal);
        }
        foreach (int j in _dolGone)
        {
            _dolTrail.Remove(j);
        }
    }

    // ========================================================================
    //  STING EELS
    // ========================================================================

    private static int EelKey(int place, int slot) => place * 1024 + slot;

    /// <summary>
    /// The tick helpers run before any drawing check, so paralysis, arcs and voices keep updating
    /// even where no eels are drawn. EelKey packs place*1024+slot; place 2, slot 7 gives 2055.
    /// </summary>
    private void Eels()
    {
        SeaHazardCapability();
        EelTool();
        float now0 = Time.time;
        EelParalysisWatch(now0);
        EelArcTick(now0);
        EelVoiceTick(now0);
        if (_drawPlace < 0 || _seaLifeShader == null || _drawPlace >= FinalAscentChain.Instances.Count)
        {
            EelToolMiss("no Flat Shore tide is drawn here");
            return;
        }
        List<FinalAscentShoreFlat.EelGroup> plan = FinalAscentShoreFlat.EelPlan(_drawPlace);
        Camera eye = Eye();
        if (plan.Count == 0 || eye == null)
        {
            EelToolMiss("no eel groups at this place");
            return;
        }
        // Counts are logged once each time the drawn place changes.
        if (_eelLogged != _drawPlace)
        {
            _eelLogged = _drawPlace;
            int count = 0;
            int under = 0;
            foreach (FinalAscentShoreFlat.EelGroup g in plan)
            {
                count += g.Count;
                // Groups with Home 1 are the ones counted as under overhangs.
                under += g.Home == 1 ? 1 : 0;
            }
            Plugin.Log.LogInfo(Tag + " Eels: chain place " + _drawPlace + ", " + plan.Count + " group(s) with "
                + count + " eels (" + under + " under overhangs).");
        }
        if (_eelLook == null)
        {
            _eelLook = FinalAscentSeaLife.MaterialOf(_seaLifeShader, Tag);
            _eelLook.name = "FA_Eels";
            _eelBatch = new EelBatch();
        }
        Vector3 o = FinalAscentChain.Instances[_drawPlace].Offset;
        float level = _tideLevel;

        // Shock detection scans the whole plan, not only the groups that pass camera culling
        // below.
        EelWatch(plan, o, level, now0);

        double tt = FishClock();
        // The clock wraps every hour to keep the sine inputs precise: 7300 s becomes 100.
        float t = (float)(tt % 3600d);
        Vector3 head = eye.transform.position;
        FinalAscentSeaLife.Light(_eelLook, Lit(), level);

        _eelBatch.Clear();
        foreach (FinalAscentShoreFlat.EelGroup g in plan)
        {
            // A group far from the camera costs two comparisons and nothing else.
            float hdx = o.x + g.X - head.x, hdz = o.z + g.Z - head.z;
            // The cull radius is 120 u plus the group's reach, compared squared to avoid a square
            // root.
            float hcut = 120f + g.Reach;
            if (hdx * hdx + hdz * hdz > hcut * hcut)
            {
                continue;
            }
            if (!EelRoomy(g, o, level))
            {
                continue;
            }
            int key = EelKey(_drawPlace, g.Slot);
            int state = EelState(key, now0, out float s);
            // Gone groups are neither drawn nor sparked.
            if (state == 2)
            {
                continue;
            }
            // The head buffer only grows, up to the largest group count seen.
            if (_eelHeads.Length < g.Count)
            {
                _eelHeads = new Vector3[g.Count];
            }
            for (int n = 0; n < g.Count; n++)
            {
                EelPose(g, n, o, t, state, s, level,
                    out Vector3 pos, out Vector3 fwd, out float size, out float phase,
                    out float severity);
                // The head sits 0.45 of the eel's size ahead of its centre.
                _eelHeads[n] = pos + fwd * (0.45f * size);
                // Nearly vanished eels, at the end of a flight or the start of a return, are
                // skipped.
                if (size > 0.02f)
                {
                    // Each eel gets a steady brightness between 0.9 and 1.1, taken from its phase.
                    float bri = 0.9f + 0.2f * Mathf.Repeat(g.Phase[n] * 0.37f, 1f);
                    _eelBatch.Add(pos, size, fwd, phase,
                        new Color(bri, bri, bri, 1f), severity);
                }
            }
            // --- The spark: a close pass only, and only when one is due. ---
            if (state == 0 && hdx * hdx + hdz * hdz < 12100f
                && EelSparkDue(g, key, tt, out uint pass))
            {
                EelBurst(g, o, level, pass, head);
            }
        }
        // One multi-instance draw for the whole batch.
        _eelBatch.Draw(eye, _eelLook, new Bounds(head, Vector3.one * 260f));
    }

    /// <summary>
    /// An eel group is only drawn where its highest point stays 0.3 u under the tide.
    /// </summary>
    private static bool EelRoomy(FinalAscentShoreFlat.EelGroup g, Vector3 o, float level)
    {
        // The points are in place coordinates, so o.y is added. With level 10, o.y 2 and maxY 7.8
        // the gap is 0.2, and the group is not drawn. An empty group leaves maxY at MinValue and
        // passes.
        float maxY = float.MinValue;
        for (int i = 0; i < g.Count; i++)
        {
            maxY = Mathf.Max(maxY, FinalAscentShoreFlat.EelPoint(g, i, 1f).y);
        }
        return level - (o.y + maxY) >= 0.3f;
    }

    /// <summary>
    /// A group's state after a shock: 0 at rest, 1 fleeing, 2 gone, 3 returning (with
    /// <paramref name="sinceShock"/> then running 0..1); otherwise the seconds since the shock.
    /// </summary>
    private int EelState(int key, float now, out float sinceShock)
    {
        sinceShock = 0f;
        // A group with no recorded shock is at rest.
        if (!_eelFled.TryGetValue(key, out float at))
        {
            return 0;
        }
        sinceShock = now - at;
        // A shock time still ahead of the local clock counts as rest, and its entry is kept.
        if (sinceShock < 0f)
        {
            return 0;
        }
        if (sinceShock < 4.5f)
        {
            return 1;
        }
        if (sinceShock < 60f)
        {
            return 2;
        }
        // Returning lasts from 60 s to 63 s, rescaled to 0..1: 61.5 s gives 0.5.
        if (sinceShock < 63f)
        {
            sinceShock = (sinceShock - 60f) / 3f;
            return 3;
        }
        // After 63 s the entry is dropped, so later calls find the group at rest.
        _eelFled.Remove(key);
        sinceShock = 0f;
        return 0;
    }

    /// <summary>
    /// One eel's pose at <paramref name="tt"/>: a gentle sway and tilt around its resting
    /// heading; a fleeing eel darts out along its heading and shrinks away, a returning one
    /// slides back and grows to full size.
    /// </summary>
    private static void EelPose(FinalAscentShoreFlat.EelGroup g, int k, Vector3 o, float tt,
        int state, float s, float level,
        out Vector3 pos, out Vector3 fwd, out float size, out float phase, out float severity)
    {
        float ph = g.Phase[k];
        // The resting heading (FX, FZ) is swayed about the vertical axis by up to 0.18 rad.
        float yaw = 0.18f * Mathf.Sin(0.37f * tt + ph);
        float cy = Mathf.Cos(yaw);
        float sy = Mathf.Sin(yaw);
        float ox = g.FX[k] * cy - g.FZ[k] * sy;
        float oz = g.FX[k] * sy + g.FZ[k] * cy;
        // The pitch is the eel's own tilt plus a 0.06 rad wobble.
        float pit = g.Tilt[k] + 0.06f * Mathf.Sin(0.5f * tt + 1.3f * ph);
        float cp = Mathf.Cos(pit);
        fwd = new Vector3(ox * cp, Mathf.Sin(pit), oz * cp);
        // The eel bobs 0.03 u around its planned position.
        pos = o + new Vector3(g.PX[k], g.PY[k] + 0.03f * Mathf.Sin(0.8f * tt + ph), g.PZ[k]);
        size = g.Length[k];
        phase = 2.2f * tt + ph;
        severity = 0.45f;
        if (state == 1)
        {
            // The flight runs along the heading, lifted by 0.25, at 3.2 u/s; at 4.5 s that is 14.4
            // u. It stays 0.3 u under the tide.
            Vector3 flee = new Vector3(g.FX[k], 0.25f, g.FZ[k]).normalized;
            pos += flee * (3.2f * s);
            pos.y = Mathf.Min(pos.y, level - 0.3f);
            fwd = flee;
            // Full size lasts until 2.7 s, then the eel shrinks smoothly to nothing at 4.5 s.
            size *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2.7f, 4.5f, s));
            phase += 11f * s;
            severity = 1.3f;
            return;
        }
        if (state == 3)
        {
            float back = Mathf.SmoothStep(0f, 1f, s);
            // A returning eel starts 0.7 u back along its heading and slides in as it grows.
            pos -= new Vector3(g.FX[k], 0f, g.FZ[k]) * (0.7f * (1f - back));
            size *= back;
            severity = 0.8f;
        }
    }

    /// <summary>
    /// Whether the own scout can be shocked at all.
    /// </summary>
    private static bool EelCan(Character me)
    {
        // Every listed condition must hold; any one of them spares the scout.
        return Living(me) && !me.data.fullyPassedOut && !FinalAscentBallBody.IsBall(me)
            && !FinalAscentRestPause.Spares(me) && !FinalAscentThunder.Shielded(me)
            && !FinalAscentBuilder.Building;
    }

    /// <summary>
    /// Shocks the own scout when it swims too close to an eel group (or anywhere near one when
    /// the tool asks), paralyses it and tells the room.
    /// </summary>
    private void EelWatch(List<FinalAscentShoreFlat.EelGroup> plan, Vector3 o, float level, float now)
    {
        // The tool flag is cleared at once, so a forced shock is tried only on this call.
        bool forced = _eelForce;
        _eelForce = false;
        Character me = Character.localCharacter;
        // After a shock the scout is immune for 60 s, unless the tool forces a shock.
        if (me == null || !EelCan(me) || (!forced && now < _eelImmuneUntil))
        {
            if (forced)
            {
                Plugin.Log.LogInfo("[FinalAscent] Tool: no eel shock - the own scout cannot be shocked now.");
            }
            return;
        }
        Vector3 head = me.Center;
        if (!forced && !Wet(head))
        {
            return;
        }
        // The contact distance is 2 u normally and 25 u with the tool. Only eels closer than this
        // can be picked.
        float contact = forced ? 25f : 2f;
        float bestGap = contact;
        FinalAscentShoreFlat.EelGroup best = null;
        foreach (FinalAscentShoreFlat.EelGroup g in plan)
        {
            float dx = o.x + g.X - head.x, dz = o.z + g.Z - head.z;
            float cut = g.Reach + contact;
            if (dx * dx + dz * dz > cut * cut || !EelRoomy(g, o, level))
            {
                continue;
            }
            int state = EelState(EelKey(_drawPlace, g.Slot), now, out float sinceShock);
            // Without the tool, only resting groups can shock, or returning ones more than 0.6 of
            // the way back, which is after 61.8 s.
            if (!forced && state != 0 && !(state == 3 && sinceShock > 0.6f))
            {
                continue;
            }
            for (int n = 0; n < g.Count; n++)
            {
                // The gap is measured from the scout's centre to the eel's segment between its
                // points at -1 and 1.
                float gap = SegmentGap(head, o + FinalAscentShoreFlat.EelPoint(g, n, -1f),
                    o + FinalAscentShoreFlat.EelPoint(g, n, 1f));
                if (gap < bestGap)
                {
                    bestGap = gap;
                    best = g;
                }
            }
            // Without the tool the first group in reach is enough.
            if (!forced && best != null)
            {
                break;
            }
        }
        if (best == null)
        {
            if (forced)
            {
                Plugin.Log.LogInfo(Tag + " Tool: no eel shock - no eel group within " + contact.ToString("0") + " u.");
            }
            return;
        }
        // Paralysis lasts 15 s to 25 s.
        float cost = UnityEngine.Random.Range(15f, 25f);
        FinalAscentThunder.Paralyse(me, cost);
        _eelImmuneUntil = now + 60f;
        _eelParalysedUntil = now + cost;
        Plugin.Log.LogInfo(Tag + " Eels: shocked by group " + best.Slot + " at chain place " + _drawPlace
            + " (" + (forced ? "tool" : "came too close") + ") - paralysed " + cost.ToString("0.0")
            + " s, air " + _air.ToString("0") + " s left.");
        // Applied locally first, then sent to the room.
        EelShocked(_drawPlace, best.Slot, head, true);
        SendEel(_drawPlace, best.Slot, head);
        EelKeepCrackleClear();
        if (gameObject.GetComponent<FinalAscentEelSink>() == null)
        {
            gameObject.AddComponent<FinalAscentEelSink>();
        }
    }

    /// <summary>
    /// Adds the thunder static and crackle clips to the clear set, once that set has been
    /// filled.
    /// </summary>
    private void EelKeepCrackleClear()
    {
        // Afflictions() runs first; if the clear set is still empty afterwards, nothing is added.
        Afflictions();
        if (_clear.Count == 0)
        {
            return;
        }
        _clear.Add(FinalAscentThunderSound.StaticClip());
        _clear.Add(FinalAscentThunderSound.CrackleClip());
    }

    /// <summary>
    /// While the own scout is paralysed in the water, its body parts are pulled toward a slow
    /// sink of 1.6 u/s.
    /// </summary>
    internal void EelSinkStep()
    {
        // Runs only while paralysis time is left. A dry, towed or gripping scout does not sink.
        if (_eelParalysedUntil <= Time.time)
        {
            return;
        }
        Character me = Character.localCharacter;
        if (me == null || me.refs == null || me.refs.ragdoll == null || me.data == null
            || me.data.dead || !Wet(me.Center) || Towed(me) || _gripOn)
        {
            return;
        }
        foreach (Bodypart p in me.refs.ragdoll.partList)
        {
            Rigidbody r = p != null ? p.Rig : null;
            if (r == null || r.isKinematic)
            {
                continue;
            }
            // Each part is steered toward a fall of 1.6 u/s with a gain of 6, clamped to 30. A
            // part falling at 0.5 u/s gets -6.6, one rising at 2 u/s gets -21.6, and one falling
            // at 3 u/s gets +8.4. Acceleration mode gives every part the same rate, whatever its
            // mass.
            float pull = Mathf.Clamp((-1.6f - r.linearVelocity.y) * 6f, -30f, 30f);
            r.AddForce(Vector3.up * pull, ForceMode.Acceleration);
        }
    }

    /// <summary>
    /// Projects p onto segment ab and clamps to the ends; the 1e-6 floor keeps a zero-length
    /// segment from dividing by zero. For a=(0,0,0), b=(2,0,0) and p=(3,1,0), t clamps to 1 and the
    /// gap is 1.
    /// </summary>
    private static float SegmentGap(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-6f));
        return Vector3.Distance(p, a + ab * t);
    }

    /// <summary>
    /// Ends the paralysis early when the scout dies, and forgets it once its time is up.
    /// </summary>
    private void EelParalysisWatch(float now)
    {
        // A value of zero or less means no eel paralysis is tracked.
        if (_eelParalysedUntil <= 0f)
        {
            return;
        }
        Character me = Character.localCharacter;
        if (me != null && me.data != null && me.data.dead)
        {
            // Death ends the paralysis at once.
            FinalAscentThunder.EndParalysis();
            _eelParalysedUntil = 0f;
            Plugin.Log.LogInfo("[FinalAscent] Eels: paralysis ended - the scout died.");
            return;
        }
        if (now >= _eelParalysedUntil)
        {
            // When time is up, the record is only cleared; EndParalysis is not called here.
            _eelParalysedUntil = 0f;
        }
    }
}
