/*
 * Keeps particle effects, and effect objects that items spawn or that track an item, in step with
 * that item's size. FinalAscentSizePuffs is attached once per root. On attach it sorts the root's
 * particle systems into ones moved to hierarchy scaling and standalone ones whose own transforms
 * it scales, and Apply later rescales the root and those transforms from the recorded scales.
 * Spawned effects reach it through a transpiler that swaps the single Instantiate call in four
 * item methods for Spawn. Tracking objects reach it from a LateUpdate postfix that resizes them to
 * their tracked item.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // What else is scaled with the item:
    //  * its particle systems: those that can follow the hierarchy are switched
    //    to it, the rest that stand alone are scaled by their own transform;
    //  * effects spawned by a sized item, and objects tracking a sized item.

    /// <summary>Scales, once planned, the root's own particle effects.</summary>
    internal sealed class FinalAscentSizePuffs : MonoBehaviour
    {
        /// <summary>
        /// Plan runs only when the component is first added, so the scales it records are those of
        /// that moment. A root that already has the component is never planned again.
        /// </summary>
        internal static FinalAscentSizePuffs On(Transform root)
        {
            if (!root.TryGetComponent(out FinalAscentSizePuffs fit))
            {
                fit = root.gameObject.AddComponent<FinalAscentSizePuffs>();
                fit.Plan();
            }
            return fit;
        }

        /// <param name="root">also size the item's own transform.</param>
        internal void Apply(float size, bool root)
        {
            // Scales are computed from the recorded originals, not the current ones, so repeated
            // calls don't compound. Because _size starts at 1, a first call with about 1 changes
            // nothing, while Apply(0.5) followed by Apply(1) returns the root to its recorded
            // scale.
            if (Mathf.Approximately(size, _size))
            {
                return;
            }
            _size = size;

            if (root)
            {
                transform.localScale = _rootScale * size;
            }
            for (int n = 0; n < _own.Length; n++)
            {
                // Transforms destroyed since planning compare equal to null through Unity's check
                // and are skipped.
                if (_own[n] != null)
                {
                    _own[n].localScale = _ownScale[n] * size;
                }
            }
        }

        /// <summary>
        /// Checks every particle system under the root, inactive ones included. Hierarchy-mode
        /// systems already follow a change to the root's scale. Others are switched to hierarchy
        /// mode when that keeps their look. Local-mode systems that can't be switched become
        /// candidates for scaling their own transform.
        /// </summary>
        private void Plan()
        {
            _rootScale = transform.localScale;

            ParticleSystem[] all = GetComponentsInChildren<ParticleSystem>(true);
            bool[] follows = new bool[all.Length];
            var maybe = new System.Collections.Generic.List<int>();
            for (int n = 0; n < all.Length; n++)
            {
                var main = all[n].main;
                ParticleSystemScalingMode mode = main.scalingMode;

                if (mode == ParticleSystemScalingMode.Hierarchy)
                {
                    follows[n] = true; // already follows the item
                    continue;
                }
                // A system is switched only when the x scales between it and the root multiply to
                // within 0.02 of 1, so the switch adds little beyond the root's own scale. A
                // non-local mode also needs the system's own scale to be about 1. For example, a
                // system under a child scaled 0.5 gets 0.5 and is left alone.
                if (Mathf.Abs(Between(all[n].transform) - 1f) < 0.02f
                    && (mode == ParticleSystemScalingMode.Local || Unit(all[n].transform.localScale)))
                {
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    follows[n] = true; // now follows the item
                }
                else if (mode == ParticleSystemScalingMode.Local)
                {
                    // Local-mode systems that fail the test are only considered for own-transform
                    // scaling. Systems in other modes that fail are not scaled at all.
                    maybe.Add(n);
                }
            }

            var picked = new System.Collections.Generic.List<Transform>();
            foreach (int n in maybe)
            {
                if (Alone(all[n].transform, all, follows))
                {
                    picked.Add(all[n].transform);
                }
            }

            // Each _ownScale entry holds the local scale its transform had at planning time, and
            // Apply multiplies it by the size.
            _own = picked.ToArray();
            _ownScale = new Vector3[_own.Length];
            for (int n = 0; n < _own.Length; n++)
            {
                _ownScale[n] = _own[n].localScale;
            }
        }

        /// <summary>
        /// Multiplies the x scales of t's ancestors below the root, counting neither t nor the
        /// root, and gives 1 for the root itself. Only x is read, so a non-uniform parent is judged
        /// by its x alone.
        /// </summary>
        private float Between(Transform t)
        {
            float k = 1f;
            if (t == transform)
            {
                return k;
            }
            for (Transform a = t.parent; a != null && a != transform; a = a.parent)
            {
                k *= a.localScale.x;
            }
            return k;
        }

        private static bool Unit(Vector3 v)
        {
            return Mathf.Abs(v.x - 1f) < 0.02f && Mathf.Abs(v.y - 1f) < 0.02f
                   && Mathf.Abs(v.z - 1f) < 0.02f;
        }

        /// <summary>
        /// A candidate is scaled through its own transform only when just particle renderers sit
        /// under it and no hierarchy-following system lies below it. Such a child would otherwise
        /// be resized through this transform as well as through the root.
        /// </summary>
        private static bool Alone(Transform t, ParticleSystem[] all, bool[] follows)
        {
            // Any other renderer in there makes it part of the item's model.
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
            {
                if (r is not ParticleSystemRenderer)
                {
                    return false;
                }
            }
            for (int n = 0; n < all.Length; n++)
            {
                if (follows[n] && all[n].transform != t && all[n].transform.IsChildOf(t))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Instantiate for effects spawned by an item: a pure effect is
        /// scaled to the smaller size of the item that spawned it.</summary>
        internal static GameObject Spawn(GameObject prefab, Vector3 at, Quaternion turn,
                                         Component source)
        {
            GameObject made = UnityEngine.Object.Instantiate(prefab, at, turn);
            // Without an object or a source there is no item to size from, so the copy is returned
            // as Instantiate made it.
            if (made == null || source == null)
            {
                return made;
            }

            // The source is the component the patched method ran on, and if it is not an Item the
            // nearest Item above it is used. SizeOf gives the holder's factor for a held item, the
            // mark for one on the ground, and 1 otherwise. Only sizes below 1 shrink the effect.
            Item item = source as Item ?? source.GetComponentInParent<Item>();
            float size = FinalAscentSizeMark.SizeOf(item);
            if (size < 1f && Effect(made))
            {
                // Passing true for root scales the spawned copy's own transform too, starting from
                // the scale it was instantiated with.
                On(made.transform).Apply(size, true);
            }
            return made;
        }

        /// <summary>Only an object without physics counts as an effect.</summary>
        private static bool Effect(GameObject made)
        {
            // Any rigidbody or any non-trigger collider, inactive ones included, makes the object
            // physical, so it keeps its size. An object with no colliders at all counts as an
            // effect.
            if (made.GetComponentInChildren<Rigidbody>(true) != null)
            {
                return false; // it moves physically
            }
            Collider[] cols = made.GetComponentsInChildren<Collider>(true);
            foreach (Collider c in cols)
            {
                if (!c.isTrigger)
                {
                    return false; // it is solid
                }
            }
            return true;
        }

        private Vector3 _rootScale;

        /// <summary>
        /// These stay empty until Plan runs, so a root without standalone systems only has its own
        /// transform scaled.
        /// </summary>
        private Transform[] _own = new Transform[0];
        private Vector3[] _ownScale = new Vector3[0];

        private float _size = 1f;
    }

    /// <summary>TrackNetworkedObject: an object that follows a tracked item is
    /// sized like that item.</summary>
    [HarmonyPatch(typeof(TrackNetworkedObject), nameof(TrackNetworkedObject.LateUpdate))]
    internal static class FinalAscentMiniTrackedPuffs
    {
        private static void Postfix(TrackNetworkedObject __instance)
        {
            TrackableNetworkObject target = __instance.trackedObject;

            // TrackNetworkedObject runs for every tracked thing: skip it until
            // anything has a size at all.
            if (target == null || (!FinalAscentSizeMark.Seen && !FinalAscentSizeBody.Any))
            {
                return;
            }

            float size = FinalAscentSizeMark.SizeOf(target.item);

            FinalAscentSizePuffs fit = __instance.GetComponent<FinalAscentSizePuffs>();
            // The component is added only once the tracked item's size differs from 1. After that
            // Apply runs every frame, returns early while the size is unchanged, and scales back
            // to the recorded scale when the item returns to 1.
            if (fit == null)
            {
                if (Mathf.Approximately(size, 1f))
                {
                    return;
                }
                fit = FinalAscentSizePuffs.On(__instance.transform);
            }

            fit.Apply(size, true);
        }
    }

    /// <summary>Effects an item spawns: the single Instantiate in these methods
    /// is replaced by FinalAscentSizePuffs.Spawn, which gets the component as
    /// its source.</summary>
    [HarmonyPatch]
    internal static class FinalAscentMiniSpawnedPuffs
    {
        private const string Tag = "[FinalAscent]";

        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase>
            TargetMethods()
        {
            yield return AccessTools.Method(typeof(Dynamite), "RPC_Explode");
            yield return AccessTools.Method(typeof(ItemCooking), "CookingExplodeImpl");
            yield return AccessTools.Method(typeof(Action_RaycastDart), "RPC_DartImpact");
            yield return AccessTools.Method(typeof(Action_Spawn), "RPCSpawn");
        }

        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction>
            Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> code,
                       System.Reflection.MethodBase original)
        {
            var insns = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(code);

            int made = 0;
            foreach (HarmonyLib.CodeInstruction insn in insns)
            {
                if (Instantiates(insn))
                {
                    made++;
                }
            }
            // Unless there is exactly one matching call, the method is left untouched, because it
            // would be unclear which call makes the effect; the warning names the method.
            if (made != 1)
            {
                Plugin.Log.LogWarning(Tag + " Mini: "
                    + (original?.DeclaringType?.Name + "." + original?.Name) + " contains "
                    + $"Instantiate {made}x instead of once - its effects stay large.");
                return insns;
            }

            System.Reflection.MethodInfo spawn = AccessTools.Method(
                typeof(FinalAscentSizePuffs), nameof(FinalAscentSizePuffs.Spawn));

            var outNew = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(
                insns.Count + 1);
            foreach (HarmonyLib.CodeInstruction insn in insns)
            {
                // The prefab, position and rotation are already on the stack for Instantiate, and
                // pushing argument 0 adds the source as Spawn's fourth parameter. The existing
                // instruction is rewritten rather than replaced, so any labels or exception blocks
                // attached to it stay in place.
                if (Instantiates(insn))
                {
                    // In its place: load this component as the source, then call Spawn.
                    insn.opcode = System.Reflection.Emit.OpCodes.Ldarg_0;
                    insn.operand = null;
                    outNew.Add(insn);
                    outNew.Add(new HarmonyLib.CodeInstruction(
                        System.Reflection.Emit.OpCodes.Call, spawn));
                    continue;
                }
                outNew.Add(insn);
            }

            return outNew;
        }

        /// <summary>
        /// Matches call or callvirt instructions whose target is the Instantiate overload that
        /// Spawn stands in for.
        /// </summary>
        private static bool Instantiates(HarmonyLib.CodeInstruction one)
        {
            return (one.opcode == System.Reflection.Emit.OpCodes.Call
                   || one.opcode == System.Reflection.Emit.OpCodes.Callvirt)
                   && one.operand is System.Reflection.MethodInfo call && Instantiates(call);
        }

        private static bool Instantiates(System.Reflection.MethodInfo m)
        {
            // The constructed generic method must be UnityEngine.Object.Instantiate with
            // GameObject as its type argument. Its three parameters must be the original, a
            // Vector3 and a Quaternion, so overloads with two or four parameters, such as those
            // taking a parent, are not counted.
            if (m.Name != "Instantiate" || m.DeclaringType != typeof(Object)
                || !m.IsGenericMethod || m.GetGenericArguments()[0] != typeof(GameObject))
            {
                return false;
            }
            System.Reflection.ParameterInfo[] args = m.GetParameters();
            return args.Length == 3 && args[1].ParameterType == typeof(Vector3)
                   && args[2].ParameterType == typeof(Quaternion);
        }
    }
}
