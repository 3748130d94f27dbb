using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Peak;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

/// PEAK gives each lava post its own LateUpdate that writes the global lava level.
/// With several stages in one scene the posts would overwrite each other, so while
/// FinalAscent is active this replaces the post's LateUpdate: each post smooths its own
/// active sphere's height, and exactly one post per frame writes the shared shader level -
/// the best-ranked one (own stage first, then later stages, then passed ones), and among
/// equals the one nearest to the camera. Posts that are not the writer hide their lava.
[HarmonyPatch(typeof(LavaPost), "LateUpdate")]
internal static class FinalAscentLavaPost
{
    /// Far ends per post: once the camera is past the root's z plus Z, the post's
    /// lava is hidden. Empty unless a run registered ends.
    private static readonly Dictionary<LavaPost, FarEnd> Ends = [];

    /// <summary>
    /// A far end is the root's z plus Z; Clear marks an exit end that also resets the global lava
    /// level.
    /// </summary>
    private struct FarEnd
    {
        internal Transform Root;
        internal float Z;
        internal bool Clear;
    }

    /// <summary>
    /// Replaces any earlier end of the post and leaves Clear false. A null post or root is ignored.
    /// </summary>
    internal static void EndAt(LavaPost post, Transform root, float z)
    {
        if (post != null && root != null)
        {
            Ends[post] = new FarEnd { Root = root, Z = z };
        }
    }

    /// Moves a registered far end further by dz.
    internal static bool ExtendEnd(LavaPost post, float dz)
    {
        if (post == null || !Ends.TryGetValue(post, out FarEnd end))
        {
            return false;
        }

        // FarEnd is a struct, so the changed copy must be stored back or the move is lost.
        end.Z += dz;
        Ends[post] = end;
        return true;
    }

    /// <summary>
    /// Z is 0, so the lava hides as soon as the camera passes the exit's own z.
    /// </summary>
    internal static void EndAtExit(LavaPost post, Transform exit)
    {
        if (post != null && exit != null)
        {
            Ends[post] = new FarEnd { Root = exit, Z = 0f, Clear = true };
        }
    }

    /// Scene exit: forgets the far ends and the cached post owners.
    internal static void ForgetEnds()
    {
        Ends.Clear();
        // Owner ranges are indices into the chain's instances, so they go together with the scene.
        Owners.Clear();
    }

    /// The range of chain instances (first, last) that contain a lava post,
    /// learned once per post.
    private static readonly Dictionary<LavaPost, Vector2Int> Owners = [];

    private static int _stageFrame = -1;
    private static int _stage = -1;

    /// Where in the chain a lava post belongs relative to the current stage:
    /// its own stage (0), a later one (1), or one already passed (2).
    private static int RankOf(LavaPost post)
    {
        // The stage is looked up once per frame and shared by every post's ranking in that frame.
        int frame = Time.frameCount;
        if (_stageFrame != frame)
        {
            _stageFrame = frame;
            FinalAscentStage stage = FinalAscentBuilder.ChainBuild && FinalAscentBuilder.Done
                && MapHandler.Instance != null ? FinalAscentSegments.CurrentStage : null;
            _stage = stage != null ? stage.Ordinal : -1;
        }
        // Unknown stage: plain PEAK, where every post competes on distance.
        return _stage < 0 || !OwnersOf(post, out Vector2Int owner) ? 1
            : owner.y < _stage ? 2 /* passed */ : owner.x > _stage ? 1 /* later */ : 0 /* own */;
    }

    /// Finds the chain instances whose roots contain the post and caches the result;
    /// posts outside every instance are not cached.
    private static bool OwnersOf(LavaPost post, out Vector2Int owner)
    {
        if (Owners.TryGetValue(post, out owner))
        {
            return true;
        }
        List<ChainInstance> order = FinalAscentChain.Instances;
        owner = new Vector2Int(-1, -1);
        // x keeps the first matching index and y the last. A post under instances 2 and 3 gives
        // (2, 3): with stage 4 it ranks passed, with stage 1 later, and with stage 2 or 3 own.
        for (int i = 0; i < order.Count; i++)
        {
            GameObject root = order[i].Root;
            if (root != null && post.transform.IsChildOf(root.transform))
            {
                owner.x = owner.x < 0 ? i : owner.x;
                owner.y = i;
            }
        }
        // A miss is not cached, so a post that is placed under an instance later is still found.
        if (owner.x < 0)
        {
            return false;
        }
        Owners[post] = owner;
        return true;
    }

    private static readonly int LavaHeight = Shader.PropertyToID("LavaHeight");
    private static readonly int LavaStart = Shader.PropertyToID("LavaStart");
    /// <summary>
    /// Reads PEAK's private 'rend' field through a cached accessor.
    /// </summary>
    private static readonly AccessTools.FieldRef<LavaPost, MeshRenderer> Rend =
        AccessTools.FieldRefAccess<LavaPost, MeshRenderer>("rend");

