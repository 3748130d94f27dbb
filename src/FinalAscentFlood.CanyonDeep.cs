using System;
using UnityEngine;

namespace TrueFinalAscent;

internal sealed partial class FinalAscentFlood : MonoBehaviour
{
    // --- canyon sound ---------------------------------------------------------------------

    // The canyon's deep bed: a quiet looping hum, borrowed from a Nadir ambience source when
    // the map has one, that dulls with depth like the stream hiss.
    private void NadirBed(float want)
    {
        if (_cBed == null)
        {
            // Nothing is built while the bed is silent or no clip was found, so a failed search
            // keeps returning here on every call.
            if (want <= 0f || !FindNadirBed()) return;
            var host = new GameObject("FA_CanyonNadirBed");
            host.transform.SetParent(transform, false);
            _cBed = host.AddComponent<AudioSource>();
            _cBed.clip = _nadirClip;
            _cBed.loop = true;
            _cBed.playOnAwake = false;
            // 2D player ambience, like the stream bed.
            _cBed.spatialBlend = 0f;
            _cBed.dopplerLevel = 0f;
            _cBed.volume = 0f;
            // The borrowed source's mixer group comes first so the bed is mixed like the map's
            // own; the own bus is used otherwise, including for the stored copy.
            _cBed.outputAudioMixerGroup = _nadirGroup != null ? _nadirGroup : FinalAscentLarder.Bus();
            if (_nadirFrom != null)
            {
                // Copy the delivery of the source the clip was borrowed from.
                _cBed.pitch = _nadirFrom.pitch;
                _cBed.priority = _nadirFrom.priority;
                _cBed.bypassEffects = _nadirFrom.bypassEffects;
                _cBed.bypassListenerEffects = _nadirFrom.bypassListenerEffects;
                _cBed.bypassReverbZones = _nadirFrom.bypassReverbZones;
                _cBed.reverbZoneMix = _nadirFrom.reverbZoneMix;
            }
            _cBedDull = host.AddComponent<AudioLowPassFilter>();
        }

        // The deep bed dulls off the same depth escalator (<see cref="Under"/>) as the hiss.
        _cBedDull.cutoffFrequency = Mathf.Lerp(7000f, Muffled, Under);
        // The volume fades at 0.5 per second, so silence to 1.0 takes two seconds. Play and Stop
        // follow the fade, so a silent bed is never left playing.
        _cBed.volume = Mathf.MoveTowards(_cBed.volume, want, 0.5f * Time.deltaTime);
        if (_cBed.volume > 0f && !_cBed.isPlaying) _cBed.Play();
        else if (_cBed.volume <= 0f && _cBed.isPlaying) _cBed.Stop();
    }

