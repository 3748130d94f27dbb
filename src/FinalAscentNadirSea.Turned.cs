using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentNadirSea
    {
        /// <summary>
        /// Opens the sea of a descending (turned) Nadir copy. Its root stands turned half about
        /// y, so a point of the vanilla frame lands at Shift + its x and z mirrored, where Shift
        /// is the root less the void turned the same way. An unturned place takes the plain Begin.
        /// </summary>
        internal static Job BeginTurned(GameObject root, MeshRenderer look, ChainInstance place)
        {
            if (root == null) return null;
            if (place == null || !place.Down) return Begin(root, look, FinalAscentNadirBlock.ShiftOf(root));
            GameObject v = FinalAscentVoid.Find();
            Vector3 origin = v != null ? v.transform.position : Vector3.zero;
            Vector3 shift = root.transform.position - new Vector3(-origin.x, origin.y, -origin.z);
            return Begin(root, look, shift, true);
        }

        // A grid point (the vanilla frame) in the world.
        private static Vector3 World(Job job, Vector3 local)
        {
            return job.Shift + (job.Turned ? new Vector3(-local.x, local.y, -local.z) : local);
        }

        // A world point in the grid's frame.
        private static Vector3 Local(Job job, Vector3 world)
        {
            Vector3 d = world - job.Shift;
            return job.Turned ? new Vector3(-d.x, d.y, -d.z) : d;
        }
    }
}
