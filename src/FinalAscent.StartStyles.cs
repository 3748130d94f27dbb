/*
 * Picks the start style for a place. A modded biome's own style wins when its node qualifies;
 * otherwise the style comes from a table of built-in styles keyed by kind. A kind missing from
 * that table gets a plain style, made once and cached. The mod style is cached for the last place
 * and slot seen, so repeated lookups for the same node reuse it.
 */
using System.Collections.Generic;
using UnityEngine;
namespace TrueFinalAscent
{
    internal static class FinalAscentStartStyles
    {
        /// <summary>
        /// Shared default relief, which the base style's Relief returns.
        /// </summary>
        internal static readonly StartRelief PlainRelief = new StartRelief()
        {
            Hill = 4.5f, Rough = 1.6f, Mounds = 28, MoundMax = 34f, RiseMin = 0.14f, RiseMax = 0.32f, RockMul = 1f
        };

        internal static readonly HashSet<ChainKind> LandmarksOn = new HashSet<ChainKind>
        { ChainKind.Roots, ChainKind.Alpine, ChainKind.Mesa, ChainKind.Caldera, ChainKind.Kiln, ChainKind.Nadir, ChainKind.Gloom, ChainKind.Citadel };

        private static readonly Dictionary<ChainKind, FinalAscentStartStyle> ByKind = Known();
        private static readonly Dictionary<ChainKind, FinalAscentStartStyle> Plains =
            new Dictionary<ChainKind, FinalAscentStartStyle>();

        // The place a coordinate belongs to: its node's modded biome when there is one,
        // else its stock map's style.
        internal static FinalAscentStartStyle Of(ChainInstance place)
        {
            // A null place skips the mod check and resolves as Shore. A place whose mod style is
            // unavailable falls back to its own kind.
            FinalAscentStartStyle modded = null;
            if (place != null) { ModStyle(place, ref modded); }
            return modded ?? Of(place != null ? place.Kind : ChainKind.Shore);
        }

        // ---- modded biomes -------------------------------------------------
        // The resolved start style of ONE node's modded biome, cached PER NODE and logged
        // ONCE per change.

        private static ChainInstance _modPlace;
        private static TrueFinalAscent.Api.TfaBiomeSlot _modSlot;
        private static FinalAscentStartModStyle _modStyle;

        private static void ModStyle(ChainInstance place, ref FinalAscentStartStyle style)
        {
            // Leaves style untouched unless all of these hold: a mod id, a biome, terrain,
            // ChainBuild set, this place being the first chain instance, and at least one of the
            // biome's Start or DressStart hooks set.
            TrueFinalAscent.Api.TfaBiomeSlot slot = place.Mod;
            TrueFinalAscent.Api.TfaBiome biome = slot != null ? slot.Biome : null;
            // The claimed Start hooks of the mod's OWN biome only - never a stock biome's.
            if (place.ModId == null || biome == null || place.Terrain == null
                || !FinalAscentBuilder.ChainBuild || FinalAscentChain.Instances.Count == 0
                || !ReferenceEquals(FinalAscentChain.Instances[0], place)
                || (biome.Start == null && biome.DressStart == null)) { return; }
            // Rebuilds and logs only when the place or its slot is a different object. A null
            // result from From is cached as well, and the caller then falls back to the stock
            // style.
            if (!ReferenceEquals(place, _modPlace) || !ReferenceEquals(slot, _modSlot))
            {
                _modPlace = place;
                _modSlot = slot;
                _modStyle = FinalAscentStartModStyle.From(place, biome);
                if (_modStyle != null)
                {
                    Plugin.Log.LogInfo("[FinalAscent] Start style of mod '" + biome.Id + "': " + _modStyle.Summary() + ".");
                }
            }
            style = _modStyle;
        }

        private static Dictionary<ChainKind, FinalAscentStartStyle> Known()
        {
            Dictionary<ChainKind, FinalAscentStartStyle> all = new Dictionary<ChainKind, FinalAscentStartStyle>();
            // FinalAscentStartCaldera serves both Caldera and Kiln, and FinalAscentStartGloom
            // serves both Gloom and Citadel, each keyed by the kind it was built with. A repeated
            // kind would overwrite the earlier entry.
            foreach (FinalAscentStartStyle style in new FinalAscentStartStyle[]
            {
                new FinalAscentStartTropics(), new FinalAscentStartRoots(),
                new FinalAscentStartAlpine(), new FinalAscentStartMesa(),
                new FinalAscentStartCaldera(ChainKind.Caldera), new FinalAscentStartGloom(ChainKind.Gloom),
                new FinalAscentStartNadir(), new FinalAscentStartCaldera(ChainKind.Kiln),
                new FinalAscentStartGloom(ChainKind.Citadel)
            })
            { all[style.Kind] = style; }
            return all;
        }
        internal static FinalAscentStartStyle Of(ChainKind kind)
        {
            FinalAscentStartStyle known;
            if (ByKind.TryGetValue(kind, out known)) { return known; }
            FinalAscentStartStyle plain;
            // Made on first request and then kept, so an unlisted kind keeps resolving to the same
            // plain instance.
            if (!Plains.TryGetValue(kind, out plain))
            {
                plain = new FinalAscentStartPlain(kind);
                Plains[kind] = plain;
            }
            return plain;
        }
    }
}
