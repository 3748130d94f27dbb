using System;
using System.Collections.Generic;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent;

// The fire jellies: swarms of lit jellies drawn in the flood water, and the thin lit tentacles
// they leave on scouts, which keep a burn on the scout until they are pulled off.
//
// The pull cannot be client-local. The tentacle seeds therefore travel on the playing scout's
// OWN player CustomProperties (the seed list, one property for the whole group of the scout's
// tentacles), so every client draws them, and a pull on another scout is an RPC sent to that
// scout's owner, who takes the tentacle off and eases the burn.
internal sealed partial class FinalAscentFlood {
    // ── The fire-jelly pass: per frame, the jelly swarms of the plan are range-tested and
    // frustum-tested, every live bell is drawn with its lit bell and its trailing bundle, and
    // each drawn swarm gets its additive halo on the water, all in ONE renderer batch per camera.

    private void DrawJellies(List<FinalAscentShoreFlat.JellySwarm> plan, double t, Vector3 o, float level, bool frozen, float drain, Camera eye) {
        if (_jellyLook == null) {
            _jellyLook = FinalAscentSeaLife.MaterialOf(_seaLifeShader, Tag);
            _jellyLook.name = "FA_FireJelly";
            _jellyBatch = new FinalAscentFireJellyLook.Batch();
        }
        float water = Lit();
        FinalAscentSeaLife.Light(_jellyLook, water, _tideLevel);
        Vector3 e = eye.transform.position;
        float range = Mathf.Lerp(110f, JellyNearUnder, Under);
        // The self-lighting: a fire jelly outshines the water it lights, more so towards night.
        float self = Mathf.Lerp(1f, 1.25f * SelfLit / Mathf.Max(water, 0.3f), Mathf.Lerp(0.45f, 0.9f, 1f - Day));
        bool halo = Under < 0.5f && HaloLook();
        float bright = Mathf.Lerp(0.16f, 0.6f, 1f - Day) * drain;
        GeometryUtility.CalculateFrustumPlanes(eye, _jellyPlanes);
        _jellyBatch.Clear();
        int index = 0;
        foreach (FinalAscentShoreFlat.JellySwarm s in plan) {
            if (s.State != 1)
                continue;
            Vector3 shift = JellyShift(s, t);
            FinalAscentShoreFlat.JellyCentre(s, t, out float cx, out float cz, out float rx, out float rz);
            Vector3 center = o + shift + new Vector3(cx, level - 1f, cz);
            float lateral = (new Vector3(center.x, e.y, center.z) - e).magnitude;
            // The swarm's patch radius is subtracted so a swarm whose edge is in range still
            // counts.
            if (lateral - s.Patch > range)
                continue;
            float span = 2f * (s.Patch + 1f);
            if (!GeometryUtility.TestPlanesAABB(_jellyPlanes, new Bounds(center, new Vector3(span, 4.5f, span))))
                continue;
            for (int i = 0; i < s.Count; i++) {
                FinalAscentShoreFlat.JellyAt(s, i, t, level, frozen, out Vector3 center2, out Vector3 tilt, out float bell2, out float strand, out float bob);
                Vector3 bell = o + shift + center2;
                float dist = Vector3.Distance(bell, e);
                // Bells fade over the last 20 units of range. At range - 10 they are at half of
                // drain.
                float fade = drain * Mathf.Clamp01((range - dist) / 20f);
                if (fade <= FoamFrozen)
                    continue;
                float body = self * (0.92f + LapLoudHigh * Mathf.Sin(bob));
                Color b = new Color(body, body, body, 1f);
                _jellyBatch.Add(FinalAscentFireJellyLook.Kind.Bell, bell, bell2 * fade, tilt, bob, b, frozen ? 0f : 1f);
                Vector3 across = Vector3.Cross(Vector3.up, tilt);
                // Along is the bell's up direction tilted with it. A near-vertical tilt makes the
                // cross product vanish, so world up is used.
                Vector3 along = across.sqrMagnitude > 0.000001f ? Vector3.Cross(tilt, across.normalized) : Vector3.up;
                float swell = FinalAscentShoreFlat.Wrap(0.9f * t + s.Phase[i]);
                _jellyBatch.Add(FinalAscentFireJellyLook.Kind.Bundle, bell - along * (0.45f * bell2 * fade), strand * fade, tilt, swell, b, frozen ? 0.15f : 1f);
            }
            if (halo)
                JellyHalo(index++, new Vector3(center.x, _tideLevel + 0.03f, center.z), s.Patch + 1.2f, bright * Mathf.Clamp01((range - lateral) / 20f));
        }
        // One draw per camera. The bounds cube of 2·range + 20 around the eye holds every drawn
        // bell.
        _jellyBatch.Draw(eye, _jellyLook, new Bounds(e, Vector3.one * (2f * range + 20f)));
    }