    /// The level currently shown for each post. When the run switches its lava post the
    /// target jumps; smoothing moves the level towards the new target instead.
    private static readonly Dictionary<LavaPost, float> Shown = [];
    private static int _frame = -1;
    private static int _wrote = -1;

    /// <summary>
    /// Returning false skips PEAK's LateUpdate; PEAK's version only runs while FinalAscent is
    /// inactive.
    /// </summary>
    private static bool Prefix(LavaPost __instance)
    {
        if (!FinalAscent.Active)
        {
            return true;
        }

        MeshRenderer rend = Rend(__instance);
        // Without its spheres, threshold or camera the post cannot place its lava, so it hides and
        // writes nothing.
        if (__instance.lava1 == null || __instance.lava2 == null
            || __instance.thresholdTransform == null || MainCamera.instance == null)
        {
            if (rend != null)
            {
                rend.enabled = false;
            }

            return false;
        }

        Vector3 camera = MainCamera.instance.transform.position;

        // Past a registered far end the post's lava is hidden.
        if (Ends.Count > 0 && Ends.TryGetValue(__instance, out FarEnd end) && end.Root != null
            && camera.z > end.Root.position.z + end.Z)
        {
            if (rend != null)
            {
                rend.enabled = false;
            }

            // An exit end also clears the global level unless another post wrote it this frame.
            if (end.Clear && _wrote != Time.frameCount)
            {
                Shader.SetGlobalFloat(LavaHeight, NoGlow);
            }

            return false;
        }

        int rank = RankOf(__instance);
        if (rank == 2)
        {
            // A post of a passed stage hides itself and clears the level
            // unless another post wrote it this frame.
            if (rend != null)
            {
                rend.enabled = false;
            }

            // If the writer runs later in this frame it still overwrites this reset.
            if (_wrote != Time.frameCount)
            {
                Shader.SetGlobalFloat(LavaHeight, NoGlow);
            }

            return false;
        }

        // Before the threshold's z the first sphere is used, from there on the second.
        Transform active = camera.z < __instance.thresholdTransform.position.z
            ? __instance.lava1 : __instance.lava2;
        if (!Shown.TryGetValue(__instance, out float shown))
        {
            // First frame under FinalAscent: stop PEAK's own coroutines on this post.
            __instance.StopAllCoroutines();
            // Posts of finished runs must not pile up.
            if (Shown.Count > 32)
            {
                // After the clear every post restarts from its own level, so one switch may jump
                // instead of glide.
                Shown.Clear();
            }
            // A new post starts at its own level.
            shown = active.position.y;
        }

        // The level moves towards the active sphere, faster the further away it is.
        float target = active.position.y;
        // The speed is twice the remaining gap per second, but at least 5. Shown 100 and target
        // 140 move at 80/s, about 1.3 per frame at 60 fps. One unit away the floor of 5/s still
        // finishes it.
        shown = Mathf.MoveTowards(shown, target, Mathf.Max(5f, Mathf.Abs(target - shown) * 2f) * Time.deltaTime);
        Shown[__instance] = shown;

        // Exactly one writer per frame: the best post found during the previous frame.
        if (Time.frameCount != _frame)
        {
            _frame = Time.frameCount;
            // With no winner from the previous frame, or a destroyed one, the first post to run
            // this frame takes over.
            _writer = _best != null ? _best : __instance;
            _best = null;
            _bestDistance = float.MaxValue;
            _bestRank = int.MaxValue;
        }

        // The distance to the nearer of the post's two spheres.
        float gap = Mathf.Min(Vector3.Distance(camera, __instance.lava1.position),
            Vector3.Distance(camera, __instance.lava2.position));
        // Rank is compared before distance: an own-stage post 500 away beats a later-stage post 10
        // away. On a tie the post found first in the frame stays.
        if (rank < _bestRank || (rank == _bestRank && gap < _bestDistance))
        {
            _bestRank = rank;
            _bestDistance = gap;
            _best = __instance;
        }

        // A null writer lets every post write in this frame, and the last one to run wins.
        bool owner = _writer == null || _writer == __instance;
        if (owner)
        {
            Shader.SetGlobalFloat(LavaHeight, shown);
            _wrote = Time.frameCount;
            if (__instance.lavaStart != null)
            {
                // Without a lavaStart the previous LavaStart value stays in place.
                Shader.SetGlobalFloat(LavaStart, __instance.lavaStart.position.z);
            }
        }

        // Only the writer renders its lava, and only once the camera is past the fade-in.
        if (rend != null)
        {
            rend.enabled = owner && __instance.lavaFadeIn != null
                && camera.z >= __instance.lavaFadeIn.position.z;
        }

        return false;
    }

