using System;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Builds a terrain bank under the front of each Nadir island placed in the chain, made from the
/// island's own 'Ground' material. Skipped where a single Gloom or Caldera's lip or a Citadel roof
/// already stands in front of it.
/// </summary>
internal static class FinalAscentNadirBank
{
    private const string Tag = "[FinalAscent]";
    internal const string Name = "FA_NadirBank";
    #region the shape of its run

    private const float X0 = -16f;
    private const float X1 = 36f;
    private const float Step = 2f;

    private const float Cover = 0.2f;
    private const float CoverVar = 0.45f;

    private const float Under = 3f;            // between the bank's foot and the island's sea level

    private const float Steep = 0.8f;
    private const float SteepVar = 0.5f;
    private const float SteepJig = 0.3f;

    private const float Onto = 2f;
    private const float OntoVar = 6f;
    private const float OntoNear = 3.5f;
    private const float OntoGrow = 0.6f;
    private const float CampHalf = 10f;
    private const float Sink = 0.6f;

    private const float PlateAmp = 0.5f;
    private const float GrainAmp = 0.25f;

    private const float FrontHem = 3f;
    private const float BackHem = 1.5f;
    private const float SideHem = 3f;

    #endregion

    /// <summary>
    /// Lays a bank at the front of every Nadir placing that owns its ground; a descent's bank is turned
    /// to its placing.
    /// </summary>
    internal static void Build()
    {
        System.Collections.Generic.List<ChainInstance> instances = FinalAscentChain.Instances;
        var told = new System.Collections.Generic.List<string>();
        for (int i = 0; i < instances.Count; i++)
        {
            ChainInstance place = instances[i];
            // The first placing is skipped unless it is a descent, because the front checks below
            // read the placing before it. Placings that don't own their ground, or lack a root or
            // terrain, get no bank.
            if (place.Kind != ChainKind.Nadir || i == 0 && !place.Down || place.Owner != place.Index || place.Root == null || place.Terrain == null)
                continue;
            // A descent gets its bank without the front checks and is turned to its placing after
            // laying.
            if (place.Down)
            {
                LayBank(place, told);
                continue;
            }
            ChainInstance entry = instances[i - 1];
            // A single Gloom or Caldera in front already has a lip there, so a bank would double
            // it.
            if ((entry.Kind == ChainKind.Gloom || entry.Kind == ChainKind.Caldera)
                && FinalAscentChain.SoloAt(i - 1))
            {
                told.Add(place.Root.name + " none (lip of the single " + entry.Kind + ")");
                continue;
            }
            // Only a Citadel that is not a descent puts a roof in front.
            if (entry.Kind == ChainKind.Citadel && !entry.Down)
            {
                told.Add(place.Root.name + " none (Citadel roof in front)");
                continue;
            }
            LayBank(place, told);
        }
        if (told.Count > 0)
            Plugin.Log.LogInfo(Tag + " Builder: banks under the Nadir island fronts: " + string.Join("; ", told.ToArray()) + ".");
    }

    /// <summary>One placing's bank on its Nadir, laid with the material of its 'Ground' renderer.</summary>
    private static void LayBank(ChainInstance place, System.Collections.Generic.List<string> told)
    {
        Transform ground = place.Terrain.transform.Find("Ground");
        MeshRenderer mesh = ground == null ? null : ground.GetComponentInChildren<MeshRenderer>(true);
        if (mesh == null || mesh.sharedMaterial == null)
        {
            Plugin.Log.LogWarning(Tag + " Builder: no 'Ground' renderer in '" + place.Root.name + "' - no bank at its front (PEAK update?).");
            return;
        }
        // The seed comes from the island's name, so the same name gives the same shape.
        FinalAscentExitLip.Ribbon ribbon = Shape((uint)FinalAscentGeneration.StableHash("nadirbank|" + place.Root.name));
        int quads, triangles;
        // The bank's points are in level-4 coordinates, and its island already stands moved (a descent also
        // turned): it is set in the world at its snapped offset, a descent at level-4 zero and then reposed.
        GameObject frame = FinalAscentExitLip.Lay(ribbon, FinalAscentChain.AddOnParent(place), Name, place.Down ? Vector3.zero : FinalAscentExitLip.Snap(place.Offset),
            mesh.sharedMaterial, 0, ribbon.Count - 1, new FinalAscentExitLip.Hems { First = FrontHem, Last = BackHem, Sides = SideHem }, out quads, out triangles);
        if (frame != null)
        {
            frame.transform.SetPositionAndRotation(place.Down ? Vector3.zero : FinalAscentExitLip.Snap(place.Offset), Quaternion.identity);
            FinalAscentChain.Repose(frame.transform, place);
        }
        told.Add(place.Root.name + (place.Down ? " (descent, turned)" : "") + ' ' + quads + " quads, " + triangles + " triangles, "
            + "print " + FinalAscentExitLip.Print(ribbon).ToString("X8"));
    }