    // ── The swim halo: the swarm's own unlit additive glow on the water, one fan disc per drawn
    // swarm from a pool of property blocks that only grows, tinted per instance.
    private void JellyHalo(int index, Vector3 at, float radius, float k) {
        if (k <= 0.005f)
            return;
        if (_jellyHalo == null)
            _jellyHalo = HaloDisc(JellyHaloColor);
        while (_jellyHaloProps.Count <= index)
            _jellyHaloProps.Add(new MaterialPropertyBlock());
        // Which colour property is set depends on the halo shader. A tint property gets half
        // strength at alpha 0.5, otherwise the colour gets full strength.
        if (_haloLook.HasProperty(HaloTintId))
            _jellyHaloProps[index].SetColor(HaloTintId, new Color(0.5f * k, 0.5f * k, 0.5f * k, 0.5f));
        else
            _jellyHaloProps[index].SetColor(HaloColorId, new Color(k, k, k, 1f));
        RenderParams rp = new RenderParams(_haloLook) {
            layer = 0, shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false,
            lightProbeUsage = LightProbeUsage.Off, reflectionProbeUsage = ReflectionProbeUsage.Off,
            matProps = _jellyHaloProps[index],
        };
        // Radius scales x and z only, and the disc lies flat on the water.
        Graphics.RenderMesh(ref rp, _jellyHalo, 0, Matrix4x4.TRS(at, Quaternion.identity, new Vector3(radius, 1f, radius)));
    }


