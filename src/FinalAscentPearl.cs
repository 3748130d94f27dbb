using System;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// A cookable glass ball item. Cooking it once sets off its burst, and a
    /// sheen shell painted from the camera and the sun sits on its model.
    internal sealed class FinalAscentPearlItem : MonoBehaviour
    {
        // The pearl's own sheen shell, looked up lazily on the first
        // LateUpdate that has a camera.
        MeshFilter _shell;
        MeshRenderer _shellLook;
        Color[] _shellColors;
        bool _shellTried;

        void Awake()
        {
            // The burst has to be registered as an additional cooking
            // behaviour before the item's cooking runs.
            ItemCooking cooking = GetComponent<ItemCooking>();
            if (cooking != null)
            {
                // This replaces the whole array, so any additional cooking behaviours already on
                // the item's ItemCooking are dropped and only the burst remains.
                cooking.additionalCookingBehaviors = new AdditionalCookingBehavior[]
                {
                    new FinalAscentPearlBurst { Pearl = GetComponent<Item>() },
                };
            }
        }

        void Start()
        {
            Rigidbody rigidbody = GetComponent<Rigidbody>();
            if (rigidbody != null)
            {
                rigidbody.angularDamping = 0.5f;
                // Both go back to what Unity computes from the attached colliders.
                rigidbody.ResetCenterOfMass();
                rigidbody.ResetInertiaTensor();
            }
        }

        void OnDestroy()
        {
            // The sheen shell's mesh goes with the item.
            if (_shell != null && _shell.sharedMesh != null)
                UnityEngine.Object.Destroy(_shell.sharedMesh);
        }

        // The sheen is painted from the camera position and the sun direction.
        void LateUpdate()
        {
            Camera camera = Camera.main;
            if (camera == null) return;
            if (!_shellTried)
            {
                // Set before the lookup, so a pearl without the model or shell is searched only
                // once, not every frame.
                _shellTried = true;
                _shell = FinalAscentPearl.SheenShell(
                    transform.Find("FA_PearlModel"));
                _shellLook = _shell != null
                    ? _shell.GetComponent<MeshRenderer>() : null;
                // One colour buffer per pearl, sized to the shell's vertex count and reused by
                // every paint.
                _shellColors = _shell != null
                    ? new Color[_shell.sharedMesh.vertexCount] : null;
            }
            if (_shell == null) return;
            // Beyond 30 m the sheen is hidden and not painted.
            Vector3 eye = camera.transform.position;
            // The distance is compared squared: 900 is 30 m squared, so no square root is taken.
            bool near = (eye - _shell.transform.position).sqrMagnitude
                < 900f;
            _shellLook.enabled = near;
            // isVisible is true when any camera renders the shell. A shell no camera sees is not
            // repainted.
            if (!near || !_shellLook.isVisible) return;
            Light sun = RenderSettings.sun;
            // Without a sun the light comes from above, tilted 0.4 toward the camera's right and
            // normalised.
            Vector3 toward = sun != null
                ? -sun.transform.forward
                : (Vector3.up + camera.transform.right * 0.4f).normalized;
            FinalAscentPearl.SheenPaint(_shell, eye, toward, _shellColors);
        }
    }

    /// The pearl's burst: triggers once, on the first cook.
    [Serializable]
    internal sealed class FinalAscentPearlBurst : AdditionalCookingBehavior
    {
        [NonSerialized] internal Item Pearl;

        internal FinalAscentPearlBurst()
        {
            // With onlyOnce, the burst fires on the first cook and later cooks of the same pearl
            // do nothing.
            cookedAmountToTrigger = 1;
            onlyOnce = true;
        }

        protected override void TriggerBehaviour(int cookedAmount)
        {
            FinalAscentPearl.Burst(Pearl);
        }
    }

    /// A pearl shows its own localized name in capitals.
    [HarmonyPatch(typeof(Item), nameof(Item.GetName))]
    internal static class FinalAscentPearlName
    {
        private static void Postfix(Item __instance, ref string __result)
        {
            if (FinalAscentPearl.Is(__instance))
                __result = FinalAscentText.Get("item.pearl").ToUpperInvariant();
        }
    }

    /// A pearl is never cloned.
    [HarmonyPatch(typeof(Item), "RPC_Clone")]
    internal static class FinalAscentPearlNoClone
    {
        private static bool Prefix(Item __instance)
        {
            if (!FinalAscentPearl.Is(__instance)) return true;
            Plugin.Log.LogInfo("[FinalAscent] Pearl: clone refused.");
            // Returning false skips the vanilla RPC_Clone on this machine.
            return false;
        }
    }
}
