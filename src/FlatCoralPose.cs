using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// One coral piece as laid on the flat shore floor: the planned piece, where and how it stands, and the
    /// two skins (body and tips) it was painted with, kept so the piece can be drawn again.
    /// </summary>
    internal sealed class FlatCoralPose
    {
        internal FinalAscentShoreFlat.CoralPiece Piece;
        internal Vector3 At;
        internal Quaternion Turn = Quaternion.identity;
        internal Material Body;
        internal Material Tips;
    }
}