    /// <summary>
    /// The bank's shape: columns every Step from X0 to X1, woven over the depth rows.
    /// </summary>
    internal static FinalAscentExitLip.Ribbon Shape(uint seed)
    {
        // (36 - (-16)) / 2 + 1 = 27 columns, at x = -16, -14, ..., 36.
        int steps = Mathf.RoundToInt((X1 - X0) / Step) + 1;
        float[] xs = new float[steps];
        for (int i = 0; i < steps; i++) xs[i] = X0 + i * Step;
        // Depth 2 matches the two entries of Rows and the two bands (k = 0 and 1) that Y handles.
        return FinalAscentExitLip.Weave(xs, Rows, x => new Column(x, seed, 2));
    }

    /// <summary>The depth rows.</summary>
    private static readonly int[] Rows = { 6, 3 };

    private sealed class Column : FinalAscentExitLip.Column
    {
        private readonly uint _seed;

        private readonly float _edge;
        private readonly float _rise;
        private readonly float _crest;
        private readonly float _foot;
        private readonly float _onto;

        internal Column(float x, uint seed, int depth) : base(x, depth)
        {
            _seed = seed;

            float telos;
            FinalAscentSolo.IslandFront(x, out telos, out _edge, out _rise);
            // The crest always stands at least Cover above the island's edge.
            _crest = _edge + Cover + CoverVar * FinalAscentSummitScree.Noise(x / 7f, 0.5f, seed + 1u);
            // The foot is Under (3) below the Nadir sea level.
            _foot = FinalAscentSolo.NadirSea - Under;
            // Close to the entry the bank stays short, growing farther off beyond the camp's half width:
            float ontoCap = OntoNear + OntoGrow * Mathf.Max(0f, Mathf.Abs(x - FinalAscentChain.NadirEntry.x) - CampHalf);
            _onto = Mathf.Min(Onto + OntoVar * FinalAscentSummitScree.Noise(x / 9f, 2.5f, seed + 2u), ontoCap);
            float leg = Steep + SteepVar * FinalAscentSummitScree.Noise(x / 23f, 4.5f, seed + 3u)
                + SteepJig * FinalAscentExitLip.Signed(x / 6.5f, 6.5f, seed + 4u);
            // Hem width grows with the bank's height over its steepness, e.g. 1.5 * 4 / 0.8 = 7.5.
            // The 0.5 floor keeps it from collapsing when the crest nears the foot.
            float rbk = BackHem * Mathf.Max(0.5f, _crest - _foot) / leg;
            Bound[0] = telos - rbk;                 // front
            Bound[1] = telos;
            Bound[2] = telos + _onto;               // back
            Order();
        }

        /// <summary>
        /// The height at depth row k, t across the band it bounds: the front row rises from the foot to
        /// the crest, the back row eases from the crest down past the edge.
        /// </summary>
        internal override float Y(int k, float t)
        {
            if (k == 0)
            {
                return _foot + (_crest - _foot) * FinalAscentExitLip.Rise(t);
            }
            float s = FinalAscentExitLip.Smooth(t);
            // With s at 0 this gives the crest. With s at 1 it gives the edge raised by rise over
            // the onto span, less Sink.
            return _edge + _rise * _onto * t + (_crest - _edge) * (1f - s) - Sink * s;
        }

        /// <summary>The front row's plates and grain, fading out toward the top of the band.</summary>
        internal override float Push(int k, float t, float z, float y)
        {
            // Only the front row carries plates and grain; the back row stays smooth.
            if (k != 0) return 0f;
            // SteepJig doubles as the fade width here, so the fade runs from t = 0.65 to 0.95.
            float fade = 1f - FinalAscentExitLip.Smooth((t - 0.65f) / SteepJig);
            float plate = FinalAscentExitLip.Plate(X, z, _seed + 5u, 6f, 4f, 0.5f, 0.1f, 0.35f);
            float grain = GrainAmp * FinalAscentExitLip.Signed(X / 2.3f, z / 2.3f, _seed + 9u);
            return fade * (plate + grain);
        }
    }
}
