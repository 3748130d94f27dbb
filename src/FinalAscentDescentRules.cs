using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    // The rules for descent stages: whether the run has any, the world's turn while one is current,
    // the vanilla sea hidden once a descent drops below it, and the death floor under the lowest point.
    internal static class FinalAscentDescentRules
    {
        private const string Tag = "[FinalAscent]";
        private const float TurnSeconds = 15f;
        // How far below the lowest planned point the death floor lies (in meters).
        private const float DeathDepthMeters = 1000f;

        // The run "down" was last computed for - it is computed once per run, not once per caller.
        private static List<ChainBlock> _runOf;
        private static bool _runDown;
        private static float _share;
        private static bool _seeded;
        /// <summary>
        /// The run's "has a descent" answer is cached against the run list's identity. Only a
        /// different list object triggers a recompute, and that also clears the death floor so it
        /// is rebuilt for the new run.
        /// </summary>
        internal static bool Any
        {
            get
            {
                if (!FinalAscent.Active || !FinalAscentBuilder.ChainBuild) return false;
                List<ChainBlock> run = FinalAscentChain.Run;
                if (!ReferenceEquals(run, _runOf)) { _runOf = run; _runDown = FinalAscentChain.HasDown(run); _floor = float.NegativeInfinity; }
                return _runDown;
            }
        }

        // True while the current stage is a descent stage.
        internal static bool InStage => Any && FinalAscentDescent.IsDown(FinalAscentSegments.CurrentStage);

        // True when the stage after the current one is a descent.
        internal static bool NextDown
        {
            get
            {
                if (!Any) return false;
                FinalAscentStage current = FinalAscentSegments.CurrentStage;
                List<ChainInstance> places = FinalAscentChain.Instances;
                // "at" is the slot after the current stage; a null stage or a negative ordinal
                // gives -1 and so false. Example: ordinal 2 checks places[3].
                int at = current != null && current.Ordinal >= 0 ? current.Ordinal + 1 : -1;
                return at > 0 && at < places.Count && places[at].Down;
            }
        }

        // "Up" is +Z; a descent stage flips it.
        internal static float UphillZ => InStage ? -1f : 1f;

        // The top of the current descent stage: the dome's top plus its camp floor, or else the exit of
        // the place before (the start entry for the first) at the floor before this slot. False outside a descent.
        internal static bool StageTop(out Vector3 top) { top = Vector3.zero; if (!Any) return false; FinalAscentStage s = FinalAscentSegments.CurrentStage; if (!FinalAscentDescent.IsDown(s)) return false; int i = s.Ordinal; if (FinalAscentChain.DownDomeAt(i)) { top = FinalAscentChain.Instances[i].Top; top.y += FinalAscentChain.CampFloorOf(FinalAscentChain.Instances[i].Kind); return true; } top = i > 0 ? FinalAscentChain.ExitAt(i - 1) : FinalAscentChain.StartEntry(); top.y = FinalAscentChain.FloorBefore(i); return true; }

        // How far the world has turned about the vertical: up to half a turn, eased in and out.
        private static float Yaw => 180f * Mathf.SmoothStep(0f, 1f, _share);

        // The sun's rotation turned about the vertical by the current share of the turn.
        internal static Quaternion Turned(Quaternion earth) => _share <= 0f ? earth : Quaternion.AngleAxis(Yaw, Vector3.up) * earth;

        /// <summary>
        /// Outside a descent run, or while building, the turn is zeroed and unseeded. The share
        /// then moves 1/15 per second toward its target, so a full half turn takes 15 s, eased by
        /// SmoothStep (share 0.5 gives 90 degrees).
        /// </summary>
        internal static void Tick(DayNightManager day)
        {
            if (!Any || FinalAscentBuilder.Building) { _share = 0f; _seeded = false; return; }
            FinalAscentStage stage = FinalAscentSegments.CurrentStage;
            float want = FinalAscentDescent.IsDown(stage) ? 1f : 0f;
            // The first tick jumps straight to the target, so entering mid-descent does not sweep
            // the sun through a turn.
            if (!_seeded) { _seeded = true; _share = want; }
            else if (_share != want) _share = Mathf.MoveTowards(_share, want, Time.deltaTime / TurnSeconds);
            // Applied on every tick: the day-night cycle owns the sun's rotation and writes it each time.
            if (_share > 0f && day.earth != null) day.earth.rotation = Turned(day.earth.rotation);

            Sea(stage);
            FinalAscentShoreMid.ShowSeas(stage);
        }

        // ----- the vanilla sea: hidden once a descent drops below it, and kept hidden -----

        private static MapHandler _map;
        private static bool _drowned;
        private static GameObject _seaMesh;
        private static GameObject _seaBody;
        private static WaterZone _seaWade;
        private static int _waterStage = int.MinValue;
        private static int _seaSlot = -1;

        /// <summary>
        /// Checks the sea again only when the stage slot changes. Once the sea is hidden, every
        /// later tick just keeps it hidden.
        /// </summary>
        private static void Sea(FinalAscentStage stage)
        {
            MapHandler map = Singleton<MapHandler>.Instance;
            // A new MapHandler instance means a new map, so the hidden state and the last checked
            // slot are dropped.
            if (map != _map) { _map = map; _waterStage = int.MinValue; _drowned = false; }
            int slot = stage != null ? stage.Ordinal : -1;
            if (_drowned) { Keep(); return; }
            if (slot == _waterStage) return;
            _waterStage = slot;
            List<ChainInstance> places = FinalAscentChain.Instances;
            GameObject seaFloor = null;
            WaterZone seaWade = null;
            // Scans descent slots 0 up to the current one. The sea objects are looked up once, at
            // the first descent found. If neither mesh nor zone exists, the search is marked done
            // and never repeated.
            for (int j = 0; j <= slot && j < places.Count; j++) if (places[j].Down)
                {
                    // The first descent slot up to the current one whose drop ends below the sea hides it.
                    if (seaFloor == null) { seaFloor = GameObject.Find("Misc/WaterMesh"); _seaBody = GameObject.Find("Misc/Water"); seaWade = Wade(); if (seaFloor == null && seaWade == null) { _drowned = true; return; } }
                    // The water zone's top is preferred as the sea level; the mesh height is used
                    // only without a zone.
                    float sea = seaWade != null ? seaWade.zoneBounds.max.y : seaFloor.transform.position.y;
                    float foot = FinalAscentChain.FootFloorAt(j);
                    // The drop's end is the lower of the foot floor and 2 below the foot edge
                    // point. Example: floor 10, edge 11 gives 9.
                    float deepest = Mathf.Min(foot, FinalAscentChain.FootEdgePoint(j).y - 2f);
                    // A slot that stays at or above the sea leaves it shown; later descent slots
                    // are still checked.
                    if (deepest >= sea) continue;
                    _drowned = true; _seaMesh = seaFloor; _seaWade = seaWade; _seaSlot = j; _seaLookAt = Time.unscaledTime + 20f;
                    seaFloor?.SetActive(false); _seaBody?.SetActive(false); seaWade?.gameObject.SetActive(false);
                    LogWater(j, "at hiding");
                    Plugin.Log.LogInfo(Tag + $" Descent slot {j + 1}: foot floor {foot:F1}, drop end {deepest:F1} below the sea at {sea:F1} - " + $"vanilla sea hidden (stage {slot + 1}).");
                    return;
                }
        }

        /// <summary>
        /// Re-hides every tick, since other code can switch the sea back on. Only the mesh coming
        /// back is logged.
        /// </summary>
        private static void Keep()
        {
            if (_seaMesh != null && _seaMesh.activeSelf) { _seaMesh.SetActive(false); Plugin.Log.LogWarning(Tag + " Descent: vanilla sea was switched on again - hidden again."); }
            if (_seaBody != null && _seaBody.activeSelf) _seaBody.SetActive(false);
            if (_seaWade != null && _seaWade.gameObject.activeSelf) _seaWade.gameObject.SetActive(false);
            // Twenty seconds after hiding, the water near the foot is listed once more.
            if (_seaLookAt > 0f && Time.unscaledTime >= _seaLookAt) { _seaLookAt = -1f; LogWater(_seaSlot, "20 s later"); }
        }

        // Lists every enabled renderer with a water shader within 600 units of the slot's foot floor
        // (at most twenty), with its height range and material.
        private static float _seaLookAt = -1f;
        private static void LogWater(int i, string when)
        {
            try
            {
                Vector3 at = FinalAscentChain.FootFloorPoint(i);
                List<string> found = new List<string>();
                MeshRenderer[] renderers = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None);
                for (int r = 0; r < renderers.Length; r++)
                {
                    MeshRenderer mr = renderers[r];
                    Material m = mr != null && mr.enabled ? mr.sharedMaterial : null;
                    if (m == null || m.shader == null || m.shader.name.IndexOf("Water", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    Bounds b = mr.bounds; Vector2 d = new Vector2(b.center.x - at.x, b.center.z - at.z);
                    // Distance is horizontal and taken to the bounds' edge, so a wide water plane
                    // counts when its edge is within 600 units.
                    if (d.magnitude - Mathf.Max(b.extents.x, b.extents.z) > 600f) continue;
                    if (found.Count >= 20) break;
                    found.Add($"{FinalAscentDelivery.ScenePathOf(mr.transform)} y {b.min.y:F1}..{b.max.y:F1} ('{m.name}')");
                }
                Plugin.Log.LogInfo(Tag + $" Descent slot {i + 1}: water near the foot {when} (foot floor {at.y:F1}): " + (found.Count == 0 ? "none" : string.Join("; ", found)));
            }
            catch (Exception e) { Plugin.Log.LogWarning(Tag + " Descent: water listing failed (" + e.Message + ")."); }
        }

        /// <summary>
        /// Takes the first zone parented directly under "Misc", in instance-id order.
        /// </summary>
        private static WaterZone Wade()
        {
            WaterZone[] zones = UnityEngine.Object.FindObjectsByType<WaterZone>(FindObjectsSortMode.InstanceID);
            for (int i = 0; i < zones.Length; i++) if (zones[i] != null && zones[i].transform.parent != null && zones[i].transform.parent.name == "Misc") return zones[i];
            return null;
        }

        // ----- the death rule: a thousand meters below the deepest point any stage sits at -----

        private static float _floor = float.NegativeInfinity;
        /// <summary>
        /// Cached until a new run is seen. With no instances yet it stays negative infinity, so it
        /// is tried again on the next read.
        /// </summary>
        internal static float DeathFloor
        {
            get
            {
                if (!Any) return float.NegativeInfinity;
                if (float.IsNegativeInfinity(_floor) && FinalAscentChain.Instances.Count > 0)
                {
                    // Spawn's own floor counts - the ascent stage floors don't reach under the spawn.
                    float deepest = FinalAscentSpawnZero.Zero;
                    List<ChainInstance> places = FinalAscentChain.Instances;
                    // Descents count by their foot floor, ascents by their exit height. Meters are
                    // divided by unitsToMeters to give world units.
                    for (int i = 0; i < places.Count; i++) deepest = Mathf.Min(deepest, places[i].Down ? FinalAscentChain.FootFloorAt(i) : places[i].Exit.y);
                    _floor = deepest - DeathDepthMeters / CharacterStats.unitsToMeters;
                    Plugin.Log.LogInfo(Tag + $" Descent death floor at y {_floor:F1} (lowest planned point {deepest:F1}).");
                }
                return _floor;
            }
        }
    }

    // Runs the descent rules after every day-night cycle update.
    [HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
    internal static class FinalAscentDescentSun
    {
        /// <summary>
        /// Runs early among postfixes, after the cycle has written the sun, so later postfixes see
        /// the turned rotation.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix(DayNightManager __instance)
        {
            FinalAscentDescentRules.Tick(__instance);
        }
    }

    // In a descent stage the Scoutmaster looks for no target and drops one that isn't forced.
    [HarmonyPatch]
    internal static class FinalAscentDescentScoutmaster
    {
        private static bool Down => FinalAscentDescentRules.Any && FinalAscentDescent.IsDown(FinalAscentSegments.CurrentStage);

        [HarmonyPatch(typeof(Scoutmaster), "LookForTarget")]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPrefix]
        private static bool Look(Scoutmaster __instance)
        {
            // Skips the search and keeps the look timer at zero for the whole descent.
            if (!Down) return true;
            Since(__instance) = 0f;
            return false;
        }

        [HarmonyPatch(typeof(Scoutmaster), "VerifyTarget")]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPrefix]
        private static bool Verify(Scoutmaster __instance)
        {
            if (!Down) return true;
            // A forced target is kept until its forced time runs out; any other target is dropped
            // at once.
            if (__instance.currentTarget != null && Time.time >= ForcedUntil(__instance)) SetTarget(__instance, null, 0f);
            return false;
        }

        private static readonly AccessTools.FieldRef<Scoutmaster, float> Since = AccessTools.FieldRefAccess<Scoutmaster, float>("sinceLookForTarget");
        private static readonly AccessTools.FieldRef<Scoutmaster, float> ForcedUntil = AccessTools.FieldRefAccess<Scoutmaster, float>("targetForcedUntil");
        /// <summary>
        /// Open delegate: the Scoutmaster is passed as the first argument, and the call is virtual.
        /// </summary>
        private static readonly Action<Scoutmaster, Character, float> SetTarget = AccessTools.MethodDelegate<Action<Scoutmaster, Character, float>>(AccessTools.Method(typeof(Scoutmaster), "SetCurrentTarget"), null, true);
    }
}