    /// With ShockFrostIce's solid lava the post's renderer stays off.
    private static void Postfix(LavaPost __instance)
    {
        // Harmony runs this postfix even when the prefix skipped LateUpdate, so it has the last
        // word on the renderer.
        if (!FinalAscentShockFrostIce.Solid)
        {
            return;
        }
        MeshRenderer rend = Rend(__instance);
        if (rend != null)
        {
            rend.enabled = false;
        }
    }

    /// The level written when no lava should be visible.
    private const float NoGlow = -10000f;
    private const int OwnStage = 0;
    private const int OtherStage = 1;
    private const int PassedStage = 2;

    /// <summary>
    /// Static and shared by all posts; _writer and _best carry the choice from one frame into the
    /// next.
    /// </summary>
    private static LavaPost _writer;
    private static LavaPost _best;
    private static float _bestDistance;
    private static int _bestRank;
}

/// Chain-build mode: the gloom voice confuser does not update while FinalAscent runs.
[HarmonyPatch(typeof(Peak.Island.GloomVoiceConfuser), "Update")]
internal static class FinalAscentChainRavensPatch
{
    private static bool Prefix()
    {
        // Update is skipped only while FinalAscent runs in chain-build mode.
        return !FinalAscent.Active || !FinalAscentBuilder.ChainBuild;
    }
}

/// PEAK's rise announcements play their sound once: NoParent detaches the sound object
/// from its banner on start. This remembers each detached sound object with its banner,
/// so every later rise of that banner replays the sound.
[HarmonyPatch(typeof(NoParent), "Start")]
internal static class FinalAscentNoParentPatch
{
    /// <summary>
    /// A prefix runs before NoParent detaches the object, while its banner is still the parent.
    /// </summary>
    private static void Prefix(NoParent __instance)
    {
        Transform parent = __instance.transform.parent;
        if (parent != null)
        {
            FinalAscentRiseSound.Remember(__instance.gameObject, parent.gameObject);
        }
    }
}

/// The memo of detached sound objects and their banners, and the replay.
internal static class FinalAscentRiseSound
{
    /// Sound object to its banner.
    private static readonly Dictionary<GameObject, GameObject> Detached = [];
    /// Banners whose replay has already been logged once.
    private static readonly HashSet<GameObject> Explained = [];

    private const string Tag = "[FinalAscent]";

    /// Removes entries with destroyed sound or banner objects; returns the count.
    internal static int Prune()
    {
        // Entries are collected first because a Dictionary cannot be changed while it is
        // enumerated.
        List<GameObject> dead = null;
        foreach (KeyValuePair<GameObject, GameObject> pair in Detached)
        {
            if (pair.Key == null || pair.Value == null)
            {
                (dead ??= []).Add(pair.Key);
            }
        }
        int removed = 0;
        if (dead != null)
        {
            foreach (GameObject key in dead)
            {
                Detached.Remove(key);
            }
            removed = dead.Count;
        }
        // The count is the removed sound entries plus the removed banner log marks.
        return removed + Explained.RemoveWhere(banner => banner == null);
    }

    internal static void Remember(GameObject sound, GameObject banner)
    {
        // Only objects with an audio source are remembered.
        if (sound == null || banner == null
            || sound.GetComponentInChildren<AudioSource>(true) == null)
        {
            return;
        }
        // A later Remember for the same sound object replaces its banner.
        Detached[sound] = banner;
    }

    /// Restarts every audio source remembered for the banner; the first replay of a
    /// banner is logged.
    internal static void Replay(GameObject banner)
    {
        if (banner == null)
        {
            return;
        }
        int sources = 0;
        foreach (KeyValuePair<GameObject, GameObject> pair in Detached)
        {
            if (pair.Value != banner || pair.Key == null)
            {
                continue;
            }
            foreach (AudioSource source in pair.Key.GetComponentsInChildren<AudioSource>(true))
            {
                if (source == null || source.clip == null)
                {
                    continue;
                }
                // A source on an inactive object would not play, so its object is activated first.
                source.gameObject.SetActive(true);
                // Stop before Play starts each rise's clip from its beginning.
                source.Stop();
                source.Play();
                sources++;
            }
        }

        // HashSet.Add is false for a banner already logged, so each banner is explained only once.
        if (sources > 0 && Explained.Add(banner))
        {
            Plugin.Log.LogInfo(Tag + " Announcement '" + banner.name + "': the sound has not been attached to the "
                + $"banner (NoParent) since the first time - it is now replayed every time ({sources} source(s)).");
        }
    }
}