    // The jelly's shared halo mesh: a fan ring of 16 around a centre in the given colour, an
    // inner ring at 0.55 of the radius at 0.55 alpha and an outer rim fading to nothing.
    private static Mesh HaloDisc(Color color) {
        Vector3[] v = new Vector3[33];
        Color[] cols = new Color[v.Length];
        // Vertex 0 is the centre, 1 + i the inner ring, and 17 + i the rim.
        v[0] = Vector3.zero;
        cols[0] = color;
        for (int i = 0; i < DolphinMostDrawn; i++) {
            float a = 6.2831855f * i / 16f;
            Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            v[1 + i] = dir * 0.55f;
            v[17 + i] = dir;
            cols[1 + i] = new Color(color.r, color.g, color.b, 0.55f);
            cols[17 + i] = new Color(color.r, color.g, color.b, 0f);
        }
        List<int> tri = new List<int>();
        for (int i = 0; i < DolphinMostDrawn; i++) {
            // Each step adds a centre triangle and a quad from the inner ring to the rim. The
            // modulo closes the ring.
            int a = 1 + i, b = 1 + (i + 1) % DolphinMostDrawn, c = a + DolphinMostDrawn, d = b + DolphinMostDrawn;
            tri.AddRange(new[] { 0, b, a, a, b, d, a, d, c });
        }
        Mesh mesh = new Mesh { name = "FA_JellyGlow", vertices = v, colors = cols, uv = new Vector2[v.Length] };
        mesh.SetTriangles(tri, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    // The jellies' own clock: it follows the fish clock, catching up at up to three times the
    // frame pace, stands still while the tide is frozen and jumps on a large gap.
    private double JellyClock() {
        double now = FishClock();
        // The first call snaps to the fish clock.
        if (!_jellyClockSet) {
            _jellyClock = now;
            _jellyClockSet = true;
            return _jellyClock;
        }
        // A frozen tide holds the clock. After it thaws, the gap is caught up or jumped.
        if (TideFrozen)
            return _jellyClock;
        double behind = now - _jellyClock;
        // A gap of more than 120 ahead, or more than 1 behind, makes the clock jump to the fish
        // clock instead of catching up.
        if (behind < -1d || behind > 120d) {
            _jellyClock = now;
        } else {
            double step = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // Each frame adds at most 0.1 s, sped up by 1 + behind/5 and capped at 3x. At 5 behind
            // it runs at 2x, and from 10 behind at 3x. The Min with now keeps it from passing the
            // fish clock.
            _jellyClock = Math.Min(now, _jellyClock + step * (1d + Math.Min(2d, Math.Max(0d, behind) / 5d)));
        }
        return _jellyClock;
    }

    // The local scout's tentacles go with a new scout or with death; while they stay, the burn
    // still owed never rises above the burn the scout actually has.
    private static void JellySelf() {
        if (JellySeeds.Count == 0)
            return;
        Character me = Character.localCharacter;
        if (me == null || me.data == null)
            return;
        string gone = _jellyOwner != null && _jellyOwner != me ? "a new scout" : me.data.dead ? "death" : null;
        if (gone == null) {
            // The owed burn follows the Hot status down when something else cools the scout, so
            // the floor never exceeds the real burn.
            if (me.refs != null && me.refs.afflictions != null)
                _jellyOwed = Mathf.Min(_jellyOwed, me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot));
            return;
        }
        Plugin.Log.LogInfo(string.Format("{0} Fire jellies: {1} tentacles gone ({2}).", Tag, JellySeeds.Count, gone));
        JellySeeds.Clear();
        _jellyOwed = 0f;
        _jellyOwner = null;
        // Publishing the emptied list makes other clients stop drawing these tentacles.
        JellySend();
    }

    // Draws the tentacles on every living scout near the eye: the local scout's own list, the
    // others' from their player properties.
    private void JellyStrands() {
        Camera eye = Eye();
        if (eye == null || _seaLifeShader == null)
            return;
        if (_strandLook == null) {
            _strandLook = FinalAscentSeaLife.MaterialOf(_seaLifeShader, Tag);
            _strandLook.name = "FA_FireJellyStrands";
            _strandBatch = new FinalAscentFireJellyLook.Batch();
        }
        Vector3 e = eye.transform.position;
        _strandBatch.Clear();
        float now = Time.time;
        float water = Lit();
        float self = Mathf.Lerp(1f, 1.25f * SelfLit / Mathf.Max(water, 0.3f), Mathf.Lerp(0.45f, 0.9f, 1f - Day));
        Color tint = new Color(self, self, self, 1f);
        foreach (Character one in Character.AllCharacters) {
            if (!Living(one) || one.refs.ragdoll == null)
                continue;
            // 4900 is 70²: tentacles are drawn only within 70 units of the camera.
            if ((one.Center - e).sqrMagnitude > 4900f)
                continue;
            // The local scout draws from its own list at once rather than waiting for its property
            // to come back.
            IList<int> seeds = one.IsLocal ? (IList<int>)JellySeeds : SeedsOf(one);
            if (seeds == null || seeds.Count == 0)
                continue;
            float scale = FinalAscentSizeRange.Of(one);
            // At most BeamQueueSpan strands are drawn per scout.
            for (int i = 0; i < seeds.Count && i < BeamQueueSpan; i++) {
                if (StrandOn(one, seeds[i], scale, now, out Vector3 at, out Vector3 dir, out float length, out float phase))
                    _strandBatch.Add(FinalAscentFireJellyLook.Kind.Strand, at, length, dir, phase, tint, 1f);
            }
        }
        if (_strandBatch.Total == 0)
            return;
        FinalAscentSeaLife.Light(_strandLook, water, DelugeBandFar);
        _strandBatch.Draw(eye, _strandLook, new Bounds(e, Vector3.one * 150f));
    }

    // Where a tentacle hangs: the seed picks the body part (the torso if that part is missing),
    // the spot on it, the length and the sway phase; the strand hangs down and a little outward.
    private static bool StrandOn(Character one, int seed, float scale, float t, out Vector3 at, out Vector3 dir, out float length, out float phase) {
        uint key = (uint)seed;
        // The Min keeps the index inside the array should the roll reach 1.
        BodypartType bone = JellyBones[Mathf.Min(JellyBones.Length - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(key, 1) * JellyBones.Length))];
        Dictionary<BodypartType, Bodypart> parts = one.refs.ragdoll.partDict;
        Bodypart part;
        // && binds tighter than ||, so this fails only when partDict is missing or when both the
        // chosen part and the torso are missing. When the chosen part is found, the torso is never
        // looked up.
        if (parts == null || (!parts.TryGetValue(bone, out part) || part == null) && (!parts.TryGetValue(BodypartType.Torso, out part) || part == null)) {
            at = dir = Vector3.zero;
            length = phase = 0f;
            return false;
        }
        Transform held = part.transform;
        float around = 6.2831855f * FinalAscentSummitScree.Roll(key, 2);
        float up = Mathf.Lerp(SpringBeaconUp, 0.9f, FinalAscentSummitScree.Roll(key, 3));
        // A unit vector with height up and horizontal radius sqrt(1 - up²). The roll must keep up
        // within -1..1, or the root gives NaN.
        Vector3 local = new Vector3(Mathf.Cos(around) * Mathf.Sqrt(1f - up * up), up, Mathf.Sin(around) * Mathf.Sqrt(1f - up * up));
        at = held.position + held.rotation * (local * (0.1f * scale));
        Vector3 outward = held.rotation * local;
        Vector3 hang = Vector3.down + 0.55f * outward;
        // When the strand would hang almost straight down (horizontal length under 0.2), it is
        // pushed along the part's right so it still leans visibly.
        if (hang.x * hang.x + hang.z * hang.z < 0.04f)
            hang += 0.3f * held.right;
        dir = hang.normalized;
        length = Mathf.Lerp(0.45f, 0.8f, FinalAscentSummitScree.Roll(key, 4)) * scale;
        // The seed's own phase offset keeps the strands on one scout from swaying in step.
        phase = FinalAscentShoreFlat.Wrap(2.2 * t + 6.2831853 * FinalAscentSummitScree.Roll(key, 5));
        return true;
    }

