using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Peak;
using Peak.Island;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// Holds the orb fog still on chain stages that hold: their WaitToMove is skipped, so the
/// fog neither rises nor runs its wait clock there. Vanilla and non-chain builds are left alone.
/// </summary>
[HarmonyPatch(typeof(OrbFogHandler), "WaitToMove")]
internal static class FinalAscentStillFog
{
    private const string Tag = "[FinalAscent]";
    private static FinalAscentStage? _logged;

    internal static bool Holds(FinalAscentStage stage) => stage != null && FinalAscentBuilder.ChainBuild
        && (stage.Kind is ChainKind.Nadir or ChainKind.Feast or ChainKind.Shelf or ChainKind.Caldera or ChainKind.Volcano);

    /// <summary>
    /// Skips WaitToMove on a stage that holds; the stage is logged once.
    /// </summary>
    private static bool Prefix(OrbFogHandler __instance)
    {
        if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild || Singleton<MapHandler>.Instance == null) return true;
        FinalAscentStage stage = FinalAscentSegments.CurrentStage;
        if (!Holds(stage)) return true;
        // Reference comparison on the stage object: the log repeats only when the current stage
        // changes, not every frame.
        if (_logged != stage)
        {
            _logged = stage;
            Plugin.Log.LogInfo($"{Tag} Orb fog holds still in {stage.Kind} slot {stage.Ordinal + 1}: no rise and no wait clock "
                + $"(clock at {__instance.currentWaitTime:F0}s), as in vanilla.");
        }
        return false;
    }

    /// <summary>
    /// Chain stages in slots up to 2 let the fog wait afresh whenever it is positioned.
    /// </summary>
    internal static bool Fogs(FinalAscentStage stage) =>
        stage != null && FinalAscentBuilder.ChainBuild && FinalAscentChain.Slot(stage.Kind) <= 2;

    /// <summary>
    /// Stops a fog that still creeps on a stage that holds.
    /// </summary>
    internal static void Settle(OrbFogHandler fog, FinalAscentStage stage, string when)
    {
        // An arrived fog or one already standing still is left as it is, so this only ever clears
        // isMoving.
        if (fog == null || fog.hasArrived || !fog.isMoving || !Holds(stage)) return;
        fog.isMoving = false;
        Plugin.Log.LogInfo($"{Tag} Orb fog in {stage.Kind} slot {stage.Ordinal + 1} still crept after the curtain ({when}) - "
            + "stopped, as in vanilla.");
    }

    /// <summary>
    /// Called whenever the fog is positioned: a stage that holds settles the fog; with
    /// <paramref name="decide"/> a stage in the early slots stops it and resets its wait
    /// clock. Any other stage keeps its clock.
    /// </summary>
    internal static void Prime(OrbFogHandler fog, FinalAscentStage stage, string when, bool decide = true)
    {
        if (fog == null || fog.hasArrived || !FinalAscentBuilder.ChainBuild) return;
        // A holding stage never gets its clock reset here; it is only stopped if it still moves.
        if (Holds(stage)) { Settle(fog, stage, when); return; }
        if (!decide || !Fogs(stage)) return;
        bool crept = fog.isMoving;
        float clock = fog.currentWaitTime;
        fog.isMoving = false;
        fog.currentWaitTime = 0f;
        // The reset is logged only when it changed something: the fog crept or at least one whole
        // second had run on the clock.
        if (crept || clock >= 1f)
            Plugin.Log.LogInfo($"{Tag} Orb fog in {stage.Kind} slot {stage.Ordinal + 1} waits afresh ({when}): "
                + $"{(crept ? "it still crept after the curtain, " : "")}wait clock {clock:F0}s -> 0.");
    }
}

/// <summary>
/// Primes the fog each time its origin is set: for the group start announced by
/// <see cref="FinalAscentStillFogGroupChange"/>, otherwise on the master client only.
/// </summary>
[HarmonyPatch(typeof(OrbFogHandler), nameof(OrbFogHandler.SetFogOrigin))]
internal static class FinalAscentStillFogOrigin
{
    internal static void Expect(int id) => _live = id;
    internal static void Forget() => _live = -1;
    private static int _live = -1;