/// The fog pace per stage: OrbFogHandler.Move's read of 'speed' is redirected so the
/// mod biomes' pace and the descent factor multiply PEAK's own speed
/// (multiplier 1 = PEAK's unchanged pace).
[HarmonyPatch(typeof(OrbFogHandler), "Move")]
internal static class FinalAscentFogPace
{
    private const string Tag = "[FinalAscent]";

    /// PEAK's own 'speed' reads are redirected to this.
    internal static float Speed(OrbFogHandler fog)
    {
        // Pace 1.5 and descent factor 0.5 give 0.75 × PEAK's speed.
        float factor = FinalAscentModBiomes.FogPaceHere * FinalAscentDescent.FogFactor();
        return factor != 1f ? fog.speed * factor : fog.speed;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        List<CodeInstruction> source = new(code);
        System.Reflection.FieldInfo speed =
            AccessTools.Field(typeof(OrbFogHandler), nameof(OrbFogHandler.speed));
        System.Reflection.MethodInfo speedHook =
            AccessTools.Method(typeof(FinalAscentFogPace), nameof(Speed));
        if (speed == null || speedHook == null)
        {
            Plugin.Log.LogWarning(Tag + " Fog pace: 'speed' not found - mod biomes keep PEAK's fog pace.");
            return source;
        }
        int reads = 0;
        foreach (CodeInstruction instruction in source)
        {
            // Every read is counted before anything changes, so Move is either patched completely
            // or not at all.
            if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, speed))
            {
                reads++;
            }
        }
        // Move is expected to read 'speed' exactly once - otherwise it is left unchanged.
        if (reads != 1)
        {
            Plugin.Log.LogWarning($"{Tag} Fog pace: 'speed' occurs {reads}x in Move instead of once - "
                + "mod biomes keep PEAK's fog pace.");
            return source;
        }
        foreach (CodeInstruction instruction in source)
        {
            if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, speed))
            {
                // Ldfld takes the handler from the stack and leaves a float. Speed(OrbFogHandler)
                // takes the same handler and returns a float, so the stack stays balanced.
                instruction.opcode = OpCodes.Call;
                instruction.operand = speedHook;
            }
        }
        Plugin.Log.LogInfo(Tag + " Fog pace per stage hooked in (OrbFogHandler.Move).");
        return source;
    }
}

/// PEAK waits in WaitForFogCatchUp until the fog has closed in. This watch logs the
/// progress every 3 s and, if the fog is still closing in after the patience time,
/// stops its movement so the segment change can go on.
[HarmonyPatch(typeof(OrbFogHandler), nameof(OrbFogHandler.WaitForFogCatchUp))]
internal static class FinalAscentFogRescue
{
    /// How long the fog may keep closing in before it is let through.
    private const float PatienceSeconds = 15f;

    private const string Tag = "[FinalAscent]";

    private static void Prefix()
    {
        if (!FinalAscent.Active || Plugin.Instance == null)
        {
            return;
        }
        // Each call of WaitForFogCatchUp starts its own watch.
        Plugin.Instance.StartCoroutine(Watch()); // PEAK's original runs unchanged alongside.
    }

    private static System.Collections.IEnumerator Watch()
    {
        OrbFogHandler fog = Singleton<OrbFogHandler>.Instance;
        if (fog == null)
        {
            yield break;
        }
        // Real time keeps pauses and time scale from changing the patience.
        float since = Time.realtimeSinceStartup;
        float started = fog.currentSize;
        float lastReport = 0;
        // The watch ends as soon as the fog stops, arrives, is destroyed or reaches size 30.
        while (fog != null && fog.isMoving && !fog.hasArrived && fog.currentSize > 30f)
        {
            float waited = Time.realtimeSinceStartup - since;
            // With frame steps, reports come at about 3, 6, 9 and 12 s.
            if (waited - lastReport >= 3f)
            {
                lastReport = waited;
                Plugin.Log.LogInfo(Tag + $"   Fog closing in for {waited:F0}s: size {fog.currentSize:F0} "
                    + $"(start {started:F0}, target 30).");
            }
            if (waited >= PatienceSeconds)
            {
                Plugin.Log.LogWarning(Tag + $" The fog has been closing in for {waited:F0}s and is at "
                    + $"{fog.currentSize:F0} instead of 30 - the segment change hangs on it. "
                    + "It is let through now, or it would never continue.");
                fog.isMoving = false;
                yield break;
            }
            yield return null;
        }
        // A destroyed fog is reported with size 0.
        Plugin.Log.LogInfo(Tag + $"   Fog closed in after {Time.realtimeSinceStartup - since:F1}s "
            + $"(from {started:F0} to {(fog != null ? fog.currentSize : 0f):F0}).");
        // The diagnostics' rate window reopens here, so the first rate lines
        // describe the run and not the transition.
        FinalAscentFrameStats.WindowBegin();
    }
}
