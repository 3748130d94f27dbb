/*
 * Moves the AmbienceAudio music triggers so each stinger fires where its block sits in the current
 * run, instead of at the vanilla position. Capture copies the vanilla thresholds and cue clips
 * once. The Arm paths compute new thresholds into static fields, and Push writes those fields and
 * the chosen voice clips into every instance, but only after _armed is set. With
 * FinalAscentBuilder.ChainBuild the block chain drives ArmBlock and RestoreChain; otherwise biome
 * stage and segment events drive OnStageAdvanced, Enter and Advance. On a load the played flags
 * below the target are set, and three Harmony patches reapply values on Start, open the caldera
 * trigger on a dome descent and swap the tomb ceiling constant.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static class FinalAscentAmbience
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Value written into a trigger to close it, used by Close, ArmStart's non-chain path,
        /// Enter and ArmDescent.
        /// </summary>
        private const float  Unreachable = 999999f;

        /// <summary>
        /// Biome types by raw value. The two *Biome constants key the segment offsets in Enter, and
        /// the *Stage constants are matched against stage transitions and key the stage offsets.
        /// </summary>
        private const Biome.BiomeType AlpineBiome  = (Biome.BiomeType)2;
        private const Biome.BiomeType CalderaBiome = (Biome.BiomeType)3;
        private const Biome.BiomeType PeakStage    = (Biome.BiomeType)5;
        private const Biome.BiomeType AlpineStage  = (Biome.BiomeType)6;
        private const Biome.BiomeType TropicsStage = (Biome.BiomeType)7;
        private const Biome.BiomeType CalderaStage = (Biome.BiomeType)8;
        private const Biome.BiomeType KilnStage    = (Biome.BiomeType)9;

        /// <summary>
        /// Private played-flags of AmbienceAudio, reached by reflection. Setting one to false lets
        /// its stinger play again, and true marks it heard. Callers tolerate a null FieldInfo
        /// through ?. and null checks.
        /// </summary>
        private static readonly FieldInfo PlayedTropicsField = AccessTools.Field(typeof(AmbienceAudio), "playedTropicsOrRoots");
        private static readonly FieldInfo PlayedAlpineField  = AccessTools.Field(typeof(AmbienceAudio), "playedAlpineOrMesa");
        private static readonly FieldInfo PlayedCalderaField = AccessTools.Field(typeof(AmbienceAudio), "playedCalderaOrGloom");
        private static readonly FieldInfo PlayedKilnField    = AccessTools.Field(typeof(AmbienceAudio), "playedKiln");
        private static readonly FieldInfo PlayedBeachField   = AccessTools.Field(typeof(AmbienceAudio), "playedBeach");

        /// <summary>
        /// Armed thresholds that Push copies into instances. _beach starts as NaN, and NaN means
        /// the beach trigger of an instance is left as it is.
        /// </summary>
        private static float _tropics = 999999f, _alpine = 999999f, _caldera = 999999f, _kiln = 999999f,
                             _peak = 999999f, _beach = float.NaN;

        /// <summary>
        /// Vanilla thresholds filled once by Capture. Every armed value is one of these plus an
        /// offset, except the descent positions.
        /// </summary>
        private static float _tropicsOriginal, _alpineOriginal, _calderaOriginal, _kilnOriginal,
                             _peakOriginal, _beachOriginal;

        /// <summary>
        /// _captured gates all arming on having the originals, _armed gates Push and _voiced gates
        /// PushVoices. The *Voice flags pick which captured clip each fixed slot receives.
        /// </summary>
        private static bool _captured, _armed, _voiced, _rootsVoice, _mesaVoice, _calderaVoice, _kilnVoice;
        /// <summary>
        /// Cue clip of a descending dome block. While it is non-null, it overrides both the caldera
        /// and gloom slots in PushVoices.
        /// </summary>
        private static AudioClip _domeVoice;

        /// <summary>
        /// Vanilla clips taken from the first instance, so each fixed slot can be switched between
        /// its two variants in either direction.
        /// </summary>
        private static AudioClip _climbTropics, _climbRoots, _tropicsRise, _tropicsSet, _rootsRise, _rootsSet;
        private static AudioClip _climbAlpine, _climbMesa, _alpineRise, _alpineSet, _desertRise, _desertSet;
        private static AudioClip _climbCaldera, _climbGloom, _climbKiln, _climbCitadel;

        /// <summary>
        /// Clears capture, restore bookkeeping, voice choice and dome state, and puts TombCeiling
        /// back to 450, so the next Apply or Adopt captures and arms from scratch.
        /// </summary>
        internal static void Reset()
        {
            _captured = false;
            _armed    = false;
            _restoredChain = null;
            _restoredSegments = null;
            _restoredKinds = null;
            _restoredTarget = -1;
            _beach = float.NaN;
            _voiced = false;
            _rootsVoice = false;
            _mesaVoice = false;
            _calderaVoice = false;
            _kilnVoice = false;
            _domeVoice = null;
            DomeDownY = float.NaN;
            TombCeiling = 450f;
        }

        /// <summary>
        /// Closes every trigger, the beach included, so only the thresholds the following Arm calls
        /// set remain reachable. It also drops the dome cue.
        /// </summary>
        private static void Close()
        {
            _tropics = _alpine = _caldera = _kiln = _peak = _beach = Unreachable;
            _domeVoice = null;
            DomeDownY = float.NaN;
        }

        /// <summary>
        /// Arms the trigger a block kind uses and returns the played-flag the caller must clear.
        /// Paired kinds share one vanilla trigger and differ only by the voice flag, so Roots arms
        /// the tropics Z but with the roots clips. For example, a Tropics block with offset z 300
        /// and a captured tropics value of 120 gets _tropics 420. When last is true, the peak
        /// trigger opens at its original plus the PeakStage offset.
        /// </summary>
        private static FieldInfo Arm(ChainKind kind, Vector3 offset, bool last, int index = -1)
        {
            FieldInfo flag;
            float descent = DescentZ(index);
            // A flat or descending block has a precomputed Z, which replaces the offset arithmetic
            // entirely.
            if (!float.IsNaN(descent)) return ArmDescent(kind, descent, last, offset, index);
            switch (kind)
            {
                case ChainKind.Shore:
                    _beach = _beachOriginal + offset.z;
                    flag = PlayedBeachField;
                    break;
                case ChainKind.Tropics:
                case ChainKind.Roots:
                    _tropics = _tropicsOriginal + offset.z;
                    _rootsVoice = kind == ChainKind.Roots;
                    flag = PlayedTropicsField;
                    break;
                case ChainKind.Alpine:
                case ChainKind.Mesa:
                    _alpine = _alpineOriginal + offset.z;
                    _mesaVoice = kind == ChainKind.Mesa;
                    flag = PlayedAlpineField;
                    // A Mesa block also lifts the tomb ceiling that the transpiled Update reads by
                    // its Y offset, so offset.y 200 gives 650.
                    if (kind == ChainKind.Mesa) TombCeiling = 450f + offset.y;
                    break;
                case ChainKind.Caldera:
                case ChainKind.Gloom:
                    _caldera = _calderaOriginal + offset.z;
                    _calderaVoice = kind == ChainKind.Caldera;
                    // A climbing Caldera or Gloom block drops any dome cue left from an earlier
                    // descent, so the slots get their own clips back.
                    _domeVoice = null;
                    DomeDownY = float.NaN;
                    flag = PlayedCalderaField;
                    break;
                case ChainKind.Kiln:
                case ChainKind.Citadel:
                    // The kiln cue is a height threshold, so it follows the block's Y offset.
                    _kiln = _kilnOriginal + offset.y;
                    _kilnVoice = kind == ChainKind.Kiln;
                    flag = PlayedKilnField;
                    break;
                // Kinds without a music gate return no flag, and callers then only push the
                // values.
                default:
                    flag = null;
                    break;
            }
            // PushVoices does nothing until this is set, so the slots keep the vanilla clips until
            // the first block arms.
            _voiced = true;
            if (last) _peak = _peakOriginal + Offset(PeakStage).z;
            return flag;
        }

        /// <summary>
        /// Arms a chain stage. It counts as last when it equals FinalAscentSegments.LastStage, and
        /// its ordinal drives the descent lookup.
        /// </summary>
        private static FieldInfo Arm(FinalAscentStage stage)
            => Arm(stage.Kind, stage.Offset, stage == FinalAscentSegments.LastStage, stage.Ordinal);

        /// <summary>
        /// Returns the Z where a flat or descending chain block's music starts. It returns NaN for
        /// a normal climb, outside chain build, or for an out-of-range index. A flat block uses its
        /// root Z plus 165 plus 10% of the basin, so root z 1000 and basin 200 give 1185. A
        /// descending block uses the point 20% of the way from Top to Exit, so Top z 500 and Exit z
        /// 900 give 580.
        /// </summary>
        private static float DescentZ(int index)
        {
            var chain = FinalAscentChain.Instances;
            if (!FinalAscentBuilder.ChainBuild || index < 0 || index >= chain.Count) return float.NaN;
            ChainInstance block = chain[index];
            if (block.Flat && block.Root != null)
            {
                FinalAscentShoreFlat.Layout flatLayout = FinalAscentShoreFlat.LayoutFor(block);
                if (flatLayout != null) return block.Root.transform.position.z + 165f + FinalAscentAmbience.FlatMusicShare * flatLayout.Basin;
            }
            // A flat block whose layout is null falls through to here and gets the descent point
            // only if it is also Down.
            return block.Down ? Mathf.Lerp(block.Top.z, block.Exit.z, FinalAscentAmbience.DescentMusicShare) : float.NaN;
        }

        /// <summary>
        /// Chooses the same slot as Arm, but writes the precomputed Z directly with no original or
        /// offset involved. The dome kinds trade their Y trigger for a height that the Update
        /// prefix checks.
        /// </summary>
        private static FieldInfo ArmDescent(ChainKind kind, float z, bool last, Vector3 offset, int index)
        {
            FieldInfo flag;
            switch (kind)
            {
                case ChainKind.Shore:
                    _beach = z;
                    flag = PlayedBeachField;
                    break;
                case ChainKind.Tropics:
                case ChainKind.Roots:
                    _tropics = z;
                    _rootsVoice = kind == ChainKind.Roots;
                    flag = PlayedTropicsField;
                    break;
                case ChainKind.Alpine:
                case ChainKind.Mesa:
                    _alpine = z;
                    _mesaVoice = kind == ChainKind.Mesa;
                    flag = PlayedAlpineField;
                    if (kind == ChainKind.Mesa) TombCeiling = 450f + offset.y;
                    break;
                case ChainKind.Kiln:
                case ChainKind.Citadel:
                    // The 'calderaStingerZ > position.z' approach trigger also plays
                    // climbStingerGloom, so it stays closed here.
                    _caldera = Unreachable;
                    // The building's own Y trigger (kilnStingerY) never fires on a descent,
                    // so the cue rides the descent height instead.
                    ChainInstance block = FinalAscentChain.Instances[index];
                    // The dome cue height lies 20% of the way down, so Top y 600 and Exit y 400
                    // give 560. The prefix acts once the observed character is below it.
                    DomeDownY = Mathf.Lerp(block.Top.y, block.Exit.y, FinalAscentAmbience.DescentMusicShare);
                    DomeIndex = index;
                    // Kiln carries the kiln clip and Citadel the citadel clip. PushVoices places
                    // whichever is chosen into both the caldera and gloom slots.
                    _domeVoice = kind == ChainKind.Kiln ? _climbKiln : _climbCitadel;
                    // The caldera flag is the one cleared, because the caldera trigger is what the
                    // prefix opens for this cue.
                    flag = PlayedCalderaField;
                    break;
                default:
                    flag = null;
                    break;
            }
            _voiced = true;
            if (last) _peak = _peakOriginal + Offset(PeakStage).z;
            return flag;
        }

        /// <summary>Builder: arm the music for the block just entered. The first touch of
        /// each block's music zone does the rest (see the voice patches at the bottom).</summary>
        private static void ArmBlock(FinalAscentStage stage)
        {
            // Before Capture has run there are no originals to offset, so nothing is armed or
            // pushed.
            if (stage == null || !_captured) return;
            // Closing first leaves only this block's gates open.
            Close();
            FieldInfo flag = Arm(stage);
            _armed = true;
            // Each instance holds its own copy of the thresholds and flags, so every one is reset
            // and pushed.
            foreach (AmbienceAudio one in FindAll()) { flag?.SetValue(one, false); Push(one); }
            Plugin.Detail(Tag + "   Music armed for " + stage.Kind + " (Builder).");
        }

        /// <summary>Builder load: arm the block the run restores INTO and set every
        /// block the walk crossed to 'heard', so only blocks above it still ring.</summary>
        private static void RestoreChain(int target)
        {
            var stages = new List<FinalAscentStage>(FinalAscentSegments.AllStages());
            var kinds = new List<ChainKind>();
            foreach (var s in stages) kinds.Add(s.Kind);
            if (kinds.Count == 0) return;
            // Out-of-range targets clamp into the chain: -2 becomes 0, and 9 on a five-block chain
            // becomes 4.
            target = Mathf.Clamp(target, 0, kinds.Count - 1);
            Close();
            if (target > 0)
            {
                // Inside the chain only the target block is armed, and all lower gates stay closed
                // from Close.
                Arm(stages[target]);
            }
            else
            {
                // On the first block, arm the next one too unless the first block is a descent.
                if (kinds.Count > 1 && kinds[1] != ChainKind.Shore
                    && (FinalAscentChain.Instances.Count <= 0 || !FinalAscentChain.Instances[0].Down)) Arm(stages[1]);
                // A Shore first block moves only the beach trigger through StartBeach, keeping any
                // second block armed just above.
                if (kinds[0] == ChainKind.Shore) _beach = StartBeach();
                else Arm(stages[0]);
            }
            _armed = true;
            // Kept so that Adopt can mark instances which start after this load the same way.
            _restoredKinds = kinds;
            _restoredTarget = target;
            foreach (AmbienceAudio one in FindAll())
            {
                MarkHeardChain(one, kinds, target);
                Push(one);
            }
            Plugin.Log.LogInfo(Tag + " Music set to the restored stage (" + kinds[target] + ", Builder).");
        }

        private static void MarkHeardChain(AmbienceAudio one, List<ChainKind> kinds, int target)
        {
            // Each slot number is compared with FinalAscentChain.Slot of a kind. A descending dome
            // block counts as slot 3, the caldera flag, matching ArmDescent.
            HeardChain(one, PlayedBeachField, kinds, target, 0);
            HeardChain(one, PlayedTropicsField, kinds, target, 1);
            HeardChain(one, PlayedAlpineField, kinds, target, 2);
            HeardChain(one, PlayedCalderaField, kinds, target, 3);
            HeardChain(one, PlayedKilnField, kinds, target, 4);
        }

        /// <summary>
        /// Finds the last block up to the target whose slot matches, skipping Nadir, and marks the
        /// flag heard only when that block lies strictly below the target. For example, with slots
        /// 0,1,2,1 and target 3, slot 1 last matches at 3, so it stays false and the target can
        /// still ring. Slot 2 last matches at 2, which is below 3, so it becomes true. A slot that
        /// never matched stays false.
        /// </summary>
        private static void HeardChain(AmbienceAudio one, FieldInfo flag, List<ChainKind> kinds, int target, int slot)
        {
            if (flag == null) return;
            int last = -1;
            for (int i = 0; i <= target && i < kinds.Count; i++)
            {
                int s = FinalAscentChain.DownDomeAt(i) ? 3 : FinalAscentChain.Slot(kinds[i]);
                if (s == slot && kinds[i] != ChainKind.Nadir) last = i;
            }
            flag.SetValue(one, last >= 0 && last < target);
        }

        /// <summary>
        /// Gathers every AmbienceAudio from FinalAscentAmbienceShelf and times the gathering
        /// through FinalAscentSlowCall, passing the count and 2.0.
        /// </summary>
        private static AmbienceAudio[] FindAll()
        {
            long _fstart = FinalAscentSlowCall.Start();
            AmbienceAudio[] _fresult = FinalAscentAmbienceShelf.All().ToArray();
            FinalAscentSlowCall.End("Ambience.FindAll", _fstart, _fresult.Length, 2.0);
            return _fresult;
        }

        /// <summary>Walker start: capture originals and run the whole music stack over the current run.</summary>
        internal static void Apply()
        {
            AmbienceAudio[] all = FindAll();
            // Originals come from the first instance only, and Capture ignores later calls once
            // _captured is set.
            if (all.Length > 0) Capture(all[0]);
            // Without any instance nothing is captured, so arming waits until Adopt runs from the
            // Start patch.
            if (_captured) ArmStart();
            // On this path the tomb ceiling follows the AlpineStage Y offset.
            TombCeiling = 450f + Offset(AlpineStage).y;
            int n = PushAll();
            Plugin.Log.LogInfo(Tag + $" Music: originals beach={_beachOriginal:F0} tropics={_tropicsOriginal:F0} alpine={_alpineOriginal:F0} " +
                               $"caldera={_calderaOriginal:F0} kilnY={_kilnOriginal:F0} peak={_peakOriginal:F0}; " +
                               $"higher stages locked, {n} instances set. " +
                               $"Tomb ceiling {TombCeiling:F0} instead of 450 (Mesa offset).");
        }

        /// <summary>
        /// Runs for each starting instance. It captures if still needed, arms the start once, and
        /// pushes the values. It then repeats the restore marking, so an instance created after a
        /// load gets the same heard flags. Chain-kind marking takes precedence.
        /// </summary>
        internal static void Adopt(AmbienceAudio ambience)
        {
            if (ambience == null) return;
            Capture(ambience);
            if (!_armed) ArmStart();
            Push(ambience);
            if (_restoredKinds != null) MarkHeardChain(ambience, _restoredKinds, _restoredTarget);
            else if (_restoredChain != null) MarkHeard(ambience, _restoredChain, _restoredSegments, _restoredTarget);
            Plugin.Log.LogInfo(Tag + $" Music applied for '{ambience.name}': tropics={ambience.tropicsStingerZ:F0} " +
                               $"alpine={ambience.alpineStingerZ:F0} caldera={ambience.calderaStingerZ:F0} " +
                               $"kilnY={ambience.kilnStingerY:F0} peak={ambience.peaksTingerZ:F0}");
        }

        private static void Capture(AmbienceAudio source)
        {
            // Only the first non-null source is read until Reset clears _captured.
            if (_captured || source == null) return;
            _tropicsOriginal = source.tropicsStingerZ;
            _alpineOriginal  = source.alpineStingerZ;
            _calderaOriginal = source.calderaStingerZ;
            _kilnOriginal    = source.kilnStingerY;
            _peakOriginal    = source.peaksTingerZ;
            _beachOriginal   = source.beachStingerZ;
            // Capture the cue assets uniformly, including the base Tropics pair, so each
            // block can restore its own voice instead of inheriting the one set before.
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

        /// <summary>Point the fixed Tropics / Alpine music slots at the current block's voices.</summary>
        private static void PushVoices(AmbienceAudio a)
        {
            // Nothing is swapped until a block has chosen voices and the clips have been captured.
            if (!_voiced || !_captured) return;
            a.climbStingerTropics = _rootsVoice ? _climbRoots : _climbTropics;
            a.tropicsSunrise      = _rootsVoice ? _rootsRise  : _tropicsRise;
            a.tropicsSunset       = _rootsVoice ? _rootsSet   : _tropicsSet;
            a.climbStingerAlpine  = _mesaVoice  ? _climbMesa  : _climbAlpine;
            a.alpineSunrise       = _mesaVoice  ? _desertRise : _alpineRise;
            a.alpineSunset        = _mesaVoice  ? _desertSet  : _alpineSet;
            // A descending dome block plays its own cue through the climbStingerGloom slot.
            a.climbStingerGloom   = _domeVoice != null ? _domeVoice
                                  : _calderaVoice ? _climbCaldera : _climbGloom;
            // The caldera slot carries the dome cue as well.
            a.climbStingerCaldera = _domeVoice != null ? _domeVoice : _climbCaldera;
            // When a Kiln block armed, the citadel slot carries the kiln clip; otherwise it gets
            // its own.
            a.climbStingerCitadel = _kilnVoice ? _climbKiln : _climbCitadel;
        }

        /// <summary>
        /// NaN disables the dome-descent prefix. ArmDescent sets it, while Close, Reset and a
        /// Caldera or Gloom Arm clear it.
        /// </summary>
        internal static float DomeDownY { get; private set; } = float.NaN;

        /// <summary>The block index whose descent carries the dome cue; the cue only applies
        /// while that block is the current one.</summary>
        internal static int DomeIndex { get; private set; } = -1;

        /// <summary>Descent blocks place their music cue at the 20% point of the descent;
        /// flat blocks at 10% of the basin past the approach.</summary>
        internal const float DescentMusicShare = 0.2f;
        internal const float FlatMusicShare = 0.1f;

        /// <summary>
        /// Read by the transpiled AmbienceAudio.Update in place of the 450 constant.
        /// </summary>
        internal static float TombCeiling { get; private set; } = 450f;

        /// <summary>
        /// Gives the first block's beach Z: its descent point if it is flat or down, otherwise the
        /// captured beach value plus block 0's offset z, so 50 plus 200 gives 250.
        /// </summary>
        private static float StartBeach()
        {
            // Originals not captured yet: leave the beach trigger as it is.
            if (!_captured) return float.NaN;
            float descent = DescentZ(0);
            return float.IsNaN(descent) ? _beachOriginal + FinalAscentChain.OffsetAt(0).z : descent;
        }

        /// <summary>Music gates of a fresh run: base block values open at the origin, the tombs above locked.</summary>
        private static void ArmStart()
        {
            // Chain build arms the first block, and the second block too when it is not a Shore
            // and the first is not a descent. The second block counts as last when the chain has
            // exactly two blocks.
            if (FinalAscentBuilder.ChainBuild)
            {
                var chain = FinalAscentChain.Run;
                Close();
                if (chain != null && chain.Count > 1 && chain[1].Kind != ChainKind.Shore
                    && (chain.Count <= 0 || !chain[0].Down)) Arm(chain[1].Kind, FinalAscentChain.OffsetAt(1), chain.Count == 2, 1);
                // A Shore first block moves only the beach trigger.
                if (FinalAscentChain.ShoreFirst(chain)) _beach = StartBeach();
                else if (chain != null && chain.Count > 0 && _captured) Arm(chain[0].Kind, FinalAscentChain.OffsetAt(0), chain.Count == 1, 0);
                _armed = true;
                return;
            }
            // Outside chain build, only the vanilla tropics trigger is open and all higher gates
            // stay closed until stages advance. The beach is left untouched.
            _tropics = _tropicsOriginal;
            _alpine = _caldera = _kiln = _peak = Unreachable;
            _armed = true;
        }

        private static void Push(AmbienceAudio ambience)
        {
            // Until an arming path has set _armed, an instance keeps its vanilla thresholds and
            // clips.
            if (ambience == null || !_armed) return;
            ambience.tropicsStingerZ = _tropics;
            ambience.alpineStingerZ  = _alpine;
            ambience.calderaStingerZ = _caldera;
            ambience.kilnStingerY    = _kiln;
            ambience.peaksTingerZ    = _peak;
            // Without an armed beach value the beach trigger keeps its own setting.
            if (!float.IsNaN(_beach)) ambience.beachStingerZ = _beach;
            PushVoices(ambience);
        }

        /// <summary>
        /// Pushes to every instance and returns the count for logging.
        /// </summary>
        private static int PushAll()
        {
            AmbienceAudio[] all = FindAll();
            foreach (AmbienceAudio a in all) Push(a);
            return all.Length;
        }

        /// <summary>A stage was crossed: arm the next music gate and reset its flag (so the next sting can play).</summary>
        internal static void OnStageAdvanced(Biome.BiomeType from, Biome.BiomeType to)
        {
            // Chain build ignores the biome pair and arms whichever block is now current.
            if (FinalAscentBuilder.ChainBuild) { ArmBlock(FinalAscentSegments.CurrentStage); return; }
            FieldInfo flag;
            // Each stage opens only its own trigger, from the original plus that stage's offset,
            // and earlier triggers keep their values.
            if (to == TropicsStage)
            {
                _tropics = _tropicsOriginal + Offset(TropicsStage).z;
                flag = PlayedTropicsField;
            }
            else if (to == AlpineStage)
            {
                _alpine = _alpineOriginal + Offset(AlpineStage).z;
                flag = PlayedAlpineField;
            }
            else if (to == CalderaStage)
            {
                _caldera = _calderaOriginal + Offset(CalderaStage).z;
                flag = PlayedCalderaField;
            }
            else if (to == KilnStage)
            {
                // The kiln stage takes the kiln Y and the peak Z from the CalderaStage offset.
                _kiln = _kilnOriginal + Offset(CalderaStage).y;
                _peak = _peakOriginal + Offset(CalderaStage).z;
                flag = PlayedKilnField;
            }
            else return;
            // The observers are clones of the AmbienceAudio object: arm every clone with the run value.
            foreach (AmbienceAudio a in FindAll()) { flag?.SetValue(a, false); Push(a); }
            Plugin.Detail(Tag + $"   Music armed for {to} (threshold and flag reset).");
        }

        /// <summary>Run load: arm the stage the run restores INTO and mark everything below as already heard.</summary>
        internal static void ArmForRestore(IList<Biome.BiomeType> chain, IList<int> segments, int target)
        {
            // Without originals or a chain there is nothing to offset. The target is then clamped
            // into the chain.
            if (!_captured || chain == null || chain.Count == 0) return;
            if (target < 0)            target = 0;
            if (target >= chain.Count) target = chain.Count - 1;
            if (FinalAscentBuilder.ChainBuild) { RestoreChain(target); return; }
            // Replays the walk from the start. At each stage up to the target, a segment change
            // re-enters that segment and then the stage arms its trigger, giving the same values
            // as advancing live. For example, segments 0,0,1 with target 2 enter segment 1 before
            // advancing to chain[2].
            ArmStart();
            for (int i = 1; i <= target; i++)
            {
                if (segments != null && i < segments.Count && segments[i] != segments[i - 1]) Enter((Segment)segments[i]);
                Advance(chain[i]);
            }
            // Copies are stored so that Adopt can later mark new instances from these values.
            _restoredChain = new List<Biome.BiomeType>(chain);
            _restoredSegments = segments != null ? new List<int>(segments) : null;
            _restoredTarget = target;
            foreach (AmbienceAudio one in FindAll()) { MarkHeard(one, chain, _restoredSegments, target); Push(one); }
            Plugin.Log.LogInfo(Tag + $" Music set to the restored stage ({chain[target]}): " +
                               $"tropics={_tropics:F0} alpine={_alpine:F0} caldera={_caldera:F0} " +
                               $"kilnY={_kiln:F0} peak={_peak:F0}. Everything below counts as heard - " +
                               "otherwise all missed stingers would play at once.");
        }

        private static IList<Biome.BiomeType> _restoredChain;
        private static IList<int> _restoredSegments;
        private static List<ChainKind> _restoredKinds;
        private static int _restoredTarget = -1;

        /// <summary>
        /// Uses the same threshold arithmetic as OnStageAdvanced, but leaves flags and instances
        /// alone, for replay.
        /// </summary>
        private static void Advance(Biome.BiomeType to)
        {
            if (to == TropicsStage)      _tropics = _tropicsOriginal + Offset(TropicsStage).z;
            else if (to == AlpineStage)  _alpine  = _alpineOriginal  + Offset(AlpineStage).z;
            else if (to == CalderaStage) _caldera = _calderaOriginal + Offset(CalderaStage).z;
            else if (to == KilnStage)    { _kiln = _kilnOriginal + Offset(CalderaStage).y; _peak = _peakOriginal + Offset(CalderaStage).z; }
        }

        private static void MarkHeard(AmbienceAudio one, IList<Biome.BiomeType> chain, IList<int> segments, int target)
        {
            // The beach counts as heard as soon as the target lies past the first stage.
            PlayedBeachField?.SetValue(one, target > 0);
            Heard(one, PlayedTropicsField, chain, segments, target, Segment.Tropics, TropicsStage);
            Heard(one, PlayedAlpineField,  chain, segments, target, Segment.Alpine,  AlpineStage);
            Heard(one, PlayedCalderaField, chain, segments, target, Segment.Caldera, CalderaStage);
            Heard(one, PlayedKilnField,    chain, segments, target, Segment.Kiln,    KilnStage);
        }

        // A flag counts as heard when the last stage that opens it lies below the target stage,
        // so missed stingers of earlier stages don't all play at once after a load.
        private static void Heard(AmbienceAudio one, FieldInfo flag, IList<Biome.BiomeType> chain,
                                  IList<int> segments, int target, Segment opens, Biome.BiomeType resets)
        {
            if (flag == null) return;
            // For example, with segments 0,1,1,2, opens 1 and target 3, index 1 is where segment 1
            // begins, so last is 1 and the flag becomes true. A chain entry equal to resets at
            // index 3 would make last 3 and leave the flag false.
            int last = -1;
            for (int i = 0; i <= target && i < chain.Count; i++)
            {
                bool stage = segments != null && i < segments.Count && segments[i] == (int)opens
                             && (i == 0 || segments[i - 1] != (int)opens);
                if (stage || chain[i] == resets) last = i;
            }
            flag.SetValue(one, last >= 0 && last < target);
        }

        /// <summary>Entering a segment re-arms its music gate from the segment's own offset
        /// and pushes the values to every instance.</summary>
        internal static void OnSegmentEntered(Segment segment)
        {
            // Chain build instead arms the first stage of the segment.
            if (FinalAscentBuilder.ChainBuild) { ArmBlock(FinalAscentSegments.FirstOf((int)segment)); return; }
            // A segment without a gate leaves the values and instances untouched.
            if (!Enter(segment)) return;
            int n = PushAll();
            Plugin.Detail(Tag + $"   Music armed for segment {segment} ({n} instances): " +
                          $"alpine={_alpine:F0} caldera={_caldera:F0} kilnY={_kiln:F0} peak={_peak:F0}");
        }

        /// <summary>
        /// Re-arms from the segment's biome offset and returns whether anything changed. Tropics
        /// and other segments return false.
        /// </summary>
        private static bool Enter(Segment segment)
        {
            switch (segment)
            {
                case Segment.Alpine:
                    _alpine = _alpineOriginal + Offset(AlpineBiome).z;
                    return true;
                case Segment.Caldera:
                    _caldera = _calderaOriginal + Offset(CalderaBiome).z;
                    return true;
                case Segment.Kiln:
                    _kiln = _kilnOriginal + Offset(CalderaBiome).y;
                    // Entering the Kiln segment closes the peak, and only a KilnStage advance
                    // reopens it.
                    _peak = Unreachable;
                    return true;
                default: return false;
            }
        }

        private static Vector3 Offset(Biome.BiomeType biome)
        {
            // A biome without a recorded offset counts as unshifted, so its threshold falls back
            // to the vanilla value.
            return FinalAscentBuilder.Offsets.TryGetValue(biome, out var o) ? o : Vector3.zero;
        }
    }

    // While descending through a dome block below its cue height, the caldera trigger is
    // opened so the dome cue plays.
    [HarmonyPatch(typeof(AmbienceAudio), "Update")]
    internal static class FinalAscentDomeDescentMusic
    {
        private static void Prefix(AmbienceAudio __instance)
        {
            // Runs on every Update of every instance. NaN means no dome descent is armed.
            float downY = FinalAscentAmbience.DomeDownY;
            if (float.IsNaN(downY) || !FinalAscent.Active || !FinalAscentBuilder.ChainBuild) return;
            // The cue is only valid while that very block is the current stage.
            FinalAscentStage current = FinalAscentSegments.CurrentStage;
            // Once another block is current, the cue stops applying.
            if (current == null || current.Ordinal != FinalAscentAmbience.DomeIndex) return;
            // Writes float.MinValue into the caldera Z on each frame the observed character is
            // below the cue height. This patch never writes it back; the next Push does.
            if (Character.observedCharacter != null && Character.observedCharacter.Center.y < downY)
                __instance.calderaStingerZ = float.MinValue;
        }
    }

    /// <summary>AmbienceAudio can exist in several instances, so the run values have to be
    /// applied again when EACH instance starts.</summary>
    [HarmonyPatch(typeof(AmbienceAudio), "Start")]
    internal static class FinalAscentAmbienceStart
    {
        private static void Postfix(AmbienceAudio __instance)
        {
            // Outside an active run the instance keeps its vanilla values.
            if (FinalAscent.Active) FinalAscentAmbience.Adopt(__instance);
        }
    }

    /// <summary>Tomb ceiling for the wallclimb music: vanilla 450, plus the block's Y offset.
    /// Matched by the operand VALUE (Ldc_R4 450), patched exactly once.</summary>
    [HarmonyPatch(typeof(AmbienceAudio), "Update")]
    internal static class FinalAscentTombCeiling
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // Counts float loads approximately equal to 450 first. It replaces one with a call to
            // the TombCeiling getter only when there is exactly one; zero or several matches pass
            // the method through unchanged.
            List<CodeInstruction> list = new List<CodeInstruction>(code);
            int found = 0;
            foreach (CodeInstruction i in list)
                if (i.opcode == System.Reflection.Emit.OpCodes.Ldc_R4 && i.operand is float f && Mathf.Approximately(f, 450f)) found++;
            if (found != 1)
            {
                Plugin.Log.LogWarning($"[FinalAscent] Tomb ceiling: {found} places with 450 instead of exactly one - " +
                                      "NOTHING is swapped, the tomb stays as in vanilla.");
                foreach (CodeInstruction i in list) yield return i;
                yield break;
            }
            foreach (CodeInstruction i in list)
            {
                // The getter takes no arguments and leaves one float on the stack, just as the
                // constant did, so the stack shape is kept.
                if (i.opcode == System.Reflection.Emit.OpCodes.Ldc_R4 && i.operand is float ff && Mathf.Approximately(ff, 450f))
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                                                     AccessTools.PropertyGetter(typeof(FinalAscentAmbience), nameof(FinalAscentAmbience.TombCeiling)));
                else
                    yield return i;
            }
        }
    }
}