    private static int[] SeedsOf(Character one) {
        PhotonView view = one.photonView;
        Photon.Realtime.Player owner = view != null ? view.Owner : null;
        if (owner == null || owner.CustomProperties == null || !owner.CustomProperties.TryGetValue(JellyKey, out object value))
            return null;
        return value as int[];
    }

    // Publishes the local seed list when it or the room changed; in a new room an empty list is
    // only sent to clear a stale one.
    private static void JellySend() {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.LocalPlayer == null) {
            // Forgetting the room makes the next join send again, even into a room with the same
            // name.
            _jellySentRoom = null;
            return;
        }
        // An order-sensitive hash seeded with the count. For seeds [3, 5]: (2·31 + 3)·31 + 5 =
        // 2020.
        int hash = JellySeeds.Count;
        foreach (int seed in JellySeeds)
            hash = hash * 31 + seed;
        string room = PhotonNetwork.CurrentRoom.Name;
        if (room == _jellySentRoom && hash == _jellySentHash)
            return;
        bool newRoom = room != _jellySentRoom;
        _jellySentRoom = room;
        _jellySentHash = hash;
        // In a new room, an empty list is sent only if this player's property still holds a
        // non-empty array.
        if (newRoom && JellySeeds.Count == 0) {
            Hashtable mine = PhotonNetwork.LocalPlayer.CustomProperties;
            if (mine == null || !mine.TryGetValue(JellyKey, out object old) || !(old is int[] stale) || stale.Length == 0)
                return;
        }
        Hashtable props = new Hashtable();
        // A fresh array is published each time, not the live list.
        props.Add(JellyKey, JellySeeds.ToArray());
        PhotonNetwork.LocalPlayer.SetCustomProperties(props);
    }

    // ── The pull on the local scout's own tentacles: looking straight down offers the grip,
    // placed on the newest tentacle.
    internal static IInteractible JellyGripFor(Character me) {
        if (JellySeeds.Count == 0 || me == null || !me.IsLocal || MainCamera.instance == null || me.refs == null || me.refs.ragdoll == null)
            return null;
        // The grip is offered only when looking within 20° of straight down.
        if (Vector3.Angle(Vector3.down, MainCamera.instance.transform.forward) > 20f)
            return null;
        if (_jellyGrip == null) {
            GameObject holder = new GameObject("FA_JellyGrip");
            DontDestroyOnLoad(holder);
            _jellyGrip = holder.AddComponent<FinalAscentJellyGrip>();
        }
        // If no part is found, the grip sits at the scout's centre.
        _jellyGrip.transform.position = StrandOn(me, JellySeeds[JellySeeds.Count - 1], FinalAscentSizeRange.Of(me), Time.time, out Vector3 at, out _, out _, out _) ? at : me.Center;
        return _jellyGrip;
    }

    internal static void PullJelly() {
        TakeJelly(0, null);
    }

    // Takes one tentacle off the local scout (seed 0: the newest) and eases the burn it owed in
    // proportion to the tentacles left.
    private static bool TakeJelly(int seed, string by) {
        Character me = Character.localCharacter;
        if (JellySeeds.Count == 0 || me == null || me.refs == null || me.refs.afflictions == null)
            return false;
        // Seed 0 stands for the newest tentacle. Otherwise the last copy of a matching seed is
        // taken, and -1 means it is already gone.
        int at = seed == 0 ? JellySeeds.Count - 1 : JellySeeds.LastIndexOf(seed);
        if (at < 0) {
            Plugin.Log.LogInfo(string.Format("{0} Fire jellies: {1} pulled a tentacle that is already gone ({2} left).", Tag, by, JellySeeds.Count));
            return false;
        }
        JellySeeds.RemoveAt(at);
        CharacterAfflictions afflictions = me.refs.afflictions;
        // The owed burn is first capped by the Hot the scout still has, so it never frees more
        // than is there.
        float owed = Mathf.Min(_jellyOwed, afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot));
        // JellySeeds has already lost the pulled one, so the owed burn is scaled by left / (left +
        // 1). Example: owed 30 with 3 tentacles, 2 left, gives 20 after RoundStatus and frees 10.
        // The last pull frees all of it. The Min stops rounding from raising the owed burn.
        _jellyOwed = Mathf.Min(owed, afflictions.RoundStatus(owed * JellySeeds.Count / (JellySeeds.Count + 1f)));
        float freed = afflictions.RoundStatus(owed - _jellyOwed);
        if (freed > 0f)
            afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hot, freed, false, false);
        if (_instance != null)
            _instance.Play(JellyPullSounds[UnityEngine.Random.Range(0, JellyPullSounds.Length)], 0.7f);
        JellySend();
        Plugin.Log.LogInfo(string.Format("{0} Fire jellies: one tentacle pulled off{1} ({2} left).", Tag, by != null ? " by " + by : "", JellySeeds.Count));
        return true;
    }

    // Tells the room once per room that this client answers tentacle pulls.
    private static void JellyPullCapability() {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.LocalPlayer == null) {
            _jellyPullCapRoom = null;
            return;
        }
        // Sent once per room name. Leaving the room clears this, so rejoining sends it again.
        if (_jellyPullCapRoom == PhotonNetwork.CurrentRoom.Name)
            return;
        _jellyPullCapRoom = PhotonNetwork.CurrentRoom.Name;
        Hashtable props = new Hashtable();
        props.Add(JellyPullCapKey, true);
        PhotonNetwork.LocalPlayer.SetCustomProperties(props);
    }

    private static bool JellyPullCapable(Character one) {
        Photon.Realtime.Player owner = one.photonView != null ? one.photonView.Owner : null;
        // Only a stored bool true counts as able to answer pulls.
        return owner != null && owner.CustomProperties != null && owner.CustomProperties.TryGetValue(JellyPullCapKey, out object value) && value is bool can && can;
    }

    // ── The pull on another scout: the nearest feeler part along the look ray of a close,
    // living, uncarried scout whose client answers pulls offers the grip on that scout's newest
    // tentacle; an aimed character interaction only gives way to it when it aims at the same
    // scout and offers nothing else.
    internal static IInteractible JellyOtherFor(Character me, IInteractible found) {
        if (me == null || !me.IsLocal || !PhotonNetwork.InRoom || MainCamera.instance == null || me.data == null || me.data.carriedPlayer != null)
            return null;
        CharacterInteractible aimed = found as CharacterInteractible;
        // Any other aimed interactible blocks the pull grip entirely.
        if (found != null && aimed == null)
            return null;
        Transform look = MainCamera.instance.transform;
        Vector3 from = look.position;
        Vector3 ahead = look.forward;
        Character victim = null;
        int[] seeds = null;
        Vector3 near = Vector3.zero;
        // The nearest hit along the look ray wins across all scouts and parts. It starts at 2.6
        // units and shrinks with each hit.
        float best = 2.6f;
        foreach (Character one in Character.AllCharacters) {
            if (one == null || one.IsLocal || !Living(one) || one.refs.ragdoll == null || one.data.carrier != null)
                continue;
            // 16.81 is 4.1²: only scouts within 4.1 units of the camera.
            if ((one.Center - from).sqrMagnitude > 16.81f)
                continue;
            int[] own = SeedsOf(one);
            if (own == null || own.Length == 0 || !JellyPullCapable(one))
                continue;
            Dictionary<BodypartType, Bodypart> parts = one.refs.ragdoll.partDict;
            if (parts == null)
                continue;
            float reach = 0.45f * FinalAscentSizeRange.Of(one);
            foreach (BodypartType bone in JellyFeelers) {
                if (!parts.TryGetValue(bone, out Bodypart part) || part == null)
                    continue;
                Vector3 to = part.transform.position - from;
                float along = Vector3.Dot(to, ahead);
                if (along <= 0f || along > best)
                    continue;
                // The part must lie within reach (0.45 × size) of the look ray, measured square to
                // it.
                if ((to - ahead * along).sqrMagnitude > reach * reach)
                    continue;
                victim = one;
                seeds = own;
                best = along;
                near = part.transform.position;
            }
        }
        // && binds tighter than ||. An aimed character interaction gives way only when it aims at
        // the chosen scout, offers no secondary action, and that scout has customization and is
        // not cannibalizable.
        if (victim == null || aimed != null && (aimed.character != victim || aimed.IsSecondaryInteractible(me) || victim.refs.customization == null || victim.refs.customization.isCannibalizable))
            return null;
        if (_jellyOtherGrip == null) {
            GameObject holder = new GameObject("FA_JellyOtherGrip");
            DontDestroyOnLoad(holder);
            _jellyOtherGrip = holder.AddComponent<FinalAscentJellyGrip>();
        }
        if (_jellyOtherGrip.Victim != victim && Interaction.instance != null && ReferenceEquals(Interaction.instance.currentHeldInteractible, _jellyOtherGrip))
            Interaction.instance.currentInteractableHeldTime = 0f;
        _jellyOtherGrip.Victim = victim;
        // The newest seed in their published list may already be gone on the owner's side.
        // TakeJelly there logs it and does nothing.
        int seed = seeds[seeds.Length - 1];
        _jellyOtherGrip.Seed = seed;
        _jellyOtherGrip.transform.position = StrandOn(victim, seed, FinalAscentSizeRange.Of(victim), Time.time, out Vector3 at, out _, out _, out _) ? at : near;
        return _jellyOtherGrip;
    }

    internal static bool JellyOn(Character one) {
        int[] seeds = one != null ? SeedsOf(one) : null;
        return seeds != null && seeds.Length != 0;
    }

    internal static void PullOther(Character victim, int seed) {
        Character me = Character.localCharacter;
        PhotonView mine = me != null && me.refs != null ? me.refs.view : null;
        PhotonView theirs = victim != null ? victim.photonView : null;
        if (mine == null || theirs == null || theirs.Owner == null || !PhotonNetwork.InRoom || !JellyPullCapable(victim))
            return;
        mine.RPC(JellyPullRpc, theirs.Owner, new object[] { seed });
        if (_instance != null)
            _instance.Play(JellyPullSounds[UnityEngine.Random.Range(0, JellyPullSounds.Length)], 0.7f);
        Plugin.Log.LogInfo("[FinalAscent] Fire jellies: pulled a tentacle off " + victim.characterName + ".");
    }

    // The victim's side of a pull: only a living scout close by may take a tentacle off.
    internal static void HearJellyPull(Character puller, int seed) {
        Character me = Character.localCharacter;
        // 36 is 6²: the victim accepts pulls from up to 6 units away, more than the puller's own
        // 4.1-unit search.
        if (puller == null || me == null || puller == me || !Living(puller) || (puller.Center - me.Center).sqrMagnitude > 36f) {
            Plugin.Log.LogInfo("[FinalAscent] Fire jellies: tentacle pull by " + (puller != null ? puller.characterName : "?") + " ignored (not close by).");
            return;
        }
        TakeJelly(seed, puller.characterName);
    }

    internal static bool JellyHellAt(int place) {
        // Results from building time are not cached, so a place is looked up again once building
        // ends.
        if (JellyHellKept.TryGetValue(place, out bool kept))
            return kept;
        bool hell = VariantOf(place) == JellyHellName;
        if (!FinalAscentBuilder.Building)
            JellyHellKept[place] = hell;
        return hell;
    }

    // The burn the local scout's tentacles still hold: it cannot drop below this.
    internal static float JellyFloor(CharacterAfflictions who) {
        // The floor applies only to the local scout while it has tentacles.
        if (JellySeeds.Count <= 0 || who == null || who.character == null || !who.character.IsLocal)
            return 0f;
        return _jellyOwed;
    }

    // The tide tool: a sting on the own scout, and a lure that brings the nearest placed swarm
    // of the drawn place ahead of the eye for a while.
    private void JellyTool() {
        if (Asked(FloodTool.JellySting)) {
            Character me = Character.localCharacter;
            if (!StingCan(me))
                Plugin.Log.LogInfo("[FinalAscent] Tool: no sting - the own scout cannot be stung now.");
            else
                Sting(me, -1, me.Center);
        }
        if (!Asked(FloodTool.JellyLure))
            return;
        Camera eye = Eye();
        List<ChainInstance> chain = FinalAscentChain.Instances;
        if (_drawPlace < 0 || _drawPlace >= chain.Count || eye == null) {
            Plugin.Log.LogInfo("[FinalAscent] Tool: no jelly swarm - no Flat Shore tide is drawn here.");
            return;
        }
        List<FinalAscentShoreFlat.JellySwarm> plan = FinalAscentShoreFlat.JellyPlan(_drawPlace, JellyHellAt(_drawPlace));
        FinalAscentShoreFlat.Layout lay = FinalAscentShoreFlat.JellyLayout(_drawPlace);
        Vector3 origin = chain[_drawPlace].Offset;
        Vector3 e = eye.transform.position - origin;
        double t = JellyClock();
        FinalAscentShoreFlat.JellySwarm nearest = null;
        float best = float.PositiveInfinity;
        foreach (FinalAscentShoreFlat.JellySwarm s in plan) {
            // WithSolid clears SolidOrigin again even if the check throws.
            if (lay != null)
                WithSolid(origin, () => FinalAscentShoreFlat.JellyCheck(lay, s));
            if (s.State != 1)
                continue;
            FinalAscentShoreFlat.JellyCentre(s, t, out float cx, out float cz, out _, out _);
            float d2 = (cx - e.x) * (cx - e.x) + (cz - e.z) * (cz - e.z);
            if (d2 < best) {
                best = d2;
                nearest = s;
            }
        }
        if (nearest == null) {
            Plugin.Log.LogInfo(string.Format("{0} Tool: no jelly swarm placed at chain place {1}.", Tag, _drawPlace));
            return;
        }
        Vector3 ahead = eye.transform.forward;
        ahead.y = 0f;
        // Looking straight up or down leaves no flat direction, so world forward is used.
        ahead = ahead.sqrMagnitude > 0.0001f ? ahead.normalized : Vector3.forward;
        _jellyLure = nearest.Slot;
        // The lure holds the swarm 7 units ahead of the eye for 90 s.
        _jellyLureAt = new Vector2(e.x + ahead.x * 7f, e.z + ahead.z * 7f);
        _jellyLureUntil = Time.time + 90f;
        Plugin.Log.LogInfo(string.Format("{0} Tool: jelly swarm {1} ({2} bells, {3:0} u away) lured ahead for {4:0} s (only here).", Tag, nearest.Slot, nearest.Count, Mathf.Sqrt(best), 90f));
    }

    /// <summary>
    /// Without release, only the caches and the clock are reset. Release also drops the tentacles
    /// and the owed burn, publishes the empty list and frees both batches.
    /// </summary>
    private void ResetFireJelly(bool release) {
        _jellyGate.Clear();
        _jellyOf = int.MinValue;
        _jellyLure = -1;
        _jellyClockSet = false;
        JellyHellKept.Clear();
        if (!release)
            return;
        if (JellySeeds.Count > 0) {
            Plugin.Log.LogInfo(string.Format("{0} Fire jellies: {1} tentacles gone (tide cleared).", Tag, JellySeeds.Count));
            JellySeeds.Clear();
        }
        _jellyOwed = 0f;
        _jellyOwner = null;
        JellySend();
        _jellyBatch?.Release();
        _strandBatch?.Release();
    }

    private static void WithSolid(Vector3 origin, Action check) {
        FinalAscentShoreFlat.SolidOrigin = origin;
        try {
            check();
        } finally {
            FinalAscentShoreFlat.SolidOrigin = null;
        }
    }
}
