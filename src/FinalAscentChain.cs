using UnityEngine;
using TrueFinalAscent.Api;

namespace TrueFinalAscent
{
    /// <summary>
    /// One block of the chain: a vanilla biome variant or a mod's biome, its length as a
    /// percent, and whether it runs up, down or flat.
    /// </summary>
    internal struct ChainBlock
    {
        internal ChainKind Kind;
        internal int Variant;
        internal string Mod;
        internal short Scale;
        internal bool Down;
        internal bool Flat;

        internal int Percent
        {
            // A Scale of 0, as in a default block, means full length.
            get { return Scale == 0 ? 100 : Scale; }
        }

        internal ChainForm Form
        {
            // Down takes precedence when both Down and Flat are set.
            get { return Down ? ChainForm.Down : Flat ? ChainForm.Flat : ChainForm.Up; }
        }

        /// <summary>The same block, turned however the row is turned now.</summary>
        internal ChainBlock WithForm(ChainForm form)
        {
            ChainBlock turned = this;
            turned.Down = form == ChainForm.Down;
            turned.Flat = form == ChainForm.Flat;
            return turned;
        }

        internal ChainBlock(ChainKind kind, int variant)
        {
            Kind = kind;
            Variant = variant;
            Mod = null;
            Scale = 0;
            Down = false;
            Flat = false;
        }

        /// <summary>A vanilla block of this kind, variant 0.</summary>
        internal ChainBlock(ChainKind kind) : this(kind, 0)
        {
        }

        internal ChainBlock(ChainKind kind, string mod)
        {
            Kind = kind;
            Variant = 0;
            Mod = mod;
            Scale = 0;
            Down = false;
            Flat = false;
        }

        /// <summary>The same block with another vanilla variant.</summary>
        internal ChainBlock WithVariant(int variant)
        {
            ChainBlock changed = this;
            changed.Variant = variant;
            return changed;
        }

        /// <summary>The same block at another length; a full length is kept as zero.</summary>
        internal ChainBlock WithScale(int percent)
        {
            ChainBlock changed = this;
            // Storing 100 as 0 makes an explicit full length equal a default block.
            changed.Scale = (short)(percent == 100 ? 0 : percent);
            return changed;
        }
    }

    /// <summary>
    /// One block as built in the level: where it stands, which way it is turned, and
    /// what it was made of.
    /// </summary>
    internal sealed class ChainInstance
    {
        internal int Percent = 100;
        internal int Index;
        internal ChainKind Kind;
        internal Biome.BiomeType RootType;
        internal int Copy;
        internal int Owner;
        internal bool Solo;
        /// <summary>The block's standing campfire.</summary>
        internal GameObject HeadCamp;
        internal int Pick;
        internal Vector3 Offset;
        internal bool Down;
        internal bool Flat;
        internal Vector3 Pivot;
        internal Vector3 Exit;
        internal Vector3 Top;
        internal Vector3 Grow;
        internal string Variant;
        internal string Chosen;
        internal GameObject Root;
        internal GameObject Terrain;
        internal GameObject Campfire;
        internal string ModId;
        internal TfaBiomeSlot Mod;
        internal GameObject Vanilla;
        internal DayNightProfile Profile;

        internal Quaternion Rotation
        {
            get { return Down ? FinalAscentChain.HalfTurn : Quaternion.identity; }
        }

        /// <summary>Where a point written in this block's own frame stands in the world.</summary>
        internal Vector3 ToWorld(Vector3 level4)
        {
            return Down ? FinalAscentChain.TurnedWorld(level4, Offset, Pivot) : level4 + Offset;
        }

        /// <summary>The block's sideways position: its offset, mirrored about the pivot
        /// when the block is turned.</summary>
        internal float Lateral
        {
            // With an offset of 10 and a pivot of 3, a turned block sits at 16.
            get { return Down ? Offset.x + 2f * Pivot.x : Offset.x; }
        }
    }
}