    private static void Postfix(OrbFogHandler __instance, int id)
    {
        // Matching the announced group id consumes it, so only the first SetFogOrigin for that
        // group counts as a group start; later calls fall back to the master-client rule.
        bool liveGroup = id == _live;
        if (liveGroup) _live = -1;
        if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild
            || Singleton<MapHandler>.Instance == null
            || !liveGroup && !Photon.Pun.PhotonNetwork.IsMasterClient) return;
        FinalAscentStillFog.Prime(__instance, FinalAscentSegments.CurrentStage,
            liveGroup ? "group start" : "origin set");
    }
}

[HarmonyPatch(typeof(MapHandler), nameof(MapHandler.GoToSegment))]
internal static class FinalAscentStillFogGroupChange
{
    // The parameter is the soon-to-be-current segment: a forward change that does not go to
    // the Kiln opens a new group, and its SetFogOrigin decides the fog's wait.
    private static void Prefix(Segment s)
    {
        if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild || Singleton<MapHandler>.Instance == null) return;
        int current = (int)MapHandler.CurrentSegmentNumber;
        // Only a forward move to a segment other than the Kiln announces a group; going back or to
        // the Kiln leaves any earlier expectation in place. Example: from segment 2 to 4, group 3
        // is expected.
        if (s != Segment.TheKiln && (int)s > current) FinalAscentStillFogOrigin.Expect(current + 1);
    }
}

/// <summary>
/// Replaces LavaPost.LateUpdate during a run: a single post per frame - the best-ranked and
/// nearest one of the previous frame - writes the shared global lava shader values and may
/// draw itself. Posts past their end or of a passed stage are hidden and write no glow.
/// </summary>
[HarmonyPatch(typeof(LavaPost), "LateUpdate")]
internal static class FinalAscentLavaPost
{
    private static readonly int LavaHeight = Shader.PropertyToID("LavaHeight");
    private static readonly int LavaStart = Shader.PropertyToID("LavaStart");
    private static readonly AccessTools.FieldRef<LavaPost, MeshRenderer> Rend =
        AccessTools.FieldRefAccess<LavaPost, MeshRenderer>("rend");

    // The height shown per post, eased toward its target every frame.
    private static readonly Dictionary<LavaPost, float> Shown = new Dictionary<LavaPost, float>();
    private static int _frame = -1;

    // First and last chain instance per post.
    private static readonly Dictionary<LavaPost, Vector2Int> Owners = new Dictionary<LavaPost, Vector2Int>();
    private static int _stageFrame = -1;
    private static int _stage = -1;

    // The post that writes this frame, and the best candidate for the next one.
    private static LavaPost _writer;
    private static LavaPost _best;
    private static float _bestDistance;
    private static int _bestRank;

    // Rank per post: the current stage's own posts first, then other stages; a passed stage
    // is dark. NoGlow puts the lava height out of sight.
    private const int OwnStage = 0;

    private const int OtherStage = 1;
    private const int PassedStage = 2;
    private const float NoGlow = -10000f;
    private static int _wrote = -1;

    /// <summary>
    /// Hides the post once the camera is further along z than <paramref name="root"/> plus
    /// <paramref name="z"/>.
    /// </summary>
    internal static void EndAt(LavaPost post, Transform root, float z)
    {
        if (post != null && root != null) Ends[post] = new FarEnd { Root = root, Z = z };
    }

    /// <summary>Grows an already fenced end.</summary>
    internal static bool ExtendEnd(LavaPost post, float dz)
    {
        if (post == null || !Ends.TryGetValue(post, out FarEnd end)) return false;
        end.Z += dz;
        Ends[post] = end;
        return true;
    }

    /// <summary>Ends the post at an exit; past it the lava height is cleared as well.</summary>
    internal static void EndAtExit(LavaPost post, Transform exit)
    {
        if (post != null && exit != null) Ends[post] = new FarEnd { Root = exit, Z = 0f, Clear = true };
    }

    internal static void ForgetEnds()
    {
        Ends.Clear();
        Owners.Clear();
    }

    /// <summary>
    /// A crossed end hides the post. <c>Clear</c> also writes <see cref="NoGlow"/> unless
    /// another post already wrote this frame.
    /// </summary>
    private struct FarEnd
    {
        internal Transform Root;
        internal float Z;
        internal bool Clear;
    }

