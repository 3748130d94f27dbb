using System;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UO = UnityEngine.Object;

namespace TrueFinalAscent
{
    /// <summary>One block of the shared run: a biome variant or a mod biome
    /// (Mod names it), at its source dimensions.</summary>
    internal struct ChainBlock
    {
        internal ChainKind Kind;
        internal int Variant;
        internal string Mod;      // a mod biome's own id
        // source dimensions in percent, 0 = the shipped build (100)
        internal short Scale;
        /// <summary>The block's effective source dimensions.</summary>
        internal int Percent => Scale == 0 ? 100 : Scale;

        internal ChainBlock(ChainKind kind, int variant) { Kind = kind; Variant = variant; Mod = null; Scale = 0; }
        internal ChainBlock(ChainKind kind, string mod) { Kind = kind; Variant = 0; Mod = mod; Scale = 0; }
        internal ChainBlock WithVariant(int variant) { ChainBlock c = this; c.Variant = variant; return c; }
        /// <summary>Stores a full-size block's percent as 0.</summary>
        internal ChainBlock WithScale(int percent) { ChainBlock c = this; c.Scale = (short)(percent == 100 ? 0 : percent); return c; }
    }
}
