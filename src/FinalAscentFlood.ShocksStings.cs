/*
 * Handles two sea hazards for the local game: electric eel shocks and fire jelly stings. A shock
 * marks its group as fled and, near the camera, draws bolts and sparks and plays crackle through
 * pooled LineRenderers, one shared particle system and four round-robin audio voices. SendEel
 * relays a shock by RPC only to players who have published the sea-hazard flag that
 * SeaHazardCapability sets, and their HearEel replays it. FireJelly runs the jelly steps in a
 * fixed order each call: swarms are placed lazily near the camera, body parts are tested against
 * them, and a touch adds tentacles to JellySeeds and heat to the diver. ResetEels tears down the
 * eel visuals and memory so they are rebuilt on next use.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace TrueFinalAscent;
using Player = Photon.Realtime.Player;

internal sealed partial class FinalAscentFlood : MonoBehaviour
{
    /// <summary>
    /// Publishes the flag once per room name: repeated calls in the same room send nothing, and
    /// leaving clears the cache so a new or rejoined room gets it again.
    /// </summary>
    private static void SeaHazardCapability()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null
                || PhotonNetwork.LocalPlayer == null) { _seaHazardCapRoom = null; return; }
        if (_seaHazardCapRoom == PhotonNetwork.CurrentRoom.Name) return;
        _seaHazardCapRoom = PhotonNetwork.CurrentRoom.Name;
        Player me = PhotonNetwork.LocalPlayer;
        me.SetCustomProperties(new Hashtable { { SeaHazardCapKey, true } }, null, null);
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the local player always counts; anyone else counts
    /// only when their properties hold a bool true under the key, so a missing, false or non-bool
    /// value excludes them.
    /// </summary>
    private static bool SeaHazardCapable(Player one) =>
        one != null && (one.IsLocal || one.CustomProperties != null
            && one.CustomProperties.TryGetValue(SeaHazardCapKey, out object v) && v is bool b && b);

    // -------------------------------------------------------------------
    //  the electric eels

    /// A group's shock at a point: the group flees, and near the eye the bolts, sparks and sounds play.
    private void EelShocked(int place, int slot, Vector3 at, bool local)
    {
        // A bad place or non-finite point is dropped silently; an unknown slot is logged, since
        // the sender's plan may hold groups this client's plan lacks.
        if (!Finite(at) || place < 0 || place >= FinalAscentChain.Instances.Count) return;
        List<FinalAscentShoreFlat.EelGroup> plan = FinalAscentShoreFlat.EelPlan(place);
        if (slot < 0 || slot >= plan.Count)
        {
            Plugin.Log.LogInfo($"{Tag} Eels: shock for unknown group {slot} at chain place {place} ignored.");
            return;
        }
        FinalAscentShoreFlat.EelGroup g = plan[slot];
        Vector3 o = FinalAscentChain.Instances[place].Offset;
        int key = EelKey(place, slot);
        float now = Time.time;
        // States 1 and 2 count as already fled, so a repeated shock keeps the original flee time
        // instead of restarting it.
        int st = EelState(key, now, out _);
        if (st == 1 || st == 2)
            Plugin.Log.LogInfo($"{Tag} Eels: group {slot} at chain place {place} already fled ({(local ? "own" : "heard")} shock).");
        else
        {
            _eelFled[key] = now;
            Plugin.Log.LogInfo($"{Tag} Eels: group {slot} at chain place {place} flees ({(local ? "own shock" : "heard")}), back in {60f:0} s.");
        }

        Camera eye = Eye();
        // The flee record above is kept whatever the distance; only the effects need the camera
        // within 110 units, compared squared (12100) to skip a square root.
        if (eye == null || (eye.transform.position - at).sqrMagnitude > 110f * 110f) return;
        // Off the drawn place the real tide is unknown, so the surface is taken as 3 units above
        // the strike, which dims the effects as if 3 units under water.
        float level = place == _drawPlace ? _tideLevel : at.y + 3f;
        // the braid ends closest to the bolt, nearest first
        int[] ord = new int[g.Count];
        float[] dist = new float[g.Count];
        for (int k = 0; k < g.Count; k++)
        { ord[k] = k; dist[k] = (o + FinalAscentShoreFlat.EelPoint(g, k, 1f) - at).sqrMagnitude; }
        // Sorting dist carries ord along, so ord ends up as braid indices nearest first: distances
        // [9, 1, 4] give ord [1, 2, 0].
        Array.Sort(dist, ord);
        // At most the three nearest tips get a bolt; a group with fewer braids gets one per braid.
        for (int k = 0; k < Mathf.Min(3, g.Count); k++)
        {
            Vector3 tip = o + FinalAscentShoreFlat.EelPoint(g, ord[k], 1f);
            EelArcAdd(tip, at, 0.5f, level); EelSparksAt(tip, 10, level, 1.2f);
            if (_bubbles != null)
                for (int n = 0; n < 6; n++) Emit(tip + Random.insideUnitSphere * 0.2f, Mathf.Max(0.3f, level - tip.y), n % 2 == 0, false);
        }
        // the shower at the struck point, then its crackle and static
        EelSparksAt(at, 26, level, 2f);
        AudioClip big = FinalAscentThunderSound.CrackleClip();
        // Plays only the last 1.8 s of the crackle clip, unmuffled; EelPlay clamps the start if
        // the clip is shorter.
        if (big != null) EelPlay(at, big, big.length - 1.8f, 1.8f, 1f, 1f, clear: true);
        AudioClip static_ = FinalAscentThunderSound.StaticClip();
        if (static_ != null) EelPlay(at, static_, Random.Range(0f, static_.length - 2f), 1.6f, 0.8f, 1f, clear: true);
        // the group's own flight sound from its cables
        AudioClip run = FinalAscentLarder.Sound(EelFleeSounds[Random.Range(0, EelFleeSounds.Length)]);
        // The flight sound comes from half a unit above the group's anchor and, unlike the shock,
        // is muffled by the water.
        if (run != null) EelPlay(o + new Vector3(g.X, g.Y + 0.5f, g.Z),
            run, 0f, run.length, 0.7f, 0.85f, clear: false);
    }

    /// Tell every other player in the room who can take it of a shock.
    private static void SendEel(int place, int slot, Vector3 at)
    {
        // A PhotonView on the local character is required, so nothing is sent before the character
        // exists.
        Character c = Character.localCharacter;
        PhotonView view = c != null && c.refs != null ? c.refs.view : null;
        if (!PhotonNetwork.InRoom || view == null) return;
        // Each capable player is targeted separately, so players without the flag never receive
        // the RPC; the sender's own effect is not triggered here.
        foreach (Player p in PhotonNetwork.PlayerListOthers)
            if (SeaHazardCapable(p)) view.RPC(EelRpc, p, place, slot, at);
    }

    internal static void HearEel(int place, int slot, Vector3 at)
    {
        // The incoming RPC lands here; without a live instance the shock is dropped.
        if (_instance != null) _instance.EelShocked(place, slot, at, false);
    }

    private void EelTool()
    {
        if (Asked(FloodTool.Eel)) _eelForce = true;
    }

    private void EelToolMiss(string why)
    {
        // Logs only while a tool request is pending and then clears it, so one request gives at
        // most one miss message.
        if (_eelForce) { _eelForce = false; Plugin.Log.LogInfo(Tag + " Tool: no eel shock - " + why + "."); }
    }

    /// Whether the group sparks now: once per four-second bout, at a rolled moment and for 0.45 s of it,
    /// nine bouts in ten.
    private bool EelSparkDue(FinalAscentShoreFlat.EelGroup g, int key, double t, out uint roll)
    {
        // Time is shifted by the group's phase and cut into 4 s bouts, and the roll depends only
        // on seed and bout. With t = 10 and Spark = 1, pos = 2.75, bout 2 and frac = 3.0 s, which
        // sparks only if the rolled start s lies in [2.55, 3.0].
        double pos = (t + g.Spark) / 4d;
        long bout = (long)Math.Floor(pos);
        roll = FinalAscentSummitScree.Mix(g.Seed, 1447u, (uint)bout);
        float frac = (float)((pos - bout) * 4d);
        float s = FinalAscentSummitScree.Roll(roll, 1) * 2.8f;
        if (frac < s || frac > s + 0.45f || FinalAscentSummitScree.Roll(roll, 2) >= 0.9f) return false;
        // The window spans many frames, so the last sparked bout per key keeps it to one burst per
        // bout.
        if (_eelSparked.TryGetValue(key, out long d) && d == bout) return false;
        _eelSparked[key] = bout; return true;
    }

    /// Two braids of a group spark: sparks on the first and, most of the time, sparks on the second and a
    /// bolt between them; the static and the crackle when the eye is near.
    private void EelBurst(FinalAscentShoreFlat.EelGroup g, Vector3 o, float level, uint roll, Vector3 cam)
    {
        // b is a plus a rolled step of 1 to Count-1, wrapped, so with two or more braids it never
        // equals a: Count 4, a = 3, step 3 gives b = 2.
        int a = Mathf.Min(g.Count - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, 3) * g.Count));
        int b = (a + 1 + Mathf.Min(g.Count - 2, Mathf.FloorToInt(FinalAscentSummitScree.Roll(roll, 4) * (g.Count - 1)))) % g.Count;
        bool bolt = FinalAscentSummitScree.Roll(roll, 5) < 0.6f;
        // _eelHeads is read by braid index, so it has to hold this group's heads when called.
        Vector3 ta = _eelHeads[a], tb = _eelHeads[b];
        EelSparksAt(ta, EelBurstSparks, level, 1.2f);
        if (bolt) { EelSparksAt(tb, 13, level, 1.2f); EelArcAdd(ta, tb, 0.45f, level); }
        else EelArcAdd(ta, ta + Random.onUnitSphere * 0.6f, 0.45f, level);
        Vector3 at = o + new Vector3(g.X, g.Y + 0.4f, g.Z);
        // The visuals play at any range; the sound needs the camera within 29 units of the group.
        if ((at - cam).sqrMagnitude > 29f * 29f) return;
        // the static from the span the braids sparked across, and its little crackle
        AudioClip sp = FinalAscentThunderSound.StaticClip();
        if (sp != null) EelPlay(at, sp, Random.Range(0f, sp.length - 1.2f), Random.Range(0.6f, 1f), 1f,
            Random.Range(1.05f, 1.35f));
        AudioClip cr = FinalAscentThunderSound.CrackleClip();
        if (cr != null) EelPlay(at, cr, cr.length - 0.45f, 0.4f, 0.6f, Random.Range(1.1f, 1.3f));
    }

    /// How much of an arc reaches the eye at that world height.
    private static float EelThrough(float level, float y) =>
        Under < 0.5f ? Mathf.Exp(-Mathf.Max(0f, level - y) / 4f) : 1f;

    /// The spark and arc materials and the spark particles, made on first use. Returns whether arcs can be drawn.
    private bool EelGlow()
    {
        // The search runs once even if it finds nothing; ResetEels clears the flag so it runs
        // again.
        if (_eelGlowSought) return _eelArcLook != null;
        _eelGlowSought = true;
        // The first shader found wins; without one there are no spark particles, though arcs may
        // still get a material from the second list.
        foreach (string n in new[] { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Sprites/Default", "UI/Default" })
        {
            Shader ds = Shader.Find(n);
            if (ds == null) continue;
            _eelSparkLook = new Material(ds)
            {
                name = "FA_EelSparks",
                renderQueue = 3500
            };
            if (_eelSparkLook.HasProperty("_TintColor")) _eelSparkLook.SetColor("_TintColor", new(0.7f, 0.7f, 0.7f, 0.7f));
            Plugin.Log.LogInfo($"{Tag} Eels: sparks drawn with '{n}'.");
            break;
        }
        foreach (string n in new[] { "Sprites/Default", "UI/Default", "Universal Render Pipeline/Particles/Unlit" })
        {
            Shader ds = Shader.Find(n);
            if (ds != null) { _eelArcLook = new(ds) { name = "FA_EelArcs", renderQueue = 3500 }; break; }
        }
        if (_eelSparkLook != null)
        {
            // Sparks stretch along their velocity, and a drag of 4 in the limit-velocity module
            // slows them quickly; the 100 limit itself is rarely reached.
            _eelSparks = Particles("FA_EelSparks", _eelSparkLook, 400,
                0f, ParticleSystemRenderMode.Stretch);
            var pr = _eelSparks.GetComponent<ParticleSystemRenderer>();
            pr.velocityScale = 0.05f; pr.lengthScale = 1.2f;
            Fade(_eelSparks, 0f);
            var lc = _eelSparks.limitVelocityOverLifetime;
            lc.enabled = true; lc.limit = 100f; lc.dampen = 0f;
            lc.drag = 4f; lc.multiplyDragByParticleSize = false; lc.multiplyDragByParticleVelocity = false;
        }
        return _eelArcLook != null;
    }

    private void EelSparksAt(Vector3 at, int count, float level, float speed)
    {
        EelGlow();
        if (_eelSparks == null) return;
        float through = EelThrough(level, at.y);
        // Below about 3% visibility, roughly 14 units under the surface, no sparks are emitted at
        // all.
        if (through < 0.03f) return;
        for (int k = 0; k < count; k++)
        {
            Color c = EelSparkColor;
            c.a *= through * Random.Range(0.7f, 1f);
            _eelSparks.Emit(new ParticleSystem.EmitParams
            {
                position = at + Random.insideUnitSphere * LapLoudHigh,
                velocity = Random.onUnitSphere * Random.Range(1.2f, 2.8f) * speed,
                startSize = Random.Range(0.06f, EelSparkSizeMax), startLifetime = Random.Range(NadirBedLoud, 0.45f),
                startColor = c
            }, 1);
        }
    }

    /// <summary>
    /// Reuses the first arc whose time is up, else makes a new one; once ten exist and all are
    /// busy, the bolt is dropped. Next = 0 forces a redraw on the next tick.
    /// </summary>
    private void EelArcAdd(Vector3 from, Vector3 to, float life, float level)
    {
        if (!EelGlow()) return;
        const int Steps = 5;   // six points a bolt
        float now = Time.time;
        EelArc front = null;
        foreach (EelArc a in _eelArcs)
            if (now >= a.Until && a.Line != null) { front = a; break; }
        if (front == null)
        {
            if (_eelArcs.Count >= 10) return;
            var go = new GameObject("FA_EelArc");
            go.transform.SetParent(transform, false);
            var l = go.AddComponent<LineRenderer>();
            l.sharedMaterial = _eelArcLook; l.useWorldSpace = true;
            // Six points match the k = 0 to 5 loop in EelArcTick.
            l.positionCount = Steps + 1; l.widthMultiplier = EelArcWidth;
            l.shadowCastingMode = ShadowCastingMode.Off; l.receiveShadows = false; l.numCapVertices = 1;
            front = new EelArc { Line = l }; _eelArcs.Add(front);
        }
        front.From = from; front.To = to; front.Until = now + life; front.Next = 0f;
        // Depth is taken at the bolt's midpoint and fixes its dimming for its whole life.
        front.Depth = level - 0.5f * (from.y + to.y);
        front.Line.enabled = true;
    }

    private void EelArcTick(float now)
    {
        foreach (EelArc b in _eelArcs)
        {
            if (b.Line == null || !b.Line.enabled) continue;
            if (now >= b.Until) { b.Line.enabled = false; continue; }
            // The next redraw time is set only after the check passes, so a bolt's shape changes
            // every 0.05 s rather than every frame.
            if (now < b.Next) continue; b.Next = now + 0.05f;
            float len = Vector3.Distance(b.From, b.To);
            for (int k = 0; k <= 5; k++)
            {
                float t = k / 5f;
                // a fresh wander each redraw; the ends stay on their points
                UnityEngine.Vector3 wig = k == 0 || k == 5 ? Vector3.zero :
                    Random.insideUnitSphere * (0.12f * len + 0.03f);
                b.Line.SetPosition(k, Vector3.Lerp(b.From, b.To, t) + wig);
            }
            Color c = EelArcColor;
            c.a *= (Under >= 0.5f ? 1f : Mathf.Exp(-Mathf.Max(0f, b.Depth) / 4f))
                   * (Random.value < 0.25f ? 0.25f : 1f);   // the occasional failed relight
            b.Line.startColor = c; b.Line.endColor = c;
        }
    }

    // a few pooled spatial voices for the eels' crackle and static, each with its own lowpass.
    private void EelVoices()
    {
        // All five arrays are built together with four slots, matching the modulo 4 in EelPlay.
        if (_eelVoices != null) return;
        _eelVoices = new AudioSource[4]; _eelDull = new AudioLowPassFilter[4];
        _eelVoiceEnd = new float[4]; _eelVoiceLoud = new float[4]; _eelVoiceClear = new bool[4];
        for (int i = 0; i < 4; i++)
        {
            var go = new GameObject("FA_EelVoice" + i);
            go.transform.SetParent(transform, false);
            var s = go.AddComponent<AudioSource>();
            s.spatialBlend = 1f; s.playOnAwake = false; s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 5f; s.maxDistance = 25f; s.dopplerLevel = 0f;
            s.outputAudioMixerGroup = FinalAscentLarder.Bus();
            _eelDull[i] = go.AddComponent<AudioLowPassFilter>(); _eelVoices[i] = s;
        }
    }

    private void EelPlay(Vector3 at, AudioClip clip, float from, float length, float volume, float pitch, bool clear = false)
    {
        if (clip == null) return;
        if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
        EelVoices();
        // Round robin: the fifth sound steals the first voice and stops whatever it was playing.
        int v = _eelVoice; _eelVoice = (_eelVoice + 1) % 4;
        AudioSource s = _eelVoices[v]; s.Stop();
        s.transform.position = at; s.clip = clip; s.pitch = pitch; s.volume = volume;
        // The start is kept at least 0.05 s before the clip end, so a negative or too-large start
        // still plays something.
        s.time = Mathf.Clamp(from, 0f, Mathf.Max(0f, clip.length - 0.05f));
        _eelVoiceClear[v] = clear;
        // Clear voices bypass muffling and carry from 2 to 28 units instead of 5 to 25.
        _eelDull[v].cutoffFrequency = clear ? 22000f : Mathf.Lerp(EelCutDry, EelCutWet, Under);
        s.minDistance = clear ? 2f : 5f; s.maxDistance = clear ? 28f : 25f;
        // The end is in real time, so pitch shortens it: 1.8 s at pitch 1.25 ends after 1.44 s.
        _eelVoiceEnd[v] = Time.time + length / Mathf.Max(0.1f, pitch);
        _eelVoiceLoud[v] = volume; s.Play();
    }

    /// Fades each voice out at its end and follows the water's muffling.
    private void EelVoiceTick(float now)
    {
        if (_eelVoices == null) return;
        for (int i = 0; i < 4; i++)
        {
            AudioSource s = _eelVoices[i];
            if (s == null || !s.isPlaying) continue;
            float left = _eelVoiceEnd[i] - now;
            if (left <= 0f) { s.Stop(); continue; }
            // Volume ramps linearly to zero over the last LapLoudHigh seconds before the end time.
            s.volume = _eelVoiceLoud[i] * Mathf.Clamp01(left / LapLoudHigh);
            // Muffled voices follow Under while playing, so a sound dulls as the camera goes
            // under.
            _eelDull[i].cutoffFrequency = _eelVoiceClear[i] ? 22000f : Mathf.Lerp(EelCutDry, EelCutWet, Under);
        }
    }

    private void ResetEels(bool release)
    {
        // Clearing flee and spark memory lets every group spark and flee again from scratch.
        _eelFled.Clear(); _eelSparked.Clear(); _eelForce = false; _eelLogged = int.MinValue;
        if (_eelParalysedUntil > 0f) { _eelParalysedUntil = 0f; }
        foreach (EelArc a in _eelArcs) if (a.Line != null) Destroy(a.Line.gameObject);
        _eelArcs.Clear();
        if (_eelSparks != null) Destroy(_eelSparks.gameObject);
        _eelSparks = null;
        foreach (Material m in new[] { _eelSparkLook, _eelArcLook }) if (m != null) Destroy(m);
        // Dropping the materials and the sought flag makes EelGlow rebuild everything on next use;
        // the voices are only stopped and kept.
        _eelSparkLook = null; _eelArcLook = null; _eelGlowSought = false;
        if (_eelVoices != null) foreach (AudioSource s in _eelVoices) if (s != null) s.Stop();
        // The batch is released only when asked.
        if (release) _eelBatch?.Release();
    }

    // -------------------------------------------------------------------
    //  the fire jellies

    internal static int JellyStuck => JellySeeds.Count;

    private void FireJelly()
    {
        JellyPullCapability();
        JellyTool();
        JellySelf();
        JellySwarms();
        JellyStrands();
        JellySend();
    }

    /// The drawn region's swarms: each placed once when the eye first comes near, then felt for stings and drawn.
    private void JellySwarms()
    {
        List<ChainInstance> chain = FinalAscentChain.Instances;
        if (_drawPlace < 0 || _drawPlace >= chain.Count) return;
        // Only the drawn chain place has swarms felt or drawn.
        bool dense = JellyHellAt(_drawPlace);
        var plan = FinalAscentShoreFlat.JellyPlan(_drawPlace, dense);
        FinalAscentShoreFlat.Layout lay = FinalAscentShoreFlat.JellyLayout(_drawPlace);
        if (plan.Count == 0 || lay == null) return;
        if (_jellyOf != _drawPlace)
        {
            // Entering another place clears the per-swarm sting gates and any lure.
            _jellyOf = _drawPlace; _jellyGate.Clear(); _jellyLure = -1;
            Plugin.Log.LogInfo($"{Tag} Fire jellies: chain place {_drawPlace}, {plan.Count} swarms planned{(dense ? " (JellyHell)" : "")}; placed near the camera.");
        }
        double t = JellyClock();
        Vector3 o = chain[_drawPlace].Offset;
        // Swarm coordinates are local to the chain offset, so the tide level is made local too.
        float level = _tideLevel - o.y;
        bool frozen = TideFrozen;
        // the swarms fade out as the tide drops
        float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.7f, _tideDrop));
        Camera eye = Eye();
        Character me = Character.localCharacter;
        // Falls back from camera to character centre to the chain offset.
        Vector3 ref_ = eye != null ? eye.transform.position : me != null ? me.Center : o;
        // at most one unplaced swarm near the eye is placed a frame
        bool did = false;
        foreach (FinalAscentShoreFlat.JellySwarm s in plan)
        {
            if (s.State != 0 || did) continue;
            float dx = s.CX + o.x - ref_.x, dz = s.CZ + o.z - ref_.z;
            if (dx * dx + dz * dz >= 320f * 320f) continue;
            // The flag is set even when the check fails, so a frame runs at most one placement
            // check within 320 units horizontally.
            WithSolid(o, () => FinalAscentShoreFlat.JellyCheck(lay, s)); did = true;
            if (s.State == 1)
                Plugin.Log.LogInfo($"{Tag} Fire jellies: swarm {s.Slot} placed at ({s.CX:0}, {s.CZ:0}) roam {s.Roam:0.0} u, {s.Count} bells.");
            else Plugin.Log.LogInfo($"{Tag} Fire jellies: swarm {s.Slot} found no deep water - left out.");
        }
        if (_jellyLure >= 0 && Time.time > _jellyLureUntil) _jellyLure = -1;   // a lure that has run out
        // the sting, then the picture
        if (fade > 0.5f) JellyFeel(plan, t, o, level, frozen);
        if (eye != null && _seaLifeShader != null) DrawJellies(plan, t, o, level, frozen, fade, eye);
    }

    /// The offset of the lured swarm toward its lure point; zero for the others.
    private Vector3 JellyShift(FinalAscentShoreFlat.JellySwarm s, double t)
    {
        // Swarm tests subtract this shift from the probe point instead of moving the swarm, with
        // the lure's y taken as world z.
        if (s.Slot != _jellyLure) return Vector3.zero;
        FinalAscentShoreFlat.JellyCentre(s, t, out float cx, out float cz, out _, out _);
        return new Vector3(_jellyLureAt.x - cx, 0f, _jellyLureAt.y - cz);
    }

    /// The first swarm touching one of the diver's body parts stings him, then leaves him be for 4 s.
    private void JellyFeel(List<FinalAscentShoreFlat.JellySwarm> plan, double t, Vector3 o,
        float level, bool frozen)
    {
        Character me = Character.localCharacter;
        // Building mode and any state that StingCan rejects skip feeling entirely.
        if (!StingCan(me) || FinalAscentBuilder.Building) return;
        _jellyFeel.Clear();
        Dictionary<BodypartType, Bodypart> parts = me.refs.ragdoll != null ? me.refs.ragdoll.partDict : null;
        foreach (BodypartType type in JellyFeelers)
            if (parts != null && parts.TryGetValue(type, out Bodypart part) && part != null)
                _jellyFeel.Add(part.transform.position - o);
        // Without ragdoll parts the character's centre is the single probe.
        if (_jellyFeel.Count == 0) _jellyFeel.Add(me.Center - o);
        float now = Time.time;
        foreach (FinalAscentShoreFlat.JellySwarm s in plan)
        {
            // A gated slot is skipped until its time passes; the first hit returns, so one call
            // stings at most once.
            if (s.State != 1 || (_jellyGate.TryGetValue(s.Slot, out float at) && now < at)) continue;
            Vector3 shift = JellyShift(s, t);
            foreach (Vector3 p in _jellyFeel)
                if (FinalAscentShoreFlat.JellyTouches(s, t, level, frozen, p - shift))
                { _jellyGate[s.Slot] = now + 4f; Sting(me, s.Slot, p + o); return; }
        }
    }

    /// Whether a character can be stung at all.
    private static bool StingCan(Character one) =>
        Living(one) && one.refs.afflictions != null && !one.data.passedOut && !one.data.fullyPassedOut
            && !FinalAscentBallBody.IsBall(one) && !FinalAscentRestPause.Spares(one) && !FinalAscentThunder.Shielded(one);

    /// A sting: a batch of tentacles sticks (up to the queue's room), the heat they bring is added and
    /// counted as locked, and the sting is heard, splashed and sent.
    private void Sting(Character me, int slot, Vector3 at)
    {
        // Room is what the queue can still hold: span 20 with 18 stuck and a batch of 5 sticks 2.
        int room = BeamQueueSpan - JellySeeds.Count;
        int stick = Mathf.Min(FinalAscentShoreFlat.JellyBatch(Random.value), room);
        if (stick <= 0)
        {
            Plugin.Log.LogInfo($"{Tag} Fire jellies: touched swarm {slot}, already {JellySeeds.Count} tentacles - none more stick.");
            return;
        }
        _jellyOwner = me;
        for (int k = 0; k < stick; k++) JellySeeds.Add(Random.Range(1, int.MaxValue));
        CharacterAfflictions aff = me.refs.afflictions;
        float before = aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot);
        // Both flags are set only around AddStatus and restored in the finally, even if it throws.
        JellyHeat = true; TideDrowse = true;
        try { aff.AddStatus(CharacterAfflictions.STATUSTYPE.Hot, stick * 0.05f, false, true, true, false, false); }
        finally { TideDrowse = false; JellyHeat = false; }
        float gained = aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot) - before;
        // The locked amount is what the status actually rose, kept between 0 and the requested
        // heat times the damage multiplier: 2 tentacles ask 0.1, and a rise of 0.08 adds 0.08.
        _jellyOwed += Mathf.Clamp(gained, 0f, stick * 0.05f * Ascents.etcDamageMultiplier);
        PlaySeaSting();
        Play(JellyStingSounds[Random.Range(0, JellyStingSounds.Length)], 0.5f);
        // A splash is made only if the sting point lies within 1.5 units of an unfrozen surface,
        // and it is placed on that surface.
        if (!TideFrozen && Mathf.Abs(_tideLevel - at.y) < 1.5f)
            Splash(new Vector3(at.x, _tideLevel, at.z), 0.35f, 1f, true);
        JellySend();
        Plugin.Log.LogInfo($"{Tag} Fire jellies: stung by swarm {slot} - {stick} tentacles stick ({JellySeeds.Count} in all), heat now "
            + $"{aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot):0.00} ({_jellyOwed:0.00} locked).");
    }
}