    private static readonly Dictionary<LavaPost, FarEnd> Ends = new Dictionary<LavaPost, FarEnd>();

    private static int RankOf(LavaPost post)
    {
        int f = Time.frameCount;
        if (f != _stageFrame)
        {
            _stageFrame = f;
            var current = FinalAscentBuilder.ChainBuild && FinalAscentBuilder.Done
                && Singleton<MapHandler>.Instance != null ? FinalAscentSegments.CurrentStage : null;
            _stage = current != null ? current.Ordinal : -1;
        }
        // Without a current stage every post ranks as another stage's, so only distance picks the
        // writer.
        if (_stage < 0) return OtherStage;
        return !OwnersOf(post, out Vector2Int owner) ? OtherStage
            : owner.y < _stage ? PassedStage : owner.x > _stage ? OtherStage : OwnStage;
    }

    /// <summary>
    /// The first and last chain instance whose root holds the post; cached per post.
    /// </summary>
    private static bool OwnersOf(LavaPost post, out Vector2Int owner)
    {
        if (Owners.TryGetValue(post, out owner)) return true;
        List<ChainInstance> all = FinalAscentChain.Instances;
        owner = new Vector2Int(-1, -1);
        for (int i = 0; i < all.Count; i++)
        {
            GameObject root = all[i].Root;
            if (root == null || !post.transform.IsChildOf(root.transform)) continue;
            // Only the first match sets x; y keeps moving to the last match.
            owner.x = owner.x < 0 ? i : owner.x;
            owner.y = i;
        }
        // A post held by no instance is not cached, so it is looked up again on every call.
        if (owner.x < 0) return false;
        Owners[post] = owner;
        return true;
    }

    private static bool Prefix(LavaPost __instance)
    {
        if (!FinalAscent.Active) return true;
        var rend = Rend(__instance);
        if (__instance.lava1 == null || __instance.lava2 == null || __instance.thresholdTransform == null
            || MainCamera.instance == null)
        {
            if (rend != null) rend.enabled = false;
            return false;
        }

        Vector3 cam = MainCamera.instance.transform.position;
        if (Ends.Count > 0 && Ends.TryGetValue(__instance, out FarEnd end) && end.Root != null
            && cam.z > end.Root.position.z + end.Z)
        {
            if (rend != null) rend.enabled = false;
            // NoGlow is written only if no post wrote earlier this frame; a post that writes later
            // in the same frame still overrides it.
            if (end.Clear && _wrote != Time.frameCount) Shader.SetGlobalFloat(LavaHeight, NoGlow);
            return false;
        }

        int rank = RankOf(__instance);
        if (rank == PassedStage)
        {
            if (rend != null) rend.enabled = false;
            // A passed stage's post clears the glow under the same rule, so the lava height of a
            // stage behind the camera does not linger.
            if (_wrote != Time.frameCount) Shader.SetGlobalFloat(LavaHeight, NoGlow);
            return false;
        }

        // The camera's side of the threshold decides which lava of the pair is followed.
        Transform near = cam.z < __instance.thresholdTransform.position.z
            ? __instance.lava1 : __instance.lava2;

        // A post seen for the first time starts at its target instead of easing toward it.
        if (!Shown.TryGetValue(__instance, out float shown))
        {
            __instance.StopAllCoroutines(); // the vanilla pair swap's own rise must not fight
            // The cache is emptied wholesale once it holds more than 32 posts, so posts already
            // shown also restart at their target.
            if (Shown.Count > 32) Shown.Clear();
            shown = near.position.y;
        }
        // At least 5 m/s, faster the further behind the shown height is.
        float target = near.position.y;
        // The step is max(5, 2·gap) metres per second. Example: a 20 m gap moves 40 m/s, i.e.
        // about 0.67 m in a 60 fps frame.
        shown = Mathf.MoveTowards(shown, target,
            Mathf.Max(5f, Mathf.Abs(target - shown) * 2f) * Time.deltaTime);
        Shown[__instance] = shown;

        int now = Time.frameCount;
        if (now != _frame)
        {
            _frame = now;
            // The writer is fixed once per frame from the previous frame's best, so every post's
            // order of LateUpdate calls gives the same writer. On the very first frame, or when no
            // post ranked last frame, the first post called becomes the writer.
            _writer = _best != null ? _best : __instance;
            _best = null;
            _bestDistance = float.MaxValue;
            _bestRank = int.MaxValue;
        }

        // Lowest rank, then nearest to the camera: this frame's best becomes the next
        // frame's writer.
        float distance = Mathf.Min(Vector3.Distance(cam, __instance.lava1.position),
            Vector3.Distance(cam, __instance.lava2.position));
        if (rank < _bestRank || rank == _bestRank && distance < _bestDistance)
        {
            _bestRank = rank;
            _bestDistance = distance;
            _best = __instance;
        }

        // A null writer (a destroyed post still counted as best) lets every post write this frame
        // rather than none.
        bool isWriter = _writer == null || _writer == __instance;
        if (isWriter)
        {
            Shader.SetGlobalFloat(LavaHeight, shown);
            _wrote = Time.frameCount;
            if (__instance.lavaStart != null)
                Shader.SetGlobalFloat(LavaStart, __instance.lavaStart.position.z);
        }
        if (rend != null)
            rend.enabled = isWriter && __instance.lavaFadeIn != null && cam.z >= __instance.lavaFadeIn.position.z;
        return false;
    }
}

