/*
 * Builds a start-area style for a chain segment from a mod biome's start description, falling back
 * to the built-in style of the segment's kind for everything the description leaves out. From
 * constructs the object and runs Read, which clamps each number and resolves each layer's and the
 * landmark's template. A template can be an assigned object, a path under the segment terrain, or
 * a prop found in a vanilla biome's spawners, and LookOf measures each one. The results sit in
 * fields and overridden properties that the camp code reads through Features and Dress. Fold
 * hashes every resolved setting into a print and Summary renders a short description; both read
 * what Read left behind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TrueFinalAscent.Api;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// A start style whose values come from a mod biome; it overrides the base style's members and
    /// forwards rocks, sides and other fixed values to Frame where the description has no say.
    /// </summary>
    internal sealed class FinalAscentStartModStyle : FinalAscentStartStyle
    {
        /// <summary>
        /// Prefixes the error that From logs when a description cannot be read.
        /// </summary>
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Cap on layers read: ReadLayers warns when the list is longer and ignores entries from
        /// index 16 on.
        /// </summary>
        internal const int MostLayers = 16;
        /// <summary>
        /// Upper limit for a layer's density per hectare; a density of 1000 becomes 400, while a
        /// negative or NaN one takes the kind's default instead.
        /// </summary>
        private const float PerHaMost = 400f;
        /// <summary>
        /// Salt handed to the landmark built in Read; the grove and pond salts below go to their
        /// own features.
        /// </summary>
        internal const uint SaltMark = 32561u;
        internal const uint SaltGrove = 32560u;
        private const uint SaltPond = 32576u;
        /// <summary>
        /// Bounds for the landmark footprint: whatever ReadMark computes is clamped into 4..25, and
        /// MarkRim becomes the landmark's pedestal.
        /// </summary>
        private const float MarkRadiusMin = 4f;
        private const float MarkRadiusMax = 25f;
        private const float MarkRim = 6f;
        /// <summary>
        /// The chain segment this style dresses; its Kind picks Frame and its Terrain is the root
        /// for Find paths.
        /// </summary>
        internal readonly ChainInstance Place;
        internal readonly TfaBiome Mod;
        internal readonly string Id;
        /// <summary>
        /// Built-in style for the same kind: the fallback for relief values, rocks, sides and
        /// climb.
        /// </summary>
        internal readonly FinalAscentStartStyle Frame;
        private readonly GameObject _root;
        /// <summary>
        /// Private, so From is the only way to create one and Read has run before the style is
        /// handed out.
        /// </summary>
        private FinalAscentStartModStyle(ChainInstance place, TfaBiome biome)
        {
            Place = place;
            Mod = biome;
            Id = biome.Id;
            Frame = FinalAscentStartStyles.Of(place.Kind);
            _root = place.Terrain;
        }

        internal override ChainKind Kind { get { return Place.Kind; } }
        private StartRelief _relief;
        internal override StartRelief Relief { get { return _relief; } }
        /// <summary>
        /// With own layers no stage-one plant list is offered; otherwise the names are gathered
        /// once, lazily, by StageOnePlants.
        /// </summary>
        internal override string[] Plants { get { return OwnLayers ? null : StageOnePlants(); } }
        internal override StartSides Sides { get { return Frame.Sides; } }
        private StartLandmark _landmark;
        internal override StartLandmark Landmark { get { return _landmark; } }
        private StartLandmark _grove;
        internal override StartLandmark SideGrove { get { return _grove; } }
        private StartPond _ponds;
        internal override StartPond Ponds { get { return _ponds; } }
        private StartClimb _climb;
        internal override StartClimb Climb { get { return _climb; } }
        internal override string[] LipRocks { get { return Frame.LipRocks; } }
        internal override string[] GateRocks { get { return Frame.GateRocks; } }
        internal override string[] BackRocks { get { return Frame.BackRocks; } }
        internal override string[] ScreeRocks { get { return Frame.ScreeRocks; } }
        internal override string[] StepStones { get { return Frame.StepStones; } }
        internal override string RockMaterial { get { return Frame.RockMaterial; } }
        /// <summary>
        /// OwnRockMax stays -1 unless the description set RockMax, in which case Read clamps it
        /// into 1.5..16 and it wins over the frame.
        /// </summary>
        internal override float RockMax { get { return OwnRockMax > 0 ? OwnRockMax : Frame.RockMax; } }
        internal override float RockTiltMax { get { return Frame.RockTiltMax; } }
        /// <summary>
        /// Always false for mod styles, whatever the frame says.
        /// </summary>
        internal override bool FrontFill { get { return false; } }

        internal float OwnRockMax = -1f;
        // What FromVanilla has resolved, once per key
        private readonly Dictionary<string, GameObject> _vanilla = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Rotation and scale the spawner gives each resolved vanilla prop; filled only for keys
        /// that resolved to an object, so lookups must follow a non-null FromVanilla result.
        /// </summary>
        private readonly Dictionary<string, Quaternion> _vanillaTurn = new Dictionary<string, Quaternion>(StringComparer.Ordinal);
        private readonly Dictionary<string, Vector3> _vanillaSize = new Dictionary<string, Vector3>(StringComparer.Ordinal);

        /// <summary>
        /// Fixed base salt for mod styles, independent of Frame.
        /// </summary>
        internal override uint SaltBase { get { return 32512; } }

        /// <summary>
        /// Placement and dressing are both delegated to the camp code, which reads this style's
        /// fields such as ModLayers and Mark.
        /// </summary>
        internal override void Features(FinalAscentStartPlot p)
        {
            FinalAscentStartCamp.ModFeatures(p, this);
        }

        internal override void Dress(FinalAscentStartPlot p)
        {
            FinalAscentStartCamp.ModDress(p, this);
        }

        /// <summary>
        /// One resolved layer with every number already clamped by ReadLayers; Index is the spec's
        /// position in the original list, not in ModLayers.
        /// </summary>
        internal sealed class ModLayer
        {
            internal int Index;
            internal string Label;
            internal GameObject Source;
            internal Quaternion Turn;
            internal Vector3 Size;
            internal FinalAscentSummitScree.Look Look;
            internal TfaStartKind Kind;
            internal TfaStartZone Zones;
            internal float PerHa;
            internal float Cluster;
            internal float ScaleMin, ScaleMax;
            internal float Radius;     // the ground a copy covers across
            internal float Tilt;       // deg
            /// <summary>
            /// -1 when the spec left it negative or non-finite, otherwise 0..0.8; Radius likewise
            /// holds -1 or 0.2..30.
            /// </summary>
            internal float Sink;
            internal TfaShadow Shadows;
            /// <summary>
            /// Trimmed, distinct names from the spec's Keep list, or null when none remain.
            /// </summary>
            internal string[] Keep;
        }
        /// <summary>
        /// The resolved landmark: one template with its scale, a footprint radius clamped to 4..25
        /// and optional sound and glow; Grove asks for a side grove.
        /// </summary>
        internal sealed class ModMark
        {
            internal string Label;
            internal GameObject Source;
            internal Quaternion Turn;
            internal Vector3 Size;
            internal FinalAscentSummitScree.Look Look;
            internal float Scale;      // applied to the template
            internal float Radius;     // placement footprint
            internal float Sink;
            internal AudioClip Sound;
            internal Color Glow;
            internal bool Grove;
        }

        internal bool OwnLayers;                  // 'Layers' named: no automatic layer
        internal readonly List<ModLayer> ModLayers = new List<ModLayer>();
        /// <summary>
        /// Null when the description has no landmark or its template could not be resolved or
        /// measured.
        /// </summary>
        internal ModMark Mark;
        internal Material Ground, Water;
        internal AudioClip Ambience;
        internal float AmbienceVolume;
        /// <summary>
        /// Cache for StageOnePlants; _plantsRead separates a list not yet computed from a computed
        /// null.
        /// </summary>
        private string[] _plants;
        private bool _plantsRead;

        /// <summary>
        /// Returns null instead of throwing: any exception from the constructor or Read is logged
        /// with the biome's Id, and the caller keeps the frame's own style.
        /// </summary>
        internal static FinalAscentStartModStyle From(ChainInstance place, TfaBiome biome)
        {
            try
            {
                var style = new FinalAscentStartModStyle(place, biome);
                style.Read(biome.Start);
                return style;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(Tag + " Start style '" + biome.Id + "' unreadable (" + e.Message + ") - the frame's style stays.");
                return null;
            }
        }

        private void Read(TfaStartStyle start)
        {
            // Relief starts from the frame's values; each field is overridden only by a usable
            // value, e.g. Hill 12 is clamped to 8 and Hill -1 keeps the frame's hill.
            var frame = Frame.Relief;
            var rel = start != null ? start.Relief : null;
            // OwnLayers must be known before the relief is built, because RockMul depends on it.
            OwnLayers = start != null && start.Layers != null;
            _relief = new StartRelief
            {
                Hill = rel != null ? Number(rel.Hill, 0, 8, frame.Hill) : frame.Hill,
                Rough = rel != null ? Number(rel.Rough, 0, 3, frame.Rough) : frame.Rough,
                Mounds = rel != null && rel.Mounds >= 0 ? Mathf.Min(rel.Mounds, 40) : frame.Mounds,
                MoundMax = frame.MoundMax,
                RiseMin = frame.RiseMin,
                RiseMax = frame.RiseMax,
                // with own layers the base's rocks ARE those rocks: no extra ring
                RockMul = OwnLayers ? 0 : frame.RockMul,
            };
            // The frame's climb practice stays unless the style turns it off.
            _climb = start == null || start.ClimbPractice ? Frame.Climb : null;
            // A null description gives a pure frame copy: frame relief, frame climb and no layers,
            // landmark, ground or ponds.
            if (start == null) return;

            // Layers are read before the landmark because the grove check below needs to know
            // whether any Plant or Tall layer survived.
            if (OwnLayers) ReadLayers(start.Layers);
            Mark = ReadMark(start.Landmark);
            if (Mark != null)
            {
                _landmark = new StartLandmark { Footprint = Mark.Radius, Pedestal = MarkRim, Salt = SaltMark };
                // A grove is built only when asked for and at least one Plant or Tall layer
                // exists; automatic layers never give one, since ModLayers is then empty.
                if (Mark.Grove && ModLayers.Exists(l => l.Kind == TfaStartKind.Plant || l.Kind == TfaStartKind.Tall))
                    _grove = new StartLandmark { Salt = SaltGrove };
            }
            Ground = start.Ground;
            // A RockMax of 0 is not negative, so it is clamped up to 1.5 and still overrides the
            // frame; only negative or non-finite values leave -1.
            OwnRockMax = Number(start.RockMax, 1.5f, 16f, -1f);
            Ambience = start.Ambience;
            // Volume defaults to 0.5 when unset, otherwise it is clamped to 0..1.
            AmbienceVolume = Number(start.AmbienceVolume, 0, 1, 0.5f);

            // AllowWater without a Water material warns and returns; this is the last step, so
            // only the ponds are lost.
            if (start.AllowWater && start.Water == null)
            {
                Warn("water", "Start style '" + Id + "': AllowWater without Water - no ponds.");
                return;
            }
            if (start.AllowWater)
            {
                Water = start.Water;
                // Ponds use fixed counts and sizes (one to two ponds, radius 6 to 10, depth 0.8);
                // only the material name comes from the description.
                _ponds = new StartPond
                {
                    Min = 1,
                    Max = 2,
                    RMin = 6f,
                    RMax = 10f,
                    Depth = 0.8f,
                    Material = start.Water.name,
                    Salt = SaltPond,
                };
            }
        }

        /// <summary>
        /// Reads up to MostLayers specs in order, dropping null entries and those whose template is
        /// missing, ambiguous or meshless or which end with no allowed zone; each warning key
        /// carries the spec's index so each drop reports separately.
        /// </summary>
        private void ReadLayers(List<TfaStartLayer> list)
        {
            if (list.Count > MostLayers)
                Warn("layers", "Start style '" + Id + "': " + list.Count + " layers - only the first " + MostLayers + " are used.");
            for (var i = 0; i < list.Count && i < MostLayers; i++)
            {
                var spec = list[i];
                if (spec == null) continue;
                // Counts from one, so a warning for list[0] says 'layer 1'.
                var what = "layer " + (i + 1);
                Quaternion turn;
                Vector3 size;
                string label;
                var source = Source(spec.Template, spec.Find, spec.Vanilla, what, out label, out turn, out size);
                var look = source != null ? LookOf(source, turn, size) : null;
                if (source != null && look == null)
                    Warn("mesh|" + i, "Start style '" + Id + "': " + what + " template '" + label + "' has no mesh - skipped.");
                if (look == null) continue;
                // An undefined Kind value falls back to Rock, which then also decides the allowed
                // zones and the default density.
                var kind = (TfaStartKind)(Enum.IsDefined(typeof(TfaStartKind), spec.Kind) ? (int)spec.Kind : (int)TfaStartKind.Rock);
                var zones = Zones(spec.Zones, kind, what);
                if (zones == 0)
                {
                    Warn("zones|" + i, "Start style '" + Id + "': " + what + " has no zone its kind may use - skipped.");
                    continue;
                }
                // Both scales are clamped to 0.25..4 and then ordered, so ScaleMin 2 with ScaleMax
                // 0.5 yields the range 0.5..2.
                var lo = Number(spec.ScaleMin, 0.25f, 4f, 0.85f);
                var hi = Number(spec.ScaleMax, 0.25f, 4f, 1.2f);
                // PerHa falls back to DefaultPerHa by the kind's integer value; Radius and Sink
                // fall back to -1, Tilt to 8 for plants and 0 otherwise, Shadows to BigPropOnly
                // for undefined values.
                ModLayers.Add(new ModLayer
                {
                    Index = i,
                    Label = label,
                    Source = source,
                    Turn = turn,
                    Size = size,
                    Look = look,
                    Kind = kind,
                    Zones = zones,
                    PerHa = spec.Density >= 0 && !float.IsNaN(spec.Density) ? Mathf.Min(spec.Density, PerHaMost) : DefaultPerHa[(int)kind],
                    Cluster = Number(spec.Cluster, 0, 1, 0.5f),
                    ScaleMin = Mathf.Min(lo, hi),
                    ScaleMax = Mathf.Max(lo, hi),
                    Radius = Number(spec.Radius, 0.2f, 30f, -1f),
                    Tilt = Number(spec.Tilt, 0, 20, kind == TfaStartKind.Plant ? 8 : 0),
                    Sink = Number(spec.Sink, 0, 0.8f, -1f),
                    Shadows = (TfaShadow)(Enum.IsDefined(typeof(TfaShadow), spec.Shadows) ? (int)spec.Shadows : (int)TfaShadow.BigPropOnly),
                    Keep = Names(spec.Keep),
                });
            }
        }

        /// <summary>
        /// Resolves and measures the landmark template the same way as a layer's, returning null
        /// after a warning when it cannot.
        /// </summary>
        private ModMark ReadMark(TfaStartLandmark spec)
        {
            if (spec == null) return null;
            Quaternion turn;
            Vector3 size;
            string label;
            var source = Source(spec.Template, spec.Find, spec.Vanilla, "landmark", out label, out turn, out size);
            var look = source != null ? LookOf(source, turn, size) : null;
            if (source != null && look == null)
                Warn("mesh|mark", "Start style '" + Id + "': landmark template '" + label + "' has no mesh - no landmark.");
            if (look == null) return null;
            // Scale defaults to 1 and is otherwise clamped between FlatLift and 20.
            var scale = Number(spec.Scale, FlatLift, 20, 1);
            // A positive explicit Radius wins; otherwise the measured radius times the scale, e.g.
            // a look radius of 1.5 at scale 2 gives 3, which the clamp below lifts to 4.
            var footprint = spec.Radius > 0 && !float.IsNaN(spec.Radius) ? spec.Radius : look.Radius * scale;
            return new ModMark
            {
                Label = label,
                Source = source,
                Turn = turn,
                Size = size,
                Look = look,
                Scale = scale,
                Radius = Mathf.Clamp(footprint, MarkRadiusMin, MarkRadiusMax),
                Sink = Number(spec.Sink, 0, 5f, 0),
                Sound = spec.Sound,
                Glow = spec.Glow,
                Grove = spec.SideGrove,
            };
        }

        /// <summary>
        /// Intersects the wanted zones with those the kind may use: rocks avoid Bed and Path, tall
        /// layers get only Back and Sides, plants everything but Bed, other kinds all. It warns
        /// when a wanted bit was dropped or is not a known zone; e.g. Tall asking for Back|Field
        /// gives Back with a warning. A result of zero makes ReadLayers skip the layer.
        /// </summary>
        private TfaStartZone Zones(TfaStartZone wanted, TfaStartKind kind, string what)
        {
            const TfaStartZone all = TfaStartZone.Back | TfaStartZone.Sides | TfaStartZone.Field
                                     | TfaStartZone.Bed | TfaStartZone.Path | TfaStartZone.Front;
            var allowed = kind == TfaStartKind.Rock ? (all & ~(TfaStartZone.Bed | TfaStartZone.Path))
                : kind == TfaStartKind.Tall ? TfaStartZone.Back | TfaStartZone.Sides
                : kind == TfaStartKind.Plant ? (all & ~TfaStartZone.Bed) : all;
            var result = wanted & allowed;
            if (result != (wanted & all) || (wanted & ~all) != 0)
                Warn("zone|" + what, "Start style '" + Id + "': " + what + " zones " + wanted + " not allowed for " + kind + " - using " + result + ".");
            return result;
        }

        // A layer's/the landmark's template: exactly one source - a template,
        // a path under the segment's terrain or a vanilla prop. Returns null
        // (and warns).
        private GameObject Source(GameObject template, string find, string vanilla, string what, out string label,
            out Quaternion turn, out Vector3 size)
        {
            // Counts how many of the three sources were given; anything but exactly one is
            // rejected before any lookup.
            var n = (template != null ? 1 : 0) + (!string.IsNullOrEmpty(find) ? 1 : 0) + (!string.IsNullOrEmpty(vanilla) ? 1 : 0);
            // Label for warnings and Summary: the template's plain name, otherwise the Find path,
            // otherwise the vanilla key or '-'.
            label = template != null ? FinalAscentStartPool.Plain(template.name) : (string.IsNullOrEmpty(find) ? (vanilla ?? "-") : find);
            turn = Quaternion.identity;
            size = Vector3.one;
            if (n != 1)
            {
                Warn("source|" + what, "Start style '" + Id + "': " + what + " has " + (n == 0 ? "no template" : "more than one template") + " - skipped.");
                return null;
            }
            Transform part = null;
            if (!string.IsNullOrEmpty(find))
                part = _root != null ? FinalAscentStartCamp.PathUnder(_root.transform, find) : null;
            var source = template != null ? template : (part != null ? part.gameObject : null);
            if (source != null)
            {
                // A template or a found part keeps its own rotation and scale.
                turn = source.transform.localRotation;
                size = source.transform.localScale;
            }
            else if (!string.IsNullOrEmpty(vanilla))
            {
                // Vanilla props take the rotation and scale their spawner would give them, read
                // from the caches FromVanilla fills alongside.
                source = FromVanilla(vanilla);
                if (source != null)
                {
                    turn = _vanillaTurn[vanilla];
                    size = _vanillaSize[vanilla];
                }
            }
            // A Find path or vanilla key that resolved to nothing warns under the 'missing' key
            // for this layer or the landmark.
            if (source == null) Warn("missing|" + what, "Start style '" + Id + "': " + what + " template '" + label + "' not found - skipped.");
            return source;
        }

        // A prop of a vanilla biome, named 'Kind:Name' and found in that
        // biome's spawner lists - never one of our own parts. Names the biome
        // did not ship answer null, and that answer is kept as well.
        private GameObject FromVanilla(string key)
        {
            GameObject result;
            // A cached entry, a cached null included, is returned at once, so a failed key is
            // never searched again for this style.
            if (_vanilla.TryGetValue(key, out result)) return result;
            GameObject best = null;
            Component from = null;
            var sep = key.IndexOf(':');
            // Without a colon, or with one at the very start, both parts stay empty and the key
            // resolves to null.
            var via = sep > 0 ? key.Substring(0, sep).Trim() : "";
            var name = sep > 0 ? key.Substring(sep + 1).Trim() : "";
            ChainKind pick;
            // The kind must begin with a letter, so a numeric string cannot parse into an enum
            // value, and must name a defined ChainKind; matching ignores case.
            if (via.Length > 0 && char.IsLetter(via[0]) && name.Length > 0
                && Enum.TryParse(via, true, out pick) && Enum.IsDefined(typeof(ChainKind), pick))
            {
                var root = VanillaRoot(pick);
                if (root != null)
                {
                    uint bestHash = 0;
                    string bestKey = null;
                    var top = root.transform;
                    // Inactive children are searched too; spawners inside our own parts or nested
                    // under another spawner are skipped, and each remaining one offers both its
                    // props and its override list.
                    foreach (var spawner in root.GetComponentsInChildren<PropSpawner>(true))
                    {
                        if (spawner == null || Ours(spawner.transform, top) || Spawned(spawner.transform, top)) continue;
                        var path = PathOf(spawner.transform, top);
                        Consider(spawner.props, path, name, spawner, ref best, ref from, ref bestHash, ref bestKey);
                        if (spawner.overridePropsList != null)
                            Consider(spawner.overridePropsList.gameObjects, path, name, spawner, ref best, ref from, ref bestHash, ref bestKey);
                    }
                    // die lose Ausstattung (Felsbrocken, Baumstumpf, ...) kommt aus DecorSpawnern
                    foreach (var decor in root.GetComponentsInChildren<DecorSpawner>(true))
                    {
                        if (decor == null || Ours(decor.transform, top) || Spawned(decor.transform, top)) continue;
                        Consider(decor.props, PathOf(decor.transform, top), name, decor,
                            ref best, ref from, ref bestHash, ref bestKey);
                    }
                }
            }
            // The outcome is cached even when null; turn and size are cached only for a found
            // prop.
            _vanilla[key] = best;
            if (best != null)
            {
                // The size and turn the spawner gives the prop.
                Quaternion given;
                // SpawnerFit gets the winning spawner as whichever of the two types it is, the
                // other cast being null.
                _vanillaSize[key] = FinalAscentStartPool.SpawnerFit(best, from as PropSpawner, from as DecorSpawner, out given);
                _vanillaTurn[key] = given;
            }
            return best;
        }

        // Fixed order with a fixed tie-break: among the objects of one object
        // name the lowest stable hash of the path wins (never the first one
        // hit), so a rebuilt biome resolves the same copy.
        private static void Consider(GameObject[] prefabs, string path, string name, Component spawner,
            ref GameObject best, ref Component from, ref uint bestHash, ref string bestKey)
        {
            // Only props whose plain name equals the wanted name compete; the key joins the
            // spawner's path and that name.
            if (prefabs == null) return;
            foreach (var prefab in prefabs)
            {
                if (prefab == null || FinalAscentStartPool.Plain(prefab.name) != name) continue;
                var key = path + "|" + name;
                var hash = (uint)FinalAscentGeneration.StableHash(key);
                // A candidate loses when its hash is larger, or equal with a key not ordinally
                // smaller; so the lowest hash wins, ties fall to the lower key, and two matching
                // props under one spawner share a key so the first stays.
                if (best != null && hash >= bestHash && (hash != bestHash || string.CompareOrdinal(key, bestKey) >= 0)) continue;
                best = prefab;
                from = spawner;
                bestHash = hash;
                bestKey = key;
            }
        }

        /// <summary>
        /// True when an ancestor of the spawner below top, the spawner itself not counted, also
        /// carries a spawner.
        /// </summary>
        private static bool Spawned(Transform part, Transform top)
        {
            for (var t = part.parent; t != null && t != top; t = t.parent)
                if (t.GetComponent<PropSpawner>() != null || t.GetComponent<DecorSpawner>() != null)
                    return true;
            return false;
        }

        // The vanilla biome of the frame's own segment, preferably its current
        // playthrough instance.
        private static GameObject VanillaRoot(ChainKind kind)
        {
            // A live chain instance of the kind is preferred; otherwise the map's segment terrain
            // is used, climbing to its Biome parent when one exists.
            foreach (var other in FinalAscentChain.Instances)
                if (other.Kind == kind && other.Root != null) return other.Root;
            var terrain = FinalAscentSegments.TerrainOf(FinalAscentChain.SegmentOf(
                Zorro.Core.Singleton<MapHandler>.Instance, kind));
            var biome = terrain != null ? terrain.GetComponentInParent<Biome>(true) : null;
            return biome != null ? biome.gameObject : terrain;
        }

        // An object of the own prefab or of the basecamp dressing - a
        // discovery must never recycle the part it builds itself.
        private static bool Ours(Transform part, Transform top)
        {
            // Unlike Spawned, this checks the part itself as well as each ancestor below top.
            for (var t = part; t != null && t != top; t = t.parent)
                if (t.name.StartsWith("FA_", StringComparison.Ordinal)
                    || t.name.StartsWith("TFA_Biome_", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Slash-joined plain names from below top down to the part, e.g. top/Rocks/Spawner gives
        /// 'Rocks/Spawner'; it feeds the tie-break key in Consider.
        /// </summary>
        private static string PathOf(Transform part, Transform top)
        {
            var parts = new List<string>();
            for (var t = part; t != null && t != top; t = t.parent) parts.Add(FinalAscentNames.Plain(t.name));
            parts.Reverse();
            return string.Join("/", parts);
        }

        // The extent of a template in the given turn and size: disabled
        // renderers and parts under an inactive object do not count. Also the
        // key (name, mesh, materials) and the triangle count, which a
        // template with an LOD group leaves out.
        internal static FinalAscentSummitScree.Look LookOf(GameObject template, Quaternion turn, Vector3 size)
        {
            var top = template.transform;
            // Maps world space into the template's local space, then applies the given turn and
            // size, so the extent is measured as the placed copy would stand.
            var bound = Matrix4x4.TRS(Vector3.zero, turn, size) * top.worldToLocalMatrix;
            // With an LOD group anywhere below, triangles are not counted, so Heavy stays false.
            var ours = template.GetComponentInChildren<LODGroup>(true) != null;
            MeshRenderer any = null;
            var found = default(Bounds);
            var tris = 0;
            foreach (var renderer in template.GetComponentsInChildren<MeshRenderer>(true))
            {
                var filter = renderer.GetComponent<MeshFilter>();
                if (!renderer.enabled || filter == null || filter.sharedMesh == null
                    || !Awake(renderer.transform, top)) continue;
                var world = bound * renderer.transform.localToWorldMatrix;
                var mesh = filter.sharedMesh.bounds;
                // Each mesh's local bounding box contributes its eight transformed corners, giving
                // an axis-aligned box that still fits a rotated mesh.
                for (var corner = 0; corner < 8; corner++)
                {
                    var point = world.MultiplyPoint3x4(mesh.center + Vector3.Scale(mesh.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                    // The first corner of the first counted renderer seeds the box, so a zero-size
                    // box at the origin never enlarges the result.
                    if (any == null && corner == 0) found = new Bounds(point, Vector3.zero);
                    else found.Encapsulate(point);
                }
                any = any ?? renderer;
                // Index count over three per submesh, e.g. 4500 indices give 1500 triangles, which
                // is not yet Heavy since that needs more than 1500.
                for (var mat = 0; !ours && mat < filter.sharedMesh.subMeshCount; mat++)
                    tris += (int)(filter.sharedMesh.GetIndexCount(mat) / 3u);
            }
            // A template with no enabled, active, meshed renderer yields null, which callers
            // report as having no mesh.
            if (any == null) return null;
            var name = FinalAscentStartPool.Plain(template.name);
            var names = new List<string>();
            foreach (var material in any.sharedMaterials)
                names.Add(material != null ? material.name : "-");
            var filter2 = any.GetComponent<MeshFilter>();
            // The key uses the first counted renderer's mesh and material names; its hash
            // identifies the look in Fold.
            var label = name + "|" + (filter2.sharedMesh != null ? filter2.sharedMesh.name : "-")
                        + "|" + string.Join(",", names);
            // Radius is the larger horizontal half-extent, floored at 0.2 in the result, while Big
            // tests the unfloored value against 4.
            var radius = Mathf.Max(found.extents.x, found.extents.z);
            return new FinalAscentSummitScree.Look
            {
                Key = label,
                Hash = (uint)FinalAscentGeneration.StableHash(label),
                Name = name,
                Source = template,
                Radius = Mathf.Max(radius, 0.2f),
                Low = found.min.y,
                Tall = found.size.y,
                Unit = Vector3.one,
                Big = radius > 4f,
                Heavy = !ours && tris > 1500,
            };
        }

        // Every object from the part up to the template is active.
        private static bool Awake(Transform part, Transform top)
        {
            // The template's own active flag is not checked, only the part and its parents below
            // the template.
            for (var t = part; t != null && t != top; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        /// <summary>
        /// Computed once: distinct names of the looks FinalAscentStartPool offers for this place
        /// and frame, or null when there are none.
        /// </summary>
        private string[] StageOnePlants()
        {
            if (!_plantsRead)
            {
                _plantsRead = true;
                var names = new List<string>();
                foreach (var look in FinalAscentStartPool.Plants(Place, Frame))
                    if (!names.Contains(look.Name)) names.Add(look.Name);
                _plants = names.Count > 0 ? names.ToArray() : null;
            }
            return _plants;
        }

        /// <summary>
        /// Default densities per hectare, indexed by the layer kind's integer value.
        /// </summary>
        private static readonly float[] DefaultPerHa = { 12f, 25f, 60f, 40f };

        /// <summary>
        /// NaN, infinity and negatives take the fallback; all else is clamped, so Number(12, 0, 8,
        /// f) gives 8 and Number(0, 1.5, 16, -1) gives 1.5.
        /// </summary>
        private static float Number(float value, float low, float high, float fallback)
        {
            return float.IsNaN(value) || float.IsInfinity(value) || value < 0 ? fallback : Mathf.Clamp(value, low, high);
        }

        // Trimmed, deduplicated, case sensitive as any object name is.
        private static string[] Names(string[] keep)
        {
            if (keep == null) return null;
            var list = new List<string>();
            foreach (var name in keep)
                if (!string.IsNullOrEmpty(name) && !list.Contains(name.Trim())) list.Add(name.Trim());
            return list.Count > 0 ? list.ToArray() : null;
        }

        private void Warn(string what, string text)
        {
            // The key joins the style's Id and the given tag, so each distinct problem goes to
            // WarnOnce under its own key.
            FinalAscentModBiomes.WarnOnce("start|" + Id + "|" + what, text);
        }

        /// <summary>
        /// Adds every resolved setting to the print in a fixed order: identity and version, each
        /// layer, the landmark, materials and sound, rock limit, climb and the biome's hooks.
        /// Floats are scaled by 1000 and rounded, so differences below 0.0005 leave the print
        /// unchanged; reordering these calls changes the print of every style.
        /// </summary>
        internal void Fold(FinalAscentStartCamp.StartPrint print)
        {
            print.Add('y', FinalAscentGeneration.StableHash("mod|" + Id));
            print.Add('y', FinalAscentGeneration.StableHash(Mod.Version ?? "-"));
            // -1 marks automatic layers, distinct from an own but empty layer list, which gives 0.
            print.Add('y', OwnLayers ? ModLayers.Count : -1);
            foreach (var layer in ModLayers)
            {
                print.Add('y', layer.Index);
                print.Add('y', (int)layer.Look.Hash);
                FoldBase(print, layer.Turn, layer.Size);
                print.Add('y', (int)layer.Kind);
                print.Add('y', (int)layer.Zones);
                foreach (var f in new[] { layer.PerHa, layer.Cluster, layer.ScaleMin, layer.ScaleMax, layer.Radius, layer.Tilt, layer.Sink })
                    print.Add('y', Mathf.RoundToInt(f * 1000f));
                print.Add('y', (int)layer.Shadows);
                print.Add('y', FinalAscentGeneration.StableHash(layer.Keep != null ? string.Join(",", layer.Keep) : "-"));
            }
            print.Add('y', Mark != null ? (int)Mark.Look.Hash : 0);
            if (Mark != null)
            {
                FoldBase(print, Mark.Turn, Mark.Size);
                foreach (var f in new[] { Mark.Scale, Mark.Radius, Mark.Sink, Mark.Glow.r, Mark.Glow.g, Mark.Glow.b, Mark.Glow.a })
                    print.Add('y', Mathf.RoundToInt(f * 1000f));
                print.Add('y', FinalAscentGeneration.StableHash(Mark.Sound != null ? Mark.Sound.name : "-"));
                print.Add('y', Mark.Grove ? 1 : 0);
            }
            print.Add('y', FinalAscentGeneration.StableHash(Ground != null ? Ground.name : "-"));
            print.Add('y', FinalAscentGeneration.StableHash(Water != null ? Water.name : "-"));
            print.Add('y', FinalAscentGeneration.StableHash(Ambience != null ? Ambience.name : "-"));
            print.Add('y', Mathf.RoundToInt(AmbienceVolume * 1000f));
            print.Add('y', Mathf.RoundToInt(OwnRockMax * 1000f));
            print.Add('y', _climb != null ? 1 : 0);
            // Two bits: 1 when the biome has a DressStart, 2 when it has a MeasureStart.
            print.Add('y', (Mod.DressStart != null ? 1 : 0) | (Mod.MeasureStart != null ? 2 : 0));
        }

        /// <summary>
        /// The quaternion is flipped to a non-negative w first because q and -q are the same
        /// rotation; components are scaled by 1024 and sizes by 64, so a scale of 1.0 gives 64 and
        /// 1.01 gives 65.
        /// </summary>
        private static void FoldBase(FinalAscentStartCamp.StartPrint print, Quaternion turn, Vector3 size)
        {
            var sign = turn.w < 0 ? -1f : 1f;
            print.Add('y', Mathf.RoundToInt(turn.x * sign * 1024f));
            print.Add('y', Mathf.RoundToInt(turn.y * sign * 1024f));
            print.Add('y', Mathf.RoundToInt(turn.z * sign * 1024f));
            print.Add('y', Mathf.RoundToInt(turn.w * sign * 1024f));
            print.Add('y', Mathf.RoundToInt(size.x * 64f));
            print.Add('y', Mathf.RoundToInt(size.y * 64f));
            print.Add('y', Mathf.RoundToInt(size.z * 64f));
        }

        /// <summary>
        /// One line such as '3 layers, landmark ..., ground ..., ponds ...'; 'automatic layers'
        /// when OwnLayers is false, and a single layer reads '1 layer'.
        /// </summary>
        internal string Summary()
        {
            var parts = new List<string> { OwnLayers ? ModLayers.Count.ToString(CultureInfo.InvariantCulture)
                + (ModLayers.Count == 1 ? " layer" : " layers") : "automatic layers" };
            if (Mark != null) parts.Add("landmark '" + Mark.Label + "'");
            if (Ground != null) parts.Add("ground " + Ground.name);
            if (_ponds != null) parts.Add("ponds " + Water.name);
            return string.Join(", ", parts);
        }
    }
}
