using System;
using Photon.Pun;
using UnityEngine;


namespace TrueFinalAscent;

[Serializable]
internal sealed class FinalAscentRestBand : PropSpawnerConstraint
{
    // Passes a spawn point only when its height above the spawner lies between Low and High.
    public float Low;
    public float High;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        // A spawn with no spawner transform has no reference height, so the band lets it through.
        if (spawnData == null || spawnData.spawnerTransform == null)
        {
            return true;
        }

        // Height is measured relative to the spawner, not in world space; with Low 0 and High 20 a
        // point 25 above the spawner is refused.
        var height = spawnData.pos.y - spawnData.spawnerTransform.position.y;
        return height >= Low && height <= High;
    }
}