/// <summary>
/// Keeps the gloom voice confuser from updating while a chain build is active.
/// </summary>
[HarmonyPatch(typeof(GloomVoiceConfuser), "Update")]
internal static class FinalAscentChainRavensPatch
{
    private static bool Prefix() => !FinalAscent.Active || !FinalAscentBuilder.ChainBuild;
}

/// <summary>
/// During a run only one fog-height marker per fog type is live each frame: the one nearest
/// to the player's height, with the current stage's own markers taking precedence over
/// foreign ones of the same type.
/// </summary>
[HarmonyPatch(typeof(ForceFogShaderHeight), "Update")]
internal static class FinalAscentFogHeightPatch
{
    private static int _frame = -1;
    private static readonly Dictionary<int, ForceFogShaderHeight> Chosen = new Dictionary<int, ForceFogShaderHeight>();
    private static ForceFogShaderHeight[] _markers = Array.Empty<ForceFogShaderHeight>();
    private static readonly HashSet<ForceFogShaderHeight> Known = new HashSet<ForceFogShaderHeight>();
    private static readonly Dictionary<int, float> Best = new();
    private static float _nextScan = -1f;
    private static bool _settled;

    private const float Growing = 1f;

    // The fog type a repeating stage claims for itself.
    private const ForceFogShaderHeight.FogTypes HomeFog = default;

    private static bool Prefix(ForceFogShaderHeight __instance)
    {
        if (!FinalAscent.Active) return true;
        Character player = Character.localCharacter;
        if (player == null) return true;

        // One choice per frame; a marker not seen before forces a fresh one.
        bool newcomer = !FinalAscentBuilder.Building && !Known.Contains(__instance);
        // A newcomer forces a second choice within the same frame, so markers updated before it
        // may have acted on the older choice.
        if (_frame != Time.frameCount || newcomer)
        {
            _frame = Time.frameCount;
            Choose(player.Center.y, newcomer);
            if (newcomer) Known.Add(__instance);
        }

        int type = (int)__instance.fogType;
        bool mine = Chosen.TryGetValue(type, out ForceFogShaderHeight owner) && owner == __instance;
        if (mine && FinalAscentBuilder.ChainBuild)
        {
            // In chain slots from 3 on the chosen marker writes the height itself - a Gloom
            // marker only while the void is active or on Nadir. PEAK's own update is skipped.
            ChainKind? kind = FinalAscentChain.CurrentKind;
            // Outside slots from 3 on, the chosen marker writes nothing itself and PEAK's update
            // is still skipped.
            if (kind != null && FinalAscentChain.Slot(kind.Value) >= 3
                && (__instance.fogType != ForceFogShaderHeight.FogTypes.Gloom
                    || Peak.VoidBiome.VoidBiomeActive || kind.Value == ChainKind.Nadir))
            {
                FinalAscentBuilder.HeightFog.MarkerWrote(__instance.transform.position.y);
                Shader.SetGlobalFloat("HeightFogHeight", __instance.transform.position.y);
            }
            return false;
        }

        // Outside a chain build the chosen marker runs PEAK's own update; every other marker is
        // skipped.
        if (mine) FinalAscentBuilder.HeightFog.MarkerWrote(__instance.transform.position.y);
        return mine;
    }

