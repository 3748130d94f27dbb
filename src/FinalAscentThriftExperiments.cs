using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // Performance experiments the thrift probe runs in its A/B windows: one experiment is on per
    // window, in turn, and the probe's line names it (Label), so the cost of a candidate fix shows
    // against the windows without it. Everything an experiment changes is put back by End.
    // The experiment so far: "axe" - swinging axes skip their contacts with anything that is not a
    // climber (terrain, props), which the game answers with sounds and particles far from anyone.
    internal static class FinalAscentThriftExperiments
    {
        private const string Tag = "[FinalAscent]";
        private static readonly string[] Names = { "none", "axe" };

        private static bool _on;
        private static int _turn;
        private static string _stage = "";

        /// <summary>The experiment of this window, for the probe's line.</summary>
        internal static string Label => "exp " + (_on ? Names[_turn] : "off") + (_stage.Length > 0 ? " @" + _stage : "");

        /// <summary>The axe experiment is on in this window.</summary>
        internal static bool AxeOn => _on && Names[_turn] == "axe";

        /// <summary>The probe starts: the first window runs without an experiment.</summary>
        internal static void Begin()
        {
            _on = true;
            _turn = 0;
            Plugin.Log.LogInfo(Tag + " Thrift experiments on: " + string.Join(", ", Names) + " in turn, one per window.");
        }

        /// <summary>The probe stops (or an experiment failed): everything goes back.</summary>
        internal static void End()
        {
            if (!_on) return;
            _on = false;
            _turn = 0;
            Plugin.Log.LogInfo(Tag + " Thrift experiments off.");
        }

        /// <summary>A window is over: the next experiment takes the next one.</summary>
        internal static void NextWindow()
        {
            if (!_on) return;
            _turn = (_turn + 1) % Names.Length;
        }

        /// <summary>Every frame of a window; the experiments act through their patches.</summary>
        internal static void Tick()
        {
            if (!_on) return;
        }

        /// <summary>The stage changed: noted for the line, so a window across a change is seen as such.</summary>
        internal static void StageChanged(FinalAscentStage current, string why)
        {
            _stage = current != null ? current.Kind.ToString() : "";
        }

        /// <summary>What the axe experiment patches: the axe's contact handler.</summary>
        internal static MethodInfo AxeTarget() => AccessTools.Method(typeof(SwingingAxe), "OnCollisionEnter");

        /// <summary>Prefix of the axe's contact: while the experiment is on, contacts with anything
        /// but a climber are skipped.</summary>
        internal static bool AxeContact(Collision collision)
        {
            if (!AxeOn || collision == null || collision.collider == null) return true;
            return CharacterRagdoll.TryGetCharacterFromCollider(collision.collider, out Character _);
        }
    }
}
