using System;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Keeps a tile's urchins apart: a spawn point is refused when it lies closer than
    /// <see cref="Share"/> times <see cref="Gap"/> to an urchin the owning tile already spawned (the
    /// owner's children). Share 0 lets everything through.
    /// </summary>
    [Serializable]
    internal sealed class FinalAscentFlatUrchinGap : PropSpawnerConstraint
    {
        /// <summary>The least distance between two urchins of one tile at a share of 1, in metres.</summary>
        internal const float Gap = 1.5f;

        /// <summary>The tile whose spawned children are the urchins to keep clear of.</summary>
        [NonSerialized]
        public Transform Owner;

        /// <summary>The share of <see cref="Gap"/> kept clear; half the gap unless set.</summary>
        public float Share = 0.5f;

        public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
        {
            if (spawnData == null || Owner == null || Share <= 0f) return true;
            float least = Gap * Share;
            float least2 = least * least;
            Vector3 at = spawnData.pos;
            for (int i = 0; i < Owner.childCount; i++)
            {
                Vector3 d = Owner.GetChild(i).position - at;
                if (d.x * d.x + d.z * d.z < least2) return false;
            }
            return true;
        }
    }
}