    private static void Choose(float playerHeight, bool force)
    {
        Refresh(force);
        Chosen.Clear();
        var best = Best; best.Clear();
        bool chainGloom = false;

        // A repeating stage claims its home fog type: the nearest of its own markers of
        // that type is chosen first.
        Transform home = StageHome();
        if (home != null)
        {
            for (int i = 0; i < _markers.Length; i++)
            {
                var marker = _markers[i];
                if (marker == null || !marker.isActiveAndEnabled || marker.fogType != HomeFog
                    || !marker.transform.IsChildOf(home)) continue;
                float distance = Mathf.Abs(marker.transform.position.y - playerHeight);
                // The home type's choice is kept under index 0, which stands for HomeFog's value,
                // the default.
                if (!best.TryGetValue(0, out float held) || distance < held)
                {
                    best[0] = distance;
                    Chosen[0] = marker;
                    chainGloom = true;
                }
            }
        }

        // The current stage's own markers compete alone for every fog type the stage has.
        Transform ownRoot = ChainBuildOwnRoot();
        int owned = ownRoot != null ? OwnedKinds(ownRoot) : 0;

        for (int i = 0; i < _markers.Length; i++)
        {
            var marker = _markers[i];
            if (marker == null || !marker.isActiveAndEnabled) continue;
            int type = (int)marker.fogType;
            // A type the stage owns takes only the stage's markers; the home fog type claimed
            // above takes no other marker.
            if ((owned & (1 << type)) != 0)
            {
                if (!marker.transform.IsChildOf(ownRoot)) continue;
            }
            else if (chainGloom && marker.fogType == HomeFog) continue;
            float distance = Mathf.Abs(marker.transform.position.y - playerHeight);
            if (!best.TryGetValue(type, out float previous) || distance < previous)
            {
                best[type] = distance;
                Chosen[type] = marker;
            }
        }
    }

    /// <summary>
    /// The current stage's root during a chain build inside a run.
    /// </summary>
    private static Transform ChainBuildOwnRoot()
    {
        if (!FinalAscentBuilder.ChainBuild || !FinalAscentPlace.InRun()) return null;
        FinalAscentStage stage = FinalAscentSegments.CurrentStage;
        return stage != null && stage.Root != null ? stage.Root.transform : null;
    }

    /// <summary>One bit per fog type this chain instance owns - index = <see cref="ForceFogShaderHeight.FogTypes"/> value.</summary>
    private static int OwnedKinds(Transform root)
    {
        int kinds = 0;
        for (int i = 0; i < _markers.Length; i++)
        {
            var marker = _markers[i];
            if (marker != null && marker.isActiveAndEnabled && marker.transform.IsChildOf(root))
                kinds |= 1 << (int)marker.fogType;
        }
        return kinds;
    }

    /// <summary>
    /// The current stage's root while the chain repeats its gloom stage inside a run.
    /// </summary>
    private static Transform StageHome()
    {
        if (!FinalAscentBuilder.ChainBuild || !FinalAscentChain.RepeatingGloom || !FinalAscentPlace.InRun()) return null;
        FinalAscentStage stage = FinalAscentSegments.CurrentStage;
        return stage != null && stage.Root != null ? stage.Root.transform : null;
    }

    private static void Refresh(bool force)
    {
        // Rescans when forced, once a second during the build, once after it, and whenever
        // a known marker was destroyed.
        bool building = FinalAscentBuilder.Building;
        // During the build a rescan happens at most once a second; after it exactly one rescan
        // follows, then only a destroyed marker or a forced call triggers one.
        bool rescan = force || (building ? Time.time >= _nextScan : !_settled);
        if (!rescan)
        {
            for (int i = 0; i < _markers.Length; i++)
            {
                if (_markers[i] == null) { rescan = true; break; }
            }
        }
        if (!rescan) return;

        _markers = UnityEngine.Object.FindObjectsByType<ForceFogShaderHeight>(FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        // Known is rebuilt from the scan, so markers that got destroyed drop out and every found
        // marker counts as seen.
        Known.Clear();
        for (int i = 0; i < _markers.Length; i++) Known.Add(_markers[i]);
        _settled = !building;
        _nextScan = Time.time + 1f;
    }
}

/// <summary>
/// Announcement sounds: objects with <c>NoParent</c> are remembered with their parent as the
/// banner, and their audio sources are played again each time that banner is shown.
/// </summary>
internal static class FinalAscentRiseSound
{
    private static readonly Dictionary<GameObject, GameObject> Detached = new Dictionary<GameObject, GameObject>();
    private static readonly HashSet<GameObject> Explained = new HashSet<GameObject>();
    private const string Tag = "[FinalAscent]";

