/*
 * Rewrites rope code so FinalAscentThriftRopes can skip work. The LateUpdate transpiler finds the
 * single spot where a loop's blt is followed by loading view and calling IsMine, and inserts a
 * SkipRender call that returns when it yields true. The CheckVisible prefix skips the vanilla
 * method when MaterialSet reports true. The Rope.Update transpiler swaps four calls for
 * FinalAscentThriftRopes methods of the same role. Both transpilers require their pattern exactly
 * once, and otherwise log a warning and return the IL unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using Photon.Pun;
using HarmonyLib;

namespace TrueFinalAscent
{
    // Inserts a SkipRender check after the bone loop, right before the
    // view.IsMine branch; a skipped rope returns from LateUpdate there.
    [HarmonyPatch(typeof(RopeBoneVisualizer), "LateUpdate")]
    internal static class FinalAscentThriftRopeLook
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Same Prepare pattern as the trap patches: the readiness check runs on the call with a
        /// null original.
        /// </summary>
        private static bool Prepare(MethodBase original) => original != null || FinalAscentThriftRopes.Ready();

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, ILGenerator il)
        {
            List<CodeInstruction> v = new List<CodeInstruction>(code);
            FieldInfo view = AccessTools.Field(typeof(RopeBoneVisualizer), "view");
            MethodInfo isMine = AccessTools.PropertyGetter(typeof(PhotonView), "IsMine");
            int first = -1;
            int count = 0;
            // Starting at 2 and stopping one short keeps indexes i-2 through i+1 in range.
            for (int i = 2; i + 1 < v.Count; i++)
            {
                // The match is a loop-closing blt, ldarg.0, ldfld view, then a call to get_IsMine;
                // first is the ldarg.0.
                if ((v[i - 2].opcode == OpCodes.Blt || v[i - 2].opcode == OpCodes.Blt_S) && v[i - 1].opcode == OpCodes.Ldarg_0 && v[i].LoadsField(view) && v[i + 1].Calls(isMine))
                {
                    count++;
                    first = i - 1;
                }
            }
            // Zero matches or more than one leave the method untouched.
            if (view == null || isMine == null || count != 1)
            {
                Plugin.Log.LogWarning(Tag + " Thrift: rope LateUpdate looks different (" + count + " loop ends before view.IsMine, " + "expected 1) - far ropes keep rendering.");
                return v;
            }
            // The label is defined by reflection on the generator; the result is null if the
            // method is not found.
            object leave = il.GetType().GetMethod("DefineLabel", Type.EmptyTypes)?.Invoke(il, null);
            // The labels list is read by reflection so the new label can be attached to the
            // original ldarg.0.
            if (!(AccessTools.Field(typeof(CodeInstruction), "labels")?.GetValue(v[first]) is System.Collections.IList head) || leave == null)
            {
                Plugin.Log.LogWarning(Tag + " Thrift: no label for the rope LateUpdate patch - far ropes keep rendering.");
                return v;
            }
            CodeInstruction move = v[first];
            CodeInstruction gate = new CodeInstruction(OpCodes.Ldarg_0);
            // Moving the labels means branches that targeted ldarg.0, such as the loop exit, now
            // run the check first.
            gate.MoveLabelsFrom(move);
            // The non-skip path jumps here, past the inserted return, into the original code.
            head.Add(leave);
            // Inserted: ldarg.0, call SkipRender(this), brfalse leave, ret; true returns from
            // LateUpdate.
            v.InsertRange(first,
            [
                gate,
                new(OpCodes.Call, AccessTools.Method(typeof(FinalAscentThriftRopes), nameof(FinalAscentThriftRopes.SkipRender))),
                new(OpCodes.Brfalse, leave),
                new(OpCodes.Ret)
            ]);
            return v;
        }
    }

    [HarmonyPatch(typeof(RopeBoneVisualizer), "CheckVisible")]
    internal static class FinalAscentThriftRopeMaterial
    {
        private static bool Prepare(MethodBase original) => original != null || FinalAscentThriftRopes.Ready() && FinalAscentThrift.Can("rope material", typeof(RopeBoneVisualizer), "CheckVisible");

        private static bool Prefix(RopeBoneVisualizer __instance)
        {
            try
            {
                // A true result from MaterialSet skips the vanilla CheckVisible.
                return !FinalAscentThriftRopes.MaterialSet(__instance);
            }
            catch (Exception e)
            {
                FinalAscentThrift.Fail(FinalAscentThriftRopes.Fix, e);
                return true;
            }
        }
    }

    // Routes the joint lookup, the anchor write, the collider lookup and the
    // collider toggle in Rope.Update through FinalAscentThriftRopes.
    [HarmonyPatch(typeof(Rope), "Update")]
    internal static class FinalAscentThriftRopeJoint
    {
        private const string Tag = "[FinalAscent]";
        private static bool Prepare(MethodBase original) => original != null || FinalAscentThriftRopes.ReadyJoints();

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            List<CodeInstruction> v = new List<CodeInstruction>(code);
            MethodInfo setAnchor = AccessTools.PropertySetter(typeof(Joint), nameof(Joint.connectedAnchor));
            MethodInfo enabled = AccessTools.PropertySetter(typeof(Collider), nameof(Collider.enabled));
            int lastJointGets = 0;
            int anchors = 0;
            int jointCollider = 0;
            int colliderToggles = 0;
            // The else-if chain counts each instruction under one kind only.
            foreach (CodeInstruction instruction in v)
            {
                if (IsGet(instruction, typeof(ConfigurableJoint))) lastJointGets++;
                else if (instruction.Calls(setAnchor)) anchors++;
                else if (IsGet(instruction, typeof(Collider))) jointCollider++;
                else if (instruction.Calls(enabled)) colliderToggles++;
            }
            // Each kind must appear exactly once, or the method is left as it is.
            if (new[] { lastJointGets, anchors, jointCollider, colliderToggles } is not [1, 1, 1, 1])
            {
                Plugin.Log.LogWarning(Tag + " Thrift: Rope.Update looks different (joint " + lastJointGets + ", anchor " + anchors + ", collider " +
                    jointCollider + ", enabled " + colliderToggles + "; expected 1 each) - left untouched.");
                return v;
            }
            foreach (CodeInstruction instruction in v)
            {
                // Each match becomes a static call, so the replacement receives the same stack
                // values, with the instance as its first argument.
                string target =
                    IsGet(instruction, typeof(ConfigurableJoint)) ? nameof(FinalAscentThriftRopes.LastJoint) :
                    instruction.Calls(setAnchor) ? nameof(FinalAscentThriftRopes.SetAnchor) :
                    IsGet(instruction, typeof(Collider)) ? nameof(FinalAscentThriftRopes.JointCollider) :
                    instruction.Calls(enabled) ? nameof(FinalAscentThriftRopes.EnableCollider) : null;
                if (target != null) { instruction.opcode = OpCodes.Call; instruction.operand = AccessTools.Method(typeof(FinalAscentThriftRopes), target); }
            }
            return v;
        }

        /// <summary>
        /// Matches only the parameterless generic Component.GetComponent&lt;T&gt; whose T is
        /// exactly the given type.
        /// </summary>
        private static bool IsGet(CodeInstruction one, Type kind) => one.operand is MethodInfo { Name: "GetComponent" } get
            && get.IsGenericMethod && get.DeclaringType == typeof(Component) && get.GetParameters().Length == 0 && get.GetGenericArguments()[0] == kind;
    }
}
