using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentSolo
    {
        /// <summary>
        /// Moves the Caldera's tunnel camp down and back by CalderaExitShift with its cone gone:
        /// the campfire standing within 20 m of the tunnel fire (root frame) and the respawn
        /// statue beside it (within 20 m of the fire, guess). A part already moved (within half
        /// the shift's drop of its new height) is not moved twice. Returns the summary.
        /// </summary>
        private static string CalderaMoveCamp(ChainInstance place)
        {
            if (place == null || place.Root == null) return "no camp to move";
            Transform root = place.Root.transform;
            Vector3 fireAt = root.position + CalderaTunnelFire;
            int moved = 0, found = 0;
            foreach (Campfire fire in root.GetComponentsInChildren<Campfire>(true))
            {
                if (fire == null || (fire.transform.position - fireAt).sqrMagnitude > 20f * 20f) continue;
                found++;
                Transform camp = fire.transform;
                // The statue (respawn chest) next to the fire moves with it.
                foreach (Transform part in new[] { camp, Statue(root, camp.position) })
                {
                    if (part == null) continue;
                    if (part.position.y - root.position.y > CalderaTunnelFire.y + 0.5f * CalderaExitShift.y - 20f)
                    {
                        part.position += CalderaExitShift;
                        moved++;
                    }
                }
            }
            return found == 0 ? "tunnel camp not found - it stays" : $"tunnel camp moved down {-CalderaExitShift.y:F1} and back {-CalderaExitShift.z:F1} ({moved} part(s))";
        }

        // The respawn statue nearest to a camp, within 20 m.
        private static Transform Statue(Transform root, Vector3 near)
        {
            Transform best = null;
            float bestD = 20f * 20f;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (!t.name.StartsWith("RespawnChest", System.StringComparison.Ordinal)) continue;
                float d = (t.position - near).sqrMagnitude;
                if (d < bestD) { bestD = d; best = t; }
            }
            return best;
        }
    }
}