    internal static void Remember(GameObject sound, GameObject banner)
    {
        if (sound == null || banner == null) return;
        // Sounds without any audio source, even an inactive one, are never remembered.
        if (sound.GetComponentInChildren<AudioSource>(true) == null) return;
        Detached[sound] = banner;
    }

    internal static void Replay(GameObject banner)
    {
        if (banner == null) return;
        int played = 0;
        foreach (var pair in Detached)
        {
            if (pair.Value != banner || pair.Key == null) continue;
            foreach (var source in pair.Key.GetComponentsInChildren<AudioSource>(true))
            {
                if (source == null || source.clip == null) continue;
                // Each source is activated and restarted from the beginning, so a replay never
                // overlaps its earlier play.
                source.gameObject.SetActive(true);
                source.Stop();
                source.Play();
                played++;
            }
        }

        // Logged once per banner.
        if (played > 0 && Explained.Add(banner))
            Plugin.Log.LogInfo($"{Tag} Announcement '{banner.name}': the sound has not been attached to the "
                + $"banner (NoParent) since the first time - it is now replayed every time ({played} source(s)).");
    }
}

/// <summary>Remembers each <c>NoParent</c> object with its parent as the banner it belongs to.</summary>
[HarmonyPatch(typeof(NoParent), "Start")]
internal static class FinalAscentNoParentPatch
{
    private static void Prefix(NoParent __instance)
    {
        // The object's parent is taken as its banner.
        Transform banner = __instance.transform.parent;
        if (banner != null) FinalAscentRiseSound.Remember(__instance.gameObject, banner.gameObject);
    }
}

/// <summary>
/// Fog rise announcement: replays the sounds remembered for its banner.
/// </summary>
[HarmonyPatch(typeof(GUIManager), nameof(GUIManager.TheFogRises))]
internal static class FinalAscentFogRisesSoundPatch
{
    private static void Postfix(GUIManager __instance) => FinalAscentRiseSound.Replay(__instance.fogRises);
}

/// <summary>Lava rise announcement; see <see cref="FinalAscentFogRisesSoundPatch"/>.</summary>
[HarmonyPatch(typeof(GUIManager), nameof(GUIManager.TheLavaRises))]
internal static class FinalAscentLavaRisesSoundPatch
{
    private static void Postfix(GUIManager __instance) => FinalAscentRiseSound.Replay(__instance.lavaRises);
}

/// <summary>Gloom rise announcement; see <see cref="FinalAscentFogRisesSoundPatch"/>.</summary>
[HarmonyPatch(typeof(GUIManager), nameof(GUIManager.TheGloomRises))]
internal static class FinalAscentGloomRisesSoundPatch
{
    private static void Postfix(GUIManager __instance) => FinalAscentRiseSound.Replay(__instance.gloomRises);
}

/// <summary>Ghost rise announcement; see <see cref="FinalAscentFogRisesSoundPatch"/>.</summary>
[HarmonyPatch(typeof(GUIManager), nameof(GUIManager.TheGhostsRise))]
internal static class FinalAscentGhostsRiseSoundPatch
{
    private static void Postfix(GUIManager __instance) => FinalAscentRiseSound.Replay(__instance.ghostsRise);
}

/// <summary>
/// Per-stage fog pace: the fog's speed in <see cref="OrbFogHandler.Move"/> is scaled by
/// <see cref="FinalAscentModBiomes.FogPaceHere"/>; a pace of 1 keeps PEAK's speed.
/// </summary>
[HarmonyPatch(typeof(OrbFogHandler), "Move")]
internal static class FinalAscentFogPace
{
    private const string Tag = "[FinalAscent]";

