using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Places the climb stingers of the ambience at the positions of the shifted stages.
/// Only the gate of the stage being played is open; every other threshold is set out
/// of reach so no stinger fires early. The climb stinger and sunrise/sunset voices
/// follow the kind of the stage (e.g. Roots instead of Tropics, Mesa instead of Alpine).
///
/// The tomb ceiling on the Mesa is shifted by the Mesa offset.y (vanilla 450).
/// </summary>
internal static class FinalAscentAmbience
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// Threshold far beyond any reachable position, so a closed gate never fires.
    /// </summary>
    private const float Unreachable = 999999f;

    private static readonly FieldInfo PlayedTropicsField =
        AccessTools.Field(typeof(AmbienceAudio), "playedTropicsOrRoots");

    private static readonly FieldInfo PlayedAlpineField =
        AccessTools.Field(typeof(AmbienceAudio), "playedAlpineOrMesa");

    private static readonly FieldInfo PlayedCalderaField =
        AccessTools.Field(typeof(AmbienceAudio), "playedCalderaOrGloom");

    private static readonly FieldInfo PlayedKilnField =
        AccessTools.Field(typeof(AmbienceAudio), "playedKiln");

    private static readonly FieldInfo PlayedBeachField =
        AccessTools.Field(typeof(AmbienceAudio), "playedBeach");

    /// <summary>Biome chain of the restored run.</summary>
    private static IList<Biome.BiomeType> _restoredChain;

    private static IList<int> _restoredSegments;

    private static float _tropicsOriginal;

    private static float _alpineOriginal;

    private static float _calderaOriginal;

    private static float _kilnOriginal;

    private static float _peakOriginal;

    private static float _beachOriginal;

    private static bool _captured;

    private static bool _armed;

    private static bool _voiced;

    private static bool _rootsVoice;

    private static bool _mesaVoice;

    private static bool _calderaVoice;

    private static bool _kilnVoice;

    private static AudioClip _climbTropics;

    private static AudioClip _climbRoots;

    private static AudioClip _tropicsRise;

    private static AudioClip _tropicsSet;

    private static AudioClip _rootsRise;

    private static AudioClip _rootsSet;

    private static AudioClip _climbAlpine;

    private static AudioClip _climbMesa;

    private static AudioClip _alpineRise;

    private static AudioClip _alpineSet;

    private static AudioClip _desertRise;

    private static AudioClip _desertSet;

    private static AudioClip _climbCaldera;

    private static AudioClip _climbGloom;

    private static AudioClip _climbKiln;

    private static AudioClip _climbCitadel;

    /// <summary>Chain blocks of the restored run, for marking stingers as already heard.</summary>
    private static List<ChainKind> _restoredKinds;

    /// <summary>
    /// -1 means no restored run; Adopt only reads it together with a restored chain or kind list.
    /// </summary>
    private static int _restoredTarget = -1;

    private static float _tropics = Unreachable;

    private static float _alpine = Unreachable;

    private static float _caldera = Unreachable;

    private static float _kiln = Unreachable;

    private static float _peak = Unreachable;

    internal static void Reset()
    {
        _captured = false;
        _armed = false;
        _restoredChain = null;
        _restoredSegments = null;
        _restoredKinds = null;
        _restoredTarget = -1;
        // NaN means no beach threshold was set, so Push leaves the instance's own beach value
        // untouched.
        _beach = float.NaN;
        _voiced = false;
        _rootsVoice = false;
        _mesaVoice = false;
        _calderaVoice = false;
        _kilnVoice = false;
        // Back to 450, the ceiling value the transpiler looks for in Update.
        TombCeiling = 450f;
    }

    private static void Close()
    {
        // Every gate is shut before one is opened, so only the stinger of the current block can
        // fire. The beach is shut too, unlike Reset, which only leaves it unset.
        _tropics = _alpine = _caldera = _kiln = _peak = _beach = Unreachable;
    }

    private static float _beach = float.NaN;

    /// <summary>
    /// Opens the climb stinger gate of one chain block: its threshold, its voice and the
    /// played flag to reset. Kinds without a stinger return no flag. The last block also
    /// opens the peak stinger.
    /// </summary>
    private static FieldInfo Arm(ChainKind kind, Vector3 offset, bool last)
    {
        FieldInfo heard;
        switch (kind)
        {
            case ChainKind.Shore:
                // Shore, Tropics, Roots, Alpine, Mesa, Caldera and Gloom move their threshold by
                // offset.z. Kiln and Citadel move by offset.y because the kiln stinger is a
                // height.
                _beach = _beachOriginal + offset.z;
                heard = PlayedBeachField;
                break;
            case ChainKind.Tropics:
            case ChainKind.Roots:
                _tropics = _tropicsOriginal + offset.z;
                _rootsVoice = kind == ChainKind.Roots;
                heard = PlayedTropicsField;
                break;
            case ChainKind.Alpine:
            case ChainKind.Mesa:
                _alpine = _alpineOriginal + offset.z;
                _mesaVoice = kind == ChainKind.Mesa;
                heard = PlayedAlpineField;
                if (kind == ChainKind.Mesa)
                {
                    // The tomb ceiling follows the Mesa block. With a Mesa offset.y of 300 it
                    // becomes 750.
                    TombCeiling = 450f + offset.y;
                }

                break;
            case ChainKind.Caldera:
            case ChainKind.Gloom:
                _caldera = _calderaOriginal + offset.z;
                // Gloom plays the gloom stinger. Caldera swaps its own clip into the gloom slot.
                _calderaVoice = kind == ChainKind.Caldera;
                heard = PlayedCalderaField;
                break;
            case ChainKind.Kiln:
            case ChainKind.Citadel:
                _kiln = _kilnOriginal + offset.y;
                _kilnVoice = kind == ChainKind.Kiln;
                heard = PlayedKilnField;
                break;
            default:
                heard = null;
                break;
        }

        // From here on PushVoices overwrites the clips, even when the kind had no slot of its own.
        _voiced = true;
        if (last)
        {
            // The peak stays unreachable until the last block of the chain is armed.
            _peak = _peakOriginal + Offset(Biome.BiomeType.Peak).z;
        }

        return heard;
    }

    private static FieldInfo Arm(FinalAscentStage stage)
    {
        return Arm(stage.Kind, stage.Offset, stage == FinalAscentSegments.LastStage);
    }

    /// <summary>
    /// The climb stinger of the stage under the Builder: only its own gate opens, every
    /// other one is set out of reach, and its played flag is reset on every instance.
    /// </summary>
    private static void ArmBlock(FinalAscentStage stage)
    {
        if (stage == null || !_captured)
        {
            return;
        }

        Close();
        FieldInfo heard = Arm(stage);
        _armed = true;
        foreach (AmbienceAudio one in FindAll())
        {
            // Clearing the played flag lets the stinger play again when it has already fired for
            // an earlier block of the same slot.
            heard?.SetValue(one, false);
            Push(one);
        }

        Plugin.Detail($"{Tag}   Music armed for {stage.Kind} (Builder).");
    }

    /// <summary>
    /// The restored stage under the Builder: the gate of the target stage opens with its
    /// voice, and the stingers of every block before it count as heard.
    /// </summary>
    private static void RestoreChain(int target)
    {
        List<FinalAscentStage> stages = new List<FinalAscentStage>(FinalAscentSegments.AllStages());
        List<ChainKind> kinds = new List<ChainKind>();
        foreach (FinalAscentStage stage in stages)
        {
            kinds.Add(stage.Kind);
        }

        if (kinds.Count == 0)
        {
            return;
        }

        // Out-of-range targets are clamped to the chain instead of failing.
        target = Mathf.Clamp(target, 0, kinds.Count - 1);
        Close();
        if (target > 0)
        {
            Arm(stages[target]);
        }
        else
        {
            // The start: the first two blocks are armed as at the beginning of a live run.
            if (kinds.Count > 1 && kinds[1] != ChainKind.Shore)
            {
                // Block 1 is armed before block 0, so when both share a slot the gate and voice of
                // block 0 win.
                Arm(stages[1]);
            }

            if (kinds[0] == ChainKind.Shore)
            {
                // A Shore start only sets the beach threshold; its played flag is set by
                // MarkHeardChain.
                _beach = StartBeach();
            }
            else
            {
                Arm(stages[0]);
            }
        }

        _armed = true;
        _restoredKinds = kinds;
        _restoredTarget = target;
        foreach (AmbienceAudio one in FindAll())
        {
            // Heard flags are set before Push so the new thresholds never meet a stale flag.
            MarkHeardChain(one, kinds, target);
            Push(one);
        }

        Plugin.Log.LogInfo($"{Tag} Music set to the restored stage ({kinds[target]}, Builder).");
    }

    /// <summary>
    /// Every stinger before the target block counts as heard - otherwise each missed climb
    /// stinger would play at once. Each played flag is set when the last block of its slot
    /// up to the target lies before the target.
    /// </summary>
    private static void MarkHeardChain(AmbienceAudio one, List<ChainKind> kinds, int target)
    {
        HeardChain(one, PlayedBeachField, kinds, target, 0);
        HeardChain(one, PlayedTropicsField, kinds, target, 1);
        HeardChain(one, PlayedAlpineField, kinds, target, 2);
        HeardChain(one, PlayedCalderaField, kinds, target, 3);
        HeardChain(one, PlayedKilnField, kinds, target, 4);
    }

    private static void HeardChain(AmbienceAudio one, FieldInfo flag,
        List<ChainKind> kinds, int target, int slot)
    {
        if (flag == null)
        {
            return;
        }

        int last = -1;
        for (int i = 0; i <= target && i < kinds.Count; i++)
        {
            // Nadir blocks never count as opening their slot.
            if (FinalAscentChain.Slot(kinds[i]) == slot && kinds[i] != ChainKind.Nadir)
            {
                last = i;
            }
        }

        // The flag is true only when the slot's last opener lies strictly before the target. For
        // kinds Shore, Tropics, Alpine with target 2, beach and tropics count as heard and alpine
        // does not.
        flag.SetValue(one, last >= 0 && last < target);
    }

    private static AmbienceAudio[] FindAll()
    {
        long timer = FinalAscentSlowCall.Start();
        // The threshold 2 is passed to FinalAscentSlowCall.End together with the count.
        AmbienceAudio[] result = FinalAscentAmbienceShelf.All().ToArray();
        FinalAscentSlowCall.End("Ambience.FindAll", timer, result.Length, 2);
        return result;
    }

    internal static void Apply()
    {
        AmbienceAudio[] all = FindAll();
        if (all.Length > 0)
        {
            // Originals are read from the first instance only; Capture ignores any later calls.
            Capture(all[0]);
        }

        ArmStart();
        // Sets the ceiling from the Biome.Mesa offset, while Arm under the Builder sets it from
        // the Mesa block.
        TombCeiling = 450f + Offset(Biome.BiomeType.Mesa).y;
        int count = PushAll();
        Plugin.Log.LogInfo($"{Tag} Music: originals beach={_beachOriginal:F0} " +
                           $"tropics={_tropicsOriginal:F0} alpine={_alpineOriginal:F0} " +
                           $"caldera={_calderaOriginal:F0} kilnY={_kilnOriginal:F0} " +
                           $"peak={_peakOriginal:F0}; higher stages locked, {count} instances set. " +
                           $"Tomb ceiling {TombCeiling:F0} instead of 450 (Mesa offset).");
    }

    /// <summary>
    /// A newly started ambience instance gets the current thresholds, voices and heard flags.
    /// </summary>
    internal static void Adopt(AmbienceAudio ambience)
    {
        if (ambience == null)
        {
            return;
        }

        // The first instance to start supplies the originals when Apply found none; gates armed
        // before that are armed again from the captured originals.
        bool fresh = !_captured;
        Capture(ambience);
        if (!_armed || (fresh && _captured))
        {
            ArmStart();
        }

        Push(ambience);
        // The chain restore takes priority over the biome restore; RestoreChain never fills
        // _restoredChain.
        if (_restoredKinds != null)
        {
            MarkHeardChain(ambience, _restoredKinds, _restoredTarget);
        }
        else if (_restoredChain != null)
        {
            MarkHeard(ambience, _restoredChain, _restoredSegments, _restoredTarget);
        }

        Plugin.Log.LogInfo($"{Tag} Music applied for '{ambience.name}': tropics={ambience.tropicsStingerZ:F0} " +
                           $"alpine={ambience.alpineStingerZ:F0} caldera={ambience.calderaStingerZ:F0} " +
                           $"kilnY={ambience.kilnStingerY:F0} peak={ambience.peaksTingerZ:F0}");
    }

    private static void Capture(AmbienceAudio source)
    {
        // Captured once, so later pushes, which overwrite these fields, are not read back as
        // originals.
        if (_captured || source == null)
        {
            return;
        }

        _tropicsOriginal = source.tropicsStingerZ;
        _alpineOriginal = source.alpineStingerZ;
        _calderaOriginal = source.calderaStingerZ;
        _kilnOriginal = source.kilnStingerY;
        _peakOriginal = source.peaksTingerZ;
        _beachOriginal = source.beachStingerZ;
        _climbTropics = source.climbStingerTropics;
        _climbRoots = source.climbStingerRoots;
        _tropicsRise = source.tropicsSunrise;
        _tropicsSet = source.tropicsSunset;
        _rootsRise = source.rootsSunrise;
        _rootsSet = source.rootsSunset;
        _climbAlpine = source.climbStingerAlpine;
        _climbMesa = source.climbStingerMesa;
        _alpineRise = source.alpineSunrise;
        _alpineSet = source.alpineSunset;
        _desertRise = source.desertSunrise;
        _desertSet = source.desertSunset;
        _climbCaldera = source.climbStingerCaldera;
        _climbGloom = source.climbStingerGloom;
        _climbKiln = source.climbStingerKiln;
        _climbCitadel = source.climbStingerCitadel;

        _captured = true;
    }

    /// <summary>
    /// The climb stingers and sunrise/sunset voices follow the kind of the armed blocks.
    /// </summary>
    private static void PushVoices(AmbienceAudio a)
    {
        // No clips are swapped until a block has been armed and the originals are known, so
        // vanilla voices stay otherwise.
        if (!_voiced || !_captured)
        {
            return;
        }

        a.climbStingerTropics = _rootsVoice ? _climbRoots : _climbTropics;
        a.tropicsSunrise = _rootsVoice ? _rootsRise : _tropicsRise;
        a.tropicsSunset = _rootsVoice ? _rootsSet : _tropicsSet;
        a.climbStingerAlpine = _mesaVoice ? _climbMesa : _climbAlpine;
        a.alpineSunrise = _mesaVoice ? _desertRise : _alpineRise;
        a.alpineSunset = _mesaVoice ? _desertSet : _alpineSet;
        a.climbStingerGloom = _calderaVoice ? _climbCaldera : _climbGloom;
        a.climbStingerCitadel = _kilnVoice ? _climbKiln : _climbCitadel;
    }

    private static float StartBeach()
    {
        // NaN when nothing was captured, so Push then skips the beach.
        return _captured ? _beachOriginal + FinalAscentChain.OffsetAt(0).z : float.NaN;
    }

    /// <summary>
    /// At the start every stinger stays silent except the ones of the start - each playback
    /// must wait for its own threshold.
    /// </summary>
    private static void ArmStart()
    {
        if (FinalAscentBuilder.ChainBuild)
        {
            List<ChainBlock> chain = FinalAscentChain.Run;
            Close();
            if (chain != null && chain.Count > 1 && chain[1].Kind != ChainKind.Shore)
            {
                Arm(chain[1].Kind, FinalAscentChain.OffsetAt(1), chain.Count == 2);
            }

            if (chain != null && chain.Count > 0 && chain[0].Kind == ChainKind.Shore)
            {
                _beach = StartBeach();
            }
            else if (chain != null && chain.Count > 0 && _captured)
            {
                Arm(chain[0].Kind, FinalAscentChain.OffsetAt(0), chain.Count == 1);
            }

            _armed = true;
            return;
        }

        // Outside the Builder only the tropics stinger keeps its original position; all higher
        // ones wait for their stage.
        _tropics = _tropicsOriginal;
        _alpine = _caldera = _kiln = _peak = Unreachable;
        _armed = true;
    }

    internal static float TombCeiling { get; private set; } = 450f;

    private static void Push(AmbienceAudio ambience)
    {
        // Nothing is written before arming, so vanilla thresholds stay until a gate plan exists.
        if (ambience == null || !_armed)
        {
            return;
        }

        ambience.tropicsStingerZ = _tropics;
        ambience.alpineStingerZ = _alpine;
        ambience.calderaStingerZ = _caldera;
        ambience.kilnStingerY = _kiln;
        ambience.peaksTingerZ = _peak;
        if (!float.IsNaN(_beach))
        {
            ambience.beachStingerZ = _beach;
        }

        PushVoices(ambience);
    }

    private static int PushAll()
    {
        AmbienceAudio[] all = FindAll();
        foreach (AmbienceAudio one in all)
        {
            Push(one);
        }

        return all.Length;
    }

    /// <summary>
    /// Arms the stinger of the biome just entered and resets its played flag.
    /// </summary>
    internal static void OnStageAdvanced(Biome.BiomeType from, Biome.BiomeType to)
    {
        if (FinalAscentBuilder.ChainBuild)
        {
            ArmBlock(FinalAscentSegments.CurrentStage);
            return;
        }

        FieldInfo heard;
        if (to == Biome.BiomeType.Roots)
        {
            _tropics = _tropicsOriginal + Offset(Biome.BiomeType.Roots).z;
            heard = PlayedTropicsField;
        }
        else if (to == Biome.BiomeType.Mesa)
        {
            _alpine = _alpineOriginal + Offset(Biome.BiomeType.Mesa).z;
            heard = PlayedAlpineField;
        }
        else if (to == Biome.BiomeType.Caldera)
        {
            _caldera = _calderaOriginal + Offset(Biome.BiomeType.Caldera).z;
            heard = PlayedCalderaField;
        }
        else if (to == Biome.BiomeType.Kiln)
        {
            // Kiln and the peak use the Caldera offset, so they move with the Caldera stage.
            _kiln = _kilnOriginal + Offset(Biome.BiomeType.Caldera).y;
            _peak = _peakOriginal + Offset(Biome.BiomeType.Caldera).z;
            heard = PlayedKilnField;
        }
        else
        {
            return;
        }

        foreach (AmbienceAudio one in FindAll())
        {
            heard?.SetValue(one, false);
            Push(one);
        }

        Plugin.Detail($"{Tag}   Music armed for {to} (threshold and flag reset).");
    }

    /// <summary>
    /// Arms the thresholds up to the restored stage; every climb stinger below it counts
    /// as already heard. Under the Builder the chain of stages decides.
    /// </summary>
    internal static void ArmForRestore(IList<Biome.BiomeType> chain, IList<int> segments, int target)
    {
        if (!_captured || chain == null || chain.Count == 0)
        {
            return;
        }

        // Out-of-range targets are clamped to the chain.
        if (target < 0)
        {
            target = 0;
        }

        if (target >= chain.Count)
        {
            target = chain.Count - 1;
        }

        if (FinalAscentBuilder.ChainBuild)
        {
            RestoreChain(target);
            return;
        }

        ArmStart();
        for (int i = 1; i <= target; i++)
        {
            // A segment change between two entries replays what OnSegmentEntered would have armed
            // at that point.
            if (segments != null && i < segments.Count && segments[i] != segments[i - 1])
            {
                Enter((Segment)segments[i]);
            }

            // Replays the live run step by step, so the thresholds end up as they would be after
            // reaching the target.
            Advance(chain[i]);
        }

        _restoredChain = new List<Biome.BiomeType>(chain);
        // Lists are copied, so later changes by the caller do not affect stingers marked on a
        // later Adopt.
        _restoredSegments = segments != null ? new List<int>(segments) : null;
        _restoredTarget = target;

        foreach (AmbienceAudio one in FindAll())
        {
            MarkHeard(one, chain, _restoredSegments, target);
            Push(one);
        }

        Plugin.Log.LogInfo($"{Tag} Music set to the restored stage ({chain[target]}): " +
                           $"tropics={_tropics:F0} alpine={_alpine:F0} caldera={_caldera:F0} " +
                           $"kilnY={_kiln:F0} peak={_peak:F0}. Everything below counts as heard - " +
                           "otherwise all missed stingers would play at once.");
    }

    private static void Advance(Biome.BiomeType to)
    {
        if (to == Biome.BiomeType.Roots)
        {
            _tropics = _tropicsOriginal + Offset(Biome.BiomeType.Roots).z;
        }
        else if (to == Biome.BiomeType.Mesa)
        {
            _alpine = _alpineOriginal + Offset(Biome.BiomeType.Mesa).z;
        }
        else if (to == Biome.BiomeType.Caldera)
        {
            _caldera = _calderaOriginal + Offset(Biome.BiomeType.Caldera).z;
        }
        else if (to == Biome.BiomeType.Kiln)
        {
            _kiln = _kilnOriginal + Offset(Biome.BiomeType.Caldera).y;
            _peak = _peakOriginal + Offset(Biome.BiomeType.Caldera).z;
        }
    }

    /// <summary>
    /// A gate counts as heard when the last point that opened it lies below the target.
    /// </summary>
    private static void MarkHeard(AmbienceAudio one, IList<Biome.BiomeType> chain,
        IList<int> segments, int target)
    {
        // The beach counts as heard on any target past the start.
        PlayedBeachField?.SetValue(one, target > 0);
        Heard(one, PlayedTropicsField, chain, segments, target, Segment.Tropics, Biome.BiomeType.Roots);
        Heard(one, PlayedAlpineField, chain, segments, target, Segment.Alpine, Biome.BiomeType.Mesa);
        Heard(one, PlayedCalderaField, chain, segments, target, Segment.Caldera, Biome.BiomeType.Caldera);
        Heard(one, PlayedKilnField, chain, segments, target, Segment.TheKiln, Biome.BiomeType.Kiln);
    }

    private static void Heard(AmbienceAudio one, FieldInfo flag, IList<Biome.BiomeType> chain,
        IList<int> segments, int target, Segment opens, Biome.BiomeType resets)
    {
        if (flag == null)
        {
            return;
        }

        int last = -1;
        for (int i = 0; i <= target && i < chain.Count; i++)
        {
            if ((segments != null && i < segments.Count && segments[i] == (int)opens &&
                 (i == 0 || segments[i - 1] != (int)opens)) || chain[i] == resets)
            {
                last = i;
            }
        }

        flag.SetValue(one, last >= 0 && last < target);
    }

    /// <summary>
    /// Arms the stinger gates when a new map segment is entered. Under the Builder the
    /// first stage of the segment is armed instead.
    /// </summary>
    internal static void OnSegmentEntered(Segment segment)
    {
        if (FinalAscentBuilder.ChainBuild)
        {
            ArmBlock(FinalAscentSegments.FirstOf((int)segment));
            return;
        }

        if (!Enter(segment))
        {
            return;
        }

        int count = PushAll();
        Plugin.Detail($"{Tag}   Music armed for segment {segment} ({count} instances): " +
                      $"alpine={_alpine:F0} caldera={_caldera:F0} kilnY={_kiln:F0} peak={_peak:F0}");
    }

    private static bool Enter(Segment segment)
    {
        switch (segment)
        {
            case Segment.Alpine:
                // Segment entry uses the Alpine and Volcano offsets, while Advance uses Mesa and
                // Caldera; the later call wins.
                _alpine = _alpineOriginal + Offset(Biome.BiomeType.Alpine).z;
                break;
            case Segment.Caldera:
                _caldera = _calderaOriginal + Offset(Biome.BiomeType.Volcano).z;
                break;
            case Segment.TheKiln:
                _kiln = _kilnOriginal + Offset(Biome.BiomeType.Volcano).y;
                // The peak is closed again on entering the Kiln segment until Advance reaches
                // Kiln.
                _peak = Unreachable;
                break;
            default:
                return false;
        }

        return true;
    }

    private static Vector3 Offset(Biome.BiomeType biome)
    {
        // A biome without an offset stays in place.
        return FinalAscentBuilder.Offsets.TryGetValue(biome, out Vector3 move) ? move : Vector3.zero;
    }
}

