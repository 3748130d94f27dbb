/* TrueFinalAscent - the Nadir's own lip bank.
 *
 * Under the front of each Nadir island a bank is laid with the material of the island's
 * 'Ground' renderer: one Weave over the island front - a cover past the crest and a
 * backfill that meets the column's own level - with the shared modulations and end hems.
 * No bank is laid behind a single Gloom or Caldera, nor behind the Citadel's roof. */
using System.Collections.Generic;
using TrueFinalAscent.Api;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Lays one bank under the front of each owning Nadir island. Build walks the chain and picks
    /// the islands, Shape turns a per-island seed into a ribbon of Columns, and
    /// FinalAscentExitLip.Lay builds it under the island's add-on parent with the island's 'Ground'
    /// material.
    /// </summary>
    internal static class FinalAscentNadirBank
    {
        private const string Tag = "[FinalAscent]";
        internal const string Name = "FA_NadirBank";

        /// <summary>
        /// Columns sit every Step metres from X0 to X1 along the island front.
        /// </summary>
        private const float X0 = -16f;
        private const float X1 = 36f;
        private const float Step = 2f;
        private const float Cover = 0.2f;
        private const float CoverVar = 0.45f;
        /// <summary>
        /// The backfill's foot sits this far below NadirSea.
        /// </summary>
        private const float Under = 3f;
        private const float Steep = 0.8f;
        private const float SteepVar = 0.5f;
        private const float SteepJig = 0.3f;
        private const float Onto = 2f;
        private const float OntoVar = 6f;
        /// <summary>
        /// Within CampHalf metres of the Nadir entry, reach onto the island is capped at OntoNear;
        /// past that the cap grows by OntoGrow per metre.
        /// </summary>
        private const float OntoNear = 3.5f;
        private const float OntoGrow = 0.6f;      // ... per metre past CampHalf from the entry
        private const float CampHalf = 10f;
        private const float Sink = 0.6f;
        private const float PlateAmp = 0.5f;
        private const float GrainAmp = 0.25f;
        private const float FrontHem = 3f;
        private const float BackHem = 1.5f;
        private const float SideHem = 3f;
        /// <summary>
        /// Holds one row count per band, and each Column has two bands.
        /// </summary>
        private static readonly int[] Rows = { 6, 3 };

        internal static void Build()
        {
            List<ChainInstance> chain = FinalAscentChain.Instances;
            List<string> built = new List<string>();
            // Starts at 1 because each island is judged by the island in front of it, at b - 1.
            for (int b = 1; b < chain.Count; b++)
            {
                ChainInstance isle = chain[b];
                // An instance whose Owner is another index is skipped, so only the owning instance
                // of a Nadir lays a bank.
                if (isle.Kind != ChainKind.Nadir || isle.Owner != isle.Index
                    || isle.Root == null || isle.Terrain == null) continue;
                ChainInstance lead = chain[b - 1];
                if (lead.Kind == ChainKind.Gloom || lead.Kind == ChainKind.Caldera)
                {
                    /* a single Gloom or Caldera in front keeps the lip to itself */
                    if (FinalAscentChain.SoloAt(b - 1))
                    {
                        built.Add($"{isle.Root.name} none (lip of the single {lead.Kind})");
                        continue;
                    }
                }
                /* The Citadel's roof occupies the slots in front of a Nadir front; no lip there. */
                if (lead.Kind == ChainKind.Citadel)
                {
                    built.Add($"{isle.Root.name} none (Citadel roof in front)");
                    continue;
                }
                Transform ground = isle.Terrain.transform.Find("Ground");
                // The true argument also searches inactive children, so a hidden Ground mesh still
                // supplies its material.
                MeshRenderer ground_mesh = ground != null ? ground.GetComponentInChildren<MeshRenderer>(true) : null;
                if (ground_mesh == null || ground_mesh.sharedMaterial == null)
                {
                    Plugin.Log.LogWarning($"{Tag} Builder: no 'Ground' renderer in '{isle.Root.name}' - no bank at its front (PEAK update?).");
                    continue;
                }

                // The seed comes from a stable hash of the root name, so an island with the same
                // name gets the same bank on every build.
                FinalAscentExitLip.Ribbon r = Shape((uint)FinalAscentGeneration.StableHash("nadirbank|" + isle.Root.name));
                FinalAscentExitLip.Hems h = new FinalAscentExitLip.Hems { First = FrontHem, Last = BackHem, Sides = SideHem };
                // Lays the whole ribbon, from column 0 to the last, at the island's snapped
                // offset.
                FinalAscentExitLip.Lay(r, FinalAscentChain.AddOnParent(isle), Name,
                    FinalAscentExitLip.Snap(isle.Offset), ground_mesh.sharedMaterial,
                    0, r.Count - 1, h, out int quads, out int cap);
                // The print is logged as eight hex digits, so two runs' ribbon shapes can be
                // compared from the log.
                built.Add($"{isle.Root.name} {quads} quads, {cap} triangles, print {FinalAscentExitLip.Print(r):X8}");
            }

            if (built.Count > 0)
                Plugin.Log.LogInfo($"{Tag} Builder: banks under the Nadir island fronts: {string.Join("; ", built)}.");
        }

        internal static FinalAscentExitLip.Ribbon Shape(uint seed)
        {
            // (36 - -16) / 2 = 26 steps, plus one so both ends get a column, which gives 27
            // columns.
            int n = Mathf.RoundToInt((X1 - X0) / Step) + 1;
            float[] x = new float[n];
            for (int i = 0; i < n; i++) x[i] = X0 + i * Step;
            return FinalAscentExitLip.Weave(x, Rows, (X) => new Column(X, seed));
        }

        private sealed class Column : FinalAscentExitLip.Column
        {
            private readonly uint _seed;
            private readonly float _edge;
            private readonly float _rise;
            private readonly float _crest;
            private readonly float _foot;
            private readonly float _onto;

            /// <summary>
            /// Two bands mean three bounds. Bound[0] to Bound[1] is the backfill, ending at the
            /// front level, and Bound[1] to Bound[2] is the cover, reaching _onto past that level.
            /// </summary>
            internal Column(float x, uint seed) : base(x, 2)
            {
                this._seed = seed;
                FinalAscentSolo.IslandFront(x, out float level, out this._edge, out this._rise);
                this._crest = this._edge + Cover + CoverVar * FinalAscentSummitScree.Noise(x / 7f, 0.5f, seed + 1u);
                this._foot = FinalAscentSolo.NadirSea - Under;
                /* the level reached onto the island, capped nearer the Nadir entry */
                float hub = Mathf.Abs(x - FinalAscentChain.NadirEntry.x);
                // For example, a column 25 metres from the entry gets a reach of 3.5 + 0.6 × (25 -
                // 10) = 12.5, while any column within 10 metres stays at 3.5.
                float reach = OntoNear + OntoGrow * Mathf.Max(0f, hub - CampHalf);
                this._onto = Mathf.Min(Onto + OntoVar * FinalAscentSummitScree.Noise(x / 9f, 2.5f, seed + 2u), reach);
                float slab = Steep + SteepVar * FinalAscentSummitScree.Noise(x / 23f, 4.5f, seed + 3u)
                    + SteepJig * FinalAscentExitLip.Signed(x / 6.5f, 6.5f, seed + 4u);
                // The backfill's length grows with its height and shrinks with steepness. A crest
                // 5 above the foot with a slab of 0.8 gives 1.5 × 5 / 0.8 = 9.375. The height is
                // floored at 0.5, so a low column still gets some length.
                float back = BackHem * Mathf.Max(0.5f, this._crest - this._foot) / slab;
                this.Bound[0] = level - back;
                this.Bound[1] = level;
                this.Bound[2] = level + this._onto;
                Order();
            }

            internal override float Y(int k, float t)
            {
                // The backfill rises from the foot to the crest, following Rise over t.
                if (k == 0) return this._foot + (this._crest - this._foot) * FinalAscentExitLip.Rise(t);
                float s = FinalAscentExitLip.Smooth(t);
                // Where s is 0 the cover sits at the crest. As s grows it eases to the island
                // edge, climbs by _rise per unit of _onto over t, and sinks Sink below it.
                return this._edge + this._rise * this._onto * t + (this._crest - this._edge) * (1f - s) - Sink * s;
            }

            internal override float Push(int k, float t, float z, float y)
            {
                // Only the backfill is roughened; the cover keeps its smooth profile.
                if (k != 0) return 0f;
                // The roughening fades out after t reaches 0.65, over a span of SteepJig in t, so
                // it eases off toward the crest.
                float fade = 1f - FinalAscentExitLip.Smooth((t - 0.65f) / SteepJig);
                float plate = FinalAscentExitLip.Plate(this.X, z, this._seed + 5u, 6f, 4f, PlateAmp, 0.1f, 0.35f);
                float grain = GrainAmp * FinalAscentExitLip.Signed(this.X / 2.3f, z / 2.3f, this._seed + 9u);
                return fade * (plate + grain);
            }
        }
    }
}