    internal static float Speed(OrbFogHandler fog)
    {
        float stage = FinalAscentModBiomes.FogPaceHere;
        // With a pace of exactly 1 the field is returned as read, keeping PEAK's speed unchanged.
        return stage != 1f ? fog.speed * stage : fog.speed;
    }

    /// <summary>
    /// Replaces the read of <c>speed</c> in Move by a call to <see cref="Speed"/>; left
    /// untouched unless it occurs exactly once.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        var list = new List<CodeInstruction>(code);
        FieldInfo speed = AccessTools.Field(typeof(OrbFogHandler), nameof(OrbFogHandler.speed));
        MethodInfo replacement = AccessTools.Method(typeof(FinalAscentFogPace), nameof(Speed));
        if (speed == null || replacement == null)
        {
            Plugin.Log.LogWarning($"{Tag} Fog pace: 'speed' not found - mod biomes keep PEAK's fog pace.");
            return list;
        }
        int occurrences = 0;
        foreach (var inst in list)
            if (inst.opcode == OpCodes.Ldfld && Equals(inst.operand, speed)) occurrences++;
        // Patching is all or nothing: with zero or several reads the method is returned unchanged,
        // as it cannot be known which read to scale.
        if (occurrences != 1)
        {
            Plugin.Log.LogWarning($"{Tag} Fog pace: 'speed' occurs {occurrences}x in Move instead of once - "
                + "mod biomes keep PEAK's fog pace.");
            return list;
        }
        foreach (var inst in list)
        {
            if (inst.opcode == OpCodes.Ldfld && Equals(inst.operand, speed))
            {
                // Ldfld takes the instance from the stack and Speed takes the instance as its
                // argument, so the stack stays balanced when swapping the opcode.
                inst.opcode = OpCodes.Call;
                inst.operand = replacement;
            }
        }
        Plugin.Log.LogInfo($"{Tag} Fog pace per stage hooked in (OrbFogHandler.Move).");
        return list;
    }
}

/// <summary>
/// A segment change waits in WaitForFogCatchUp until the fog has closed in. Should the fog
/// still be closing in after <see cref="PatienceSeconds"/>, it is stopped so the change can
/// go on. Progress is logged every three seconds.
/// </summary>
[HarmonyPatch(typeof(OrbFogHandler), "WaitForFogCatchUp")]
internal static class FinalAscentFogRescue
{
    private const string Tag = "[FinalAscent]";
    private const float PatienceSeconds = 15f;

    private static void Prefix()
    {
        if (!FinalAscent.Active || Plugin.Instance == null) return;
        // A watch starts on every call, so overlapping calls each run their own watch.
        Plugin.Instance.StartCoroutine(Watch());
    }

    private static IEnumerator Watch()
    {
        OrbFogHandler fog = Singleton<OrbFogHandler>.Instance;
        if (fog == null) yield break;
        // Real time is used, so the patience runs out even when the game's time scale is paused or
        // slowed.
        float since = Time.realtimeSinceStartup;
        float started = fog.currentSize;
        float lastReport = 0f;
        // The watch ends on its own once the fog stops, arrives or reaches size 30, the target it
        // waits for.
        while (fog != null && fog.isMoving && !fog.hasArrived && fog.currentSize > 30f)
        {
            float waited = Time.realtimeSinceStartup - since;
            if (waited - lastReport >= 3f)
            {
                lastReport = waited;
                Plugin.Log.LogInfo($"{Tag}   Fog closing in for {waited:F0}s: size {fog.currentSize:F0} "
                    + $"(start {started:F0}, target 30).");
            }
            if (waited >= PatienceSeconds)
            {
                Plugin.Log.LogWarning($"{Tag} The fog has been closing in for {waited:F0}s and is at "
                    + $"{fog.currentSize:F0} instead of 30 - the segment change hangs on it. "
                    + "It is let through now, or it would never continue.");
                // Only isMoving is cleared; size and arrival are left as they are.
                fog.isMoving = false;
                yield break;
            }

            yield return null;
        }

        Plugin.Log.LogInfo($"{Tag}   Fog closed in after {Time.realtimeSinceStartup - since:F1}s "
            + $"(from {started:F0} to {(fog != null ? fog.currentSize : 0f):F0}).");
        FinalAscentFrameStats.WindowBegin();
    }
}