[HarmonyPatch(typeof(AmbienceAudio), "Start")]
internal static class FinalAscentAmbienceStart
{
    private static void Postfix(AmbienceAudio __instance)
    {
        if (FinalAscent.Active)
        {
            FinalAscentAmbience.Adopt(__instance);
        }
    }
}

/// <summary>
/// The tomb ceiling on the Mesa: the literal 450 in Update is replaced by a call to the
/// TombCeiling getter. If the literal does not occur exactly once, nothing is replaced
/// and the tomb stays as in vanilla.
/// </summary>
[HarmonyPatch(typeof(AmbienceAudio), "Update")]
internal static class FinalAscentTombCeiling
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        List<CodeInstruction> instructions = new List<CodeInstruction>(code);
        int found = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float value &&
                Mathf.Approximately(value, 450f))
            {
                found++;
            }
        }

        // With zero or several matches the right one cannot be told apart, so the method is
        // returned unchanged.
        if (found != 1)
        {
            Plugin.Log.LogWarning(
                $"[FinalAscent] Tomb ceiling: {found} places with 450 instead of exactly one - " +
                "NOTHING is swapped, the tomb stays as in vanilla.");
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
            }

            yield break;
        }

        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float value &&
                Mathf.Approximately(value, 450f))
            {
                // Replaces the constant with a getter call that leaves one float on the stack as
                // well, so the stack stays balanced.
                yield return new CodeInstruction(
                    OpCodes.Call, AccessTools.PropertyGetter(typeof(FinalAscentAmbience), nameof(FinalAscentAmbience.TombCeiling)));
                continue;
            }

            yield return instruction;
        }
    }
}
