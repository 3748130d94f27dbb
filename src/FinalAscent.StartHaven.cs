/*
 * Holds the plain records that a start style fills to describe what goes into the arena: relief
 * settings, placement layers, vine spans, a landmark, lights, ponds, supplies and climb rocks.
 * They carry data only, and StartLayer.Skew is their only code.
 */
using System;
using UnityEngine;
namespace TrueFinalAscent
{
    /// <summary>
    /// Relief settings. FinalAscentStartStyles.PlainRelief is the shared default instance that the
    /// base style returns.
    /// </summary>
    internal sealed class StartRelief
    {
        internal float Hill, Rough;
        internal int Mounds;
        internal float MoundMax;
        internal float RiseMin, RiseMax;
        internal float RockMul;        // scales the relief rock piles only
    }

    internal sealed class StartLayer
    {
        internal string[] Names;          // piece names; one drawn at random
        internal StartZone Zone;
        internal float PerHa;             // pieces per hectare
        internal float Spacing;
        internal int Rows;
        internal int Most;
        internal int GroupMin, GroupMax;
        internal float GroupReach;        // a group's members stand within this of its centre
        internal float GroupGap;          // ...and stand at least this far apart
        internal float ScaleMin, ScaleMax;
        internal int Pow;
        internal string[] Decor;
        internal bool VineHold;
        internal float Fade;
        internal float SinkMin, SinkMax;
        internal bool OnPivot;
        internal float Foot, Level;
        internal float TiltMax;
        internal float HeightMin, HeightMax;
        internal bool Upright;
        internal bool Shadow;
        internal bool Solid;
        internal float Canopy;
        internal float Crown;

        internal StartKeep Keep;
        internal string Material, Kind;
        internal uint Salt;

        // u raised to pow, with pow capped at 10.
        internal static float Skew(float u, int pow)
        {
            // Multiplies u into itself pow - 1 times, so u = 0.5 with pow 3 gives 0.125. A pow of
            // 1 or below returns u unchanged, and a pow above 10 acts as 10. For u in 0..1, a
            // higher pow pushes the result towards 0.
            int k = Mathf.Min(pow, 10);
            float s = u;
            for (int i = 1; i < k; i++) { s *= u; }
            return s;
        }
    }

    internal sealed class StartVineSpan
    {
        internal int Most;
        internal float SpanMin, SpanMax;
        internal float HangMin, HangMax;
        internal float FromMin, FromMax;
        internal int PerHold;
        internal float Clear;
        internal uint Salt;
    }

    internal sealed class StartLandmark
    {
        internal string[] Names;      // one drawn at random
        internal float ScaleMin, ScaleMax;
        internal int Pow;
        internal float DxMin, DxMax;
        internal float ZMin, ZMax;
        internal bool FromAnchor;
        internal bool Pair;
        internal float Footprint;
        internal float Pedestal;
        internal float CutRadius;
        internal float CutDepth;
        internal StartKeep Keep;
        internal string[] Strip;
        /// <summary>
        /// Parts reuses layer records, so a landmark can carry its own placement layers.
        /// </summary>
        internal StartLayer[] Parts;
        internal string Twin;
        /// <summary>
        /// Fallback is a whole landmark record of its own, so landmark descriptions can chain.
        /// </summary>
        internal StartLandmark Fallback;
        internal uint Salt;
    }

    internal sealed class StartGlow
    {
        internal Color Tint;
        internal float Intensity;
        internal float Range;
        internal string At;
        internal Vector3 Offset;
        internal string CopyFrom;
    }

    internal sealed class StartPond
    {
        internal int Min, Max;
        internal float RMin, RMax;
        internal float Depth;
        internal string Material;
        internal string ZoneFrom;
        internal bool Ice;
        internal StartLayer[] Rim;
        internal uint Salt;
        internal float Near;
        internal float HullGap;
    }

    internal sealed class StartSupply
    {
        internal string Template;
        internal string Item;
        internal int Count;
        internal float Chance;
        internal float DxMin, DxMax, DzMin, DzMax;
    }

    internal sealed class StartClimb
    {
        internal string[] Rocks;
        internal string Material;
        internal float TopMin, TopMax;
        internal bool Bounce;
    }
}
