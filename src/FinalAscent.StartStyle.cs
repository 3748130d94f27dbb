/*
 * Defines the base of a biome's start-arena style. Every hook defaults to nothing: null lists, the
 * shared plain relief, neutral rock settings, flat terrain and empty Features and Dress steps, so
 * a subclass overrides only what its biome adds. FinalAscentStartPlain only stores the kind it was
 * made for.
 */
using System;
using UnityEngine;
namespace TrueFinalAscent
{
    // The start arena's style: what a biome lays out around the start camp.
    internal abstract class FinalAscentStartStyle
    {
        internal const float FlatLift = 0.05f;
        internal abstract ChainKind Kind { get; }
        internal virtual StartRelief Relief { get { return FinalAscentStartStyles.PlainRelief; } }
        internal virtual string[] Ridges { get { return null; } }
        internal virtual string[] Plants { get { return null; } }
        internal virtual string[] OutsideBeds { get { return null; } }
        internal virtual StartSides Sides { get { return StartSides.Grown; } }
        internal virtual StartLayer[] Layers { get { return null; } }
        internal virtual StartLandmark Landmark { get { return null; } }
        internal virtual StartLandmark SideGrove { get { return null; } }
        internal virtual StartGlow[] Glows { get { return null; } }
        internal virtual StartPond Ponds { get { return null; } }
        internal virtual StartSupply[] Supplies { get { return null; } }
        internal virtual StartClimb Climb { get { return null; } }
        internal virtual string[] LipRocks { get { return null; } }
        internal virtual string[] GateRocks { get { return null; } }
        internal virtual string[] BackRocks { get { return null; } }
        internal virtual string[] ScreeRocks { get { return null; } }
        internal virtual string[] StepStones { get { return null; } }
        internal virtual string[] FlatCover { get { return null; } }
        /// <summary>
        /// True only when FlatCover is non-null and lists this exact name. A null name or a missing
        /// list gives false.
        /// </summary>
        internal bool LiesFlat(string name)
        {
            string[] cover = FlatCover;
            return cover != null && name != null && Array.IndexOf(cover, name) >= 0;
        }
        internal virtual StartVineSpan Vines { get { return null; } }
        internal virtual float RockYield { get { return 1f; } }  // scales the rock piles only
        internal virtual int RockMost { get { return 0; } }
        internal virtual string RockMaterial { get { return null; } }  // rock piles only
        internal virtual float RockMax { get { return 8f; } }
        internal virtual float RockTiltMax { get { return 8f; } }
        internal virtual bool FrontFill { get { return true; } }
        internal virtual float FillRocks { get { return 1f; } }
        /// <summary>
        /// Kinds whose byte values differ get bases 256 apart. The cast keeps only the low byte of
        /// the kind.
        /// </summary>
        internal virtual uint SaltBase { get { return 28672u + (byte)Kind * 256u; } }
        internal virtual bool SoftJoin { get { return false; } }

        /// <summary>
        /// By default, the terrain is flat at height 0 everywhere.
        /// </summary>
        internal virtual float Terrain(FinalAscentStartPlot p, float x, float z) { return 0f; }
        internal virtual void Features(FinalAscentStartPlot p) { }

        internal virtual void Dress(FinalAscentStartPlot p) { }
    }

    // A style that adds nothing.
    internal sealed class FinalAscentStartPlain : FinalAscentStartStyle
    {
        private readonly ChainKind _kind;
        /// <summary>
        /// The plain style reports whatever kind it was built for, so one class stands in for any
        /// kind that lacks its own style.
        /// </summary>
        internal FinalAscentStartPlain(ChainKind kind) { _kind = kind; }
        internal override ChainKind Kind { get { return _kind; } }
    }
}
