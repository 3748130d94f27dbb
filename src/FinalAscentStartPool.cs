using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TrueFinalAscent
{
    /// <summary>
    /// The start camp's pool of templates: the prefabs a place's own spawners use (rocks, plants and named
    /// props), measured as looks, with how the spawners size, turn and paint them, and the ways a rock may
    /// lie (tumbled, flattest, tallest). The pool is read the same way on every client, so its hash goes
    /// into the start line's tail and a client can tell when its templates differ from the host's.
    /// </summary>
    internal static class FinalAscentStartPool
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>The tail key of the pool's hash.</summary>
        private const string PoolKey = "pool";

        /// <summary>One way a look may lie: its turn, and its extents under that turn (as <see cref="FinalAscentSummitScree.Look"/>'s).</summary>
        internal sealed class Face
        {
            internal Quaternion Turn = Quaternion.identity;
            internal float Low;
            internal float Tall;
            internal float Radius;
        }

        /// <summary>The six resting turns of a box: each of its faces down.</summary>
        private static readonly Quaternion[] Rests =
        {
            Quaternion.identity,
            Quaternion.Euler(180f, 0f, 0f),
            Quaternion.Euler(90f, 0f, 0f),
            Quaternion.Euler(-90f, 0f, 0f),
            Quaternion.Euler(0f, 0f, 90f),
            Quaternion.Euler(0f, 0f, -90f)
        };

        /// <summary>Per template: the size and turn its spawner gives it.</summary>
        private static readonly Dictionary<GameObject, Vector3> Sizes = new Dictionary<GameObject, Vector3>();
        private static readonly Dictionary<GameObject, Quaternion> Turns = new Dictionary<GameObject, Quaternion>();
        /// <summary>Per template: the material its spawner paints it with.</summary>
        private static readonly Dictionary<GameObject, Material> Paints = new Dictionary<GameObject, Material>();
        /// <summary>Looks measured per template, so a template is measured once.</summary>
        private static readonly Dictionary<GameObject, FinalAscentSummitScree.Look> Measured = new Dictionary<GameObject, FinalAscentSummitScree.Look>();
        /// <summary>The scales the start camp placed each template at: least and most.</summary>
        private static readonly SortedDictionary<string, Vector2> Scales = new SortedDictionary<string, Vector2>(StringComparer.Ordinal);
        /// <summary>The templates saved before the ridge is cleared, by place root.</summary>
        private static readonly Dictionary<GameObject, List<GameObject>> Saved = new Dictionary<GameObject, List<GameObject>>();

        /// <summary>The place whose foot is being built, whose templates are searched first.</summary>
        private static ChainInstance _foot;

        /// <summary>The hash of every template key the pool has handed out (FNV-1a over the keys).</summary>
        internal static uint Hash { get; private set; } = FinalAscentSummitScree.FnvBasis;

        /// <summary>The hash of every paint the pool has put on a copy.</summary>
        internal static uint PaintHash { get; private set; } = FinalAscentSummitScree.FnvBasis;

        // --- names ---------------------------------------------------------------------------------------------

        /// <summary>A name without "(Clone)", " (Instance)" and a trailing " (n)": the template's plain name.</summary>
        internal static string Plain(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            string plain = name.Replace("(Clone)", "").Replace(" (Instance)", "").Trim();
            int open = plain.LastIndexOf(" (", StringComparison.Ordinal);
            if (open > 0 && plain.EndsWith(")", StringComparison.Ordinal))
            {
                string inner = plain.Substring(open + 2, plain.Length - open - 3);
                if (int.TryParse(inner, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)) plain = plain.Substring(0, open);
            }
            return plain;
        }

        // --- templates of a place --------------------------------------------------------------------------------

        /// <summary>Saves the templates of every place's spawners before the start area is cleared.</summary>
        internal static void Snapshot()
        {
            Saved.Clear();
            int count = 0;
            foreach (FinalAscentStage stage in FinalAscentSegments.AllStages())
            {
                if (stage == null || stage.Root == null || Saved.ContainsKey(stage.Root)) continue;
                List<GameObject> templates = Templates(stage.Root);
                Saved[stage.Root] = templates;
                count += templates.Count;
            }
            Plugin.Log.LogInfo(Tag + " Start templates: " + count + " saved from " + Saved.Count + " place(s).");
        }

        /// <summary>Every networkless, bodiless prefab a root's spawners use, noting their size, turn and paint.</summary>
        private static List<GameObject> Templates(GameObject root)
        {
            var list = new List<GameObject>();
            var seen = new HashSet<GameObject>();
            foreach (PropSpawner spawner in root.GetComponentsInChildren<PropSpawner>(true))
            {
                Material paint = PaintOf(spawner);
                foreach (GameObject prefab in spawner.props ?? new GameObject[0])
                    Take(prefab, spawner, null, paint, list, seen);
            }
            foreach (DecorSpawner decor in root.GetComponentsInChildren<DecorSpawner>(true))
                foreach (GameObject prefab in decor.props ?? new GameObject[0])
                    Take(prefab, null, decor, null, list, seen);
            return list;
        }

        private static void Take(GameObject prefab, PropSpawner spawner, DecorSpawner decor, Material paint, List<GameObject> list, HashSet<GameObject> seen)
        {
            if (prefab == null || !seen.Add(prefab)) return;
            if (prefab.GetComponent<Photon.Pun.PhotonView>() != null || prefab.GetComponent<Rigidbody>() != null || prefab.GetComponent<Item>() != null) return;
            SpawnerFit(prefab, spawner, decor, out _);
            if (paint != null && !Paints.ContainsKey(prefab)) Paints[prefab] = paint;
            list.Add(prefab);
        }

        private static IEnumerable<GameObject> TemplatesOf(ChainInstance place)
        {
            var seen = new HashSet<GameObject>();
            if (_foot != null && _foot != place)
                foreach (GameObject one in Of(_foot)) if (seen.Add(one)) yield return one;
            foreach (GameObject one in Of(place)) if (seen.Add(one)) yield return one;
        }

        private static List<GameObject> Of(ChainInstance place)
        {
            if (place == null || place.Root == null) return new List<GameObject>();
            if (Saved.TryGetValue(place.Root, out List<GameObject> saved)) return saved;
            List<GameObject> now = Templates(place.Root);
            Saved[place.Root] = now;
            return now;
        }

        private static FinalAscentSummitScree.Look LookOf(GameObject prefab)
        {
            if (prefab == null) return null;
            if (!Measured.TryGetValue(prefab, out FinalAscentSummitScree.Look look))
            {
                look = FinalAscentSummitScree.LookOf(prefab, Matrix4x4.identity);
                Measured[prefab] = look;
                if (look != null) Hash = FinalAscentSummitScree.Fold(Hash, (int)look.Hash);
            }
            return look;
        }

        /// <summary>The looks of a place's templates whose plain name is one of the names, in the names' order.</summary>
        internal static List<FinalAscentSummitScree.Look> Named(ChainInstance place, string[] names)
        {
            var looks = new List<FinalAscentSummitScree.Look>();
            if (names == null) return looks;
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (string name in names)
            {
                if (string.IsNullOrEmpty(name)) continue;
                foreach (GameObject prefab in TemplatesOf(place))
                {
                    if (Plain(prefab.name) != name) continue;
                    FinalAscentSummitScree.Look look = LookOf(prefab);
                    if (look != null && keys.Add(look.Key)) looks.Add(look);
                }
            }
            return looks;
        }

        /// <summary>The first template of a place with this plain name, measured; null when it has none.</summary>
        internal static FinalAscentSummitScree.Look Find(ChainInstance place, string name)
        {
            List<FinalAscentSummitScree.Look> looks = Named(place, new[] { name });
            return looks.Count > 0 ? looks[0] : null;
        }

        /// <summary>The first template of a place with this plain name; null when it has none.</summary>
        internal static GameObject Prefab(ChainInstance place, string name)
        {
            foreach (GameObject prefab in TemplatesOf(place))
                if (Plain(prefab.name) == name) return prefab;
            return null;
        }

        /// <summary>
        /// A place's rock looks for a start style: its named rock lists when it has them, else every rock
        /// template no bigger than the style's RockMax, sorted by key.
        /// </summary>
        internal static List<FinalAscentSummitScree.Look> Rocks(ChainInstance place, FinalAscentStartStyle style)
        {
            var names = new List<string>();
            if (style != null)
                foreach (string[] list in new[] { style.ScreeRocks, style.LipRocks, style.BackRocks, style.GateRocks })
                    if (list != null) names.AddRange(list);
            if (names.Count > 0)
            {
                List<FinalAscentSummitScree.Look> named = Named(place, names.ToArray());
                if (named.Count > 0) return named;
            }
            var looks = new SortedDictionary<string, FinalAscentSummitScree.Look>(StringComparer.Ordinal);
            float most = style != null ? style.RockMax : 0f;
            foreach (GameObject prefab in TemplatesOf(place))
            {
                if (!IsRock(Plain(prefab.name))) continue;
                FinalAscentSummitScree.Look look = LookOf(prefab);
                if (look == null || (most > 0f && look.Radius > most)) continue;
                if (!looks.ContainsKey(look.Key)) looks[look.Key] = look;
            }
            return new List<FinalAscentSummitScree.Look>(looks.Values);
        }

        /// <summary>
        /// A place's plant looks for a start style: the style's named plants when it has them, else every
        /// template that is not a rock, sorted by key.
        /// </summary>
        internal static List<FinalAscentSummitScree.Look> Plants(ChainInstance place, FinalAscentStartStyle style)
        {
            if (style != null && style.Plants != null)
            {
                List<FinalAscentSummitScree.Look> named = Named(place, style.Plants);
                if (named.Count > 0) return named;
            }
            var looks = new SortedDictionary<string, FinalAscentSummitScree.Look>(StringComparer.Ordinal);
            foreach (GameObject prefab in TemplatesOf(place))
            {
                if (IsRock(Plain(prefab.name))) continue;
                FinalAscentSummitScree.Look look = LookOf(prefab);
                if (look == null) continue;
                if (!looks.ContainsKey(look.Key)) looks[look.Key] = look;
            }
            return new List<FinalAscentSummitScree.Look>(looks.Values);
        }

        private static bool IsRock(string name)
        {
            return name.IndexOf("rock", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("boulder", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("stone", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // --- picking ---------------------------------------------------------------------------------------------

        /// <summary>Look number <paramref name="slot"/> of a seeded pick from a list; null for an empty list.</summary>
        internal static FinalAscentSummitScree.Look Pick(List<FinalAscentSummitScree.Look> looks, uint seed, int slot)
        {
            if (looks == null || looks.Count == 0) return null;
            int at = Mathf.Min(looks.Count - 1, (int)(FinalAscentSummitScree.Roll(seed, slot) * looks.Count));
            return looks[at];
        }

        /// <summary>
        /// A seeded pick that favours looks whose reach is near <paramref name="want"/>: of the looks, the
        /// closer half by reach is drawn from (all of them when there are two or fewer).
        /// </summary>
        internal static FinalAscentSummitScree.Look PickBySize(List<FinalAscentSummitScree.Look> looks, float want, uint seed, int t)
        {
            if (looks == null || looks.Count == 0) return null;
            var order = new List<FinalAscentSummitScree.Look>(looks);
            // Ties go by key, so the order is the same on every client.
            order.Sort((a, b) =>
            {
                int c = Mathf.Abs(a.Radius - want).CompareTo(Mathf.Abs(b.Radius - want));
                return c != 0 ? c : string.CompareOrdinal(a.Key, b.Key);
            });
            int near = order.Count <= 2 ? order.Count : (order.Count + 1) / 2;
            int at = Mathf.Min(near - 1, (int)(FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, (uint)t, 0x5153u), 0) * near));
            return order[at];
        }

        // --- shapes ----------------------------------------------------------------------------------------------

        /// <summary>The look lying on one of its six faces, chosen by a 0..1 roll.</summary>
        internal static Face Tumbled(FinalAscentSummitScree.Look look, float roll)
        {
            if (look == null) return null;
            int at = Mathf.Clamp((int)(roll * Rests.Length), 0, Rests.Length - 1);
            return Measure(look, Rests[at]);
        }

        /// <summary>The look lying on the face that leaves it lowest.</summary>
        internal static Face Flattest(FinalAscentSummitScree.Look look)
        {
            Face best = null;
            foreach (Quaternion rest in Rests)
            {
                Face one = Measure(look, rest);
                if (one != null && (best == null || one.Tall < best.Tall - 0.001f)) best = one;
            }
            return best;
        }

        /// <summary>The look standing on the face that leaves it tallest.</summary>
        internal static Face Tallest(FinalAscentSummitScree.Look look)
        {
            Face best = null;
            foreach (Quaternion rest in Rests)
            {
                Face one = Measure(look, rest);
                if (one != null && (best == null || one.Tall > best.Tall + 0.001f)) best = one;
            }
            return best;
        }

        private static Face Measure(FinalAscentSummitScree.Look look, Quaternion turn)
        {
            if (look == null || look.Source == null) return null;
            FinalAscentSummitScree.Look turned = FinalAscentSummitScree.LookOf(look.Source, Matrix4x4.Rotate(turn) * look.At);
            if (turned == null) return null;
            return new Face { Turn = turn, Low = turned.Low, Tall = turned.Tall, Radius = turned.Radius };
        }

        /// <summary>The look's box relative to its pivot, at its measured turn and scale.</summary>
        internal static Bounds BoxOf(FinalAscentSummitScree.Look look)
        {
            if (look == null || look.Source == null) return new Bounds(Vector3.zero, Vector3.zero);
            Matrix4x4 m0 = look.At * Matrix4x4.Scale(look.Source.transform.localScale) * look.Source.transform.worldToLocalMatrix;
            bool any = false;
            var box = new Bounds(Vector3.zero, Vector3.zero);
            foreach (MeshFilter filter in look.Source.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter.sharedMesh;
                if (mesh == null) continue;
                Matrix4x4 m = m0 * filter.transform.localToWorldMatrix;
                Bounds b = mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = m.MultiplyPoint3x4(new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z));
                    if (!any)
                    {
                        box = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else box.Encapsulate(p);
                }
            }
            return box;
        }

        /// <summary>The centre of the look's box relative to its pivot (scale it by the copy's scale).</summary>
        internal static Vector3 Centre(FinalAscentSummitScree.Look look)
        {
            return BoxOf(look).center;
        }

        /// <summary>
        /// How far a copy leans up to the ground's normal, 0..1: flat looks (lower than wide, such as moss and
        /// leaves) follow the ground fully, standing ones stay upright.
        /// </summary>
        internal static float UpToNormal(FinalAscentSummitScree.Look look)
        {
            if (look == null) return 0f;
            return look.Tall < look.Radius ? 1f : 0f;
        }

        // --- how spawners size, turn and paint ----------------------------------------------------------------

        /// <summary>
        /// The size a spawner gives a prefab (its own scale times the middle of the spawner's scale range)
        /// and the turn it gives it (the prefab's own); both are noted for the prefab.
        /// </summary>
        internal static Vector3 SpawnerFit(GameObject prefab, PropSpawner spawner, DecorSpawner decor, out Quaternion turn)
        {
            turn = prefab != null ? prefab.transform.localRotation : Quaternion.identity;
            if (prefab == null) return Vector3.one;
            float min = 1f, max = 1f;
            if (spawner != null && spawner.modifiers != null)
            {
                foreach (PropSpawnerMod mod in spawner.modifiers)
                {
                    if (!(mod is PSM_RandomScale random) || mod.mute) continue;
                    min *= random.minScaleMult * random.globalScaleMult;
                    max *= random.maxScaleMult * random.globalScaleMult;
                }
            }
            else if (decor != null)
            {
                min = decor.scaleMinMax.x;
                max = decor.scaleMinMax.y;
            }
            Vector3 size = prefab.transform.localScale * (0.5f * (min + max));
            Sizes[prefab] = size;
            Turns[prefab] = turn;
            return size;
        }

        /// <summary>The scale a template stands at in the game: its spawner's size when noted, else its own.</summary>
        internal static float NaturalScale(FinalAscentSummitScree.Look look)
        {
            if (look == null || look.Source == null) return 1f;
            if (Sizes.TryGetValue(look.Source, out Vector3 size) && size.x > 0f) return size.x;
            return look.Unit.x > 0f ? look.Unit.x : 1f;
        }

        /// <summary>The turn a template stands at in the game: its spawner's when noted, else its own.</summary>
        internal static Quaternion TurnOf(GameObject source)
        {
            if (source == null) return Quaternion.identity;
            return Turns.TryGetValue(source, out Quaternion turn) ? turn : source.transform.localRotation;
        }

        /// <summary>Paints a copy as its template's spawner paints it, when that spawner sets a material.</summary>
        internal static void Paint(GameObject made, GameObject source)
        {
            if (made == null || source == null || !Paints.TryGetValue(source, out Material paint) || paint == null) return;
            foreach (Renderer renderer in made.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) continue;
                Material[] mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = paint;
                renderer.sharedMaterials = mats;
            }
            PaintHash = FinalAscentSummitScree.Fold(PaintHash, FinalAscentGeneration.StableHash(Plain(paint.name)));
        }

        private static Material PaintOf(PropSpawner spawner)
        {
            if (spawner == null || spawner.modifiers == null) return null;
            foreach (PropSpawnerMod mod in spawner.modifiers)
            {
                if (mod == null || mod.mute) continue;
                if (mod is PSM_SetMaterial set && set.mat != null) return set.mat;
            }
            return null;
        }

        /// <summary>Notes the scale a template was placed at, for <see cref="ScaleLine"/>.</summary>
        internal static void NoteScale(GameObject source, float scale)
        {
            if (source == null) return;
            string name = Plain(source.name);
            Scales[name] = Scales.TryGetValue(name, out Vector2 range)
                ? new Vector2(Mathf.Min(range.x, scale), Mathf.Max(range.y, scale))
                : new Vector2(scale, scale);
        }

        /// <summary>One log line of the scales each template was placed at.</summary>
        internal static string ScaleLine()
        {
            if (Scales.Count == 0) return "Start scales: none placed.";
            var text = new StringBuilder("Start scales:");
            bool first = true;
            foreach (KeyValuePair<string, Vector2> pair in Scales)
            {
                text.Append(first ? " " : ", ").Append(pair.Key).Append(' ')
                    .Append(pair.Value.x.ToString("0.##", CultureInfo.InvariantCulture));
                if (pair.Value.y != pair.Value.x) text.Append("..").Append(pair.Value.y.ToString("0.##", CultureInfo.InvariantCulture));
                first = false;
            }
            return text.Append('.').ToString();
        }

        /// <summary>What the pool holds, for the copier's summary line.</summary>
        internal static string Notes()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} template(s) measured, {1} painted, pool {2:X8}, paint {3:X8}",
                Measured.Count, Paints.Count, Hash, PaintHash);
        }

        // --- scope and the tail -----------------------------------------------------------------------------------

        /// <summary>A foot is built at this place: its templates are searched first until <see cref="LeaveFoot"/>.</summary>
        internal static void EnterFoot(ChainInstance place)
        {
            _foot = place;
        }

        /// <summary>The foot is built.</summary>
        internal static void LeaveFoot()
        {
            _foot = null;
        }

        /// <summary>Writes the pool's hash into a start line's tail.</summary>
        internal static void Stamp(SortedDictionary<string, string> tail)
        {
            if (tail == null) return;
            tail[PoolKey] = Hash.ToString("X8", CultureInfo.InvariantCulture);
        }

        /// <summary>Compares a received tail's pool hash with this client's, and warns when they differ.</summary>
        internal static void Check(SortedDictionary<string, string> tail)
        {
            if (tail == null || !tail.TryGetValue(PoolKey, out string theirs)) return;
            string ours = Hash.ToString("X8", CultureInfo.InvariantCulture);
            if (!string.Equals(theirs, ours, StringComparison.Ordinal))
                Plugin.Log.LogWarning(Tag + " Start templates differ from the host's (pool " + theirs + " there, " + ours
                    + " here): the start camp may be dressed differently.");
        }

        /// <summary>The scene's water zone named <paramref name="name"/> (plain name); null when there is none.</summary>
        internal static WaterZone Water(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (WaterZone zone in Object.FindObjectsByType<WaterZone>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (zone != null && Plain(zone.name) == name) return zone;
            return null;
        }

        // --- copies -----------------------------------------------------------------------------------------------

        /// <summary>Whether t is switched on itself and through every parent up to root.</summary>
        internal static bool Active(Transform t, Transform root)
        {
            for (Transform at = t; at != null; at = at.parent)
            {
                if (!at.gameObject.activeSelf) return false;
                if (at == root) return true;
            }
            return true;
        }

        /// <summary>The renderers of a copy's later LOD levels (LOD1 on), which are culled when near.</summary>
        internal static HashSet<Renderer> LaterLods(GameObject made)
        {
            var later = new HashSet<Renderer>();
            if (made == null) return later;
            foreach (LODGroup group in made.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                var first = new HashSet<Renderer>(lods.Length > 0 && lods[0].renderers != null ? lods[0].renderers : new Renderer[0]);
                for (int i = 1; i < lods.Length; i++)
                {
                    if (lods[i].renderers == null) continue;
                    foreach (Renderer renderer in lods[i].renderers)
                        if (renderer != null && !first.Contains(renderer)) later.Add(renderer);
                }
            }
            return later;
        }
    }
}
