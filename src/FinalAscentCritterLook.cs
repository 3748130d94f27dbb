/*
 * Builds low-poly, vertex-coloured meshes for fifteen critter poses, and batches their per-frame
 * instances for instanced drawing. Each pose's builder method composes primitives (tubes,
 * ellipsoids, small cones, flat strips and a spiral shell) into one FinalAscentSeaLife.Builder. It
 * then sets per-vertex swing weights, which the matching Motion values animate. MeshOf bakes a
 * pose on first request and caches it by enum index. Batch collects position, heading, phase and
 * tint per instance, packs all kinds into one structured buffer in enum order on each Draw, and
 * draws each kind's slice with its cached mesh and motion. Every primitive zeroes the weights of
 * what it builds, so each Weigh call has to come after the geometry it targets.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using static TrueFinalAscent.FinalAscentSummitScree;

namespace TrueFinalAscent;

// Procedural meshes and motion for the sea critters. Each kind's mesh is
// built once on first use and shared by every instance of that kind.
internal static class FinalAscentCritterLook
{
    /// <summary>
    /// Matches the number of distinct enum values, Cucumber through SquidJet (0 to 14). It sizes
    /// the mesh cache and every per-kind array in Batch, so adding a pose means raising it too.
    /// </summary>
    internal const int Kinds = 15;
    /// <summary>
    /// Height of the seahorse dorsal fin's first corner, where Seahorse roots the fin.
    /// </summary>
    internal const float SeahorseMid = 0.05f;
    /// <summary>
    /// Height of the duster tube's top station; the tube rises from y = -0.02 up to this.
    /// </summary>
    internal const float DusterTop = 0.12f;

    /// <summary>
    /// Values serve directly as array indices into Meshes and the Batch arrays, so they must stay
    /// contiguous from zero and below Kinds.
    /// </summary>
    internal enum Kind
    {
        /// <summary>
        /// Paired poses such as Crab/CrabClaw, Snail/SnailShell and Octopus/OctopusJet are separate
        /// meshes built by the same method with a different flag.
        /// </summary>
        Cucumber, Crab, CrabClaw, Snail, SnailShell,
        Hermit, HermitShell, DusterTube, DusterCrown,
        Octopus, OctopusJet, Ray, Seahorse, Squid, SquidJet,
        // The out-of-shell poses under their fuller names: the same meshes as Snail and Hermit.
        SnailOut = Snail, HermitOut = Hermit,
    }

    /// <summary>
    /// Filled lazily by MeshOf, where a null slot means the kind has not been baked yet; slots are
    /// never cleared in this class.
    /// </summary>
    private static readonly Mesh[] Meshes = new Mesh[Kinds];

    // How each one moves.
    internal static FinalAscentSeaLife.Motion MotionOf(Kind kind) => kind switch
    {
        Kind.Cucumber => new FinalAscentSeaLife.Motion { Bend = 0.008f, WaveK = 22f, Rate = 0.6f },
        // Lateral gait: alternating legs lag one another along the body.
        Kind.Crab => new FinalAscentSeaLife.Motion { Bend = 0.012f, WaveK = 0f, Flap = 0.016f, FlapLag = 11f, Rate = 16f },
        Kind.CrabClaw => new FinalAscentSeaLife.Motion { Flap = 0.045f, FlapLag = 0f, Rate = 5f },
        Kind.Snail => new FinalAscentSeaLife.Motion { Bend = 0.002f, WaveK = 40f, Flap = 0.004f, FlapLag = 0f, Rate = 1.2f },
        Kind.Hermit => new FinalAscentSeaLife.Motion { Bend = 0.008f, WaveK = 0f, Flap = 0.01f, FlapLag = 14f, Rate = 11f },
        Kind.DusterCrown => new FinalAscentSeaLife.Motion { Bend = 0.005f, WaveK = 0f, Flap = 0.005f, FlapLag = 60f, Rate = 1.6f },
        Kind.Octopus => new FinalAscentSeaLife.Motion { Bend = 0.018f, WaveK = 12f, Flap = 0.025f, FlapLag = 6f, Rate = 1f },
        Kind.OctopusJet => new FinalAscentSeaLife.Motion { Bend = 0.03f, WaveK = 11f, Flap = 0.012f, FlapLag = 0f, Rate = 7f },
        Kind.Ray => new FinalAscentSeaLife.Motion { Bend = 0.02f, WaveK = 9f, Flap = 0.06f, FlapLag = 7f, Rate = 6f },
        Kind.Seahorse => new FinalAscentSeaLife.Motion { Bend = 0.006f, WaveK = 0f, Rate = 20f },
        Kind.Squid => new FinalAscentSeaLife.Motion { Bend = 0.03f, WaveK = 14f, Flap = 0.025f, FlapLag = 9f, Rate = 3f },
        Kind.SquidJet => new FinalAscentSeaLife.Motion { Bend = 0.012f, WaveK = 18f, Flap = 0.02f, FlapLag = 6f, Rate = 9f },
        _ => default,
    };

    /// <summary>
    /// Builds and bakes with Done only on the first call for a kind; later calls return the same
    /// Mesh object, so every instance of the kind shares it and a change to it shows on all of
    /// them.
    /// </summary>
    internal static Mesh MeshOf(Kind kind)
    {
        // SnailOut and HermitOut share the values of Snail and Hermit, so they land in the same
        // cache slot.
        int i = (int)kind;
        if (Meshes[i] == null) Meshes[i] = Raw(kind).Done();
        return Meshes[i];
    }

    // The unbaked mesh.
    internal static FinalAscentSeaLife.Builder Raw(Kind kind)
    {
        // Each call makes a fresh Builder, so Raw can give an unbaked copy without touching the
        // cache; the name is the prefix plus the enum's name.
        var b = new FinalAscentSeaLife.Builder { Name = "FA_Critter_" + kind };
        switch (kind)
        {
            case Kind.Cucumber: Cucumber(b); break;
            case Kind.Crab: Crab(b, clawOnly: false); break;
            case Kind.CrabClaw: Crab(b, clawOnly: true); break;
            case Kind.Snail: Snail(b, out_: true); break;
            case Kind.SnailShell: Snail(b, out_: false); break;
            case Kind.Hermit: Hermit(b, out_: true); break;
            case Kind.HermitShell: Hermit(b, out_: false); break;
            case Kind.DusterTube: DusterTube(b); break;
            case Kind.DusterCrown: DusterCrown(b); break;
            case Kind.Octopus: Octopus(b, jet: false); break;
            case Kind.OctopusJet: Octopus(b, jet: true); break;
            case Kind.Ray: Ray(b); break;
            case Kind.Squid: Squid(b, jet: false); break;
            case Kind.SquidJet: Squid(b, jet: true); break;
            // Seahorse is the fallthrough: Kind.Seahorse and any value not listed above both build
            // a seahorse.
            default: Seahorse(b); break;
        }
        return b;
    }

    /// <summary>
    /// Alpha is always fixed at 1.
    /// </summary>
    internal static Color Rgb(float r, float g, float b) => new(r, g, b, 1f);

    // Local-space swing weights, set per corner at build time.
    internal static void Weigh(FinalAscentSeaLife.Builder b, int from,
        Func<Vector3, Vector2> w)
    {
        // Overwrites W by index from `from` up to the current vertex count, so it covers
        // everything built since `from`, not only the last part, and W must already hold an entry
        // per vertex. Calling it after more parts are added sweeps those parts in too, as Cucumber
        // and Octopus rely on.
        for (int i = from; i < b.V.Count; i++) b.W[i] = w(b.V[i]);
    }

    private static void Still(FinalAscentSeaLife.Builder b, int from)
    {
        // Zeroes every weight from `from` to the end of W. Each primitive calls this on its own
        // start, which is why a Weigh for that primitive must come after it.
        for (int i = from; i < b.W.Count; i++) b.W[i] = Vector2.zero;
    }

    // Per-vertex roughness keyed off the *position*, so symmetric left/right
    // pairs end up uneven.
    internal static float Speck(Vector3 p, uint salt)
    {
        // Each coordinate is quantised to 1/4096 units. For example, x = 0.05 gives 205 while x =
        // -0.05 gives -205, which becomes a very large uint, so mirrored corners hash differently.
        // Corners within about 1/8192 of each other on every axis share a value.
        var s = (uint)Mathf.RoundToInt(p.x * 4096f);
        var t = (uint)Mathf.RoundToInt(p.y * 4096f);
        var u = (uint)Mathf.RoundToInt(p.z * 4096f);
        // The salt is mixed only into the x term, so different salts give different patterns for
        // the same position.
        return Roll(Mix(s ^ salt, t, u), 1);
    }

    // A ring-based tube along a path, with an optional cap at either end.
    internal static int Tube(FinalAscentSeaLife.Builder b, Vector3[] path, float[] radii,
        int sides, Color[] cols, bool capA = false, bool capB = false,
        Func<int, float, Vector3, Color> paint = null)
    {
        // Ring i occupies indices start + i*sides through start + i*sides + sides - 1. The caps
        // and DusterTube's mouth code index rings by this layout.
        var start = b.V.Count;
        int n = path.Length;
        var frame = Vector3.zero;
        for (int i = 0; i < n; i++)
        {
            // Uses a central difference inside the path and a one-sided difference at each end, so
            // at least two path points are needed; repeated neighbouring points give a zero
            // tangent.
            var tangent = (path[Mathf.Min(i + 1, n - 1)] - path[Mathf.Max(i - 1, 0)]).normalized;
            if (i == 0) // a heuristic, not transport: the seam only has to read
            {
                // Switches to forward for near-vertical tangents so the projection stays non-zero.
                // A horizontal path gets an up-pointing frame, which puts ring corner 0 on top;
                // paint callbacks use that through cos(2πa).
                var seed = Mathf.Abs(tangent.y) > 0.9f ? Vector3.forward : Vector3.up;
                frame = (seed - tangent * Vector3.Dot(seed, tangent)).normalized;
            }
            else frame = (frame - tangent * Vector3.Dot(frame, tangent)).normalized;
            var binormal = Vector3.Cross(tangent, frame);
            for (int s = 0; s < sides; s++)
            {
                // Corner s sits at angle 2π·s/sides around the path; paint receives s/sides, a
                // fraction in [0, 1).
                var a = 2f * Mathf.PI * s / sides;
                var at = path[i] + (frame * Mathf.Cos(a) + binormal * Mathf.Sin(a)) * radii[i];
                // cols may be null when paint is given; otherwise it needs one colour per path
                // point, and radii always needs one radius per point.
                b.Add(at, paint != null ? paint(i, (float)s / sides, at) : cols[i]);
            }
        }
        // Each side of each ring pair becomes two triangles. For example, 5 points with 4 sides
        // give 20 corners and 32 wall triangles.
        for (int i = 0; i + 1 < n; i++)
        {
            int r0 = start + i * sides, r1 = r0 + sides;
            for (int s = 0; s < sides; s++)
            {
                int s2 = (s + 1) % sides;
                b.Tri(r0 + s, r0 + s2, r1 + s);
                b.Tri(r0 + s2, r1 + s2, r1 + s);
            }
        }
        if (capA)
        {
            // The cap point sits 0.6 of the end radius beyond the path, giving a blunt cone
            // instead of a flat disc. Cap A's fan winds opposite to cap B's because the two caps
            // face opposite ends.
            var back = (path[0] - path[1]).normalized;
            var nose = path[0] + back * (radii[0] * 0.6f);
            // Cap corners are painted as ring position 0 of their end station.
            int e = b.Add(nose, paint != null ? paint(0, 0f, nose) : cols[0]);
            for (int s = 0; s < sides; s++) b.Tri(e, start + ((s + 1) % sides), start + s);
        }
        if (capB)
        {
            var fwd = (path[n - 1] - path[n - 2]).normalized;
            int r1 = start + (n - 1) * sides;
            var tip = path[n - 1] + fwd * (radii[n - 1] * 0.6f);
            int e = b.Add(tip, paint != null ? paint(n - 1, 0f, tip) : cols[n - 1]);
            for (int s = 0; s < sides; s++) b.Tri(e, r1 + s, r1 + ((s + 1) % sides));
        }
        // Every new corner, caps included, starts motionless; callers weight them afterwards
        // through the returned start index.
        Still(b, start);
        return start;
    }

    /// <summary>
    /// Gives a cols array where every ring has the same colour.
    /// </summary>
    private static Color[] Same(Color c, int n)
    {
        var arr = new Color[n];
        for (int i = 0; i < n; i++) arr[i] = c;
        return arr;
    }

    // An ellipsoid centred on `c` with radii `r`, painted by each corner's
    // direction from the centre.
    internal static int Blob(FinalAscentSeaLife.Builder b, Vector3 c, Vector3 r, int stacks, int slices,
        Func<Vector3, Color> paint)
    {
        // Layout: the top pole at start, then stacks-1 rings of `slices` corners, then the bottom
        // pole. For example, 6 stacks and 12 slices give 62 corners and 120 triangles.
        int start = b.V.Count;
        // paint receives the unit direction, not the scaled position. Thresholds like p.y > -0.1
        // therefore pick bands on a unit sphere whatever the radii, and any Speck inside paint is
        // keyed off that direction.
        b.Add(c + new Vector3(0f, r.y, 0f), paint(Vector3.up)); // 0 = top
        for (int k = 1; k < stacks; k++)
        {
            float v = Mathf.PI * k / stacks;
            float cy = Mathf.Cos(v), sy = Mathf.Sin(v);
            for (int j = 0; j < slices; j++)
            {
                float h = 2f * Mathf.PI * j / slices;
                // Slice 0 faces +Z; the direction is scaled per axis by r, so the result is an
                // ellipsoid.
                var dir = new Vector3(sy * Mathf.Sin(h), cy, sy * Mathf.Cos(h));
                b.Add(c + Vector3.Scale(dir, r), paint(dir));
            }
        }
        int bot = b.Add(c - new Vector3(0f, r.y, 0f), paint(Vector3.down));
        for (int j = 0; j < slices; j++) b.Tri(start, start + 1 + j, start + 1 + ((j + 1) % slices));
        // Bands between consecutive rings; with stacks = 2 there are none and both fans meet the
        // single ring.
        for (int k = 0; k + 2 < stacks; k++)
        {
            int r0 = start + 1 + k * slices, r1 = r0 + slices;
            for (int j = 0; j < slices; j++)
            {
                int j2 = (j + 1) % slices;
                b.Tri(r0 + j, r1 + j, r0 + j2);
                b.Tri(r0 + j2, r1 + j, r1 + j2);
            }
        }
        // Index of the last ring for the bottom fan; stacks must be at least 2 for it to exist.
        int last = start + 1 + (stacks - 2) * slices;
        for (int j = 0; j < slices; j++) b.Tri(bot, last + ((j + 1) % slices), last + j);
        Still(b, start);
        return start;
    }

    internal static int Blob(FinalAscentSeaLife.Builder b, Vector3 c, Vector3 r, int stacks, int slices, Color col)
        => Blob(b, c, r, stacks, slices, _ => col);

    // A short three-sided cone standing out along `n`.
    private static void Wart(FinalAscentSeaLife.Builder b, Vector3 p, Vector3 n, float r, float h,
        Color foot, Color tip)
    {
        // Makes a base frame perpendicular to n, switching the reference axis when n is near
        // vertical so the cross product cannot vanish.
        var t = Vector3.Cross(n, Mathf.Abs(n.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
        var k = Vector3.Cross(n, t);
        int start = b.V.Count;
        for (int s = 0; s < 3; s++)
        {
            var a = 2f * Mathf.PI * s / 3f;
            // Base corners sit 0.3·r back along -n, so the cone's foot lies below p. Only the
            // three side faces are built; the base is left open.
            b.Add(p - n * (0.3f * r) + (t * Mathf.Cos(a) + k * Mathf.Sin(a)) * r, foot);
        }
        int apex = b.Add(p + n * h, tip);
        b.Tri(start, start + 1, apex);
        b.Tri(start + 1, start + 2, apex);
        b.Tri(start + 2, start, apex);
        Still(b, start);
    }

    // A flat membrane: two verts per station, one to either side of the path.
    private static int Strip(FinalAscentSeaLife.Builder b, Vector3[] path, Vector3[] across,
        float[] half, Color[] cols)
    {
        // Corner 2i is on the -across side of station i and 2i+1 on the +across side. across
        // should be unit length for half to be the true half-width.
        int start = b.V.Count;
        for (int i = 0; i < path.Length; i++)
        {
            b.Add(path[i] - across[i] * half[i], cols[i]);
            b.Add(path[i] + across[i] * half[i], cols[i]);
        }
        for (int i = 0; i + 1 < path.Length; i++)
        {
            int c = start + 2 * i;
            // Two triangles per gap between stations, one layer only.
            b.Tri(c, c + 1, c + 2);
            b.Tri(c + 1, c + 3, c + 2);
        }
        Still(b, start);
        return start;
    }

    // Rotate everything from `from` about the x axis by `pitch` degrees,
    // then shift it.
    private static void Place(FinalAscentSeaLife.Builder b, int from, float pitch, Vector3 shift)
    {
        // Rotates about x (y' = y·cos - z·sin, z' = y·sin + z·cos), then adds shift. With pitch 0
        // it is a pure translation, which Snail and Hermit use for their second call.
        float a = pitch * Mathf.Deg2Rad;
        float cs = Mathf.Cos(a), sn = Mathf.Sin(a);
        for (int i = from; i < b.V.Count; i++)
        {
            var v = b.V[i];
            b.V[i] = new Vector3(v.x, v.y * cs - v.z * sn, v.y * sn + v.z * cs) + shift;
        }
    }

    // ----------------------------------------------------- the cucumber --

    private static void Cucumber(FinalAscentSeaLife.Builder b)
    {
        // Eleven stations along z from -0.13 to 0.13, 0.026 apart, with small sine wobbles in x
        // and y; the radii taper toward both ends.
        var path = new Vector3[11];
        var radius = new[] { 0.016f, 0.03f, 0.040f, 0.046f, 0.05f, 0.05f, 0.049f, 0.046f, 0.040f, 0.03f, 0.016f };
        for (int i = 0; i < 11; i++)
        {
            float t = Mathf.Lerp(-0.13f, 0.13f, i / 10f);
            path[i] = new Vector3(0.004f * Mathf.Sin(i * 1.3f), 0.04f + 0.004f * Mathf.Sin(i * 0.9f), t);
        }
        int body = Tube(b, path, radius, 10, null, true, true,
            (i, a, p) =>
            {
                // With a near-horizontal path, ring corner 0 faces up, so cos > -0.2 marks roughly
                // the upper 56% of the ring as speckled grey back and the rest as pale belly.
                bool top = Mathf.Cos(a * Mathf.PI * 2f) > -0.2f;
                float n = 0.82f + 0.14f * Speck(p, 3084);
                return top ? Rgb(0.70f * n, 0.72f * n, 0.74f * n) : Rgb(0.90f, 0.90f, 0.88f);
            });

        // Flatten the underside so it sits on the ground.
        for (int v = body; v < b.V.Count; v++)
        {
            // Runs before any spines exist, so only the tube and its caps are reshaped.
            var p = b.V[v];
            const float belly = 0.04f;
            // Below y 0.04 the squash is 0.55, above it 0.85. For example, a bottom corner at
            // -0.01 becomes 0.04 - 0.05·0.55 = 0.0125, then 0.0005 after the drop. A top corner at
            // 0.09 becomes 0.0825, then 0.0705, and the centre line at 0.04 lands at 0.028.
            p.y = p.y < belly ? belly + (p.y - belly) * 0.55f : belly + (p.y - belly) * 0.85f;
            p.y -= 0.012f;
            b.V[v] = p;
        }

        // Thirty spines scattered over the back, each leaning out from the
        // body at its own angle.
        var salt = 49345u;
        for (int k = 0; k < 30; k++)
        {
            // Two rolls per spine from one salt, at indices 2k and 2k+1. yy is the spine's
            // position along z, and lean is its angle around the body.
            float yy = -0.11f + 0.22f * Roll(salt, 2 * k);
            float lean = Mathf.Lerp(-1.6f, 1.6f, Roll(salt, 2 * k + 1)); // radians
            // The root radius shrinks toward the ends to follow the taper. For example, yy = 0.11
            // gives 0.047·(1 - 0.786⁴) ≈ 0.029.
            float baseR = 0.047f * (1f - Mathf.Pow(Mathf.Abs(yy) / 0.14f, 4f));
            var outDir = new Vector3(Mathf.Sin(lean), Mathf.Cos(lean) * 0.85f, 0f).normalized;
            // The 0.028 and 0.85 repeat the reshaped body's centre height and upper squash, so
            // each root lands on the flattened surface.
            var root = new Vector3(Mathf.Sin(lean) * baseR, 0.028f + Mathf.Cos(lean) * baseR * 0.85f, yy);
            Wart(b, root, outDir, 0.008f, 0.012f,
                Rgb(0.82f, 0.82f, 0.82f), Rgb(1f, 1f, 1f));
        }

        // The crown: eight spines in a ring at the front end.
        for (int i = 0; i < 8; i++)
        {
            float ang = 2f * Mathf.PI * i / 8f;
            // The crown spines ring the front cap at z = 0.135 and point mostly forward, splayed
            // by their ring angle.
            var root = new Vector3(0.012f * Mathf.Sin(ang), 0.03f + 0.01f * Mathf.Cos(ang), 0.135f);
            var dir = new Vector3(Mathf.Sin(ang), 0.5f + 0.6f * Mathf.Cos(ang), 1.2f).normalized;
            Wart(b, root, dir, 0.004f, 0.022f, Rgb(0.95f, 0.95f, 0.9f), Rgb(1f, 1f, 0.92f));
        }

        // Runs last, so the uniform (1, 0) weight also covers the spines and crown that Wart had
        // zeroed, and the whole cucumber moves as one.
        Weigh(b, body, _ => new Vector2(1f, 0f));
    }

    // ------------------------------------------------------------ the crab --

    private static void Crab(FinalAscentSeaLife.Builder b, bool clawOnly)
    {
        var shell = Rgb(0.95f, 0.93f, 0.9f);
        var belly = Rgb(1f, 0.97f, 0.88f);
        var ink = Rgb(0.06f, 0.05f, 0.05f);

        // The full crab builds carapace, eyes and eight legs here; CrabClaw skips straight to the
        // single claw below.
        if (!clawOnly)
        {
            // Carapace: speckled shell on top, pale belly below.
            Blob(b, new Vector3(0f, 0.045f, 0f), new Vector3(0.056f, 0.022f, 0.042f), 6, 12,
                p => p.y > -0.1f ? Rgb(shell.r * (0.85f + 0.15f * Speck(p, 51888)),
                                       shell.g * (0.85f + 0.15f * Speck(p, 51888)),
                                       shell.b * (0.85f + 0.15f * Speck(p, 51888))) : belly);

            // Eyes on stalks.
            for (int i = -1; i <= 1; i += 2)
            {
                var stalk = new[] { new Vector3(i * 0.014f, 0.06f, 0.034f),
                                    new Vector3(i * 0.020f, 0.072f, 0.042f) };
                // A two-point stalk with four sides and no caps; the ink ball at its end is the
                // eye.
                Tube(b, stalk, new[] { 0.0035f, 0.003f }, 4, Same(shell, 2), false, false);
                Blob(b, new Vector3(i * 0.021f, 0.075f, 0.043f), new Vector3(0.006f, 0.006f, 0.006f),
                    4, 6, ink);
            }

            // Walking legs, four a side; neighbouring legs swing in opposite
            // directions.
            for (int i = -1; i <= 1; i += 2)
            {
                for (int j = 0; j < 4; j++)
                {
                    // Legs stand at z = 0.022, 0.002, -0.018 and -0.038, front to back. o is 1 for
                    // the end legs and 1.08 for the middle two.
                    float z = 0.022f - 0.020f * j;
                    float o = 1f + 0.08f * (1.5f - Mathf.Abs(j - 1.5f)); // middle legs spread widest
                    var hip = new Vector3(i * 0.045f, 0.04f, z);
                    var knee = new Vector3(i * 0.082f * o, 0.066f, z * 1.3f);
                    var tip = new Vector3(i * 0.112f * o, 0.008f, z * 1.8f - 0.006f);
                    var path = new[] { hip, Vector3.Lerp(hip, knee, .5f) + Vector3.up * 0.006f,
                        knee, Vector3.Lerp(knee, tip, .5f) + new Vector3(i * 0.008f, .006f, 0f), tip };
                    int foot = Tube(b, path,
                        new[] { 0.0095f, 0.0088f, 0.0078f, 0.0058f, 0.0022f }, 4,
                        new[] { shell, shell, shell, Rgb(0.88f, 0.86f, 0.82f), Rgb(0.40f, 0.36f, 0.33f) },
                        false, false);
                    // Alternates from leg to leg and flips across sides: left legs get +1, -1, +1,
                    // -1 and right legs -1, +1, -1, +1, so facing legs swing opposite too.
                    float dir = ((j + (i > 0 ? 1 : 0)) % 2 == 0) ? 1f : -1f;
                    Weigh(b, foot, p =>
                    {
                        // The weight ramps from 0 at the hip (|x| = 0.045) to 1 at |x| = 0.115. A
                        // tip at |x| = 0.112 gets about 0.96, and both weight components share it.
                        float t = Mathf.Clamp01((Mathf.Abs(p.x) - 0.045f) / 0.07f);
                        return new Vector2(dir * t, dir * t);
                    });
                }
            }
        }

        float signOfClaw = clawOnly ? 1f : -1f; // the held claw reaches out the other way
        // Start of the claw's corners, so the weighting below covers only the arm, palm and
        // pincers.
        int claw = b.V.Count;
        var shoulder = new Vector3(signOfClaw * 0.04f, 0.045f, 0.03f);
        var elbow = new Vector3(signOfClaw * 0.066f, 0.05f, 0.05f);
        var wrist = new Vector3(signOfClaw * 0.05f, 0.052f, 0.068f);
        Tube(b, new[] { shoulder, elbow, wrist }, new[] { 0.010f, 0.009f, 0.010f },
            5, new[] { shell, shell, shell }, false, false);

        // Palm out past the wrist, plus two pincers pointing forward.
        Blob(b, new Vector3(signOfClaw * 0.044f, 0.054f, 0.082f), new Vector3(0.019f, 0.015f, 0.022f), 5, 8,
            p => p.y > -0.2f ? shell : belly);
        // Upper pincer, with shell colour at its root and ink at the two outer stations. The next
        // line is the lower jaw, set lower and further out.
        Tube(b, new[] { new Vector3(signOfClaw * 0.04f, 0.06f, 0.098f), new Vector3(signOfClaw * 0.037f, 0.06f, 0.112f), new Vector3(signOfClaw * 0.030f, 0.055f, 0.124f) }, new[] { 0.007f, 0.005f, 0.0016f }, 4, new[] { shell, ink, ink }, false, false);
        Tube(b, new[] { new Vector3(signOfClaw * 0.048f, 0.046f, 0.098f), new Vector3(signOfClaw * 0.046f, 0.046f, 0.110f), new Vector3(signOfClaw * 0.039f, 0.05f, 0.119f) }, new[] { 0.006f, 0.0045f, 0.0016f }, 4, new[] { shell, ink, ink }, false, false);

        // Only the claw-only mesh animates. Its second weight ramps from 0 at z = 0.03 (the
        // shoulder) to 1 at z = 0.12, so pincer tips out to 0.124 swing fully; in the full crab
        // the claw stays still.
        if (clawOnly) Weigh(b, claw, p => new Vector2(0f, Mathf.Clamp01((p.z - 0.03f) / 0.09f)));
        else Still(b, claw);
    }

    // ------------------------------------------------------------- shells ---

    // A conical spiral shell: apex on +Y, sixteen rings of ten corners
    // widening down to the mouth, whorl ribs marked in `mark`. The mouth is
    // closed with a dark recessed cap.
    private static int Shell(FinalAscentSeaLife.Builder b, float size, float tall, float whorls,
        Color light, Color mark)
    {
        // The returned start is also the apex corner; the shell has 1 + 160 + 1 = 162 corners.
        int start = b.V.Count;
        int apex = b.Add(new Vector3(0f, tall, 0f), mark);
        const int sides = 10, steps = 16;
        for (int k = 1; k <= steps; k++)
        {
            float t = k / (float)steps;
            for (int j = 0; j < sides; j++)
            {
                float ang = 2f * Mathf.PI * j / sides;
                // rib mixes the ring and the corner, so the bands shift around as they descend and
                // form a spiral; whorls sets how many turns they make over the 16 rings.
                float rib = (whorls * t + j / (float)sides) % 1f;
                // The radius grows as t^0.9 and is modulated between 0.8 and 1 by the rib. The
                // final ring is pulled in to 0.85 to form the lip.
                float r = size * Mathf.Pow(t, 0.9f) * (0.8f + 0.2f * Mathf.Sin(rib * Mathf.PI))
                    * (k == steps ? 0.85f : 1f);
                var p = new Vector3(r * Mathf.Cos(ang), tall * (1f - t), r * Mathf.Sin(ang));
                // A corner takes the mark colour on two rib bands or on a random fleck.
                bool lip = rib < 0.22f || (rib > 0.55f && rib < 0.62f) || Speck(p, 24081) < 0.14f;
                b.Add(p, lip ? mark : light);
            }
        }
        for (int j = 0; j < sides; j++) b.Tri(apex, apex + 1 + (j + 1) % sides, apex + 1 + j);
        for (int k = 0; k + 1 < steps; k++)
        {
            int r0 = apex + 1 + k * sides, r1 = r0 + sides;
            for (int j = 0; j < sides; j++)
            {
                int s = (j + 1) % sides;
                b.Tri(r0 + j, r0 + s, r1 + j);
                b.Tri(r0 + s, r1 + s, r1 + j);
            }
        }
        int top = apex + 1 + (steps - 1) * sides;
        // The cap centre sits 4% of the height above the mouth ring at y = 0, so the dark disc is
        // recessed into the shell.
        int cap = b.Add(new Vector3(0f, tall * 0.04f, 0f), Rgb(0.2f, 0.15f, 0.12f));
        for (int j = 0; j < sides; j++) b.Tri(cap, top + j, top + ((j + 1) % sides));
        Still(b, start);
        return start;
    }

    // The lowest height of everything built from `from` on.
    private static float Lowest(FinalAscentSeaLife.Builder b, int from)
    {
        // Gives +infinity when nothing has been built since `from`.
        float lowest = float.PositiveInfinity;
        for (int i = from; i < b.V.Count; i++) lowest = Mathf.Min(lowest, b.V[i].y);
        return lowest;
    }

    private static void Snail(FinalAscentSeaLife.Builder b, bool out_)
    {
        var shellPale = Rgb(0.96f, 0.9f, 0.78f);
        var shellRib = Rgb(0.45f, 0.24f, 0.12f);
        int shell = Shell(b, 0.024f, 0.075f, 3.5f, shellPale, shellRib);
        // The -62° pitch swings the apex toward -z, while the mouth stays near the origin.
        Place(b, shell, -62f, Vector3.zero); // tipped over onto its side
        float lowest = Lowest(b, shell);
        // This second Place only translates. For example, if the tipped shell's lowest corner is
        // at -0.03, the shift of 0.04 puts it at 0.01; the shell-only pose sits at 0.001 instead.
        Place(b, shell, 0f, new Vector3(0f, (out_ ? 0.01f : 0.001f) - lowest, -0.006f));
        // SnailShell ends here, with every weight zero.
        if (!out_) return;

        var moarse = Rgb(0.78f, 0.74f, 0.62f);
        var tentacle = Rgb(0.5f, 0.46f, 0.38f);

        // The foot the body rides on.
        int foot = b.V.Count;
        var spine = new[] {
            new Vector3(0f, 0.006f, -0.045f), new Vector3(0f, 0.007f, -0.020f),
            new Vector3(0f, 0.008f, 0.010f), new Vector3(0f, 0.010f, 0.035f),
            new Vector3(0f, 0.012f, 0.05f) };
        Tube(b, spine, new[] { 0.004f, 0.012f, 0.014f, 0.011f, 0.006f }, 6,
            new[] { tentacle, moarse, moarse, moarse, moarse }, true, true);
        // Keep it above the ground and widen the sole a little.
        for (int i = foot; i < b.V.Count; i++)
        {
            var p = b.V[i];
            // The clamp flattens everything below 0.001 into a sole, and scaling x by 1.15 widens
            // it.
            p.y = Mathf.Max(p.y, 0.001f);
            p.x *= 1.15f;
            b.V[i] = p;
        }
        // Only foot corners exist past `foot` at this point, so the eyestalks and trail built next
        // keep their own weights.
        Weigh(b, foot, _ => new Vector2(0.5f, 0f));
        // Two eyestalks from just behind the front of the body.
        for (int i = -1; i <= 1; i += 2)
        {
            int horn = Tube(b, new[] {
                new Vector3(i * 0.005f, 0.016f, 0.045f), new Vector3(i * 0.011f, 0.030f, 0.06f),
                new Vector3(i * 0.016f, 0.038f, 0.07f) },
                new[] { 0.0022f, 0.0016f, 0.0008f }, 4, new[] { moarse, moarse, tentacle }, false, true);
            // The eyestalk weight grows from 0 at z = 0.045 to 1 at z = 0.07, the stalk's tip.
            Weigh(b, horn, p => new Vector2(0f, Mathf.Clamp01((p.z - .045f) / .025f)));
        }
        // A flat slime trail behind the foot.
        int tail = Strip(b,
            new[] { new Vector3(0f, .002f, -.04f), new Vector3(0f, .002f, -.08f),
                    new Vector3(0f, .002f, -.13f) },
            new[] { Vector3.right, Vector3.right, Vector3.right },
            new[] { .008f, .006f, .002f },
            new[] { Rgb(.42f, .40f, .36f), Rgb(.46f, .44f, .40f), Rgb(.5f, .48f, .44f) });
        // The trail never moves.
        Still(b, tail);
    }

    private static void Hermit(FinalAscentSeaLife.Builder b, bool out_)
    {
        var shellPale = Rgb(0.9f, 0.82f, 0.7f);
        var shellMark = Rgb(0.36f, 0.26f, 0.20f);
        int shell = Shell(b, 0.032f, 0.080f, 3f, shellPale, shellMark);
        // At -80° the shell lies nearly flat with its apex toward -z. The translation below also
        // moves it 0.03 forward, to the body's z.
        Place(b, shell, -80f, Vector3.zero);
        float lowest = Lowest(b, shell);
        Place(b, shell, 0f, new Vector3(0f, (out_ ? 0.01f : 0.001f) - lowest, 0.03f));
        // HermitShell ends here, fully still.
        if (!out_) return;

        var red = Rgb(0.88f, 0.30f, 0.16f);
        var cream = Rgb(0.98f, 0.94f, 0.88f);
        var ink = Rgb(0.05f, 0.05f, 0.05f);

        // The body poking out of the shell mouth.
        Blob(b, new Vector3(0f, 0.032f, 0.03f), new Vector3(0.016f, 0.013f, 0.016f), 5, 8,
            p => p.y > 0f ? red : cream);
        // Each pass builds one side's eye, feeler and legs, mirrored by i = -1 and then +1; the
        // body blob above is red above its equator and cream below.
        for (int i = -1; i <= 1; i += 2)
        {
            // Eye on a stalk.
            Tube(b, new[] { new Vector3(i * 0.006f, 0.04f, 0.04f), new Vector3(i * 0.01f, 0.055f, 0.05f) },
                new[] { 0.0025f, 0.0022f }, 4, Same(red, 2), false, false);
            Blob(b, new Vector3(i * 0.0105f, 0.058f, 0.051f), new Vector3(0.0045f, 0.0045f, 0.0045f), 4, 6, ink);
            // Feeler.
            int feeler = Tube(b, new[] {
                new Vector3(i * 0.004f, 0.036f, 0.045f), new Vector3(i * 0.02f, 0.05f, 0.085f),
                new Vector3(i * 0.04f, 0.045f, 0.12f) },
                new[] { 0.0012f, 0.0009f, 0.0005f }, 3, Same(red, 3), false, false);
            // The feeler weight ramps from 0 at z = 0.045 to 1 at z = 0.115.
            Weigh(b, feeler, p => new Vector2(0f, Mathf.Clamp01((p.z - 0.045f) / 0.07f)));
            // Two walking legs a side, neighbours swinging in opposite directions.
            for (int q = 0; q < 2; q++)
            {
                // The two legs a side root at z = 0.034 and z = 0.02.
                float z = 0.034f - 0.014f * q;
                var hip = new Vector3(i * 0.012f, 0.026f, z);
                var knee = new Vector3(i * 0.04f, 0.04f, z + 0.018f);
                var tip = new Vector3(i * 0.06f, 0.004f, z + 0.04f);
                int leg = Tube(b, new[] {
                    hip, knee, Vector3.Lerp(knee, tip, .5f) + new Vector3(0f, .004f, 0f), tip },
                    new[] { .004f, .0035f, .003f, .0012f }, 4,
                    new[] { red, cream, red, ink }, false, false);
                // Left legs get +1, -1 and right legs -1, +1, so facing legs also swing opposite.
                float dir = ((q + (i > 0 ? 1 : 0)) % 2 == 0) ? 1f : -1f;
                Weigh(b, leg, p =>
                {
                    // The weight ramps from 0 at the hip (|x| = 0.012) to 1 at the tip (|x| =
                    // 0.06).
                    float t = Mathf.Clamp01((Mathf.Abs(p.x) - 0.012f) / 0.048f);
                    return new Vector2(dir * t, dir * t);
                });
            }
        }

        // A big claw on the right, a small one on the left.
        Tube(b, new[] { new Vector3(0.012f, 0.028f, 0.04f), new Vector3(0.022f, 0.026f, 0.055f) },
            new[] { 0.005f, 0.006f }, 5, Same(red, 2), false, false);
        // Cream patches come from a speck threshold. Neither claw is weighted, so both stay still
        // while the legs move.
        Blob(b, new Vector3(0.024f, 0.026f, 0.066f), new Vector3(0.011f, 0.012f, 0.014f), 5, 8,
            p => Speck(p, 1252) < 0.3f ? cream : red);
        Tube(b, new[] { new Vector3(-0.01f, 0.026f, 0.04f), new Vector3(-0.016f, 0.024f, 0.054f) },
            new[] { 0.0035f, 0.004f }, 4, Same(red, 2), false, false);
        Blob(b, new Vector3(-0.017f, 0.023f, 0.062f), new Vector3(0.006f, 0.007f, 0.009f), 4, 6, red);
    }

    private static void DusterTube(FinalAscentSeaLife.Builder b)
    {
        // A ringed worm tube standing upright, narrowing slightly toward the top.
        var path = new Vector3[7];
        var radius = new float[7];
        var cols = new Color[7];
        for (int i = 0; i < 7; i++)
        {
            // Seven stations with t from 0 to 1. y runs from -0.02, below ground, up to DusterTop.
            float t = i / 6f;
            path[i] = new Vector3(0.006f * Mathf.Sin(t * 2.4f), Mathf.Lerp(-0.02f, DusterTop, t), 0.004f * Mathf.Sin(t * 3.1f));
            // Odd stations are 8% wider and darker, which gives ring bands.
            radius[i] = Mathf.Lerp(0.012f, 0.0095f, t) * (i % 2 == 0 ? 1f : 1.08f);
            cols[i] = i % 2 == 0 ? Rgb(0.62f, 0.56f, 0.46f) : Rgb(0.50f, 0.45f, 0.37f);
        }
        // Capped at the bottom only; the open top ring is closed by the cup below.
        int tube = Tube(b, path, radius, 7, cols, true, false);

        // A dark cup sunk into the open top ring.
        Vector3 mouth = path[6];
        Color cup = Rgb(0.10f, 0.08f, 0.07f);
        // The top ring starts 6·7 corners after the tube's start, because Tube lays out seven
        // rings of seven corners.
        int rim = tube + 6 * 7;
        // The cup centre sits 0.008 below the mouth centre, so the opening reads as a hollow.
        int middle = b.Add(mouth - new Vector3(0f, 0.008f, 0f), cup);
        for (int s = 0; s < 7; s++) b.Tri(middle, rim + ((s + 1) % 7), rim + s);
        Still(b, tube);
    }

    // The feather plume: twenty blades fanning out from the centre, each
    // with alternating light and dark bands.
    private static void DusterCrown(FinalAscentSeaLife.Builder b)
    {
        for (int j = 0; j < 20; j++)
        {
            // Blade j sits at slot j of twenty (18° apart), pushed on by 0.3 of a slot times a
            // Speck of the blade index, so the spacing is uneven but the same on every build.
            float ang = 2f * Mathf.PI * (j + 0.3f * Speck(new Vector3(j, 0, 0), 3333)) / 20f;
            var nx = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
            var ny = new Vector3(-Mathf.Sin(ang), 0, Mathf.Cos(ang));
            var path = new Vector3[6];
            var outer = new Vector3[6];
            var half = new float[6];
            var colour = new Color[6];
            for (int i = 0; i < 6; i++)
            {
                float t = i / 5f;
                // The radial reach eases out from 0.005 at the root to about 0.0497 at the tip.
                float r = 0.005f + 0.045f * Mathf.Sin(t * 1.45f);
                // A twist of up to 0.25 rad sweeps each blade sideways as it goes out.
                float ph = 0.25f * t;
                var o = nx * Mathf.Cos(ph) + ny * Mathf.Sin(ph);
                // Height rises toward 0.048 less a cubic droop, so the tip ends at 0.036.
                path[i] = o * r + new Vector3(0, Mathf.Lerp(0f, 0.048f, t) - 0.012f * t * t * t, 0);
                // Unit vector perpendicular to the blade's direction in the horizontal plane, so
                // half is the true half-width.
                outer[i] = new Vector3(-o.z, 0, o.x);
                // The tip station is half width and white; the other stations alternate light and
                // dark.
                half[i] = Mathf.Lerp(0.0028f, 0.0045f, Mathf.Sin(t * 2.8f)) * (i == 5 ? 0.5f : 1f);
                colour[i] = i == 5 ? Rgb(1f, 1f, 1f)
                    : i % 2 == 0 ? Rgb(1f, 0.98f, 0.96f) : Rgb(0.55f, 0.50f, 0.52f);
            }
            int start = Strip(b, path, outer, half, colour);
            Weigh(b, start, p =>
            {
                float o = Mathf.Clamp01(new Vector2(p.x, p.z).magnitude / 0.05f);
                // The weight is the square of the horizontal distance over 0.05, about 0.99 at a
                // tip. The first component's sign alternates per blade, so neighbours sway
                // opposite ways.
                return new Vector2(o * o * (j % 2 == 0 ? 1f : -1f), o * o);
            });
        }
        // A low base disc under the blades, left still.
        Blob(b, new Vector3(0f, 0.002f, 0f), new Vector3(0.009f, 0.004f, 0.009f), 3, 7, Rgb(0.75f, 0.7f, 0.68f));
    }

    // ------------------------------------------------------------ swimmers --

    // Resting, the arms spread over the ground and curl at their tips;
    // jetting, the mantle streams forward and the arms trail straight behind.
    private static void Octopus(FinalAscentSeaLife.Builder b, bool jet)
    {
        // Speck below 0.25 gives dark, 0.25 to 0.4 gives bright, and anything else mid grey.
        Func<Vector3, Color> mottle = p =>
        {
            float s = Speck(p, 199);
            if (s < 0.25f) return Rgb(0.62f, 0.6f, 0.58f);
            if (s < 0.4f) return Rgb(1f, 0.98f, 0.95f);
            return Rgb(0.85f, 0.83f, 0.8f);
        };
        var pale = Rgb(1f, 0.95f, 0.9f);
        var pupil = Rgb(0.04f, 0.04f, 0.04f);
        var iris = Rgb(0.95f, 0.9f, 0.6f);
        // Resting, the mantle sits behind and above the head. Jetting, it moves ahead to z = 0.08
        // and stretches along z.
        var mantleAt = jet ? new Vector3(0f, 0.06f, 0.08f) : new Vector3(0f, 0.085f, -0.065f);
        var headAt = jet ? new Vector3(0f, 0.06f, 0f) : new Vector3(0f, 0.045f, 0f);
        int mantle = Blob(b, mantleAt,
            jet ? new Vector3(0.045f, 0.045f, 0.08f) : new Vector3(0.05f, 0.055f, 0.07f), 6, 10, mottle);
        Blob(b, headAt, new Vector3(0.042f, 0.034f, 0.038f), 5, 10, mottle);
        for (int side = -1; side <= 1; side += 2)
        {
            var eye = headAt + new Vector3(side * 0.033f, 0.02f, jet ? -0.005f : 0.012f);
            Blob(b, eye, new Vector3(0.011f, 0.011f, 0.011f), 4, 6, iris);
            Blob(b, eye + new Vector3(side * 0.008f, 0.002f, 0f), new Vector3(0.004f, 0.0025f, 0.006f), 3, 5, pupil);
        }
        // Weigh runs to the current end, so in the jet pose the head and eyes, built after the
        // mantle, share its 0.15 weight; the arms come later and get their own.
        if (jet) Weigh(b, mantle, _ => new Vector2(0.15f, 0f));

        for (int k = 0; k < 8; k++)
        {
            var path = new Vector3[12];
            var radii = new float[12];
            var cols = new Color[12];
            // The arms fan from -2.7 to 2.7 rad around +z, leaving a gap of about 0.88 rad at -z,
            // behind the head.
            float ang = Mathf.Lerp(-2.7f, 2.7f, k / 7f);
            // The curl direction alternates by arm, and its strength varies per arm.
            float curl = (k % 2 == 0 ? 1f : -1f) * (0.9f + 0.5f * Speck(new Vector3(k, 1f, 0f), 200));
            for (int s = 0; s < 12; s++)
            {
                float t = s / 11f;
                if (jet)
                {
                    // Jetting arms trail back from z = -0.02 to -0.32, spreading with t².
                    float spread = 0.01f + 0.035f * t * t;
                    path[s] = new Vector3(Mathf.Sin(ang) * spread + 0.006f * Mathf.Sin(t * 7f + k),
                        0.06f + Mathf.Cos(ang) * spread * 0.6f, -0.02f - 0.3f * t);
                }
                else
                {
                    var outward = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                    var across = new Vector3(outward.z, 0f, -outward.x) * curl;
                    // The arm's outward reach stops at t = 0.62; past that point the tip curls
                    // instead of extending.
                    float reach = Mathf.Min(t, 0.62f);
                    var at = outward * (0.03f + 0.26f * reach) + across * (0.02f * Mathf.Sin(reach * 5f));
                    if (t > 0.62f)
                    {
                        // The tip curls round to one side.
                        float u = (t - 0.62f) / 0.38f;
                        // The curl turns up to 3.4 rad while its radius shrinks from 0.032 to
                        // about 0.018.
                        float turn = u * 3.4f;
                        float r = 0.032f * (1f - 0.45f * u);
                        at += outward * (r * Mathf.Sin(turn)) + across * (r * (1f - Mathf.Cos(turn)));
                    }
                    // Height falls from 0.03 to 0.008 as √t, and over the last fifth it lifts by
                    // up to 0.01, so the tips turn up.
                    at.y = Mathf.Lerp(0.03f, 0.008f, Mathf.Sqrt(t)) + (t > 0.8f ? 0.01f * (t - 0.8f) / 0.2f : 0f);
                    path[s] = at;
                }
                radii[s] = Mathf.Lerp(0.017f, 0.0018f, t);
                cols[s] = pale;
            }
            int arm = Tube(b, path, radii, 5, cols, false, true,
                (_, a, p) => Mathf.Cos(a * 2f * Mathf.PI) < -0.3f ? pale : mottle(p * 3f));
            var root = path[0];
            Weigh(b, arm, p =>
            {
                // The weight is distance from the arm root over 0.3 when jetting or 0.22 when
                // resting. Resting arms also get w² as the second component.
                float w = Mathf.Clamp01((p - root).magnitude / (jet ? 0.3f : 0.22f));
                return new Vector2(w, jet ? 0f : w * w);
            });
        }
    }

    // A flat disc with a domed back and a pale underside; the wings flap,
    // the tail trails.
    private static void Ray(FinalAscentSeaLife.Builder b)
    {
        const int rings = 4, around = 20;
        int start = b.V.Count;
        // The top centre comes first, then four rings of twenty corners, the bottom centre, and
        // three underside rings.
        int top = b.Add(new Vector3(0f, 0.034f, 0f), Rgb(0.6f, 0.5f, 0.36f));
        for (int k = 1; k <= rings; k++)
        {
            float t = k / (float)rings;
            for (int j = 0; j < around; j++)
            {
                float ang = 2f * Mathf.PI * j / around;
                float sn = Mathf.Sin(ang), cs = Mathf.Cos(ang);
                // The powers square off the outline; the disc is 0.4 wide, reaching 0.15 forward
                // and 0.14 back.
                float x = 0.2f * t * Mathf.Sign(sn) * Mathf.Pow(Mathf.Abs(sn), 0.85f);
                float z = (cs >= 0f ? 0.15f : 0.14f) * t * Mathf.Sign(cs) * Mathf.Pow(Mathf.Abs(cs), 1.1f);
                // The dome falls from 0.034 at the centre to 0.006 on the outer ring.
                float y = 0.006f + 0.028f * (1f - t * t);
                var p = new Vector3(x, y, z);
                float speck = Speck(p, 1191);
                // Speck below 0.18 gives a dark spot and above 0.93 a blue spot; anything else is
                // the base brown.
                var col = speck < 0.18f ? Rgb(0.4f, 0.32f, 0.22f)
                    : speck > 0.93f ? Rgb(0.3f, 0.55f, 0.85f) : Rgb(0.62f, 0.52f, 0.38f);
                // The outer ring takes one plain rim colour.
                b.Add(p, k == rings ? Rgb(0.5f, 0.42f, 0.32f) : col);
            }
        }
        var underside = Rgb(0.92f, 0.9f, 0.86f);
        int bottom = b.Add(new Vector3(0f, 0.001f, 0f), underside);
        // Underside rings reuse the xz of top rings 1 to 3 at height 0.006 - 0.005·(1 - t²), which
        // gives about 0.0013, 0.0023 and 0.0038.
        int under = b.V.Count;
        for (int k = 1; k < rings; k++)
        {
            float t = k / (float)rings;
            for (int j = 0; j < around; j++)
            {
                // Reads top ring k by index from the layout above, so the ring order must not
                // change.
                var v = b.V[top + 1 + (k - 1) * around + j];
                b.Add(new Vector3(v.x, 0.006f - 0.005f * (1f - t * t), v.z), underside);
            }
        }
        for (int j = 0; j < around; j++)
        {
            int j2 = (j + 1) % around;
            b.Tri(top, top + 1 + j, top + 1 + j2);
            // The bottom fan winds opposite to the top fan because it faces down.
            b.Tri(bottom, under + j2, under + j);
        }
        for (int k = 0; k + 1 < rings; k++)
        {
            int r0 = top + 1 + k * around, r1 = r0 + around;
            for (int j = 0; j < around; j++)
            {
                int j2 = (j + 1) % around;
                b.Tri(r0 + j, r1 + j, r0 + j2);
                b.Tri(r0 + j2, r1 + j, r1 + j2);
            }
        }
        // The underside joins the back's outermost ring.
        for (int k = 0; k + 1 < rings; k++)
        {
            int r0 = under + k * around;
            // The last underside ring links to the top's outer ring, so both surfaces share the
            // rim corners.
            int r1 = k + 2 < rings ? r0 + around : top + 1 + (rings - 1) * around;
            for (int j = 0; j < around; j++)
            {
                int j2 = (j + 1) % around;
                b.Tri(r0 + j, r0 + j2, r1 + j);
                b.Tri(r0 + j2, r1 + j2, r1 + j);
            }
        }
        Still(b, start);
        // Still is followed by a wing weight on the second component: it ramps over |x| from 0.03
        // to 0.2 and is raised to 1.6. For example, |x| = 0.115 gives 0.5^1.6 ≈ 0.33.
        Weigh(b, start, p => new Vector2(0f, Mathf.Pow(Mathf.Clamp01((Mathf.Abs(p.x) - 0.03f) / 0.17f), 1.6f)));

        // Each side gets an eye mound, a dark pupil on it, and a small darker blob behind it; all
        // stay still.
        for (int side = -1; side <= 1; side += 2)
        {
            Blob(b, new Vector3(side * 0.028f, 0.036f, 0.055f), new Vector3(0.008f, 0.006f, 0.009f), 4, 6, Rgb(0.55f, 0.46f, 0.34f));
            Blob(b, new Vector3(side * 0.029f, 0.041f, 0.057f), new Vector3(0.004f, 0.003f, 0.004f), 3, 5, Rgb(0.05f, 0.05f, 0.05f));
            Blob(b, new Vector3(side * 0.026f, 0.034f, 0.035f), new Vector3(0.004f, 0.002f, 0.006f), 3, 5, Rgb(0.25f, 0.2f, 0.15f));
        }

        int tail = Tube(b, new[] {
            new Vector3(0f, 0.012f, -0.12f), new Vector3(0f, 0.011f, -0.2f),
            new Vector3(0f, 0.01f, -0.3f), new Vector3(0f, 0.01f, -0.42f) },
            new[] { 0.013f, 0.007f, 0.004f, 0.0015f }, 5,
            new[] { Rgb(0.55f, 0.46f, 0.34f), Rgb(0.5f, 0.42f, 0.32f), Rgb(0.45f, 0.38f, 0.3f), Rgb(0.3f, 0.26f, 0.2f) },
            false, true);
        // The tail weight grows from 0 at z = -0.12 to 1 at the tip, z = -0.42.
        Weigh(b, tail, p => new Vector2(Mathf.Clamp01((-0.12f - p.z) / 0.3f), 0f));
    }

    // An upright banded body curling into a tail, with a snout, a crest,
    // a ridge of spines down the back and a fluttering dorsal fin.
    private static void Seahorse(FinalAscentSeaLife.Builder b)
    {
        var body = Rgb(0.95f, 0.85f, 0.55f);
        var ridge = Rgb(0.78f, 0.66f, 0.4f);
        var eye = Rgb(0.05f, 0.05f, 0.05f);
        // Runs from the top of the head down the body; the last stations turn back toward +z and
        // curl the tail.
        var spine = new[] {
            new Vector3(0f, 0.1f, -0.004f), new Vector3(0f, 0.09f, -0.01f), new Vector3(0f, 0.078f, -0.006f),
            new Vector3(0f, 0.064f, 0.004f), new Vector3(0f, 0.048f, 0.008f), new Vector3(0f, 0.033f, 0.002f),
            new Vector3(0f, 0.02f, -0.006f), new Vector3(0f, 0.01f, -0.008f), new Vector3(0f, 0.002f, -0.004f),
            new Vector3(0f, -0.004f, 0.004f), new Vector3(0f, -0.002f, 0.011f), new Vector3(0f, 0.005f, 0.012f) };
        var radii = new[] { 0.008f, 0.01f, 0.008f, 0.011f, 0.013f, 0.011f, 0.008f, 0.006f, 0.0045f, 0.0035f, 0.0025f, 0.0015f };
        // Bands alternate with the station index.
        Tube(b, spine, radii, 6, null, true, true, (i, _, _) => i % 2 == 0 ? body : ridge);
        // Snout.
        Tube(b, new[] { new Vector3(0f, 0.094f, 0.004f), new Vector3(0f, 0.091f, 0.022f), new Vector3(0f, 0.089f, 0.036f) },
            new[] { 0.005f, 0.003f, 0.0032f }, 5, new[] { body, body, ridge }, false, true);
        // Crest.
        Wart(b, new Vector3(0f, 0.106f, -0.006f), Vector3.up, 0.004f, 0.008f, ridge, body);
        for (int side = -1; side <= 1; side += 2)
            Blob(b, new Vector3(side * 0.007f, 0.095f, 0f), new Vector3(0.0035f, 0.0035f, 0.0035f), 3, 5, eye);
        // Spines down the back.
        for (int i = 2; i < 8; i++)
        {
            // Back spines at stations 2 to 7 are set back along -z by that station's radius, so
            // they root on the back surface.
            var at = spine[i] + new Vector3(0f, 0f, -radii[i]);
            Wart(b, at, new Vector3(0f, 0.2f, -1f).normalized, 0.0025f, 0.004f, ridge, ridge);
        }
        // Start of the fin's corners, so the weighting below reaches only the fin.
        int fin = b.V.Count;
        b.Fin(new[] {
            new Vector3(0f, SeahorseMid, -0.008f), new Vector3(0f, 0.06f, -0.012f), new Vector3(0f, 0.056f, -0.024f),
            new Vector3(0f, 0.044f, -0.022f), new Vector3(0f, 0.038f, -0.01f) },
            Rgb(1f, 0.95f, 0.8f), null);
        // The fin weight ramps from 0 at z = -0.008, its root edge, to 1 at z = -0.024.
        Weigh(b, fin, p => new Vector2(Mathf.Clamp01((-0.008f - p.z) / 0.016f), 0f));
    }

    // A spotted mantle along +Z with side fins, big eyes, eight arms and two
    // long tentacles; jetting, the arms and tentacles draw in tight.
    private static void Squid(FinalAscentSeaLife.Builder b, bool jet)
    {
        var pale = Rgb(1f, 0.95f, 0.92f);
        var spot = Rgb(0.7f, 0.36f, 0.3f);
        var back = Rgb(0.86f, 0.78f, 0.74f);
        var path = new Vector3[9];
        // A point at the tail end (z = 0.34), widening to 0.06 near z = 0.085.
        var radii = new[] { 0.006f, 0.02f, 0.034f, 0.045f, 0.053f, 0.058f, 0.06f, 0.059f, 0.054f };
        // Stations fall from z = 0.34 to 0 in steps of 0.0425.
        for (int i = 0; i < 9; i++) path[i] = new Vector3(0f, 0f, 0.34f - 0.34f * i / 8f);
        int mantle = Tube(b, path, radii, 10, null, true, true, (_, a, p) =>
        {
            float up = Mathf.Cos(a * 2f * Mathf.PI);
            // The upper side (cos > 0.3) takes the back colour and the rest pale. Speck below 0.2
            // gives a spot, and 0.2 to 0.28 a half blend.
            float s = Speck(p, 23581);
            var baseCol = up > 0.3f ? back : pale;
            if (s < 0.2f) return spot;
            if (s < 0.28f) return Color.Lerp(baseCol, spot, 0.5f);
            return baseCol;
        });
        // Only mantle corners exist yet, so the small 0.04 weight stays on the mantle.
        Weigh(b, mantle, _ => new Vector2(0.04f, 0f));

        for (int side = -1; side <= 1; side += 2)
        {
            int fin = b.V.Count;
            b.Fin(new[] {
                new Vector3(side * 0.012f, 0f, 0.335f), new Vector3(side * 0.03f, 0f, 0.31f),
                new Vector3(side * 0.115f, 0.002f, 0.235f), new Vector3(side * 0.095f, 0.002f, 0.2f),
                new Vector3(side * 0.045f, 0f, 0.17f) },
                Rgb(0.97f, 0.9f, 0.88f), null);
            // The fin weight ramps with |x| from 0.03 to 0.115, where the fin's outermost corner
            // sits.
            Weigh(b, fin, p => new Vector2(0f, Mathf.Clamp01((Mathf.Abs(p.x) - 0.03f) / 0.085f)));
        }

        // Head and eyes.
        Blob(b, new Vector3(0f, 0f, -0.03f), new Vector3(0.046f, 0.04f, 0.05f), 5, 8,
            p => p.y > 0.3f ? back : pale);
        // The head blob above is painted by unit direction, so p.y > 0.3 picks its upper cap.
        var eyeWhite = Rgb(0.9f, 0.92f, 0.95f);
        var pupil = Rgb(0.03f, 0.03f, 0.04f);
        for (int side = -1; side <= 1; side += 2)
        {
            var at = new Vector3(side * 0.04f, 0.006f, -0.028f);
            Blob(b, at, new Vector3(0.022f, 0.024f, 0.024f), 4, 6, eyeWhite);
            Blob(b, at + new Vector3(side * 0.018f, 0.002f, 0f), new Vector3(0.007f, 0.014f, 0.014f), 3, 5, pupil);
        }

        // Eight arms in a ring.
        for (int k = 0; k < 8; k++)
        {
            // Offset by half a slot, so the arms sit at 22.5°, 67.5° and so on around the z axis.
            float ang = 2f * Mathf.PI * (k + 0.5f) / 8f;
            var dir = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
            // Jetting, every arm converges to radius 0.012; resting, they spread to 0.055 plus a
            // per-arm jitter.
            float reach = jet ? 0.012f : 0.055f + 0.012f * Speck(new Vector3(k, 2f, 0f), 1474);
            var arm = new Vector3[5];
            for (int s = 0; s < 5; s++)
            {
                float t = s / 4f;
                float r = Mathf.Lerp(0.03f, reach, t);
                // Arms run back from z = -0.07 to -0.27, and resting arms droop by t².
                arm[s] = dir * r + new Vector3(0f, jet ? 0f : -0.008f * t * t, -0.07f - 0.2f * t);
            }
            int first = Tube(b, arm, new[] { 0.011f, 0.009f, 0.007f, 0.0045f, 0.002f }, 4, null, false, true,
                (_, _, p) => Speck(p, 1475) < 0.25f ? spot : pale);
            var root = arm[0];
            // The weight is distance from the arm root over 0.2.
            Weigh(b, first, p => new Vector2(Mathf.Clamp01((p - root).magnitude / 0.2f), 0f));
        }

        // Two long tentacles with clubbed, spotted ends.
        for (int side = -1; side <= 1; side += 2)
        {
            var tentacle = new Vector3[7];
            // Widths swell at stations 4 and 5 to form the club.
            var widths = new[] { 0.006f, 0.005f, 0.004f, 0.0035f, 0.006f, 0.008f, 0.002f };
            for (int s = 0; s < 7; s++)
            {
                float t = s / 6f;
                // Jetting tentacles stay together at 0.008; resting, they spread from 0.012 to
                // 0.04.
                float spread = jet ? 0.008f : Mathf.Lerp(0.012f, 0.04f, t);
                tentacle[s] = new Vector3(side * spread, -0.012f - (jet ? 0f : 0.01f * t), -0.07f - 0.38f * t);
            }
            int first = Tube(b, tentacle, widths, 4, null, false, true,
                (i, _, _) => i >= 4 ? spot : pale);
            var root = tentacle[0];
            // The weight is distance from the root over 0.3, so it reaches 1 before the tip at
            // 0.38.
            Weigh(b, first, p => new Vector2(Mathf.Clamp01((p - root).magnitude / 0.3f), 0f));
        }
    }

    // -------------------------------------------------------------- kinds --

    internal static bool Shadowed(Kind kind) =>
        kind == Kind.Octopus || kind == Kind.OctopusJet || kind == Kind.Ray
        || kind == Kind.Squid || kind == Kind.SquidJet;

    /// <summary>
    /// True only for the two squid poses.
    /// </summary>
    internal static bool Swimmer(Kind kind) =>
        kind == Kind.Squid || kind == Kind.SquidJet;

    // --------------------------------------------------------------- batch --

    // Instances of every kind, gathered per frame and drawn instanced.
    internal sealed class Batch
    {
        /// <summary>
        /// Per kind, three Vector4s per instance: (position, size), (forward, phase) and (tint rgb,
        /// strength).
        /// </summary>
        private readonly Vector4[][] _kinds = new Vector4[Kinds][];
        private readonly int[] _count = new int[Kinds];
        /// <summary>
        /// Staging array for all kinds together; it only grows.
        /// </summary>
        private Vector4[] _all = [];
        /// <summary>
        /// The count NearFirst returned for each kind, reset to 0 on every Draw so kinds that skip
        /// it pass zero.
        /// </summary>
        private readonly int[] _near = new int[Kinds];
        private readonly Bounds[] _nearBox = new Bounds[Kinds];
        /// <summary>
        /// Reused across frames and recreated only when it is too small.
        /// </summary>
        private GraphicsBuffer _buffer;
        /// <summary>
        /// Two blocks per kind; slot 2k is handed to DrawKind.
        /// </summary>
        private readonly MaterialPropertyBlock[] _props = new MaterialPropertyBlock[Kinds * 2];

        internal int Total { get; private set; }

        /// <summary>
        /// Keeps the arrays and the buffer and resets only the counts, so the next frame's adds
        /// reuse the storage.
        /// </summary>
        internal void Clear()
        {
            System.Array.Clear(_count, 0, Kinds);
            Total = 0;
        }

        internal void Add(Kind kind, Vector3 pos, float size, Vector3 fwd, float phase,
            Color tint, float strength)
        {
            int k = (int)kind;
            var dst = _kinds[k];
            int n = _count[k];
            // Grows to hold twice the needed instances, with a floor of 16 instances (48
            // Vector4s). For example, adding a 17th instance to a 48-slot array resizes it to 102.
            if (dst == null || dst.Length < (n + 1) * 3)
            {
                System.Array.Resize(ref dst, Mathf.Max(48, (n + 1) * 6));
                _kinds[k] = dst;
            }
            dst[n * 3] = new Vector4(pos.x, pos.y, pos.z, size);
            dst[n * 3 + 1] = new Vector4(fwd.x, fwd.y, fwd.z, phase);
            dst[n * 3 + 2] = new Vector4(tint.r, tint.g, tint.b, strength);
            _count[k] = n + 1;
            Total++;
        }

        internal void Draw(Camera eye, Material look, Bounds box)
        {
            // Nothing is drawn without instances, a material or a camera.
            if (Total == 0 || look == null || eye == null) return;
            // Every kind's instances go in one buffer; each kind draws its own range.
            int floats = Total * 3;
            // Rounds up to a power of two; for example, 100 instances need 300 entries and get
            // 512.
            if (_all.Length < floats) _all = new Vector4[Mathf.NextPowerOfTwo(floats)];
            var shadowed = FinalAscentSeaLife.CastsShadows(look);
            var at = eye.transform.position;
            int off = 0;
            for (int k = 0; k < Kinds; k++)
            {
                _near[k] = 0;
                if (_count[k] > 0)
                {
                    if (shadowed && Shadowed((Kind)k))
                        _near[k] = FinalAscentSeaLife.NearFirst(_kinds[k], _count[k], at, out _nearBox[k]);
                    // Kinds are packed back to back in enum order.
                    System.Array.Copy(_kinds[k], 0, _all, off, _count[k] * 3);
                    off += _count[k] * 3;
                }
            }
            if (_buffer == null || _buffer.count < _all.Length)
            {
                _buffer?.Release();
                // Stride 16 bytes, one Vector4. The buffer is sized to _all's capacity, not to
                // this frame's count, so it keeps up as _all grows.
                _buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, _all.Length, 16);
            }
            // Uploads only the filled prefix.
            _buffer.SetData(_all, 0, 0, floats);
            // first counts instances, not Vector4s. Kind k's data starts at 3·first because both
            // loops skip empty kinds in the same order.
            int first = 0;
            for (int k = 0; k < Kinds; k++)
            {
                int n = _count[k];
                if (n == 0) continue;
                // The first draw of a kind may bake its mesh here.
                FinalAscentSeaLife.DrawKind(eye, look, MeshOf((Kind)k),
                    _buffer, MotionOf((Kind)k), first, n, _near[k], box, _nearBox[k], _props, 2 * k);
                first += n;
            }
        }

        /// <summary>
        /// Frees the GPU buffer and zeroes the counts; a later Draw creates a new buffer.
        /// </summary>
        internal void Release()
        {
            _buffer?.Release();
            _buffer = null;
            Clear();
        }
    }
}
