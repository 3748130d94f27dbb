using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentShoreMid
    {
        /// <summary>
        /// The probe grid between the previous block's crest and this Shore's entry: Step-spaced
        /// columns GridHalf either side of the crest, rows from GridBeyond past the lower of the
        /// two in z to GridBack past the higher, each measured straight down for the beach, the
        /// previous ground and the collider it hit. The per-column edge arrays are made empty for
        /// Edges to fill. The lane's start (Camp) is the entry (guess).
        /// </summary>
        static FinalAscentShoreMid.Plan Measure(ChainInstance inst, FinalAscentShoreMid.Probe probe, Vector3 crest, Vector3 entry)
        {
            float z0 = Mathf.Min(crest.z, entry.z) - GridBeyond;
            float z1 = Mathf.Max(crest.z, entry.z) + GridBack;
            int nx = Mathf.RoundToInt(2f * GridHalf / Step) + 1;
            int nz = Mathf.CeilToInt((z1 - z0) / Step) + 1;
            var p = new FinalAscentShoreMid.Plan
            {
                Seed = FinalAscentSummitScree.Mix((uint)FinalAscent.Seed, (uint)inst.Index, (uint)FinalAscentGeneration.StableHash("shore mid")),
                Camp = entry,
                Crest = crest,
                X0 = crest.x - GridHalf,
                Z0 = z0,
                Nx = nx,
                Nz = nz,
                Beach = new float[nx, nz],
                Prev = new float[nx, nz],
                Hit = new Collider[nx, nz],
                On = new bool[nx], Row = new int[nx], EdgeZ = new float[nx], EdgeY = new float[nx], Foot = new float[nx],
                Hangs = new bool[nx], Weight = new float[nx], Top = new float[nx], Drop = new float[nx], Length = new float[nx],
                Ease = new float[nx], Lift = new float[nx], Reach = new float[nx], Toe = new float[nx], ToeY = new float[nx],
                Drift = new float[nx], Run = new float[nx],
            };
            for (int i = 0; i < nx; i++)
            {
                for (int j = 0; j < nz; j++)
                {
                    Down(probe, p.X(i), p.Z(j), out float beach, out float prev, out Collider hit);
                    p.Beach[i, j] = beach;
                    p.Prev[i, j] = prev;
                    p.Hit[i, j] = hit;
                }
            }
            return p;
        }
    }
}
