using System;
using Photon.Pun;
using TrueFinalAscent.Api;
using UnityEngine;
using UO = UnityEngine.Object;

namespace TrueFinalAscent
{
    /// <summary>One placed block of the running chain.</summary>
    internal sealed class ChainInstance
    {
        internal int Index;
        internal ChainKind Kind;
        internal Biome.BiomeType RootType;   // the live terrain's root type
        /// <summary>
        /// This lets repeated built blocks of the same kind be given distinct names.
        /// </summary>
        internal int Copy;                   // 1..N for repeated built blocks — disambiguates names
        internal int Owner;
        internal bool Solo;
        internal GameObject HeadCamp;
        internal int Pick;
        internal Vector3 Offset, Exit, Grow;
        /// <summary>
        /// Unlike ChainBlock.Scale, this field holds 100 directly, with no 0 encoding.
        /// </summary>
        internal int Percent = 100;          // source dimensions as % of the shipped build
        internal string Variant;
        internal string Chosen, ModId;       // a mod block's biome id
        internal TfaBiomeSlot Mod;           // a mod biome's load
        internal GameObject Root, Terrain, Vanilla, Campfire;
        internal DayNightProfile Profile;
    }
}
