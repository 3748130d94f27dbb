/*
 * Keeps a budget for the copies placed at the start. Begin clears every tally. Callers then ask
 * Allow or Fits before placing a copy of a kind, and call Count afterwards. Count adds the copy's
 * drawn renderers, triangles, colliders and particle systems to shared static totals, and caps its
 * glow marks, sounds and spawners on the spot. A kind is refused once the overall copy cap, its
 * bucket cap or its share of the heaviest LOD0 load is reached; vines meet only their own cap.
 * After placement, Shade ranks the counted copies, switches off shadow casting past a fixed draw
 * cap and releases them, and Line turns the totals into one summary.
 */
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent;

internal static class FinalAscentStartBudget
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// Cap on counted copies of every kind; vines never add to the total it is checked against.
    /// </summary>
    internal const int MaxCopies = 1000;

    /// <summary>
    /// Default rock bucket cap; RockLimits can set a lower cap but never a higher one.
    /// </summary>
    internal const int MaxRocks = 320;

    internal const int MaxPlants = 420;

    internal const int MaxCover = 480;

    /// <summary>
    /// The three loads whose largest share, taken in Load, is compared against a kind's ceiling.
    /// </summary>
    internal const int MaxRenderers = 2500;

    internal const long MaxTris = 2500000L;

    internal const int MaxColliders = 1500;

    /// <summary>
    /// Caps checked by the Take methods and, for glows, sounds and spawners, also by LimitMarks
    /// while counting.
    /// </summary>
    internal const int MaxGlows = 4;

    internal const int MaxWaters = 3;

    internal const int MaxSounds = 4;

    internal const int MaxSpawners = 8;

    /// <summary>
    /// Placement time in seconds above which Line appends an over-budget note.
    /// </summary>
    internal const double MaxSeconds = 1d;

    /// <summary>
    /// Bucket with its own cap of MaxVines, kept outside MaxCopies and the LOD0 load checks.
    /// </summary>
    internal const string Vine = "vine";

    internal const int MaxVines = 24;

    /// <summary>
    /// Number of sources Top lists.
    /// </summary>
    private const int TopTemplates = 5;

    /// <summary>
    /// Shadow draws, counted as renderer material slots, that Shade lets keep casting.
    /// </summary>
    internal const int MaxShadowDraws = 600;

    /// <summary>
    /// Nearest eye distance in metres used when weighting a copy, so one right over the walking
    /// line cannot get an unbounded weight.
    /// </summary>
    private const float ShadeNear = 10f;

    /// <summary>
    /// Spacing along z between sampled points of the walking line.
    /// </summary>
    private const float ShadeStep = 8f;

    /// <summary>
    /// Scale that turns the small float weight into an int sort key; ShadeTop caps the product
    /// before rounding so it stays inside int range.
    /// </summary>
    private const float ShadeQuant = 65536f;

    private const float ShadeTop = 1e9f;

    /// <summary>
    /// Copies per bucket, vines included.
    /// </summary>
    private static readonly Dictionary<string, int> Copies = new();

    /// <summary>
    /// Refused copies keyed as "kind (reason)", sorted ordinally so the log order is stable.
    /// </summary>
    private static readonly SortedDictionary<string, int> Refusals = new(System.StringComparer.Ordinal);

    private static int _total;

    private static int _renderers;

    private static long _tris;

    private static int _colliders;

    private static int _shadows;

    /// <summary>
    /// Draws and copies whose shadows Shade switched off.
    /// </summary>
    private static int _switched;

    private static int _dark;

    private static int _glows;

    private static int _glowsDropped;

    private static int _waters;

    private static int _loops;

    private static int _bursts;

    private static int _sounds;

    private static int _soundsDropped;

    private static int _spawners;

    private static int _spawnersDropped;

    /// <summary>
    /// Rendered LOD0 tris and copy counts per source name, read by Top.
    /// </summary>
    private static readonly Dictionary<string, long> TrisBy = new(System.StringComparer.Ordinal);

    private static readonly Dictionary<string, int> CopiesBy = new(System.StringComparer.Ordinal);

    /// <summary>
    /// Every copy counted since Begin, waiting for Shade.
    /// </summary>
    private static readonly List<Caster> Casters = new();

    /// <summary>
    /// Rock ceiling share and rock cap from RockLimits; 1 and 0 mean the defaults.
    /// </summary>
    private static float _rockYield = 1f;

    private static int _rockMost;

    internal static int Total => _total;

    internal static int Shadows => _shadows;

    internal static int Glows => _glows;

    internal static int Waters => _waters;

    internal static int Sounds => _sounds;

    internal static int Spawners => _spawners;

    /// <summary>
    /// Call before each placement pass; every tally, the rock limits included, goes back to its
    /// default.
    /// </summary>
    internal static void Begin()
    {
        Copies.Clear();
        Refusals.Clear();
        TrisBy.Clear();
        CopiesBy.Clear();
        Casters.Clear();
        _total = _renderers = _colliders = _shadows = _switched = _dark = 0;
        _glows = _glowsDropped = _waters = _loops = _bursts = 0;
        _sounds = _soundsDropped = 0;
        _spawners = _spawnersDropped = 0;
        _tris = 0;
        _rockYield = 1f;
        _rockMost = 0;
    }

    internal static void RockLimits(float yield, int most)
    {
        // Yield applies only when strictly between 0 and 1, and is floored at one half: 0.3 gives
        // 0.5, 0.8 stays 0.8, while 0 or 1.2 give 1. A most of 500 becomes 320; zero or less keeps
        // the default cap.
        _rockYield = yield > 0f && yield < 1f ? Mathf.Max(yield, 0.5f) : 1f;
        _rockMost = most <= 0 ? 0 : Mathf.Min(most, MaxRocks);
    }

    // Copies of one kind counted so far.
    internal static int Bucket(string kind)
    {
        return Copies.TryGetValue(kind ?? "other", out int n) ? n : 0;
    }

    /// <summary>
    /// Asks Reason, and on a refusal records one refused copy under the kind and that reason.
    /// </summary>
    internal static bool Allow(string kind)
    {
        var why = Reason(kind ?? "other");
        if (why == null)
        {
            return true;
        }

        Refused(kind, 1, why);
        return false;
    }

    // The same gates, without recording a refusal.
    internal static bool Fits(string kind)
    {
        return Reason(kind ?? "other") == null;
    }

    /// <summary>
    /// Records a batch of refused copies under the reason that applies now, or "full" when the kind
    /// currently fits; zero or negative counts record nothing.
    /// </summary>
    internal static void Refused(string kind, int copies)
    {
        if (copies > 0)
        {
            Refused(kind, copies, Reason(kind ?? "other") ?? "full");
        }
    }

    /// <summary>
    /// Glow, water, sound and spawner slots are first come, first served; a refused glow, sound or
    /// spawner is tallied as dropped for Line, but a refused water is not.
    /// </summary>
    internal static bool TakeGlow()
    {
        if (_glows >= MaxGlows)
        {
            _glowsDropped++;
            return false;
        }

        _glows++;
        return true;
    }

    internal static bool TakeWater()
    {
        if (_waters >= MaxWaters)
        {
            return false;
        }

        _waters++;
        return true;
    }

    internal static bool TakeSound()
    {
        if (_sounds >= MaxSounds)
        {
            _soundsDropped++;
            return false;
        }

        _sounds++;
        return true;
    }

    internal static void Unsound(int voices)
    {
        // Gives voices back without going below zero, and treats a negative count as zero: 3
        // sounds less 5 voices leaves 0.
        _sounds = Mathf.Max(0, _sounds - Mathf.Max(0, voices));
    }

    internal static bool TakeSpawner()
    {
        if (_spawners >= MaxSpawners)
        {
            _spawnersDropped++;
            return false;
        }

        _spawners++;
        return true;
    }

    /// <summary>
    /// A null copy counts nothing. Otherwise the copy is filed under its kind, or "other", and only
    /// renderers that Drawn accepts add to the renderer and triangle totals.
    /// </summary>
    internal static void Count(string kind, GameObject made, GameObject source = null)
    {
        if (made == null)
        {
            return;
        }

        var bucket = kind ?? "other";
        Copies.TryGetValue(bucket, out var copies);
        Copies[bucket] = copies + 1;
        // Vines fill their bucket but not the overall total that MaxCopies is measured against.
        _total += bucket == Vine ? 0 : 1;

        // Culled LOD1 and LOD2 are not counted as drawn.
        var later = FinalAscentStartPool.LaterLods(made);

        var tris = 0L;
        var root = made.transform;
        // Disabled renderers are counted only when the source belongs to a valid scene; otherwise
        // they are skipped.
        var scene = source != null && source.scene.IsValid();
        var renderers = made.GetComponentsInChildren<Renderer>(true);
        foreach (var face in renderers)
        {
            if (!Drawn(face, later, scene, root))
            {
                continue;
            }

            _renderers++;
            var filter = face.GetComponent<MeshFilter>();
            var mesh = filter != null ? filter.sharedMesh : null;
            for (var sub = 0; mesh != null && sub < mesh.subMeshCount; sub++)
            {
                // Triangles per submesh are the index count divided by three, so a submesh of 300
                // indices adds 100.
                tris += mesh.GetIndexCount(sub) / 3;
            }
        }

        _tris += tris;

        // Copies of one prefab can pile up together; the top list names the source
        // so the budget can actually be cut there.
        var name = source != null ? FinalAscentStartPool.Plain(source.name) : "(" + bucket + ")";
        TrisBy.TryGetValue(name, out var spent);
        TrisBy[name] = spent + tris;
        CopiesBy.TryGetValue(name, out var kept);
        CopiesBy[name] = kept + 1;
        // Index keeps placement order as the final tie-break in Shade's sort.
        Casters.Add(new Caster { Made = made, Bucket = bucket, Scene = scene, Index = Casters.Count });

        // Colliders and water zones are counted on all children, active or not.
        _colliders += made.GetComponentsInChildren<Collider>(true).Length;
        _waters += made.GetComponentsInChildren<WaterZone>(true).Length;
        // Marks over their caps are removed or disabled here, before the next copy is counted.
        LimitMarks(made);

        foreach (var system in made.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Looping systems and one-shot bursts are tallied apart for the summary.
            if (system.main.loop)
            {
                _loops++;
            }
            else
            {
                _bursts++;
            }
        }
    }

    // Shadow draws under a fixed cap, spent per copy by how large it looks from the
    // walking line rather than in the order the copies were placed.
    internal static void Shade(FinalAscentStartPlot plot, float ahead)
    {
        // Runs over the copies collected by Count; ahead extends the walking line past plot.Zf.
        var walk = WalkLine(plot, ahead);
        // Roots of all counted copies, so Measure and Dark skip parts that belong to another
        // counted copy nested below this one.
        var roots = new HashSet<Transform>();
        foreach (var caster in Casters)
        {
            if (caster.Made != null)
            {
                roots.Add(caster.Made.transform);
            }
        }

        // Measured again here rather than trusted from the count.
        var gen = new List<Caster>(Casters.Count);
        var asked = 0;
        // Destroyed or inactive copies are neither ranked nor switched off.
        foreach (var caster in Casters)
        {
            if (caster.Made == null || !caster.Made.activeSelf)
            {
                continue;
            }

            // Works on a local copy of the struct, because a foreach variable cannot be passed by
            // ref.
            var c = caster;
            if (!Measure(ref c, roots))
            {
                continue;
            }

            // The pile's silhouette over its eye distance from the walking line, per draw.
            // The floor stops a pile right over the line from outweighing all others.
            var speck = Mathf.Max(0f, Distance(walk, c.X, c.Z));
            // Worked weight: a copy 4 m wide and 2 m tall has Size 4 × 6 = 24. At 30 m from the
            // line its eye distance is 30 − 2 = 28, and with 4 draws the weight is 24 / (784 × 2)
            // ≈ 0.0153, a key of about 1003. Vines weigh 0.
            var eye = Mathf.Max(speck - 0.5f * c.Wide, ShadeNear);
            var subtended = c.Bucket == Vine ? 0f : c.Size / (eye * eye * Mathf.Sqrt(c.Draws));
            c.Key = Mathf.RoundToInt(Mathf.Min(subtended * ShadeQuant, ShadeTop));
            // Gap stores the distance in quarter metres as an int: 30 m gives 120, which prints
            // back as 30 m.
            c.Gap = Mathf.RoundToInt(speck * 4f);
            // Landmarks rank ahead of every other bucket, whatever their weight.
            c.Rank = c.Bucket == "landmarks" ? 0 : 1;

            asked += c.Draws;
            gen.Add(c);
        }

        // Sorts by rank, then larger key, then earlier placement, so equal inputs give the same
        // order on every run.
        gen.Sort((a, b) =>
            a.Rank != b.Rank ? a.Rank.CompareTo(b.Rank) :
            a.Key != b.Key ? b.Key.CompareTo(a.Key) : a.Index.CompareTo(b.Index));

        // Kept and switched off are reported apart per bucket.
        var low = new SortedDictionary<string, int[]>(System.StringComparer.Ordinal);
        var piles = 0;
        var full = false;
        foreach (var caster in gen)
        {
            if (!low.TryGetValue(caster.Bucket, out var tally))
            {
                // Per bucket: kept copies, copies seen, and the farthest gap among the kept ones.
                tally = new int[3];
                low[caster.Bucket] = tally;
            }

            tally[1]++;
            // The first copy that does not fit sets full, so smaller copies after it are switched
            // off too instead of filling the room left.
            if (!full && _shadows + caster.Draws <= MaxShadowDraws)
            {
                _shadows += caster.Draws;
                piles++;
                tally[0]++;
                tally[2] = Mathf.Max(tally[2], caster.Gap);
            }
            else
            {
                // Once the cap is reached, every remaining copy goes dark.
                full = true;
                Dark(caster.Made, roots);
                _switched += caster.Draws;
                _dark++;
            }
        }

        // Emptied, so a second Shade has nothing to rank until Count runs again.
        Casters.Clear();

        var en = CultureInfo.InvariantCulture;
        var parts = new List<string>();
        foreach (var pair in low)
        {
            // Each bucket prints as kept/seen, plus the farthest kept distance in metres when any
            // copy was kept.
            parts.Add(pair.Key + " " + pair.Value[0] + "/" + pair.Value[1] +
                (pair.Value[0] > 0 ? " to " + (pair.Value[2] / 4f).ToString("F0", en) + " m" : ""));
        }

        Plugin.Log.LogInfo(Tag + " Start shadows: " + _shadows + " of " + asked + " draws on " +
            piles + " of " + gen.Count + " copies (cap " + MaxShadowDraws + "; " +
            "landmarks, then shadow size over distance to the walking line per draw): " +
            string.Join(", ", parts) + "; " + _dark + " copies " +
            "(" + _switched + " draws) switched off.");
    }

    // Keeps shadows on the largest copies and switches them off on the rest; copies with
    // nothing measurable are left as they are.
    internal static int KeepBiggestShadows(List<GameObject> copies, int most)
    {
        var roots = new HashSet<Transform>();
        foreach (var copy in copies)
        {
            if (copy != null)
            {
                roots.Add(copy.transform);
            }
        }

        var gen = new List<Caster>(copies.Count);
        for (var i = 0; i < copies.Count; i++)
        {
            var caster = new Caster { Made = copies[i], Index = i };
            if (caster.Made != null && Measure(ref caster, roots))
            {
                caster.Key = Mathf.RoundToInt(Mathf.Min(caster.Size * 16f, ShadeTop));
                gen.Add(caster);
            }
        }

        gen.Sort((a, b) => a.Key != b.Key ? b.Key.CompareTo(a.Key) : a.Index.CompareTo(b.Index));
        var keep = Mathf.Clamp(most, 0, gen.Count);
        for (var i = keep; i < gen.Count; i++)
        {
            Dark(gen[i].Made, roots);
        }

        return keep;
    }

    // Drawn, shadow-casting renderers only; parts of nested copies are left to those copies.
    private static bool Measure(ref Caster c, HashSet<Transform> roots)
    {
        var root = c.Made.transform;
        var later = FinalAscentStartPool.LaterLods(c.Made);
        var lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var hi = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        var draws = 0;
        foreach (var face in c.Made.GetComponentsInChildren<Renderer>(true))
        {
            if (face.shadowCastingMode == ShadowCastingMode.Off ||
                !Drawn(face, later, c.Scene, root) || Nested(face.transform, root, roots))
            {
                continue;
            }

            draws += Mathf.Max(1, face.sharedMaterials.Length);
            var filter = face.GetComponent<MeshFilter>();
            // Skinned renderers hold their mesh on the renderer, not on a MeshFilter.
            var mesh = face is SkinnedMeshRenderer skinned ? skinned.sharedMesh :
                filter != null ? filter.sharedMesh : null;
            if (mesh != null)
            {
                Grow(face.transform, mesh.bounds, ref lo, ref hi);
            }
        }

        if (draws == 0)
        {
            return false;
        }

        c.Draws = draws;
        // If lo is still at MaxValue, no box grew; Wide and Size stay 0, so Shade gives such a
        // copy a key of 0.
        if (hi.x < lo.x)
        {
            // No mesh bounds: the copy's own position stands in.
            c.X = root.position.x;
            c.Z = root.position.z;
            return true;
        }

        var wide = Mathf.Max(hi.x - lo.x, hi.z - lo.z);
        c.X = 0.5f * (lo.x + hi.x);
        c.Z = 0.5f * (lo.z + hi.z);
        c.Wide = wide;
        // Size is the footprint width times width plus height: a 4 × 4 × 2 box gives 4 × 6 = 24.
        c.Size = wide * (wide + hi.y - lo.y);
        return true;
    }

    /// <summary>
    /// Particle renderers and later-LOD renderers never count, and disabled renderers count only
    /// for scene sources. The transform must also pass FinalAscentStartPool.Active against the
    /// copy's root.
    /// </summary>
    private static bool Drawn(Renderer face, HashSet<Renderer> later, bool scene, Transform root)
    {
        return !(face is ParticleSystemRenderer) && !later.Contains(face) &&
            (face.enabled || scene) && FinalAscentStartPool.Active(face.transform, root);
    }

    // A part below another listed copy's root belongs to that copy.
    private static bool Nested(Transform part, Transform root, HashSet<Transform> roots)
    {
        // The walk stops at the copy's own root, so that root never counts as nested; a part that
        // is itself another listed root does.
        for (var t = part; t != null && t != root; t = t.parent)
        {
            if (roots.Contains(t))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Switches off shadow casting on every non-particle renderer of the copy, drawn or not, except
    /// those that belong to nested copies.
    /// </summary>
    private static void Dark(GameObject made, HashSet<Transform> roots)
    {
        var root = made.transform;
        foreach (var face in made.GetComponentsInChildren<Renderer>(true))
        {
            if (face is not ParticleSystemRenderer && !Nested(face.transform, root, roots))
            {
                face.shadowCastingMode = ShadowCastingMode.Off;
            }
        }
    }

    // Where the climber will stand and have stood: the walk line up to the eye point,
    // as segments for a perpendicular distance to a point.
    private static List<Vector2> WalkLine(FinalAscentStartPlot plot, float ahead)
    {
        // Example: anchor z 0, Zf 20 and ahead 5 give an end of 25 and points at z 0, 8, 16, 24
        // and 25, each x taken from plot.PathX. A span of zero or less leaves only the anchor
        // point.
        var line = new List<Vector2> { new(plot.Anchor.x, plot.Anchor.z) };
        var end = plot.Zf + Mathf.Max(0f, ahead);
        var span = end - plot.Anchor.z;
        for (var i = 1; i * ShadeStep < span; i++)
        {
            var z = plot.Anchor.z + i * ShadeStep;
            line.Add(new Vector2(plot.PathX(z), z));
        }

        if (span > 0f)
        {
            line.Add(new Vector2(plot.PathX(end), end));
        }

        return line;
    }

    /// <summary>
    /// Takes the nearest point on each segment by clamping the projection to the segment's ends.
    /// The last point pairs with itself, so a one-point line gives a plain point distance.
    /// </summary>
    private static float Distance(List<Vector2> line, float x, float z)
    {
        var best = float.MaxValue;
        for (var i = 0; i < line.Count; i++)
        {
            var a = line[i];
            var b = i + 1 < line.Count ? line[i + 1] : a;
            var dx = b.x - a.x;
            var dz = b.y - a.y;
            var len = dx * dx + dz * dz;
            var t = len <= 0f ? 0f : Mathf.Clamp01(((x - a.x) * dx + (z - a.y) * dz) / len);
            var ex = a.x + t * dx - x;
            var ez = a.y + t * dz - z;
            best = Mathf.Min(best, ex * ex + ez * ez);
        }

        return Mathf.Sqrt(best);
    }

    /// <summary>
    /// Transforms all eight corners of a local box, with bits 0, 1 and 2 of i picking the low or
    /// high side on x, y and z, so a rotated mesh still yields a box around its world corners.
    /// </summary>
    private static void Grow(Transform part, Bounds box, ref Vector3 lo, ref Vector3 hi)
    {
        var m = part.localToWorldMatrix;
        var c = box.center;
        var e = box.extents;
        for (var i = 0; i < 8; i++)
        {
            var corner = m.MultiplyPoint3x4(new Vector3(
                (i & 1) == 0 ? c.x - e.x : c.x + e.x,
                (i & 2) == 0 ? c.y - e.y : c.y + e.y,
                (i & 4) == 0 ? c.z - e.z : c.z + e.z));
            lo = Vector3.Min(lo, corner);
            hi = Vector3.Max(hi, corner);
        }
    }

    internal static string Line(double seconds)
    {
        var en = CultureInfo.InvariantCulture;
        // The five main kinds always print in this order, even at zero; any other bucket follows
        // after them.
        string[] order = { "rock", "plant", "cover", "tall", "landmarks" };
        var parts = new List<string>();
        foreach (var kind in order)
        {
            Copies.TryGetValue(kind, out var n);
            parts.Add((kind == "rock" || kind == "plant" ? kind + "s" : kind) + " " + n.ToString("N0", en));
        }

        foreach (var pair in Copies)
        {
            if (pair.Key != "rock" && pair.Key != "plant" && pair.Key != "cover" &&
                pair.Key != "tall" && pair.Key != "landmarks")
            {
                parts.Add(pair.Key + " " + pair.Value.ToString("N0", en) +
                    (pair.Key == Vine ? " outside the cap" : ""));
            }
        }

        var line = "Start budget: " + _total.ToString("N0", en) + " copies (" + string.Join(", ", parts) +
            "), " + _renderers.ToString("N0", en) + " rendered LOD0 renderers, " +
            (_tris / 1e6).ToString("F2", en) + " M rendered LOD0 tris, " +
            _colliders.ToString("N0", en) + " colliders, " + _shadows.ToString("N0", en) +
            " shadow draws " + "(" + _switched + " on " + _dark + " copies switched off), " +
            _glows + " glow marks, " + _waters + " water surfaces, " +
            _loops + "+" + _bursts + " particle systems, " + _sounds + " sound(s), " +
            "place " + seconds.ToString("F2", en) + " s.";
        if (Refusals.Count > 0)
        {
            var parts2 = new List<string>();
            foreach (var pair in Refusals)
            {
                parts2.Add(pair.Key + " " + pair.Value.ToString("N0", en));
            }

            line += " Refused: " + string.Join(", ", parts2) + ".";
        }

        var dropped = new List<string>();
        AddDropped(dropped, _glowsDropped, "glow mark");
        AddDropped(dropped, _soundsDropped, "sound source");
        AddDropped(dropped, _spawnersDropped, "spawner");
        if (dropped.Count > 0)
        {
            line += " Dropped over the cap: " + string.Join(", ", dropped) + ".";
        }

        line += Top(en);
        // Only time strictly over MaxSeconds adds the over-budget note; exactly 1 s does not.
        return seconds <= MaxSeconds ? line : line + " Over the placement budget of " +
            MaxSeconds.ToString("F0", en) + " s.";
    }

    /// <summary>
    /// Checks in order: vine cap, overall copies, bucket cap, then load ceiling. The first hit
    /// names the reason; null means the copy is allowed.
    /// </summary>
    private static string Reason(string bucket)
    {
        if (bucket == Vine)
        {
            return Bucket(bucket) >= MaxVines ? "bucket" : null;
        }

        if (_total >= MaxCopies)
        {
            return "copies";
        }

        var cap = Cap(bucket);
        // A cap of 0 means the kind has no bucket cap, as for tall or landmarks.
        if (cap > 0 && Bucket(bucket) >= cap)
        {
            return "bucket";
        }

        // Example: 1,250 renderers (0.5), 2,000,000 tris (0.8) and 300 colliders (0.2) give a load
        // of 0.8, which still allows cover at 0.9. At 0.9, cover is refused while plants continue
        // until 0.95.
        return Load() >= Ceiling(bucket) ? "LOD0" : null;
    }

    private static int Cap(string bucket)
    {
        return bucket switch
        {
            "rock" => _rockMost > 0 ? _rockMost : MaxRocks,
            "plant" => MaxPlants,
            "cover" => MaxCover,
            _ => 0
        };
    }

    // Share of the LOD0 load at which a kind is refused.
    private static float Ceiling(string bucket)
    {
        // Rocks use the yield from RockLimits; kinds not listed are refused only at the full load.
        return bucket switch
        {
            "rock" => _rockYield,
            "cover" => 0.9f,
            "plant" or "tall" => 0.95f,
            _ => 1f
        };
    }

    private static float Load()
    {
        return Mathf.Max(Mathf.Max(_renderers / (float)MaxRenderers, _tris / (float)MaxTris),
            _colliders / (float)MaxColliders);
    }

    private static void Refused(string kind, int copies, string why)
    {
        var key = (kind ?? "other") + " (" + why + ")";
        Refusals.TryGetValue(key, out var n);
        Refusals[key] = n + copies;
    }

    // Heaviest sources by rendered LOD0 tris, so the printed list says which source to cut.
    private static string Top(CultureInfo en)
    {
        var ranked = new List<KeyValuePair<string, long>>(TrisBy);
        // Heaviest first, with ties broken by ordinal name; lists up to five sources that have any
        // tris.
        ranked.Sort((a, b) => a.Value == b.Value
            ? string.CompareOrdinal(a.Key, b.Key) : b.Value.CompareTo(a.Value));
        var parts = new List<string>();
        var i = 0;
        while (i < ranked.Count && parts.Count < TopTemplates && ranked[i].Value > 0)
        {
            CopiesBy.TryGetValue(ranked[i].Key, out var copies);
            parts.Add(ranked[i].Key + " " + (ranked[i].Value / 1e6).ToString("F2", en) +
                " M (" + copies + ")");
            i++;
        }

        return parts.Count > 0 ? " Top rendered LOD0 tris: " + string.Join(", ", parts) + "." : "";
    }

    // Glow marks, sound sources and spawners over their caps are removed or switched off.
    private static void LimitMarks(GameObject made)
    {
        // Over-cap glow marks and spawners are destroyed as components, while sounds are only
        // disabled. BerryBush and SingleItemSpawner share the spawner cap.
        foreach (var mark in made.GetComponentsInChildren<BakedVolumeLight>(true))
        {
            if (_glows >= MaxGlows)
            {
                Object.DestroyImmediate(mark);
                _glowsDropped++;
            }
            else
            {
                _glows++;
            }
        }

        foreach (var voice in made.GetComponentsInChildren<AudioSource>(true))
        {
            if (_sounds >= MaxSounds)
            {
                voice.enabled = false;
                _soundsDropped++;
            }
            else
            {
                _sounds++;
            }
        }

        foreach (var spawner in made.GetComponentsInChildren<BerryBush>(true))
        {
            if (_spawners >= MaxSpawners)
            {
                Object.DestroyImmediate(spawner);
                _spawnersDropped++;
            }
            else
            {
                _spawners++;
            }
        }

        foreach (var spawner in made.GetComponentsInChildren<SingleItemSpawner>(true))
        {
            if (_spawners >= MaxSpawners)
            {
                Object.DestroyImmediate(spawner);
                _spawnersDropped++;
            }
            else
            {
                _spawners++;
            }
        }
    }

    private static void AddDropped(List<string> into, int count, string what)
    {
        if (count > 0)
        {
            // Plural only above one: "1 spawner", "3 spawners".
            into.Add(count.ToString() + " " + what + (count == 1 ? "" : "s"));
        }
    }

    /// <summary>
    /// Count sets Made, Bucket, Scene and Index; Measure fills Draws, X, Z, Wide and Size; Shade
    /// fills Rank, Key and Gap.
    /// </summary>
    private struct Caster
    {
        internal GameObject Made;
        internal string Bucket;
        internal bool Scene;
        internal int Index;
        internal int Draws;
        internal float X;
        internal float Z;
        internal float Wide;
        internal float Size;
        internal int Rank;
        internal int Key;
        internal int Gap;
    }
}
