using System;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Seats the urchins of a flat shore tile: each spawned urchin is shrunk by <see cref="Factor"/>; with
    /// <see cref="OffSandOnly"/> only those that land off the sand (not on the flat sea bed's meshes), so
    /// the ones on the sand keep their size.
    /// </summary>
    [Serializable]
    internal sealed class FinalAscentFlatUrchinSeat : PropSpawnerMod
    {
        public float Factor = 1f;
        public bool OffSandOnly;

        public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
        {
            if (spawned == null) return;
            if (OffSandOnly && OnSand(spawnData)) return;
            // This multiplies the existing scale, so a Factor of 1 leaves it unchanged.
            spawned.transform.localScale *= Factor;
        }

        private static bool OnSand(PropSpawner.SpawnData spawnData)
        {
            MeshCollider bed = spawnData != null ? spawnData.hit.collider as MeshCollider : null;
            return bed != null && bed.sharedMesh != null && FinalAscentGrow.FlatBedMeshes.Contains(bed.sharedMesh);
        }
    }
}