    // Find the canyon's deep bed source: the void's Nadir bed first, then a Nadir chain place
    // that is not from a mod, and only if neither exists the own stored copy of the clip.
    private bool FindNadirBed()
    {
        // The search runs once per reset and later calls only report its result, so a map without
        // a Nadir bed is not searched again every frame. ResetCanyonSound clears _nadirSought to
        // allow a fresh search.
        if (_nadirSought) return _nadirClip != null;
        _nadirSought = true;
        string where = "the void";
        var bed = BedUnder(FinalAscentVoid.Find());
        if (bed == null)
        {
            foreach (var inst in FinalAscentChain.Instances)
            {
                // Null entries, places of other kinds and places with a ModId are passed over, so
                // only a map's own Nadir place can lend its bed.
                if (inst == null || inst.Kind != ChainKind.Nadir || inst.ModId != null) continue;
                if ((bed = BedUnder(inst.Root)) != null)
                {
                    where = "chain place " + inst.Index;
                    break;
                }
            }
        }
        if (bed == null)
        {
            _nadirClip = FinalAscentLarder.Stored(NadirBedClip);
            if (_nadirClip == null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Canyon sound: no Nadir ambience on this map and no own copy " +
                    "of 'ambience-nadir' yet (it is made on the first FINAL ASCENT map) - the deep bed " +
                    "stays the old hum.");
                return false;
            }
            _nadirFrom = null;
            _nadirGroup = null;
            Plugin.Log.LogInfo("[FinalAscent] Canyon sound: deep bed plays the own copy of 'ambience-nadir'"
                + " (this map has no Nadir), " + $"{NadirBedLoud:0.00} at full depth.");
            return true;
        }
        // The source's volume, group and delivery are kept for the log and for when the
        // AudioSource is built.
        _nadirFrom = bed;
        _nadirClip = bed.clip;
        _nadirGroup = bed.outputAudioMixerGroup;
        _nadirOwnVolume = bed.volume;
        // An unloaded clip starts loading here, before the bed first plays.
        if (_nadirClip.loadState == AudioDataLoadState.Unloaded) _nadirClip.LoadAudioData();
        FinalAscentLarder.Keep(_nadirClip);
        Plugin.Log.LogInfo(
            $"{Tag} Canyon sound: deep bed borrows '{_nadirClip.name}' from {where} (own volume " +
            $"{_nadirOwnVolume:0.00}, group '{(_nadirGroup != null ? _nadirGroup.name : "bus")}'), " +
            $"{NadirBedLoud:0.00} at full depth.");
        return true;
    }

    private static AudioSource BedUnder(GameObject root)
    {
        var t = root != null ? root.transform.Find(NadirBedPath) : null;
        var src = t != null ? t.GetComponent<AudioSource>() : null;
        // A source without a clip counts as absent, so the search moves on to the next candidate.
        return src != null && src.clip != null ? src : null;
    }

    // Test menu: switch the canyon's deep bed between the Nadir hum and the old hum.
    internal static void CycleCanyonBed()
    {
        // Two modes: 0 is the Nadir bed and 1 the old hum; the modulo wraps 1 back to 0.
        CanyonBedMode = (CanyonBedMode + 1) % 2;
        Plugin.Log.LogInfo("[FinalAscent] Test menu: canyon deep bed " + CanyonBedName + ".");
    }

    internal static string CanyonBedName
    {
        get
        {
            if (CanyonBedMode == 1) return "OLD HUM";
            var f = _instance;
            // Before the first search it is not known whether a clip exists, so the chosen mode is
            // reported as it stands.
            if (f == null || !f._nadirSought) return "NADIR";
            if (f._nadirClip == null) return "NADIR MISSING - OLD HUM";   // no Nadir in scope at all
            return $"NADIR {NadirBedLoud:0.00} ({(f._cBed != null ? f._cBed.volume : 0f):0.00} NOW)";
        }
    }
    private void WreckCreaks(FinalAscentShoreFlat.Canyon c)
    {
        // This timer gates the whole check, including the character scan below.
        if (Time.time < _cCreakAt) return;
        // The wreck's position rides the oxygen status cache.
        var oxy = FinalAscentGrow.CanyonOxyOf(_drawPlace);
        // Without a wreck the check sleeps for 4 seconds.
        if (oxy == null || !oxy.Wreck) { _cCreakAt = Time.time + 4f; return; }
        var center = oxy.WreckAt;
        bool near = false;
        foreach (var ch in Character.AllCharacters)
        {
            if (ch == null) continue;
            // 625 is 25 squared, so a character within 25 units of the wreck counts as near.
            if ((ch.Center - center).sqrMagnitude < 625f) { near = true; break; }
        }
        // The next try is set whether or not anyone was near, 4 to 11 seconds out, so creaks come
        // at irregular times.
        _cCreakAt = Time.time + UnityEngine.Random.Range(4f, 11f);
        if (!near) return;
        var pick = CreakClips[UnityEngine.Random.Range(0, CreakClips.Length)];
        var clip = FinalAscentLarder.Sound(pick);
        // A negative result means no clip was found either way; this creak is skipped and the
        // timer has already moved on.
        if (clip == null && CanyonClip(CreakClips, out clip) < 0) return;

        if (_cCreak == null)
        {
            var host = new GameObject("FA_CanyonWreckCreak");
            host.transform.SetParent(transform, false);
            _cCreak = host.AddComponent<AudioSource>();
            _cCreak.spatialBlend = 1f;   // in the world: the creak sits at the wreck
            _cCreak.rolloffMode = AudioRolloffMode.Linear;
            // With linear rolloff the creak plays at full level up to 6 units and is silent at 60.
            _cCreak.minDistance = 6f;
            _cCreak.maxDistance = 60f;
            _cCreak.dopplerLevel = 0f;
            _cCreak.playOnAwake = false;
            _cCreak.outputAudioMixerGroup = FinalAscentLarder.Bus();
            _cCreakDull = host.AddComponent<AudioLowPassFilter>();
        }
        // The single creak source is moved to the wreck before each play.
        _cCreak.transform.position = center;
        _cCreak.pitch = UnityEngine.Random.Range(CreakPitchLow, 0.5f);
        _cCreakDull.cutoffFrequency = Mathf.Lerp(8000f, FlowCutHigh, Under);
        _cCreak.PlayOneShot(clip, 0.55f);
    }
    private void ResetCanyonSound()
    {
        // Destroying each host object also removes its low-pass filter, which is why the filter
        // references are cleared as well.
        foreach (var s in new[] { _cHiss, _cCreak, _cBed })
            if (s != null) UnityEngine.Object.Destroy(s.gameObject);
        _cHiss = null; _cHissDull = null; _cCreak = null; _cCreakDull = null;
        _cBed = null; _cBedDull = null;
        _nadirSought = false; _nadirClip = null; _nadirGroup = null; _nadirFrom = null;
        // A zero time lets the first creak check run at once after a reset.
        _cCreakAt = 0f;
    }

    // --- deep sea life: critters and jellies that flee the climbers ----------------------

    private void CanyonDeep()
    {
        var eye = Eye();
        if (_seaLifeShader == null || eye == null || !CanyonDrawn(out var lay, out var origin))
        {
            // Batches are cleared rather than released here, so they can be reused once drawing
            // resumes.
            if (_deep != null) ResetCanyonDeep(false);
            return;
        }
        // Rebuilt once per zone, and again if the chain plan moved the canyon: same seed,
        // same fish.
        if (_deepOf != _drawPlace || !ReferenceEquals(_deepLay, lay) || _deep == null)
        {
            // Layouts are compared by reference, so any new layout object rebuilds the plan.
            ResetCanyonDeep(false);
            _deepOf = _drawPlace;
            _deepLay = lay;
            _deep = FinalAscentShoreFlat.CanyonDeepPlan(lay);
            Plugin.Log.LogInfo(
                $"{Tag} Canyon deep life: chain place {_drawPlace}, floor {FinalAscentShoreFlat.CanyonDeepArea(lay.Canyon):0} u2: {FinalAscentShoreFlat.CanyonDeepSummary(_deep)}.");
        }
        if (_deepLook == null)
        {
            _deepLook = FinalAscentSeaLife.MaterialOf(_seaLifeShader, Tag);
            _deepLook.name = "FA_DeepLife";
            _deepBatch = new FinalAscentDeepLook.Batch();
            _deepGlowLook = FinalAscentSeaLife.MaterialOf(_seaLifeShader, Tag);
            _deepGlowLook.name = "FA_DeepGlowLife";
            // The glow material may lack the emission property; _deepEmit chooses the colour path
            // in DeepJelly.
            _deepEmit = _deepGlowLook.HasProperty(DeepEmitId);
            if (_deepEmit) _deepGlowLook.SetFloat(DeepEmitId, 0.85f);
            _deepGlowBatch = new FinalAscentDeepLook.Batch();
        }

        var canyon = lay.Canyon;
        var clock = FishClock();
        // The step is capped at 0.1 s so that after a hitch a flee push is not flung out in one
        // frame.
        float dt = Mathf.Min(Time.deltaTime, 0.1f);
        var cam = eye.transform.position;
        var here = cam - origin;   // the eye in trench space
        float lift = Lit();
        FinalAscentSeaLife.Light(_deepLook, lift, DelugeBandFar);
        FinalAscentSeaLife.Light(_deepGlowLook, lift, DelugeBandFar);
        // The bodies the deep life flees from, within reach of the eye.
        Bodies(cam, 90f);
        GeometryUtility.CalculateFrustumPlanes(eye, _deepPlanes);
        _deepBatch.Clear();                         // everything not drawn stays out
        _deepGlowBatch.Clear();
        Array.Clear(_deepShown, 0, 6);
        _deepHalos = 0;
        _deepProbes = 0;

        foreach (var f in _deep)
        {
            float reach = f.Kind == FinalAscentShoreFlat.DeepKind.Jelly ? 80f : 45f;
            float hx = f.Home.x - here.x, hz = f.Home.z - here.z;
            // The test uses the horizontal gap from the eye to the edge of the dweller's range,
            // plus a 4-unit margin. Example: a jelly homed 100 units away with Range 10 gives 100
            // - 10 - 4 = 86, which is past 80, so it is skipped. Push and hide are reset so it
            // comes back at rest.
            if (Mathf.Sqrt(hx * hx + hz * hz) - f.Range - 4f > reach)
            {
                f.Push = Vector3.zero;
                f.Hide = 0f;
                continue;
            }
            FinalAscentShoreFlat.DeepPose(canyon, f, clock, out var local, out var fwd, out float phase, out float size);
            float scare = DeepReact(canyon, f, origin, ref local, ref fwd, dt);
            var at = origin + local;
            float dist = Vector3.Distance(at, cam);
            // Size fades over the last 10 units of reach. A jelly 75 units away (reach 80) draws
            // at half size.
            float faded = Mathf.Clamp01((reach - dist) / 10f);
            if (faded <= 0f) continue;
            float diam = f.Size * faded;
            float bound = f.Kind == FinalAscentShoreFlat.DeepKind.Jelly ? 1.2f : 1f;
            // The cull box is centred 0.3 of a size above the body, and jellies get a 1.2 times
            // larger box.
            if (!GeometryUtility.TestPlanesAABB(_deepPlanes,
                    new Bounds(at + Vector3.up * 0.3f * diam, Vector3.one * (2f * bound * diam + 0.4f))))
                continue;
            // Only dwellers that pass culling are counted.
            _deepShown[(int)f.Kind]++;
            var hue = DeepTints[(int)f.Kind][f.Hue];
            switch (f.Kind)
            {
                case FinalAscentShoreFlat.DeepKind.Isopod:
                    _deepBatch.Add(FinalAscentDeepLook.Kind.Isopod, at, diam, fwd, phase, hue,
                        size * (1f + 1.5f * scare));
                    break;
                case FinalAscentShoreFlat.DeepKind.Spider:
                    _deepBatch.Add(FinalAscentDeepLook.Kind.Spider, at, diam, fwd, phase, hue, Mathf.Max(size, scare));
                    break;
                case FinalAscentShoreFlat.DeepKind.Tripod:
                    _deepBatch.Add(FinalAscentDeepLook.Kind.Tripod, at, diam, fwd, phase, hue, size + 2f * scare);
                    break;
                case FinalAscentShoreFlat.DeepKind.Dumbo:
                    _deepBatch.Add(FinalAscentDeepLook.Kind.Dumbo, at, diam, fwd, phase, hue, 1f + scare);
                    break;
                case FinalAscentShoreFlat.DeepKind.TubeWorm:
                    DeepTube(f, at, diam, fwd, phase);
                    break;
                case FinalAscentShoreFlat.DeepKind.Jelly:
                    DeepJelly(f, at, diam, fwd, phase, hue, lift, cam, faded);
                    break;
            }
        }

        var bounds = new Bounds(cam, Vector3.one * CritterCheckNear);
        _deepBatch.Draw(eye, _deepLook, bounds);
        _deepGlowBatch.Draw(eye, _deepGlowLook, bounds);
    }
    private void ResetCanyonDeep() => ResetCanyonDeep(true);

    // The reaction (<see cref="DeepReact"/>): swim away from nearby bodies, ease back home,
    // and for tube worms hide the plume while someone is close.
    private float DeepReact(FinalAscentShoreFlat.Canyon c, FinalAscentShoreFlat.DeepDweller d,
        Vector3 o, ref Vector3 pos, ref Vector3 fwd, float dt)
    {
        int k = (int)d.Kind;
        float scare = DeepScare[k];
        // Dumbos and jellies swim freely; every other kind is held to the floor.
        bool quad = d.Kind != FinalAscentShoreFlat.DeepKind.Dumbo && d.Kind != FinalAscentShoreFlat.DeepKind.Jelly;

        if (d.Kind == FinalAscentShoreFlat.DeepKind.TubeWorm)
        {
            // The tube never leaves; it settles onto the floor and only the plume draws in
            // and out.
            pos.y += DeepGround(c, d, o, pos);
            var head = o + pos + Vector3.up * (0.7f * d.Size);
            bool near = false;
            // Squared distances are compared, so a body counts within scare units of the plume
            // head.
            foreach (var b in _fishBodies)
                if ((b - head).sqrMagnitude < scare * scare) { near = true; break; }
            // The plume hides fully within 0.15 s. It comes back over 1.5 s, and only after 3 s
            // with nobody near.
            if (near) { d.Calm = 0f; d.Hide = Mathf.MoveTowards(d.Hide, 1f, dt / 0.15f); }
            else
            {
                d.Calm += dt;
                if (d.Calm > 3f) d.Hide = Mathf.MoveTowards(d.Hide, 0f, dt / 1.5f);
            }
            // For tube worms the hide amount doubles as the scare value.
            return d.Hide;
        }

        // The flight: an impulse away from every body within scare range, on top of the
        // fish's own pose.
        var push = d.Push;
        foreach (var b in _fishBodies)
        {
            // Distance is measured from the already displaced spot, so a flight carries on from
            // where the dweller now is.
            var delta = (o + pos + d.Push) - b;
            if (quad && d.Kind != FinalAscentShoreFlat.DeepKind.Tripod) delta.y = 0f;   // level swimmers flee level
            float m = delta.magnitude;
            if (m < scare && m > 0.001f)
            {
                // The impulse is full strength at contact and falls linearly to half at the edge
                // of scare range.
                push += (delta / m) * (DeepFleeSpeed[k] * dt * (1f - 0.5f * m / scare));
                // Tripods and dumbos also lift as they flee.
                if (d.Kind == FinalAscentShoreFlat.DeepKind.Tripod || d.Kind == FinalAscentShoreFlat.DeepKind.Dumbo)
                    push.y += 0.5f * DeepFleeSpeed[k] * dt;
            }
        }
        // An exponential decay with time constant DeepFleeBack, the same per second at any frame
        // rate.
        push *= Mathf.Exp(-dt / DeepFleeBack[k]);
        if (push.sqrMagnitude > DeepFleeMost[k] * DeepFleeMost[k])
            push = push.normalized * DeepFleeMost[k];
        if (quad)
        {
            // The floor check, so a crawler is never pushed off the ground: halve the push a
            // few times, then drop it.
            for (int t = 0; t < 3 && push.sqrMagnitude > 1e-6f
                       && !FinalAscentShoreFlat.DeepOnFloor(c, pos.x + push.x, pos.z + push.z, 7f); t++)
                { push.x *= 0.5f; push.z *= 0.5f; }
            // After up to three halvings (down to one eighth), a step that still leaves the floor
            // is dropped. Only x and z are touched, so lift is kept.
            if (!FinalAscentShoreFlat.DeepOnFloor(c, pos.x + push.x, pos.z + push.z, 7f))
                { push.x = 0f; push.z = 0f; }
        }
        d.Push = push;
        // The scare is the push as a fraction of its maximum. FoamFrozen keeps the divisor above
        // zero.
        float scared = Mathf.Clamp01(push.magnitude / Mathf.Max(DeepFleeMost[k], FoamFrozen));
        var flee = new Vector3(push.x, 0f, push.z);
        if (scared > 0.05f && flee.sqrMagnitude > 1e-6f)
        {
            fwd = Vector3.Normalize(Vector3.Lerp(fwd, flee.normalized, Mathf.Clamp01(scared * 2f)));
            // Blending nearly opposite directions can cancel to almost nothing.
            if (fwd.sqrMagnitude < 1e-6f) fwd = flee.normalized;   // degenerate blend: point the way it ran
        }
        if (quad)
        {
            // For crawlers the height is rebuilt from the floor each frame rather than added up,
            // so it cannot drift.
            pos.x += push.x; pos.z += push.z;
            // The floor under wherever it ended up, plus the ground probe and, for tripods,
            // the lift of the flight.
            pos.y = FinalAscentShoreFlat.CanyonFloorAt(c, pos.x, pos.z) + DeepGround(c, d, o, pos)
                  + (d.Kind == FinalAscentShoreFlat.DeepKind.Tripod ? Mathf.Max(0f, push.y) : 0f);
        }
        else
        {
            pos += push;
            // Free swimmers are kept at least 0.6 units above the floor.
            pos.y = Mathf.Max(pos.y, FinalAscentShoreFlat.CanyonFloorAt(c, pos.x, pos.z) + 0.6f);
        }
        return scared;
    }

    private const int DeepProbeBudget = 6;   // floor raycasts per frame

    // The ground under a deep dweller, probed again only once it has moved more than 0.5 u
    // since the last probe, and within a per-frame budget.
    private float DeepGround(FinalAscentShoreFlat.Canyon c, FinalAscentShoreFlat.DeepDweller d,
        Vector3 o, Vector3 pos)
    {
        float moved = pos.x - d.ProbedAt.x, movedZ = pos.z - d.ProbedAt.z;
        // A NaN probe position marks a dweller never probed, and its first result is taken as is.
        bool fresh = float.IsNaN(d.ProbedAt.x);
        // 0.25 is 0.5 squared.
        if (!fresh && moved * moved + movedZ * movedZ < 0.25f) return d.Ground;
        // Once the budget is spent, the last ground value is reused and the probe waits for a
        // later frame.
        if (_deepProbes >= DeepProbeBudget) return d.Ground;
        _deepProbes++;
        d.ProbedAt = pos;
        float atFloor = FinalAscentShoreFlat.CanyonFloorAt(c, pos.x, pos.z);
        float raised = 0f;
        // The ray starts 3 units above the analytic floor and runs 6 units, so it finds ground
        // within 3 units either way.
        if (Physics.Raycast(o + new Vector3(pos.x, atFloor + 3f, pos.z),
            Vector3.down, out var hit, 6f, HelperFunctions.terrainMapMask,
            QueryTriggerInteraction.Ignore))
        {
            float rise = hit.point.y - o.y - atFloor;
            // A rise outside -3 to 2.5 is ignored and counts as flat floor.
            raised = rise <= 2.5f && rise >= -3f ? rise : 0f;
        }
        // Later probes move 60% of the way to the new value, which smooths the steps.
        d.Ground = fresh ? raised : Mathf.Lerp(d.Ground, raised, 0.6f);
        return d.Ground;
    }

    // One tube: the worm, and the feather plume that draws back into it while someone is
    // close.
    private void DeepTube(FinalAscentShoreFlat.DeepDweller d, Vector3 at, float size, Vector3 fwd, float phase)
    {
        _deepBatch.Add(FinalAscentDeepLook.Kind.Tube, at, size, fwd, phase, Color.white, 1f);
        var side = Vector3.Cross(Vector3.up, fwd);
        // A vertical forward has no cross product with up, so a fixed side is used instead.
        side = side.sqrMagnitude > 1e-6f ? side.normalized : Vector3.right;
        // A small side sway of the plume.
        float feather = 0.045f * Mathf.Sin(phase);
        var head = at + (Vector3.up * 0.7f + side * (0.012f + feather) - fwd * 0.008f) * size;
        float hide = d.Hide;
        // Fully hidden, the plume sinks 0.1425 of a size, shrinks to 20% and its last value drops
        // to zero.
        var pluck = head - Vector3.up * (0.1425f * size * hide);
        _deepBatch.Add(FinalAscentDeepLook.Kind.Plume, pluck, size * (1f - 0.8f * hide), fwd, phase * 2f, Color.white,
            1f - hide);
    }

    // One jelly: the bell pulses, its self-light rides the pulse, and a soft halo in the
    // same colour is added within the halo budget.
    private void DeepJelly(FinalAscentShoreFlat.DeepDweller d, Vector3 at, float size, Vector3 fwd,
        float phase, Color hue, float lit, Vector3 cam, float faded)
    {
        float p = 0.5f + 0.5f * Mathf.Sin(phase);                 // 0 relaxed .. 1 pulsed
        float ease = Mathf.Lerp(0.55f, 1f, p);
        // Without emission the colour is brightened against the light, floored at 0.3. At light
        // 0.3 the pulsed peak reaches about 4.3 times the hue.
        var glow = _deepEmit
            ? hue * (0.5f + 0.6f * ease)
            : Color.Lerp(hue, hue * (1.3f / Mathf.Max(lit, 0.3f)), ease);
        _deepGlowBatch.Add(FinalAscentDeepLook.Kind.Jelly, at, size, fwd, phase, glow, 1f);
        // At most 12 halos per frame; the count is reset at the start of each frame.
        if (_deepHalos < 12)
        {
            DeepHalo(_deepHalos++, d.Hue, at + Vector3.up * 0.02f, 0.85f * size,
                0.55f * ease * faded, cam, hue);
        }
    }

    private bool DeepHaloLook()
    {
        // The material is sought only once, so if it is missing halos stay off until this flag is
        // cleared.
        if (!_deepHaloSought)
        {
            _deepHaloSought = true;
            _deepHaloLook = GlowMaterial("FA_DeepGlow", 1f);
        }
        return _deepHaloLook != null;
    }

    // One soft-disc halo in the jelly's own colour, facing the camera. Pooled property blocks:
    // halos share one mesh per hue and one material.
    private void DeepHalo(int index, int hue, Vector3 at, float radius, float k, Vector3 cam, Color color)
    {
        if (k <= 0.005f || !DeepHaloLook()) return;
        // There is one mesh per hue index, built with the first colour seen for that index.
        if (_deepHalo[hue] == null) _deepHalo[hue] = HaloDisc(color);
        while (_deepHaloProps.Count <= index) _deepHaloProps.Add(new MaterialPropertyBlock());
        // The block pool grows only to the highest index used and is reused across frames.
        var mpb = _deepHaloProps[index];
        // Two shader paths: a half-strength tint, or a full colour with opaque alpha.
        if (_deepHaloLook.HasProperty(HaloTintId))
            mpb.SetColor(HaloTintId, new Color(0.5f * k, 0.5f * k, 0.5f * k, 0.5f));
        else
            mpb.SetColor(HaloColorId, new Color(k, k, k, 1f));
        var rp = new RenderParams(_deepHaloLook)
        {
            layer = 0, shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
            receiveShadows = false, lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off,
            reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off, matProps = mpb,
        };
        var away = cam - at;
        // The disc's up axis turns toward the camera. With the camera exactly on the halo, it
        // stays unrotated.
        var face = away.sqrMagnitude > 1e-6f ? Quaternion.FromToRotation(Vector3.up, away.normalized) : Quaternion.identity;
        // The scale is the radius in x and z but 1 in y, which keeps the disc flat.
        Graphics.RenderMesh(in rp, _deepHalo[hue], 0, Matrix4x4.TRS(at, face, new Vector3(radius, 1f, radius)));
    }

    private void ResetCanyonDeep(bool release)
    {
        _deep = null;
        // No place equals int.MinValue, so the next frame always rebuilds.
        _deepOf = int.MinValue;
        _deepLay = null;
        Array.Clear(_deepShown, 0, 6);
        _deepHalos = 0;
        // Releasing frees the batch buffers; clearing only empties them for reuse.
        foreach (var b in new[] { _deepBatch, _deepGlowBatch })
            if (b != null) { if (release) b.Release(); else b.Clear(); }
    }

    internal static string CanyonDeepReadout()
    {
        var f = _instance;
        if (f == null || f._deep == null) return "NOT DRAWN";
        var sh = f._deepShown;
        int draws = (f._deepBatch != null ? f._deepBatch.Draws : 0)
            + (f._deepGlowBatch != null ? f._deepGlowBatch.Draws : 0);
        return $"ISO {sh[0]} TRI {sh[1]} SPI {sh[2]} DUM {sh[3]} TUBE {sh[4]} JEL {sh[5]} / {f._deep.Count}, {draws} DRAWS, {f._deepHalos} HALOS";
    }

    // --- air schools ------------------------------------------------------------------------
    // Small fish drifting in the canyon air, pushed away by nearby bodies and kept below the
    // tide level.

    private void AirSchools(Camera eye)
    {
        if (!_cOn || _seaLifeShader == null || eye == null)
        {
            _airBatch?.Clear();
            return;
        }
        // Rebuilt once per zone like the rest of the canyon cast.
        if (_airOf != _drawPlace || _airSchools == null)
        {
            ResetAirSchools(false);
            _airOf = _drawPlace;
            _airSchools = FinalAscentShoreFlat.CanyonAirSchools(_cLay);
            int fish = 0;
            foreach (var s in _airSchools) fish += s.Count;
            Plugin.Log.LogInfo($"{Tag} Canyon air schools: chain place {_drawPlace}, {_airSchools.Count} schools, {fish} silver fish.");
        }
        if (_airSchools.Count == 0) return;
        if (_airLook == null)
        {
            _airLook = FinalAscentSeaLife.MaterialOf(_seaLifeShader, Tag);
            _airBatch = new FinalAscentSeaLife.Batch();
        }

        var clock = AirClock();
        var cam = eye.transform.position;
        float dt = Mathf.Min(Time.deltaTime, 0.1f);
        // A decay factor with a one-second time constant.
        float push = Mathf.Exp(-dt / 1f);
        // Fish stay 0.45 units below the tide level.
        float ceiling = _tideLevel - 0.45f;
        GeometryUtility.CalculateFrustumPlanes(eye, _airPlanes);
        Bodies(cam, JellyNearUnder);
        FinalAscentSeaLife.Light(_airLook, Lit(), _tideLevel);
        _airBatch.Clear();
        // A fit costs many physics checks, so each frame fits at most one school and never while
        // building.
        bool fitted = false;   // at most ONE first fit per frame

        foreach (var s in _airSchools)
        {
            var wall = _cOrigin + s.Source + s.Shift;
            float reach = s.Radius * 1.1f + 3f;
            // The push state is dropped for far schools, so their fish return at rest.
            if (Vector3.Distance(wall, cam) - reach > 110f) { s.Push = null; continue; }   // far off: drop its push state
            // Never fit while building; the school stays unfitted and is fitted later.
            if (s.State == 0)
            {
                if (fitted || FinalAscentBuilder.Building) continue;
                FitAirSchool(s);
                fitted = true;
                // The centre is recomputed because the fit has just set Shift.
                wall = _cOrigin + s.Source + s.Shift;
            }
            // State 2 marks a school that found no room; it is never tried again.
            if (s.State != 1) continue;   // no room: left out
            var box = new Bounds(wall, new Vector3(2f * reach, 8f, 2f * reach));
            if (!GeometryUtility.TestPlanesAABB(_airPlanes, box)) continue;   // out of view: nothing to draw
            // The push array is (re)made when it was dropped or the fish count changed.
            if (s.Push == null || s.Push.Length != s.Count) s.Push = new Vector3[s.Count];
            for (int i = 0; i < s.Count; i++)
            {
                FinalAscentShoreFlat.AirFishAt(s, i, clock, out var local, out var fwd, out float pulse);
                var at = _cOrigin + local;
                var p = s.Push[i];
                var body = at + p;
                for (int q = 0; q < _fishBodies.Count; q++)
                {
                    var delta = body - _fishBodies[q];
                    float m = delta.magnitude;
                    // Fish flee within 3.5 units: 8 units per second at contact, half that at the
                    // edge.
                    if (m < 3.5f && m > 0.001f) p += (delta / m) * (8f * dt * (1f - 0.5f * m / 3.5f));
                }
                p *= push;
                // 12.25 is 3.5 squared, which caps the push at 3.5 units.
                if (p.sqrMagnitude > 12.25f) p = p.normalized * 3.5f;
                s.Push[i] = p;
                var epos = at + p;
                epos.y = Mathf.Min(epos.y, ceiling);   // never above the tide ceiling
                // Far fish fade out by distance.
                pulse *= Mathf.Clamp01((110f - Vector3.Distance(epos, cam)) / 20f);
                // The fade runs from full at 90 units to nothing at 110. Faded fish are skipped
                // but keep their push.
                if (pulse <= 0.001f) continue;
                float rush = Mathf.Clamp01(p.magnitude / 3.5f);
                if (rush > 0.05f)
                    fwd = Vector3.Normalize(fwd + new Vector3(p.x, 0f, p.z) * 0.6f);   // turn with the rush
                // Each fish is offset by 0.37 of a cycle. The fractional part is taken in double
                // so precision holds as the clock grows.
                double turn = clock * FinalAscentSeaLife.RateOf(FinalAscentSeaLife.Kind.Sardine) / (2 * Math.PI) + i * 0.37;
                float phase = 2f * Mathf.PI * (float)(turn - Math.Floor(turn));
                _airBatch.Add(FinalAscentSeaLife.Kind.Sardine, epos, pulse, fwd, phase, AirSilver,
                    1f + 0.9f * rush); // the rush flares the silver
            }
        }

        _airBatch.Draw(eye, _airLook, new Bounds(cam, Vector3.one * CanyonDeepMuffled));
    }

    // One school's first fit: try each fit, outward shift and lift until the loop is clear,
    // else leave the school out for good.
    private void FitAirSchool(FinalAscentShoreFlat.AirSchool s)
    {
        var o = FinalAscentShoreFlat.CanyonOutAt(_cLay.Canyon, s.Source.x, s.Source.z);
        // The first clear combination wins, tried in the order of AirFits, then AirShifts, then
        // AirLifts.
        foreach (float fit in AirFits)
         foreach (float st in AirShifts)
          foreach (float lift in AirLifts)
          {
              // The shift runs along the canyon's outward direction at the school's root, plus a
              // vertical lift.
              var shift = o * st + Vector3.up * lift;
              if (AirLoopClear(s.Source + shift, s.Radius * fit))
              {
                  s.Shift = shift;
                  s.Fit = fit;
                  s.State = 1;
                  return;
              }
          }
        s.State = 2;
        Plugin.Log.LogInfo($"[FinalAscent] Canyon air schools: no room around {FinalAscentBuilder.Fmt(s.Source)} (root) - school left out.");
    }

    // The whole loop at a candidate spot: twelve points on a clearance ring at three heights
    // and the centre itself must be free of terrain, and no height may pass the ceiling.
    private bool AirLoopClear(Vector3 centre, float radius)
    {
        // The ring is checked 3 units below, at and above the centre. The top height must stay at
        // or under 5.75, so the centre can be at most 2.75.
        float ceiling = 5.75f;
        // The ring sits 8% outside the loop radius. With 0.6-unit spheres, that is 36 ring checks
        // plus the centre.
        float gap = radius * 1.08f;
        for (int j = -1; j <= 1; j++)
        {
            float y = centre.y + j * 3f;
            if (y > ceiling) return false;
            for (int s = 0; s < 12; s++)
            {
                float ang = 2f * Mathf.PI * s / 12f;
                if (Physics.CheckSphere(_cOrigin + new Vector3(centre.x + Mathf.Cos(ang) * gap,
                                                              y,
                                                              centre.z + Mathf.Sin(ang) * gap), 0.6f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                    return false;
            }
        }
        return !Physics.CheckSphere(_cOrigin + centre, 0.6f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
    }
}
