using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// The roof slab over the spiral core: its seed point, the box it is
    /// searched in, and the cell count it is expected to have.
    static partial class FinalAscentRoofSlab
    {
        const string Tag = "[FinalAscent]";
        static readonly Vector3 Seed = new Vector3(-8.25f, -70.4f, 379.87f);
        static readonly Bounds Box = new Bounds(
            new Vector3(-10f, -92.5f, 377.5f), new Vector3(74f, 60f, 9.2f));

        const int Expected = 184;

        /// <summary>
        /// Positions are keyed at hundredth-of-a-unit precision so small float drift maps to the
        /// same cell.
        /// </summary>
        static Vector3Int Key(Vector3 p) =>
            new Vector3Int(Mathf.RoundToInt(p.x * 100), Mathf.RoundToInt(p.y * 100),
                           Mathf.RoundToInt(p.z * 100));

        /// <summary>
        /// tile takes bits from 40 up and sub bits 32 to 39 (sub must fit in 8 bits); at fills the
        /// low 32 bits through a uint cast so a negative value does not sign-extend over them.
        /// </summary>
        static long Pack(int tile, int sub, int at) =>
            ((long)tile << 40) | ((long)sub << 32) | (uint)at;
    }
}
