using System;
using UnityEngine;


namespace TrueFinalAscent;

[Serializable]
internal sealed class FinalAscentRestStandIn : PropSpawnerConstraint
{
    // A pool "holds" stuff by having it as a child. The stand-in only spawns while the pool holds nothing.
    public PropSpawner Pool;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        return Pool == null || Pool.transform.childCount == 0;
    }
}
