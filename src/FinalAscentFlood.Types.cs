// The flood's own small types (tide boxes, sea creatures' state, tools), written from their callers in
// FinalAscentFlood*.cs. The flood itself keeps its shared state in FinalAscentFlood.Shared.cs.
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    // The shark's behaviour: None when there is no shark.
    internal enum SharkMode
    {
        None,
        Hunt,
        Out,
        Lurk,
        In,
        Away
    }

    // The sea tools a host can ask for (FinalAscentFlood.Asked).
    internal enum FloodTool
    {
        Shark,
        Dolphin,
        JellySting,
        BlueSting,
        Clam,
        Eel,
        Puff,
        BlueLure,
        JellyLure
    }

    // The water box of one flooded chain place: its x and z spans (min, max) and the floor the tide
    // level is counted from.
    internal sealed class TideBox
    {
        public int Place;
        public Vector2 X;
        public Vector2 Z;
        public float Floor;

        // Whether a point lies inside the box's x/z span, widened by pad on every side.
        public bool Holds(Vector3 at, float pad)
        {
            return at.x >= X.x - pad && at.x <= X.y + pad && at.z >= Z.x - pad && at.z <= Z.y + pad;
        }
    }

    // The status codes of a fish plan (FinalAscentShoreFlat's plans keep State as an int; 1 = valid,
    // as FinalAscentShoreFlat.18 reads "State == 1").
    internal static class FinalAscentART
    {
        internal static class FishState
        {
            public const int Unchecked = 0;
            public const int Valid = 1;
        }
    }

    // Marks that the local climber is wet, so a climb patch in CharacterInput.cs can react.
    internal static class FinalAscentFloodClimbMark
    {
        public static bool Wet;
    }
}
