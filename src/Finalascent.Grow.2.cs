/*
 * Builds a seeded, height-banded relief of ridges and gullies that wrap around a vertical axis. It
 * also provides the record types, mesh helpers and small utilities that the wider grow pass fills
 * and reads. KilnRelief.Of draws ridge parameters from one salt and then calls Tables, which bakes
 * each ridge's drifting centre and fade envelope into rows spaced Tab apart. At, Ribs, Detail,
 * LavaShare and GullyNear then sample those rows by height and angle, with no further random
 * draws. Piece copies chosen triangles of a GrowMesh into a compact new mesh, sharing split
 * vertices by key. The remaining classes mostly carry counters, layouts, logs and job state
 * between steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    static internal partial class FinalAscentGrow
    {
        /// <summary>
        /// Running counts and per-slot state gathered while giant pieces are placed. SlotOwners,
        /// GloomTargets and Marks are filled by the code that uses this tally.
        /// </summary>
        private sealed class GiantTally
        {
            internal int Climb;
            internal float ClimbFactor;
            internal int Shelves;
            internal int ShelvesBig;
            internal int Silhouettes;
            internal int SilhouettesWanted;
            internal int Tropics;
            internal int Gloom;
            internal int Refused;
            internal int[] SlotOwners;
            internal float[] GloomTargets;
            internal float GloomWindow;
            internal readonly List<GiantMark> Marks = new();
        }

        /// <summary>
        /// Counters and one-line status strings for a kiln pass. Print collects values in order so
        /// the run can be fingerprinted as a whole.
        /// </summary>
        private sealed class KilnReport
        {
            internal readonly List<object> Print = [];
            internal int Tiles;
            internal int Changed;
            internal int Unreadable;
            internal int Tees;
            internal int Hosts;
            internal int TrianglesBefore;
            internal int TrianglesAfter;
            internal int VerticesAfter;
            internal int Rows;
            internal int Colliders;
            internal int Lifted;
            internal int Lines;
            internal int LineTiles;
            internal int FallTiles;
            internal string Summit = "summit -";
            internal string Zones = "zones -";
            internal string Sound = "sound -";
            internal string Smoke = "smoke -";
            internal string Cook = "cook -";
            internal string Veins = "veins -";
            internal string Rocks = "rocks -";
        }
        internal sealed partial class KilnRelief
        {
            /// <summary>
            /// Per-ridge tables with one entry per Tab row. _centre holds the ridge angle at each
            /// row and _envelope its strength; both are filled only by Tables.
            /// </summary>
            private float[][] _centre;
            private float[][] _envelope;
            internal float Y0;
            internal float Y1;
            internal bool Back;
            internal uint Salt;
            private const int LobeCells = 64;
            private const float LobeRow = 46f;
            private const float LobeFront = 60f;

            internal const float VeinReach = 3f;
            private const float BackRibFloor = 0.35f;
            private const float LeveeReach = 1.45f;
            private const float LeveeHeight = 2.2f;
            private const float BackRibRamp = 0.5235988f;
            private const float Tab = 2f;
            private const float FootCentre = 1.548107f;
            private const float FootHalf = 0.43633232f;
            private const float FootFade = 0.20943952f;
            private const float Arc = 170f;

            /// <summary>
            /// Draws ridges around one turn, starting at a random angle. Every U call advances k,
            /// so the order of the draws below fixes the whole relief for a given salt. Adding,
            /// removing or reordering a draw changes every later ridge.
            /// </summary>
            internal static KilnRelief Of(float[] bands, float dH, uint salt, bool back)
            {
                KilnRelief relief = new KilnRelief
                {
                    Y0 = bands[0],
                    Y1 = bands[bands.Length - 1] + dH,
                    Back = back,
                    Salt = salt
                };
                // Start and End are stored as absolute heights, as fractions of this span measured
                // from Y0.
                float span = relief.Y1 - relief.Y0;
                int k = 0;
                // The first angle is -π plus a full turn times the first roll. The loop stops 0.3
                // short of a whole turn past that start, so the last ridge does not land on top of
                // the first.
                float angle = -3.1415927f + 6.2831855f * U(salt, ref k);
                float stop = angle + 6.2831855f - 0.3f;
                while (angle < stop)
                {
                    // About six in ten ridges become gullies, which cut a bowl instead of raising
                    // a crest.
                    bool gully = U(salt, ref k) < 0.6f;
                    float amp = gully ? 12f + GloomRestRadius * U(salt, ref k) : 10f + 12f * U(salt, ref k);
                    float half = gully ? 16f + 16f * U(salt, ref k) : 14f + 14f * U(salt, ref k);
                    // Each branch uses one roll to choose and, on the second path, a second roll
                    // for the value. So the number of draws per ridge varies, and later seeds
                    // shift with it.
                    float start = U(salt, ref k) < 0.45f ? 0f : 0.4f * U(salt, ref k);
                    float end = U(salt, ref k) < 0.45f ? 1f : RestStatueSink + 0.45f * U(salt, ref k);
                    // The fade ramp is at least a few times the ridge amplitude. For example, a
                    // gully with Amp 20 gets Max(3·20, 60) = 60.
                    float ramp = Mathf.Max((gully ? 3f : 5f) * amp, gully ? 60f : RestBeamHeight);
                    float drift = 10f + NudgeRise * U(salt, ref k);
                    float wave = CitadelColumnHall + 180f * U(salt, ref k);
                    // The per-ridge noise seed mixes the salt with the current draw index, so two
                    // ridges from one salt never share a seed.
                    uint seed = FinalAscentSummitScree.Mix(salt, (uint)k++, 20973u);
                    relief.Ridges.Add(new KilnRidge
                    {
                        Angle = angle,
                        Gully = gully,
                        Amp = amp,
                        Half = half,
                        Start = relief.Y0 + start * span,
                        End = relief.Y0 + end * span,
                        Ramp = ramp,
                        Drift = drift,
                        Wave = wave,
                        Seed = seed
                    });
                    // The step between ridges is 0.25 plus up to 0.35 times a roll. This keeps
                    // neighbours apart, and the number of ridges depends on the rolls.
                    angle += 0.25f + BackRibFloor * U(salt, ref k);
                }
                // Tables must run after all ridges are added, because Ribs and GullyNear index the
                // baked rows directly.
                relief.Tables();
                return relief;
            }

            private static float U(uint salt, ref int k)
            {
                return FinalAscentSummitScree.Roll(salt, k++);
            }

            private void Tables()
            {
                // One row per Tab of height plus two spare rows. For example, a span of 100 gives
                // 50 + 2 = 52 rows, so index + 1 stays in range for any y in [Y0, Y1).
                int rows = Mathf.CeilToInt((Y1 - Y0) / Tab) + 2;
                _centre = new float[Ridges.Count][];
                _envelope = new float[Ridges.Count][];
                for (int r = 0; r < Ridges.Count; r++)
                {
                    KilnRidge ridge = Ridges[r];
                    float[] centre = new float[rows];
                    float[] envelope = new float[rows];
                    for (int row = 0; row < rows; row++)
                    {
                        float y = Y0 + row * Tab;
                        // The centre wanders around the ridge angle by up to Drift/Arc radians,
                        // following noise along height with period Wave. Dividing by Arc turns
                        // Drift back from the units of Half into an angle.
                        centre[row] = ridge.Angle + ridge.Drift / Arc * Signed((y - Y0) / ridge.Wave, ridge.Seed);
                        // Ridges that start more than 1 above Y0 ease in over Ramp from Start, and
                        // ridges ending more than 1 below Y1 ease out toward End. Ridges touching
                        // the band limits stay at full strength there.
                        float fade = ridge.Start > Y0 + 1f ? FinalAscentSummitScree.Smooth((y - ridge.Start) / ridge.Ramp) : 1f;
                        fade *= ridge.End < Y1 - 1f ? FinalAscentSummitScree.Smooth((ridge.End - y) / ridge.Ramp) : 1f;
                        // Slow noise with period RestBeamHeight swings the strength by a quarter
                        // around 0.75, so a ridge thickens and thins along its length.
                        envelope[row] = fade * (0.75f + 0.25f * Signed((y - Y0) / RestBeamHeight, ridge.Seed + 1u));
                    }
                    _centre[r] = centre;
                    _envelope[r] = envelope;
                }
            }

            /// <summary>
            /// Scales Noise by two and subtracts one, so a noise value of 0.5 maps to 0.
            /// </summary>
            private static float Signed(float v, uint seed)
            {
                return FinalAscentSummitScree.Noise(v, 0f, seed) * 2f - 1f;
            }

            /// <summary>
            /// Relief height at an angle and world height. It is zero outside the open band, and
            /// also for NaN, since the test is written as !(y &gt; Y0). It fades in over 60 above
            /// Y0 and out over 40 below Y1.
            /// </summary>
            internal float At(float theta, float y)
            {
                if (!(y > Y0) || !(y < Y1))
                {
                    return 0f;
                }
                float fade = FinalAscentSummitScree.Smooth((y - Y0) / 60f) * FinalAscentSummitScree.Smooth((Y1 - y) / 40f);
                // On the back relief, BackHold masks the sector around FootCentre, where zero hold
                // returns flat ground early.
                float hold = Back ? BackHold(theta) : 1f;
                if (fade <= 0f || hold <= 0f)
                {
                    return 0f;
                }
                float lava = LavaShare(theta, y);
                // Ribs are clamped at -28 before Detail is added, so stacked gullies cannot dig
                // deeper than that on their own.
                float ribs = Mathf.Max(Ribs(theta, y, lava, out _) * (Back ? BackRibs(theta) : 1f), -28f);
                return (ribs + Detail(theta, y, lava, out _)) * fade * hold;
            }

            /// <summary>
            /// Sums every ridge's contribution at this row by linear interpolation between baked
            /// rows. The caller must keep y inside [Y0, Y1) so both index and index + 1 exist. The
            /// core output holds the strongest gully-floor weight seen, as bowl² times envelope.
            /// </summary>
            internal float Ribs(float theta, float y, float lava, out float core)
            {
                core = 0f;
                float row = (y - Y0) / Tab;
                int index = Mathf.FloorToInt(row);
                float blend = row - index;
                float height = 0f;
                for (int r = 0; r < Ridges.Count; r++)
                {
                    float envelope = _envelope[r][index] + (_envelope[r][index + 1] - _envelope[r][index]) * blend;
                    if (envelope <= 0f)
                    {
                        continue;
                    }
                    KilnRidge ridge = Ridges[r];
                    float centre = _centre[r][index] + (_centre[r][index + 1] - _centre[r][index]) * blend;
                    // Multiplying the wrapped angle difference by Arc puts offset in the same
                    // units as Half and reach.
                    float offset = KilnWrap(theta - centre) * Arc;
                    // Gullies reach 1.45 times their half-width, so the levee outside the bowl
                    // still gets sampled.
                    float reach = ridge.Gully ? ridge.Half * LeveeReach : ridge.Half;
                    if (offset >= reach || offset <= -reach)
                    {
                        continue;
                    }
                    if (ridge.Gully)
                    {
                        if (offset < ridge.Half && offset > -ridge.Half)
                        {
                            // A parabolic bowl, deepened as bowl^1.5. For example, Half 20, offset
                            // 10 and Amp 20 give bowl 0.75 and about -13 × envelope.
                            float bowl = 1f - offset * offset / (ridge.Half * ridge.Half);
                            height -= ridge.Amp * bowl * Mathf.Sqrt(bowl) * envelope;
                            core = Mathf.Max(core, bowl * bowl * envelope);
                        }
                        // The levee is only raised where lava is present; with lava 0 a gully is a
                        // bare bowl.
                        height += Levee(Mathf.Abs(offset) / ridge.Half) * LeveeHeight * lava * envelope;
                    }
                    else
                    {
                        // A linear crest softened as crest^1.25. For example, Half 20, offset 10
                        // and Amp 15 give crest 0.5 and about 6.3 × envelope.
                        float crest = 1f - Mathf.Abs(offset) / ridge.Half;
                        height += ridge.Amp * crest * Mathf.Sqrt(Mathf.Sqrt(crest)) * envelope;
                    }
                }
                return height;
            }

            /// <summary>
            /// Value noise on a lattice that repeats every m cells in u. It blends four cell values
            /// with Smooth weights and maps the result to about [-1, 1].
            /// </summary>
            private static float Periodic(float u, float v, uint seed, int m)
            {
                int iu = Mathf.FloorToInt(u);
                int iv = Mathf.FloorToInt(v);
                float su = FinalAscentSummitScree.Smooth(u - iu);
                float sv = FinalAscentSummitScree.Smooth(v - iv);
                float c00 = Cell(iu, iv, seed, m);
                float c10 = Cell(iu + 1, iv, seed, m);
                float c01 = Cell(iu, iv + 1, seed, m);
                float c11 = Cell(iu + 1, iv + 1, seed, m);
                float low = c00 + (c10 - c00) * su;
                float high = c01 + (c11 - c01) * su;
                return (low + (high - low) * sv) * 2f - 1f;
            }

            private static float Cell(int u, int v, uint seed, int m)
            {
                // Wraps u into [0, m) for negative u as well. For example, u = -1 with m = 8 gives
                // 7, so cells on both sides of the seam match.
                int wrapped = (u % m + m) % m;
                // Keeps the upper 24 bits of the hash and scales by 2^-24, giving a cell value in
                // [0, 1) for a 32-bit hash.
                return (FinalAscentSummitScree.Mix(seed, (uint)wrapped, (uint)v) >> 8) * 5.9604645e-08f;
            }

            /// <summary>
            /// Finds the gully centre closest to theta, within window. It only counts gullies with
            /// envelope of at least 0.5, and on the back relief only where BackHold is full. When
            /// none qualifies, angle is left at theta and the result is false.
            /// </summary>
            internal bool GullyNear(float theta, float y, float window, out float angle)
            {
                angle = theta;
                if (!(y > Y0) || !(y < Y1))
                {
                    return false;
                }
                float row = (y - Y0) / Tab;
                int index = Mathf.FloorToInt(row);
                float blend = row - index;
                // Starting best at window makes window the largest accepted gap, and each later
                // match must be at least as close.
                float best = window;
                bool found = false;
                for (int r = 0; r < Ridges.Count; r++)
                {
                    if (!Ridges[r].Gully)
                    {
                        continue;
                    }
                    float envelope = _envelope[r][index] + (_envelope[r][index + 1] - _envelope[r][index]) * blend;
                    float centre = _centre[r][index] + (_centre[r][index + 1] - _centre[r][index]) * blend;
                    float gap = Mathf.Abs(KilnWrap(centre - theta));
                    if (envelope >= 0.5f && gap <= best && (!Back || BackHold(centre) >= 1f))
                    {
                        best = gap;
                        angle = centre;
                        found = true;
                    }
                }
                return found;
            }

            internal static float BackHold(float theta)
            {
                // Zero within FootHalf of FootCentre. It climbs as the angle moves out through a
                // band FootFade wide.
                return FinalAscentSummitScree.Smooth((Mathf.Abs(KilnWrap(theta - FootCentre)) - FootHalf) / FootFade);
            }

            internal static float BackRibs(float theta)
            {
                // Measured from the outer edge of the hold band. Ribs sit at BackRibFloor there
                // and grow by up to 0.65 over BackRibRamp beyond it.
                float past = Mathf.Abs(KilnWrap(theta - FootCentre)) - FootHalf - FootFade;
                return BackRibFloor + 0.65f * FinalAscentSummitScree.Smooth(past / BackRibRamp);
            }

            private static float Levee(float z)
            {
                // A bump peaking at z = 1.05 that is zero outside 1.05 ± 0.38. For example, z =
                // 1.05 gives 1 and z = 0.8 gives about 0.32.
                float t = (z - 1.05f) / 0.38f;
                float bump = 1f - t * t;
                if (!(bump > 0f))
                {
                    return 0f;
                }
                return bump * bump;
            }

            private static float Ring(float theta, float v, uint seed, int m)
            {
                // Scaling theta by m/2π puts one full turn across m lattice cells. With Cell's
                // wrap, theta and theta + 2π then give the same value.
                return Periodic(theta * (m / 6.2831855f), v, seed, m);
            }

            internal float LavaShare(float theta, float y)
            {
                // Lava share grows with relative height in the band, nudged by 8-cell ring noise.
                // With zero noise, a height fraction of 0.53 gives Smooth((0.53 - 0.38) / 0.3) =
                // Smooth(0.5).
                return FinalAscentSummitScree.Smooth(((y - Y0) / (Y1 - Y0) + TrunkKeep * Ring(theta, y / TongueSeatBand, Salt ^ 23u, 8) - 0.38f) / 0.3f);
            }

            internal float Detail(float theta, float y, float lava, out float lobe)
            {
                float dry = 1f - lava;
                // Both the angle and the height are warped by ring noise before sampling. This
                // bends the detail bands instead of leaving them aligned with the axes.
                float warpTheta = theta + 0.035f * Ring(theta, y / KilnRimInner, Salt ^ 21u, 14);
                float warpY = y + 7f * Ring(theta, y / 55f, Salt ^ 22u, 18);
                // Two base octaves. The finer one is weighted more on dry ground, from 0.4 × 1.4
                // at full lava up to 1.4 when dry.
                float height = 2.2f * Ring(warpTheta, warpY / 56f, Salt ^ 31u, 36) + (0.4f + 0.6f * dry) * 1.4f * Ring(warpTheta, warpY / 30f, Salt ^ 32u, 80);
                lobe = 0f;
                if (dry > 0f)
                {
                    float crease = 1f - Mathf.Abs(Ring(warpTheta, warpY / 64f, Salt ^ 41u, 44));
                    crease = crease * crease * crease;
                    float grain = Ring(warpTheta, warpY / 24f, Salt ^ 42u, 160);
                    float course = warpY / 36f + 0.9f * Ring(theta, y / 220f, Salt ^ 43u, 10);
                    float phase = course - Mathf.Floor(course);
                    // A lopsided sawtooth over each course, rising over the first 0.75 of the
                    // phase and dropping over the last 0.25. This cuts terrace-like steps.
                    float step = phase < 0.75f ? FinalAscentSummitScree.Smooth(phase / 0.75f) : FinalAscentSummitScree.Smooth((1f - phase) / 0.25f);
                    float banded = FinalAscentSummitScree.Smooth((Ring(warpTheta, warpY / 60f, Salt ^ 44u, TerrainLayer) + TrunkKeep) / 0.5f);
                    height += dry * (-4.4f * (crease - 0.25f) + RestOasisCapyLeast * grain + RestBeamCore * banded * (step - 0.5f));
                }
                if (lava > 0f)
                {
                    // The raw lobe height is added in full, scaled by lava. The out value is then
                    // divided by 4.8.
                    lobe = Lobes(warpTheta, warpY);
                    height += lava * lobe;
                    lobe = lobe / 4.8f;
                }
                return height;
            }
        }
        /// <summary>
        /// Layout of a caldera: offset, statue position, rest island, rim count, and point lists
        /// for lava, windows and sound.
        /// </summary>
        internal sealed class CalderaLayout
        {
            internal float Delta;
            internal Vector2 Statue;
            internal RestIsland Rest;
            internal int Rims;
            internal readonly List<Vector2> Lava = [];
            internal readonly List<Vector2> Windows = [];
            internal readonly List<float> Sound = [];
        }
        internal struct CalderaField
        {
            internal string Path;
            internal float A;
            internal float B;
            internal int N;

            internal CalderaField(string path, float a, float b, int n)
            {
                Path = path;
                A = a;
                B = b;
                N = n;
            }
        }
        /// <summary>
        /// Builds a link anchor centred on (x, z). Pull is half of half, capped at 1.5. For
        /// example, half 2 gives 1 and half 4 gives 1.5.
        /// </summary>
        internal static RestLinkAnchor Anchor(int id, float x, float z, float top, float r = 3f, float half = 2f)
        {
            return new RestLinkAnchor
            {
                Id = id,
                X = x,
                Z = z,
                Top = top,
                Half = half,
                Pull = Mathf.Min(0.5f * half, 1.5f),
                Cx = x,
                Cz = z,
                R = r,
                Low = 0f
            };
        }
        private static void Check(string what, bool ok, string got, ref fc state)
        {
            // Both prefixes are five characters wide so the check names line up. The " -> got"
            // suffix appears only when got is not null.
            state.lines.Add((ok ? "ok   " : "FAIL ") + what + ((got != null) ? " -> " + got : ""));
        }
        private static RestSoup SideWalls(float high, ref fc state)
        {
            // Joins state.wallQuad with two vertical quads at x = 9 and x = -9. They span z from
            // -300 to 0 and run from height 800 down to high. Each normal points toward the
            // centre, so the vertex order is reversed between the two sides.
            return TongueSoup(new Vector3[][] { state.wallQuad, TongueQuad(new Vector3(9f, 800f, -300f), new Vector3(9f, 800f, 0f), new Vector3(9f, high, 0f), new Vector3(9f, high, -300f), Vector3.left), TongueQuad(new Vector3(-9f, 800f, 0f), new Vector3(-9f, 800f, -300f), new Vector3(-9f, high, -300f), new Vector3(-9f, high, 0f), Vector3.right) });
        }
        /// <summary>
        /// A rotation of 45° about the Y axis, with cos and sin both 0.7071068, followed by a shift
        /// of x along X.
        /// </summary>
        internal static Matrix4x4 Diagonal(float x)
        {
            Matrix4x4 turn = Matrix4x4.identity;
            turn.m00 = 0.7071068f;
            turn.m02 = 0.7071068f;
            turn.m20 = -0.7071068f;
            turn.m22 = 0.7071068f;
            turn.m03 = x;
            return turn;
        }
        private static bool PartsRefuse(float x, float y, float sOut, ref fc state)
        {
            // Returns true at the first part that refuses the point, with s taken relative to
            // state.cs. An empty part list refuses nothing.
            foreach (Bounds part in state.parts)
            {
                if (RestAreaRefuses(part, 0f, new Vector3(x, y, sOut - state.cs)))
                {
                    return true;
                }
            }
            return false;
        }
        private static bool ShellRefuses(float y, float sOut, ref fc state)
        {
            foreach (Bounds part in state.shellParts)
            {
                // Same test against the shell parts, but at x = 0 and with s measured from
                // TongueSiteS(state.gm).
                if (RestAreaRefuses(part, 0f, new Vector3(0f, y, sOut - TongueSiteS(state.gm))))
                {
                    return true;
                }
            }
            return false;
        }
        private sealed class AlpineWallLog
        {
            internal string Side;
            internal int Below;
            internal int Straddle;
            internal int Above;
            internal int Inside;
            internal int Unread;
            internal int Dropped;
            internal int Lines;
            internal int Points;
            internal int Triangles;
            internal int Colliders;
            internal float Length;
            internal uint Contour;
            internal uint Ribbon;
            internal int Lines2;
            internal int Points2;
            internal float Length2;
            internal uint Contour2;
            internal int EndRows;
            internal int EndShell;
            internal int EndTriangles;
            internal float EndRim;
            internal bool EndCrossed;
            internal uint EndPrint;

            /// <summary>
            /// One log line per wall side. The off count, the second contour and the end section
            /// appear only when they are non-zero. Lengths use the invariant culture, so the
            /// decimal mark is a dot whatever the locale.
            /// </summary>
            internal string Text()
            {
                string text = $"{Side} chunks {Below}/{Straddle}/{Above}" + ((Inside > 0) ? $" off {Inside}" : "") + $" contour {Lines}x{Points} " + Length.ToString("0.0", CultureInfo.InvariantCulture);
                if (Lines2 > 0 || Points2 > 0)
                {
                    text = text + $" / {Lines2}x{Points2} " + Length2.ToString("0.0", CultureInfo.InvariantCulture);
                }
                text += $" tris {Triangles} cols {Colliders}";
                if (EndRows > 0)
                {
                    text += $" end {EndRows}x{EndShell}" + (EndCrossed ? "" : " open") + " rim " + EndRim.ToString("0.0", CultureInfo.InvariantCulture) + $" tris {EndTriangles}";
                }
                if (Unread > 0)
                {
                    return text + $" unread {Unread}";
                }
                return text;
            }

            internal uint Print()
            {
                // The array order sets the result, so adding or reordering a field changes every
                // recorded print.
                return FinalAscentGrow.Print(new object[] { Side, Below, Straddle, Above, Inside, Unread, Dropped, Lines, Points, Length, Contour, Ribbon, Lines2, Points2, Length2, Contour2, Triangles, Colliders, EndRows, EndShell, EndTriangles, EndCrossed, EndPrint });
            }
        }
        /// <summary>
        /// Geometry for the end cap of an alpine wall, carried between the steps that build it:
        /// start row, flank and shell grids with their face normals, lid mesh, rim height, and
        /// whether the line crossed.
        /// </summary>
        internal sealed class AlpineEnd
        {
            internal Vector3 End;
            internal Vector3 Out;
            internal Vector3 Back;
            internal float[] Rows;
            internal int RibbonTop;
            internal float Rim;
            internal Vector3[] Start;
            internal Vector3[,] Flank;
            internal Vector3[,] FlankFace;
            internal GrowMesh Lid;
            internal Vector3[,] Shell;
            internal Vector3[] ShellFace;
            internal float[] ShellS;
            internal bool Crossed;
        }

        /// <summary>
        /// State shared by the steps of one wall-end build. Tris and Above collect points as those
        /// steps run.
        /// </summary>
        private sealed class AlpineEndJob
        {
            internal Transform Bot;
            internal AlpineWallLog Log;
            internal List<MeshFilter> Chunks;
            internal PhysicsMaterial Physics;
            internal Contour Contour;
            internal List<CutPoint> Line;
            internal RibbonGrid Grid;
            internal RibbonStyle Style;
            internal StairPlan Stairs;
            internal readonly List<Vector3> Tris = [];
            internal readonly List<Vector3> Above = [];
        }
        internal sealed class GrowMesh
        {
            internal readonly List<int[]> Sub = [];
            internal Vector3[] V;
            internal Vector3[] N;
            internal Vector4[] T;
            internal Color[] C;
            internal Vector2[] U;
            /// <summary>
            /// Recounted from the index arrays on every read, summing each submesh's index count
            /// divided by three.
            /// </summary>
            internal int Triangles
            {
                get
                {
                    int count = 0;
                    foreach (int[] sub in Sub)
                    {
                        count += sub.Length / 3;
                    }
                    return count;
                }
            }
        }
        internal sealed class Contour
        {
            internal readonly List<List<CutPoint>> Lines = [];
            internal float Plane;
            internal int Segments;
            internal List<CutPoint> Main
            {
                get
                {
                    // The first line is the main contour. An empty contour has none and returns
                    // null.
                    if (Lines.Count <= 0)
                    {
                        return null;
                    }
                    return Lines[0];
                }
            }
        }
        /// <summary>
        /// Drawing, collider and shaping settings for a ribbon mesh. The defaults are four-unit
        /// columns and rows, amplitude 3 and shadows on.
        /// </summary>
        internal sealed class RibbonStyle
        {
            internal Material[] Materials;
            internal PhysicsMaterial Physics;
            internal ShadowCastingMode Shadows = ShadowCastingMode.On;
            internal bool ReceiveShadows = true;
            internal bool Colliders = true;
            internal float Column = 4f;
            internal float Row = 4f;
            internal float Amplitude = 3f;
            internal float Ramp = 16f;
            internal float Wave = 12f;
            internal bool Horizontal;
            internal float Drift;
            internal float DriftWave = 44f;
            internal float DriftRise = 70f;
            internal float Octave;
            internal float WaveRise;
            internal float Serac;
            internal float SeracPitch = 320f;
            internal float SeracRise = 26f;
            internal float SeracTop = 6f;
            internal uint SeracSeed;
            internal float ColourDrift;
            internal float ColourJitter;
            internal float ColourWave = 40f;
            internal uint ColourSeed;
            internal float LedgeRow;
        }
        /// <summary>
        /// The ribbon's grid of points, normals, colours and UVs, built from the bottom cut line
        /// and its sample positions.
        /// </summary>
        internal sealed class RibbonGrid
        {
            internal List<CutPoint> Bottom;
            internal float[] DenseS;
            internal float Rise;
            internal float[] S;
            internal StairPath Path;
            internal int Rows;
            internal Vector3[,] P;
            internal Vector3[,] N;
            internal Vector3[] Out;
            internal Color[] Col;
            internal Vector2[] Uv;
            internal Color[,] Colour;
            internal Vector3 TopShift;
            internal Vector3[,] Face;
            internal float[] RowS;
        }
        internal struct HullFrame
        {
            internal Vector3 Up;
            internal float Y0;
            internal Vector3 Lift;

            /// <summary>
            /// Height of p along Up plus the Y0 offset. For example, with Up = (0, 1, 0) and Y0 =
            /// -5, a point at y = 12 gives 7.
            /// </summary>
            internal float Y(Vector3 p)
            {
                return Vector3.Dot(Up, p) + Y0;
            }
        }
        private sealed class Cut
        {
            internal long Key;
            internal Vector3 World;
            internal Vector3 V;
            internal Vector3 N;
            internal Vector4 T;
            internal Color C;
            internal Vector2 U;

            internal CutPoint Point(Matrix4x4 toWorld)
            {
                // MultiplyVector ignores translation, so only the rotation and scale reach the
                // normal. A zero-length result stays zero instead of being normalized.
                Vector3 vector = toWorld.MultiplyVector(N);
                return new CutPoint
                {
                    P = World,
                    N = ((vector.sqrMagnitude > 0f) ? vector.normalized : Vector3.zero),
                    C = C,
                    U = U
                };
            }
        }
        private sealed class Piece
        {
            /// <summary>
            /// Each split vertex is keyed so the triangles on both sides of a cut reuse one new
            /// vertex.
            /// </summary>
            private readonly Dictionary<long, int> _cuts = new Dictionary<long, int>();
            private readonly GrowMesh _src;
            private readonly List<Vector2> _u = new List<Vector2>();
            private readonly List<Color> _c = new List<Color>();
            /// <summary>
            /// Maps a source vertex index to its index in the new mesh, or -1 while it is unused.
            /// </summary>
            private readonly int[] _map;
            private readonly List<Vector3> _v = new List<Vector3>();
            private readonly List<Vector3> _n = new List<Vector3>();
            private readonly List<Vector4> _t = new List<Vector4>();
            private readonly List<List<int>> _subs = new List<List<int>>();

            /// <summary>
            /// count must cover every source vertex index later passed to Tri or Vertex.
            /// </summary>
            internal Piece(GrowMesh src, int count)
            {
                _src = src;
                _map = new int[count];
                for (int i = 0; i < count; i++)
                {
                    _map[i] = -1;
                }
            }

            internal void BeginSub()
            {
                _subs.Add(new List<int>());
            }

            internal void Tri(int a, int b, int c)
            {
                Raw(Vertex(a), Vertex(b), Vertex(c));
            }

            internal void Raw(int a, int b, int c)
            {
                // Writes into the most recent submesh, so BeginSub must be called before the first
                // triangle.
                List<int> list = _subs[_subs.Count - 1];
                list.Add(a);
                list.Add(b);
                list.Add(c);
            }

            /// <summary>
            /// Copies a source vertex the first time it is used and returns the same new index
            /// after that. For example, Tri(3, 1, 3) on a fresh piece yields indices 0, 1, 0.
            /// Missing source channels fall back to zero, or to white for colour.
            /// </summary>
            internal int Vertex(int i)
            {
                if (_map[i] >= 0)
                {
                    return _map[i];
                }
                _map[i] = _v.Count;
                Add(_src.V[i], (_src.N != null) ? _src.N[i] : Vector3.zero, (_src.T != null) ? _src.T[i] : Vector4.zero, (_src.C != null) ? _src.C[i] : Color.white, (_src.U != null) ? _src.U[i] : Vector2.zero);
                return _map[i];
            }

            internal int Cut(FinalAscentGrow.Cut cut)
            {
                if (_cuts.TryGetValue(cut.Key, out var value))
                {
                    return value;
                }
                int count = _v.Count;
                _cuts[cut.Key] = count;
                Add(cut.V, cut.N, cut.T, cut.C, cut.U);
                return count;
            }

            private void Add(Vector3 v, Vector3 n, Vector4 t, Color c, Vector2 u)
            {
                _v.Add(v);
                _n.Add(n);
                _t.Add(t);
                _c.Add(c);
                _u.Add(u);
            }

            /// <summary>
            /// Channels the source lacks stay null in the new mesh. A piece that gathered no
            /// triangles returns null instead of an empty mesh.
            /// </summary>
            internal GrowMesh Done()
            {
                GrowMesh growMesh = new GrowMesh
                {
                    V = _v.ToArray(),
                    N = ((_src.N != null) ? _n.ToArray() : null),
                    T = ((_src.T != null) ? _t.ToArray() : null),
                    C = ((_src.C != null) ? _c.ToArray() : null),
                    U = ((_src.U != null) ? _u.ToArray() : null)
                };
                foreach (List<int> item in _subs)
                {
                    growMesh.Sub.Add(item.ToArray());
                }
                if (growMesh.Triangles <= 0)
                {
                    return null;
                }
                return growMesh;
            }
        }
        /// <summary>
        /// A clipped object with its lower and upper meshes and their triangle counts.
        /// </summary>
        internal sealed class ClipResult
        {
            internal GameObject Made;
            internal Mesh Low;
            internal Mesh High;
            internal int LowTriangles;
            internal int HighTriangles;
        }
        /// <summary>
        /// Counters, status strings and the skin for one citadel pass. Print gathers the values
        /// that make up its fingerprint.
        /// </summary>
        private sealed class CitadelReport
        {
            internal readonly List<object> Print = [];
            internal int Meshes;
            internal int Vertices;
            internal int Tees;
            internal int Hosts;
            internal int TrianglesBefore;
            internal int TrianglesAfter;
            internal int Rows;
            internal int Colliders;
            internal int Lifted;
            internal int Lines;
            internal int LineTiles;
            internal int Walls;
            internal int Courses;
            internal int CourseTriangles;
            internal int Broken;
            internal int FeatureSlices;
            internal int Planks;
            internal int Golds;
            internal int FeatureMeshes;
            internal int FeatureTriangles;
            internal int FeatureSkipped;
            internal string Cook = "-";
            internal string Floors = "floors -";
            internal string Zones = "zones -";
            internal string Marker = "marker -";
            internal CitadelSkin Skin;
        }
        internal sealed class HullPart
        {
            internal Vector3[] Pos;
            internal int[][] Subs;
        }
        internal sealed class HullSealed
        {
            internal readonly List<HullAdd> Adds = [];
            internal int[][] Subs;
            internal int Hosts;
        }
        /// <summary>
        /// One horizontal course of the citadel skin: its materials with matching index lists,
        /// height ranges for the body and face, and optional per-root directions and rim heights.
        /// </summary>
        private sealed class CitadelCourse
        {
            internal readonly List<Material> Materials = [];
            internal readonly List<List<int>> Subs = [];
            internal float Low;
            internal float High;
            internal float FaceLow;
            internal float FaceHigh;
            internal KilnPart Part;
            internal bool Pieces;
            internal int[] Roots;
            internal Vector2[] Dirs;
            internal float[] RimLow;
            internal float[] RimHigh;
        }
        /// <summary>
        /// Courses and features of a citadel skin, together with the matrices between the skin's
        /// local space and world space, and the renderer and collider they feed.
        /// </summary>
        private sealed class CitadelSkin
        {
            internal readonly List<CitadelCourse> Courses = [];
            internal readonly List<CitadelCourse> Features = [];
            internal readonly List<Vector3> Faces = [];
            internal Matrix4x4 ToWorld;
            internal Matrix4x4 ToLocal;
            internal Vector3 Axis;
            internal float RootY;
            internal MeshRenderer Look;
            internal MeshCollider Wall;
            internal int Layer;
            internal int Skipped;
        }
        /// <summary>
        /// One row of a growth plan: scale axis, range, per-index growth vectors, per-100 budgets
        /// overall and per variant, and stair shape.
        /// </summary>
        internal sealed class PlanRow
        {
            internal ScaleAxis Axis;
            internal float Whole;
            internal float From;
            internal Dictionary<int, Vector3> Growth;
            internal int PropsPer100;
            internal int ViewsPer100;
            internal int PackKbPer100;
            internal int[] PropsPer100ByVariant;
            internal int[] ViewsPer100ByVariant;
            internal float MinutesPer100;
            internal StairShape Stairs;
        }
        /// <summary>
        /// Open and low-open flags, cut height and band heights, with Rev starting at 1.
        /// </summary>
        internal sealed class Spec
        {
            internal bool Open;
            internal bool LowOpen;
            internal float Cut;
            internal float[] Bands;
            internal int Rev = 1;
        }
        private sealed class GiantJob
        {
            internal ChainInstance Place;
            internal GiantRole Role;
            internal int Made;
        }
        /// <summary>
        /// State for rebuilding one gloom floor: the planned and placed instances, the shift
        /// applied, the row count, the noise offset, and whether the floor was restored.
        /// </summary>
        private sealed class GloomFloorJob
        {
            internal ChainInstance Plan;
            internal ChainInstance Place;
            internal float Shift;
            internal int Rows;
            internal Vector2 Noise;
            internal bool Restored;
        }

    }
}
