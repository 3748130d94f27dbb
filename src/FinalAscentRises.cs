using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    // Rising fields of a run scene: re-measures their start height from where the
    // surface actually stands, switches off the ones that do not belong to the chain
    // and binds the rest to the segment of their own stage.
    internal static class FinalAscentRises
    {
        private const string Tag = "[FinalAscent]";

        internal static void Recalibrate()
        {
            // Inactive fields are included, so fields of blocks not yet shown are calibrated and
            // bound too.
            LavaRising[] fields = Object.FindObjectsByType<LavaRising>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            // Both stores are wiped before the empty-scene return, so a scene without fields keeps
            // nothing from the previous one.
            FinalAscentRiseBand.Forget();
            FinalAscentRestPause.Forget();
            if (fields.Length == 0)
            {
                Plugin.Log.LogInfo(Tag + " No rising hazards in the scene.");
                return;
            }

            foreach (LavaRising field in fields)
            {
                if (field == null || field.lava == null)
                {
                    continue;
                }

                // If the field is not found, the old height reads as 0 and nothing is written.
                FieldInfo startField = AccessTools.Field(typeof(LavaRising), "startHeight");
                float was = (float)(startField?.GetValue(field) ?? 0f);
                // The surface's current height becomes the start, so Measure and the log use where
                // it actually stands.
                float start = field.lava.transform.position.y;
                startField?.SetValue(field, start);

                // Checked before ownership, so a field hidden with a single block is off even if a
                // stage holds it.
                if (FinalAscentBuilder.ChainBuild && FinalAscentSolo.UnderHidden(field.transform))
                {
                    field.enabled = false;
                    Plugin.Log.LogInfo($"{Tag} {field.risingFieldType} '{field.name}': hidden with a single block - off.");
                    continue;
                }

                bool nadir = FinalAscentNadirBlock.Holds(field.transform);
                // Only typed fields and the Nadir field, whose type is None, are bound; other
                // untyped fields keep their segment.
                if (FinalAscentBuilder.ChainBuild
                    && (field.risingFieldType != LavaRising.RisingFieldType.None || nadir))
                {
                    FinalAscentStage owner = OwnerOf(field);
                    if (owner == null)
                    {
                        field.enabled = false;
                        Plugin.Log.LogInfo($"{Tag} {field.risingFieldType} '{field.name}': block not in the chain - off.");
                        continue;
                    }
                    if (nadir && FinalAscentChain.DownNadirAt(owner.Ordinal))
                    {
                        field.enabled = false;
                        Plugin.Log.LogInfo(
                            $"{Tag} {field.risingFieldType} '{field.name}': descending Nadir slot {owner.Ordinal + 1} - off.");
                        continue;
                    }
                    Segment required = field.requiredSegment;
                    // The field now starts on its own stage's segment instead of its former
                    // requiredSegment.
                    field.requiredSegment = (Segment)owner.SegmentIndex;
                    Plugin.Log.LogInfo(
                        $"{Tag} {field.risingFieldType} '{field.name}' belongs to {owner.Kind} slot {owner.Ordinal + 1}: " +
                        $"required segment {(int)required} -> {(int)field.requiredSegment} (its group).");
                }

                // Runs for every field left on; outside a chain build Measure returns at once.
                FinalAscentRiseBand.Measure(field, start);
                float top = field.topTransform != null ? field.topTransform.position.y : float.NaN;
                string trigger = field.heightMinimumTransform != null
                    ? $"from y={field.heightMinimumTransform.position.y:F0}"
                    : "immediately (no height threshold)";
                Plugin.Detail(
                    $"{Tag}   {field.risingFieldType} '{field.name}' in stage {field.requiredSegment}: " +
                    $"travels from {start:F0} to {top:F0} in {field.travelTime:F0}s, " +
                    $"lead time {field.initialWaitTime:F0}s, triggers {trigger}" +
                    (Mathf.Abs(was - start) > 1f ? $" - start height was {was:F0}, re-measured." : "."));
            }
        }

        // The stage whose terrain holds the field, else the stage of the field's kind
        // whose root holds it.
        private static FinalAscentStage OwnerOf(LavaRising field)
        {
            // Terrain containment wins over root containment, so a field inside a stage's terrain
            // goes to that stage.
            foreach (FinalAscentStage stage in FinalAscentSegments.AllStages())
            {
                if (stage.Terrain != null && field.transform.IsChildOf(stage.Terrain.transform))
                {
                    return stage;
                }
            }

            // Texture maps to Kiln, None to Nadir and every other type to Gloom.
            ChainKind kind = field.risingFieldType == LavaRising.RisingFieldType.Texture
                ? ChainKind.Kiln
                : field.risingFieldType == LavaRising.RisingFieldType.None ? ChainKind.Nadir : ChainKind.Gloom;
            foreach (FinalAscentStage stage in FinalAscentSegments.AllStages())
            {
                if (stage.Kind == kind && stage.Root != null && field.transform.IsChildOf(stage.Root.transform))
                {
                    return stage;
                }
            }
            return null;
        }
    }

    // The rise band: while the lowest living climber is far above a grown rising
    // field, the host advances the field's `timeTraveled` faster, up to a cap that
    // makes the grown field rise in its vanilla time. The factor is posted in steps
    // on the room's custom properties so every client applies the same pace.
    [HarmonyPatch(typeof(LavaRising), "Update")]
    internal static class FinalAscentRiseBand
    {
        private const string Tag = "[FinalAscent]";

        internal const string RoomKey = "FArb";                // room property: [viewID, steps] pairs
        internal const float Near = 80f;                       // below this lead, vanilla pace
        internal const float Far = 400f;                       // above this lead, full pace
        internal const int Steps = 20;                         // the posted share in twentieths
        internal const float Pull = 1f / 30f;                  // share per second towards a faster pace
        // Share per second back towards vanilla pace.
        internal const float Brake = 1f / 8f;
        private const float Measuring = 0.5f;   // how often the host measures the target
        private const float Publishing = 1f;    // at most one room write per second while the value rises
        private const float SyncBanded = 5f;

        // The cap: the factor that makes a field grown by dH cover its way in the
        // time the ungrown field took.
        internal static float MaxOf(float way, float dH)
        {
            // Example: a way of 600 u grown by 200 u gives 600 / 400 = 1.5. With no growth, or 1 u
            // or less of ungrown way, the factor stays 1 rather than blowing up or turning
            // negative.
            return dH > 0f && way - dH > 1f ? way / (way - dH) : 1f;
        }

        // The wanted share: zero near the climbers, rising with their lead, full at
        // the far mark. Smoothstep, so the turn from vanilla has no kink.
        internal static float Target(float gap)
        {
            // Example: gap 240 gives k = 0.5 and a share of 0.5; gap 160 gives k = 0.25 and about
            // 0.156. At or below Near the share is 0, at or above Far it is 1.
            float k = Mathf.Clamp01((gap - Near) / (Far - Near));
            return k * k * (3f - k - k);
        }

        // One frame of the share towards its wanted value.
        internal static float Ease(float share, float target, float dt)
        {
            // Speeding up goes at Pull, slowing down at Brake, so the pace falls back close to
            // four times faster than it climbs.
            return Mathf.MoveTowards(share, target, (target > share ? Pull : Brake) * dt);
        }

        // The posted share in whole steps.
        internal static int Quantize(float share)
        {
            // Example: 0.0245 is 0.49 steps and rounds to 0; anything above 1 is capped at 20.
            return Mathf.Clamp(Mathf.RoundToInt(share * Steps), 0, Steps);
        }

        // The factor a step count stands for between vanilla pace and the cap.
        internal static float Factor(int steps, float max)
        {
            // Example: 10 steps of a 3x cap give 1 + 2 * 10 / 20 = 2.
            return 1f + (max - 1f) * Mathf.Clamp(steps, 0, Steps) / Steps;
        }

        internal static List<string> SelfTest()
        {
            var lines = new List<string>();
            void Check(string what, bool ok) => lines.Add((ok ? "ok   " : "FAIL ") + what);

            // This cap is 1775.4 / 315.4, about 5.63, and 6754.5 s divided by it comes back to
            // about 1200 s.
            float max = MaxOf(1_775.4f, 1_460f);
            Check("rise band cap is the dome stretch (K*500 lava 1200 s -> 6754.5 s, full band fills it in vanilla time)",
                Mathf.Abs(6_754.5f / max - 1200f) < 1f
                && MaxOf(315.4f, 0f) == 1f
                && MaxOf(0.5f, 10f) == 1f);

            bool tracking = Target(Near) == 0f
                && Target(0f) == 0f && Target(Far) == 1f && Target(1_200f) == 1f;
            float last = 0f;
            // Sampled every 1 u across the band; any dip fails the check.
            for (float gap = Near; gap <= Far; gap += 1f)
            {
                float share = Target(gap);
                tracking &= share >= last && share >= 0f && share <= 1f;
                last = share;
            }
            Check("rise band target 0 near the climbers, 1 far, monotone", tracking);
            Check("rise band factor: vanilla at 0 steps, cap at full, 1 for an unscaled cap",
                Factor(0, max) == 1f && Mathf.Abs(Factor(Steps, max) - max) < 0.0001f
                && Factor(Steps, 1f) == 1f && Factor(10, 3f) == 2f);

            float full = 0f;
            // 300 frames of 0.1 s at Pull fill the share in 30 s; 80 frames at Brake empty it in 8
            // s.
            for (int frame = 0; frame < 300; frame++) full = Ease(full, 1f, 0.1f);
            float left = full;
            for (int frame = 0; frame < 80; frame++) left = Ease(left, 0f, 0.1f);
            Check("rise band pulls over 30 s, brakes over 8 s, quantized into 20 steps",
                Quantize(full) == Steps && Quantize(left) == 0
                && Quantize(0.0245f) == 0
                && Quantize(1.2f) == Steps);
            return lines;
        }

        // Start of a match: all state is dropped and the host wipes a room property
        // left over from the last match.
        internal static void Forget()
        {
            // Every store is keyed by this scene's fields or view IDs, so none may outlive the
            // match.
            Max.Clear();
            Shares.Clear();
            Targets.Clear();
            Due.Clear();
            Sent.Clear();
            Room.Clear();
            Logged.Clear();
            _readFrame = -1;
            _wasHost = false;

            // Only the master client clears it; writing null removes the key from the room.
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient
                && PhotonNetwork.CurrentRoom?.CustomProperties != null
                && PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(RoomKey))
            {
                PhotonNetwork.CurrentRoom.SetCustomProperties(
                    new ExitGames.Client.Photon.Hashtable { { RoomKey, null } });
            }
        }

        // Records the cap of a field that belongs to a grown block of its kind.
        internal static void Measure(LavaRising field, float start)
        {
            // Nadir fields, of type None, are never paced, and a field without a top has no way to
            // measure.
            if (!FinalAscentBuilder.ChainBuild || field.topTransform == null
                || field.risingFieldType == LavaRising.RisingFieldType.None)
            {
                return;
            }
            // Texture fields are sought among Kiln blocks, every other typed field among Citadel
            // blocks.
            ChainKind kind = field.risingFieldType == LavaRising.RisingFieldType.Texture
                ? ChainKind.Kiln : ChainKind.Citadel;
            ChainInstance owner = null;
            foreach (ChainInstance instance in FinalAscentChain.Instances)
            {
                // The first grown block of that kind whose root holds the field owns it.
                if (instance.Kind == kind && instance.Root != null && instance.Grow.y > 0f
                    && field.transform.IsChildOf(instance.Root.transform))
                {
                    owner = instance;
                    break;
                }
            }
            if (owner == null)
            {
                return;
            }
            float rise = owner.Grow.y;
            float[] bands = FinalAscentGrow.Of(kind).Bands;
            float top = field.topTransform.position.y;
            // The field's top less the growth, measured from the block root, must clear the first
            // band; otherwise it is not sped up.
            if (bands == null || bands.Length == 0
                || top - rise - owner.Root.transform.position.y <= bands[0])
            {
                return;
            }

            float max = MaxOf(top - start, rise);
            // Caps of 1.001 or less are not worth pacing, and without a view ID the pace cannot be
            // shared.
            if (max <= 1.001f || field.photonView == null || field.photonView.ViewID == 0)
            {
                return;
            }
            // Only fields recorded here are ever sped up; Prefix leaves every other field to
            // vanilla.
            Max[field] = max;
            Plugin.Log.LogInfo(
                $"{Tag} Rise band: {field.risingFieldType} '{field.name}' of {kind} slot {owner.Index + 1} speeds up to " +
                "x" + max.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                + " while the lowest living climber is more than "
                + $"{Near:F0} over it (full from {Far:F0}), vanilla pace near it.");
        }

        private static readonly Dictionary<LavaRising, float> Max = new Dictionary<LavaRising, float>();
        private static readonly Dictionary<LavaRising, float> Shares = new Dictionary<LavaRising, float>();
        private static readonly Dictionary<LavaRising, float> Targets = new Dictionary<LavaRising, float>();
        private static readonly Dictionary<LavaRising, float> Due = new Dictionary<LavaRising, float>();
        private static readonly Dictionary<int, int> Sent = new Dictionary<int, int>();
        private static float _publishedAt = -10f;

        // The room property as read this frame: view ID to steps.
        private static readonly Dictionary<int, int> Room = new Dictionary<int, int>();
        private static int _readFrame = -1;

        // The last logged quarter of the band per field.
        private static readonly Dictionary<LavaRising, int> Logged = new Dictionary<LavaRising, int>();
        private static bool _wasHost;
        private static AccessTools.FieldRef<LavaRising, float> _syncTime;
        private static bool _syncSought;

        private static void Prefix(LavaRising __instance)
        {
            // A rest pause, or solid ice for a Texture field, holds the field and skips the band
            // for this frame.
            if (FinalAscentRestPause.Paused
                || (FinalAscentShockFrostIce.Solid && __instance.risingFieldType == LavaRising.RisingFieldType.Texture))
            {
                FinalAscentRestPause.Hold(__instance);
                return;
            }
            // An empty Max means no grown field, so the common case leaves before any lookup.
            if (Max.Count == 0 || !FinalAscent.Active || !Max.TryGetValue(__instance, out float max)
                || __instance.lava == null)
            {
                return;
            }
            int id = __instance.photonView != null ? __instance.photonView.ViewID : 0;
            if (id == 0)
            {
                return;   // not networked - nothing to pace against
            }

            bool host = PhotonNetwork.IsMasterClient;
            // On a host change the host-side state is dropped; Steer then seeds the new host from
            // the room, so the pace does not jump.
            if (host != _wasHost)
            {
                _wasHost = host;
                Sent.Clear();
                Shares.Clear();
                Targets.Clear();
                Due.Clear();
            }
            // Steering runs before the started check, so a stopped field has its share reset on
            // the host.
            if (host)
            {
                Steer(__instance, id);
            }

            if (!__instance.started || __instance.ended)
            {
                return;
            }

            int applied = Applied(id, host);
            if (applied > 0)
            {
                // Adds only the part above vanilla pace: at factor 2 one more frame's deltaTime.
                // Zero steps add nothing.
                __instance.timeTraveled += Time.deltaTime * (Factor(applied, max) - 1f);
                if (host)
                {
                    // Only while sped up, since only then do guests' timelines fall behind.
                    Hurry(__instance);
                }
            }
            // Runs every frame but logs only when the quarter changes.
            Note(__instance, applied, max);
        }

        // The steps this client obeys: the host's own, otherwise the room's.
        private static int Applied(int id, bool host)
        {
            // The host goes by its own last post rather than the room, whose copy may lag behind.
            if (host && Sent.TryGetValue(id, out int posted))
            {
                return posted;
            }
            ReadRoom();
            // A field missing from the room runs at vanilla pace; stray values are clamped to the
            // step range.
            return Room.TryGetValue(id, out int steps) ? Mathf.Clamp(steps, 0, Steps) : 0;
        }

        // Host only: measures the target, eases the share towards it and posts the
        // steps when they change - at most once a second, except a drop to zero.
        private static void Steer(LavaRising field, int id)
        {
            // First sight of this view ID on this host: start from what the room already shows.
            if (!Sent.ContainsKey(id))
            {
                ReadRoom();
                int stamp = Room.TryGetValue(id, out int steps)
                    ? Mathf.Clamp(steps, 0, Steps) : 0;
                Sent[id] = stamp;
                Shares[field] = stamp / (float)Steps;
            }

            float now = Time.time;
            // A field not started or already ended drops to zero at once, without braking.
            if (!field.started || field.ended)
            {
                Shares[field] = 0f;
                Targets[field] = 0f;
            }
            else
            {
                // The target is re-measured every half second, not every frame.
                if (!Due.TryGetValue(field, out float dueAt) || now >= dueAt)
                {
                    Due[field] = now + Measuring;
                    // Only the field of the segment the map is on may speed up; any other aims for
                    // vanilla pace.
                    Targets[field] = Singleton<MapHandler>.Instance != null
                        && Singleton<MapHandler>.Instance.GetCurrentSegment() == field.requiredSegment
                        ? Target(Gap(field)) : 0f;
                }
            }

            float share = Shares.TryGetValue(field, out float prior) ? prior : 0f;
            share = Ease(share, Targets.TryGetValue(field, out float want) ? want : 0f,
                Time.deltaTime);
            Shares[field] = share;
            int due = Quantize(share);
            if (due != Sent[id])
            {
                // The one-second limit is shared by all fields, since one write carries them all;
                // a drop to zero skips it so the slow-down reaches guests without delay.
                if (now >= _publishedAt + Publishing || due == 0)
                {
                    // Sent changes only when posted, so a held-back change is tried again next
                    // frame.
                    Sent[id] = due;
                    Publish(now);
                }
            }
        }

        // The lowest living climber's height above the surface.
        private static float Gap(LavaRising field)
        {
            float surface = field.lava.transform.position.y;
            float lead = float.MaxValue;
            foreach (Character who in Character.AllCharacters)
            {
                if (who == null || who.data == null || who.data.dead || who.isBot || who.isZombie || who.isScoutmaster)
                {
                    continue;
                }
                float gap = who.Center.y - surface;
                // Climbers more than 1 u below the surface are ignored, so one already under it
                // does not pin the field at vanilla pace.
                if (gap > -1f && gap < lead)
                {
                    lead = gap;
                }
            }
            // With no climber counted the gap is 0, which means vanilla pace.
            return lead == float.MaxValue ? 0f : lead;
        }

        private static void Publish(float now)
        {
            // Stamped even outside a room, so the rate limit still holds.
            _publishedAt = now;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                return;
            }
            List<int> pairs = new List<int>();
            foreach (KeyValuePair<int, int> entry in Sent)
            {
                // Fields at zero steps are left out; readers treat a missing entry as vanilla
                // pace.
                if (entry.Value > 0)
                {
                    pairs.Add(entry.Key);
                    pairs.Add(entry.Value);
                }
            }
            var props = new ExitGames.Client.Photon.Hashtable { { RoomKey, pairs.ToArray() } };
            PhotonNetwork.CurrentRoom.SetCustomProperties(props);
        }

        // The room property as [viewID, steps] pairs, read at most once a frame.
        private static void ReadRoom()
        {
            // All fields share one read per frame.
            if (_readFrame == Time.frameCount)
            {
                return;
            }
            _readFrame = Time.frameCount;
            Room.Clear();
            if (PhotonNetwork.InRoom
                && PhotonNetwork.CurrentRoom?.CustomProperties != null
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out var value)
                && value is int[] pairs)
            {
                // An odd trailing entry is skipped; a value that is not an int array leaves the
                // table empty.
                for (int i = 0; i + 1 < pairs.Length; i += 2)
                {
                    Room[pairs[i]] = pairs[i + 1];
                }
            }
        }

        // Host only: pulls the field's next sync forward so guests get the sped-up
        // timeline soon.
        private static void Hurry(LavaRising field)
        {
            if (_syncTime == null && !_syncSought)
            {
                // The lookup is tried once; after a failure only the warning remains.
                _syncSought = true;
                try
                {
                    _syncTime = AccessTools.FieldRefAccess<LavaRising, float>("syncTime");
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning(Tag + " Rise band: LavaRising.syncTime not found ("
                        + ex.Message + ") - guests resync every 15 s.");
                }
            }
            // Only a timer between 5 and 15 is raised to 15; values outside that window are left
            // as they are.
            if (_syncTime != null && _syncTime.Invoke(field) > 5f && _syncTime.Invoke(field) < 15f)
            {
                _syncTime.Invoke(field) = 15f;
            }
        }

        private static void Note(LavaRising field, int steps, float max)
        {
            // Rounds up to quarters: 0 steps is 0, 1 to 5 is 1, 6 to 10 is 2, 20 is 4.
            int band = (steps * 4 + Steps - 1) / Steps;   // reported in quarters
            if (Logged.TryGetValue(field, out int logged) && logged == band)
            {
                return;
            }
            Logged[field] = band;
            string who = PhotonNetwork.IsMasterClient
                ? $", gap {Gap(field):F0} to the lowest living climber"
                : " (host's band)";
            Plugin.Log.LogInfo(
                $"{Tag} Rise band: {field.risingFieldType} '{field.name}' at " +
                $"x{Factor(steps, max).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} ({steps}/{Steps}){who}, " +
                $"surface {field.lava.transform.position.y:F0}.");
        }
    }

    // Moving lava stands still during the final ascent.
    [HarmonyPatch(typeof(MovingLava), "Update")]
    internal static class FinalAscentStillLava
    {
        private static bool Prefix()
        {
            // Returning false skips MovingLava.Update entirely while the final ascent is active.
            return !FinalAscent.Active;
        }
    }

    // Classic (non-chain) runs: a fog field only starts rising when it belongs to the
    // current stage.
    [HarmonyPatch(typeof(LavaRising), "ReadyToStart")]
    internal static class FinalAscentClassicGloomStart
    {
        private static void Postfix(LavaRising __instance, ref bool __result)
        {
            // Only a start vanilla already allows is ever refused here.
            if (!__result || !FinalAscent.Active || FinalAscentBuilder.ChainBuild
                || __instance.risingFieldType != LavaRising.RisingFieldType.Fog
                || !FinalAscentPlace.InRun())
            {
                return;
            }
            FinalAscentStage stage = FinalAscentSegments.CurrentStage;
            // Without a current stage or root the vanilla answer stands.
            if (stage != null && stage.Root != null
                && !__instance.transform.IsChildOf(stage.Root.transform))
            {
                __result = false;
            }
        }
    }

    // The orb fog holds still on stages that must not be fogged: no rise and no wait
    // clock while the current stage holds it.
    [HarmonyPatch(typeof(OrbFogHandler), "WaitToMove")]
    internal static class FinalAscentStillFog
    {
        private const string Tag = "[FinalAscent]";
        private static FinalAscentStage _logged;   // a hold is logged once per stage

        // Whether the stage keeps the orb fog still.
        internal static bool Holds(FinalAscentStage stage)
        {
            if (stage == null || !FinalAscentBuilder.ChainBuild)
            {
                return false;
            }
            switch (stage.Kind)
            {
                case ChainKind.Shore:
                    // Shore holds only where its slot is flat.
                    return FinalAscentChain.ShoreFlatAt(stage.Ordinal);
                case ChainKind.LeftWall:
                case ChainKind.Rainbow:
                case ChainKind.Pyramid:
                case ChainKind.SevenArches:
                case ChainKind.Spirefall:
                    return true;
                default:
                    return false;
            }
        }

        private static bool Prefix(OrbFogHandler __instance)
        {
            if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild || Singleton<MapHandler>.Instance == null)
            {
                return true;
            }
            FinalAscentStage stage = FinalAscentSegments.CurrentStage;
            if (!Holds(stage))
            {
                return true;
            }
            // Logged once per stage, compared by reference.
            if (!ReferenceEquals(_logged, stage))
            {
                _logged = stage;
                Plugin.Log.LogInfo($"{Tag} Orb fog holds still in {stage.Kind} slot {stage.Ordinal + 1}: no rise and no wait clock "
                    + $"(clock at {__instance.currentWaitTime:F0}s), as in vanilla.");
            }
            // Skipping WaitToMove stops both the rise and the wait clock.
            return false;
        }

        // Whether the stage's slot is one the orb fog still serves.
        internal static bool Fogs(FinalAscentStage stage)
        {
            // Slots above 2 are not served by the orb fog.
            return stage != null && FinalAscentBuilder.ChainBuild && !(FinalAscentChain.Slot(stage.Kind) > 2);
        }

        // Stops a fog that still moves on a held stage.
        internal static void Settle(OrbFogHandler fog, FinalAscentStage stage, string when)
        {
            // Only a fog that has not arrived and is still moving gets stopped.
            if (fog == null || fog.hasArrived || !fog.isMoving || !Holds(stage))
            {
                return;
            }
            fog.isMoving = false;
            Plugin.Log.LogInfo($"{Tag} Orb fog in {stage.Kind} slot {stage.Ordinal + 1} still crept after the curtain ({when}) - "
                + "stopped, as in vanilla.");
        }

        // A held stage is settled; a fogged stage gets its wait clock restarted.
        internal static void Prime(OrbFogHandler fog, FinalAscentStage stage, string when, bool decide = true)
        {
            if (fog == null || fog.hasArrived || !FinalAscentBuilder.ChainBuild)
            {
                return;
            }
            if (Holds(stage))
            {
                Settle(fog, stage, when);
                return;
            }
            // With decide false a stage that is not held is left untouched.
            if (!decide || !Fogs(stage))
            {
                return;
            }
            bool moving = fog.isMoving;
            float waited = fog.currentWaitTime;
            // Stops the fog and restarts its clock, so a fogged stage waits its full time from
            // now.
            fog.isMoving = false;
            fog.currentWaitTime = 0f;
            // Logged only when something was undone: movement, or a second or more of waiting.
            if (moving || waited >= 1f)
            {
                Plugin.Log.LogInfo($"{Tag} Orb fog in {stage.Kind} slot {stage.Ordinal + 1} waits afresh ({when}): "
                    + (moving ? "it still crept after the curtain, " : "")
                    + $"wait clock {waited:F0}s -> 0.");
            }
        }
    }

    // After a fog origin is set, the host primes the fog for the current stage; a
    // client does so too for the origin of the group it was told to expect.
    [HarmonyPatch(typeof(OrbFogHandler), "SetFogOrigin")]
    internal static class FinalAscentStillFogOrigin
    {
        /// <summary>
        /// -1 means no origin is expected.
        /// </summary>
        private static int _live = -1;

        internal static void Expect(int id) => _live = id;

        internal static void Forget() => _live = -1;

        private static void Postfix(OrbFogHandler __instance, int id)
        {
            // An expected origin is used up by its first set.
            bool guest = id == _live;
            if (guest)
            {
                _live = -1;
            }
            // The host primes every origin set; a guest only the one it was told to expect.
            if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild || Singleton<MapHandler>.Instance == null
                || !guest && !PhotonNetwork.IsMasterClient)
            {
                return;
            }
            FinalAscentStillFog.Prime(__instance, FinalAscentSegments.CurrentStage,
                guest ? "group start" : "origin set", decide: true);
        }
    }

    // Moving on to a later segment announces the next fog origin to expect.
    [HarmonyPatch(typeof(MapHandler), "GoToSegment")]
    internal static class FinalAscentStillFogGroupChange
    {
        private static void Prefix(Segment s)
        {
            if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild || Singleton<MapHandler>.Instance == null)
            {
                return;
            }
            // As a prefix this still reads the segment being left.
            int current = (int)MapHandler.CurrentSegmentNumber;
            // Only forward moves outside TheKiln announce an origin, and always the segment right
            // after the current one, even when s skips ahead.
            if (s != Segment.TheKiln && (int)s > current)
            {
                FinalAscentStillFogOrigin.Expect(current + 1);
            }
        }
    }
}
