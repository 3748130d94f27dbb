/*
 * Keeps frame-timing diagnostics and the mesh and instanced drawing for an anglerfish. A hitch
 * tally counts frames of at least 50 ms, and the weather-onset watcher uses the same threshold for
 * the frames that follow a weather start. An A/B tally compares measured windows with and without
 * a named group switched off. The anglerfish meshes are built once per kind by lofting rings. A
 * Batch then gathers instances per kind into one GraphicsBuffer and hands each kind's slice, mesh
 * and motion to the shared draw call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent;

// Counts long frames. A long frame is what a player feels whether or not the collector ran
// in it, so GC-free frames count too.
internal sealed class FinalAscentHitchTally {
    /// <summary>
    /// A frame counts as a hitch at exactly 50 ms too, because Add only returns early when the time
    /// is below this value.
    /// </summary>
    internal const double HitchMs = 50.0;

    /// <summary>
    /// _first and _last are the timestamps of the first and latest counted hitches, and _gc counts
    /// the hitches flagged with a collection.
    /// </summary>
    private int _count;
    private int _gc;
    private float _first;
    private float _last;

    /// <summary>
    /// _first is set only while the count is zero, so after Reset the next hitch starts a new span.
    /// </summary>
    internal void Add(float at, double ms, bool gc) {
        if (ms < HitchMs) {
            return;
        }
        if (_count == 0) {
            _first = at;
        }
        _last = at;
        _count++;
        if (gc) {
            _gc++;
        }
    }

    /// <summary>
    /// The spacing is the span between the first and last hitch divided by the gaps between them:
    /// hitches at 1, 3, 5 and 7 s give (7 - 1) / 3 = 2.0 s.
    /// </summary>
    internal string Part() {
        if (_count == 0) {
            return "hitches 0";
        }
        string text = string.Format("hitches {0} (gc {1})", _count, _gc);
        // With a single hitch there are no gaps to divide by, so only the counts are shown.
        if (_count <= 1) {
            return text;
        }
        float every = (_last - _first) / (_count - 1);
        return text + ", every " + every.ToString("F1", CultureInfo.InvariantCulture) + " s";
    }

    internal void Reset() {
        _count = 0;
        _gc = 0;
        _first = 0f;
        _last = 0f;
    }

    /// <summary>
    /// Returns one ok or FAIL line per check and never throws on a mismatch.
    /// </summary>
    internal static List<string> SelfTest() {
        List<string> lines = new List<string>();
        void Check(string name, string got, string want) {
            lines.Add((got == want ? "ok" : "FAIL") + " hitch tally " + name + ": " + got);
        }

        FinalAscentHitchTally tally = new FinalAscentHitchTally();
        tally.Add(1f, 60.0, false);
        tally.Add(3f, 60.0, false);
        tally.Add(5f, 60.0, false);
        tally.Add(7f, 60.0, false);
        Check("four frames 2 s apart", tally.Part(), "hitches 4 (gc 0), every 2.0 s");

        tally.Add(8f, 20.0, false);
        tally.Add(8.5f, 49.0, true);
        Check("frames under 50 ms ignored", tally.Part(), "hitches 4 (gc 0), every 2.0 s");

        // The fifth hitch at 9 s keeps the spacing at (9 - 1) / 4 = 2.0 s, and its gc flag raises
        // the gc count.
        tally.Add(9f, 300.0, true);
        Check("gc frame counted", tally.Part(), "hitches 5 (gc 1), every 2.0 s");

        tally.Reset();
        Check("reset", tally.Part(), "hitches 0");

        tally.Add(4f, 75.0, false);
        Check("single hitch", tally.Part(), "hitches 1 (gc 0)");
        return lines;
    }
}

// A/B judge: each measured window is recorded with the group that was switched off in it,
// or null for a baseline window with everything on. A group's delta is its off window less
// the mean of the two windows on either side of it, so a load drifting slowly over the
// session does not land in it.
internal sealed class FinalAscentThriftAb {
    // Records one window ending now.
    internal void Record(string off, double ms, List<string> groups) {
        // A window counts as off only for the group equal to off, and as on for every other listed
        // group, so a null baseline counts as on for all. Groups are created on first sight, and
        // _order keeps that order for Summary.
        foreach (string part in groups) {
            if (!_groups.TryGetValue(part, out Group group)) {
                group = new Group();
                _groups[part] = group;
                _order.Add(part);
            }
            if (part == off) {
                group.OffSum += ms; group.OffCount++;
            } else {
                group.OnSum += ms; group.OnCount++;
            }
        }

        // This shifts the three-slot history: slot 0 is the oldest window and slot 2 the one just
        // recorded.
        _who[0] = _who[1]; _ms[0] = _ms[1];
        _who[1] = _who[2]; _ms[1] = _ms[2];
        _who[2] = off;     _ms[2] = ms;
        // _valid stops at 3, and Break or Clear set it back to 0, so stale slots are ignored until
        // three fresh windows have shifted in.
        _valid = Math.Min(_valid + 1, 3);
        // A delta is taken only for a middle window with a group off whose neighbours did not have
        // that same group off. With null, "a", "b" this gives a = 12 - (10 + 11) / 2 = +1.5.
        if (_valid < 3 || _who[1] == null || _who[0] == _who[1] || _who[2] == _who[1]) {
            return;
        }
        // If the off group was not in the groups list, no tally exists for it and the delta is
        // dropped.
        if (_groups.TryGetValue(_who[1], out Group measured)) {
            double delta = _ms[1] - (_ms[0] + _ms[2]) * 0.5;
            measured.DeltaSum += delta;
            measured.DeltaSquares += delta * delta;
            measured.DeltaCount++;
        }
    }

    // Clears the tally, for a session of its own.
    internal void Clear() {
        // The history slots are not cleared, but resetting _valid keeps them out of any delta.
        _groups.Clear();
        _order.Clear();
        _valid = 0;
    }

    // Windows that did not run back to back cannot be read as a sandwich, so the delta
    // chain is cut here.
    internal void Break() => _valid = 0;

    // Groups that had at least one off window, or null with none.
    internal string Summary() {
        // Each group reads as on-mean, off-mean and the mean of its deltas with a spread; a group
        // with no sandwiched off window shows n/a for the delta.
        List<string> read = new List<string>();
        foreach (string part in _order) {
            Group group = _groups[part];
            if (group.OffCount == 0) {
                continue;
            }
            string deltaText = "n/a";
            if (group.DeltaCount > 0) {
                double delta = group.DeltaSum / group.DeltaCount;
                string sigma = "n/a";
                if (group.DeltaCount > 1) {
                    // Unbiased variance of the deltas, divided by the count for the spread
                    // of their mean.
                    double variance = (group.DeltaSquares - group.DeltaCount * delta * delta) / (group.DeltaCount - 1);
                    // Max guards against a slightly negative variance from rounding when all
                    // deltas are nearly equal. The printed value is the standard error of the mean
                    // delta.
                    sigma = (Math.Sqrt(Math.Max(0.0, variance) / group.DeltaCount)).ToString("F2", CultureInfo.InvariantCulture);
                }
                // The format string forces an explicit sign, so a zero delta prints as +0.00.
                deltaText = delta.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + " +-" + sigma;
            }
            read.Add(string.Format(
                "{0} ON {1} ({2}) OFF {3} ({4}) off-on {5} (n={6})",
                part, Mean(group.OnSum, group.OnCount), group.OnCount, Mean(group.OffSum, group.OffCount), group.OffCount, deltaText, group.DeltaCount));
        }
        // The unit is added once at the end of the joined line; null means no group was ever
        // switched off.
        return read.Count > 0 ? string.Join(" | ", read) + " ms" : null;
    }

    private sealed class Group {
        internal double OnSum, OffSum, DeltaSum, DeltaSquares;
        internal int OnCount, OffCount, DeltaCount;
    }

    private readonly Dictionary<string, Group> _groups = new Dictionary<string, Group>();
    private readonly List<string> _order = new List<string>();
    /// <summary>
    /// These hold the group switched off and the time of each of the last three windows, oldest
    /// first.
    /// </summary>
    private readonly string[] _who = new string[3];
    private readonly double[] _ms = new double[3];
    private int _valid;

    private static string Mean(double sum, int count) => count > 0 ? (sum / count).ToString("F2", CultureInfo.InvariantCulture) : "n/a";

    /// <summary>
    /// In the first session, a's on windows are 10, 11 and 10, giving 10.33, and b's deltas come
    /// from "a", "b", null: 11 - (12 + 10) / 2 = 0. After Break, null sits in the middle of the new
    /// three, so a keeps n=1 while its off mean becomes (12 + 20) / 2 = 16.00.
    /// </summary>
    internal static List<string> SelfTest() {
        List<string> lines = new List<string>();
        List<string> both = new List<string> { "a", "b" };

        FinalAscentThriftAb day = new FinalAscentThriftAb();
        day.Record(null, 10.0, both);
        day.Record("a", 12.0, both);
        day.Record("b", 11.0, both);
        day.Record(null, 10.0, both);
        string read = day.Summary();
        bool tallied = read != null
            && read.Contains("a ON 10.33 (3) OFF 12.00 (1) off-on +1.50")
            && read.Contains("b ON 10.67 (3) OFF 11.00 (1) off-on +0.00") && read.Contains("(n=1)");
        lines.Add((tallied ? "ok" : "FAIL") + " thrift A/B tally: " + read);

        day.Break();
        day.Record("a", 20.0, both);
        day.Record(null, 10.0, both);
        day.Record("b", 9.0, both);
        string crossed = day.Summary();
        bool refused = crossed != null
            && crossed.Contains("a ON") && crossed.Contains("OFF 16.00 (2) off-on +1.50 +-n/a (n=1)");
        lines.Add((refused ? "ok" : "FAIL") + " thrift A/B break: " + crossed);

        FinalAscentThriftAb quiet = new FinalAscentThriftAb();
        quiet.Record(null, 5.0, both);
        lines.Add((quiet.Summary() == null ? "ok" : "FAIL") + " thrift A/B without an off window gives no summary");
        return lines;
    }
}

// Times how long switching a weather effect on takes, and how the frames right after it fare.
internal static class FinalAscentWeatherOnset {
    private const string Tag = "[FinalAscent]";
    private const int Frames = 120;
    private const int Slots = 4;

    // Up to four starts are watched at once; further ones are not.
    private static int _open;
    private static readonly Watch[] Open = new Watch[Slots];

    private struct Watch {
        internal string Key;
        /// <summary>
        /// SetMs is the duration of the switch-on call; Seen counts frames since then, and WorstAt
        /// is the 1-based frame that held the worst time.
        /// </summary>
        internal double SetMs;
        internal int Seen;
        internal double Worst;
        internal int WorstAt;
        internal bool WorstGc;
        internal int Over50;
    }

    /// <summary>
    /// began is a Stopwatch timestamp taken before the switch, so ticks times 1000 over Frequency
    /// gives milliseconds: 25,000 ticks at 10,000,000 per second is 2.5 ms.
    /// </summary>
    internal static void Began(string key, long began) {
        if (_open >= Slots) {
            return;
        }
        double setMs = (Stopwatch.GetTimestamp() - began) * 1000.0 / Stopwatch.Frequency;
        Open[_open++] = new Watch { Key = key, SetMs = setMs };
    }

    internal static void Frame(double ms, bool gc) {
        // The loop runs downward because a finished watch is replaced by the last live one, which
        // has already been updated for this frame.
        for (int i = _open - 1; i >= 0; i--) {
            // Watch is a struct, so this is a copy, and each path writes it back or overwrites the
            // slot.
            Watch w = Open[i];
            w.Seen++;
            if (ms >= FinalAscentHitchTally.HitchMs) {
                w.Over50++;
            }
            // The strict comparison keeps the earliest frame when two frames tie for the worst
            // time.
            if (ms > w.Worst) {
                w.Worst = ms;
                w.WorstAt = w.Seen;
                w.WorstGc = gc;
            }
            if (w.Seen < Frames) {
                Open[i] = w;
                continue;
            }
            CultureInfo c = CultureInfo.InvariantCulture;
            Plugin.Log.LogInfo(Tag + " Weather start '" + w.Key + "': Set(true) took "
                + w.SetMs.ToString("0.0", c) + " ms, worst of the next " + Frames + " frames "
                + w.Worst.ToString("0", c) + " ms (frame " + w.WorstAt + (w.WorstGc ? ", a GC ran in it" : "")
                + "), " + w.Over50 + " frame(s) >= 50 ms.");
            // This is a swap-remove. When i is the last slot, it copies onto itself and only the
            // count drops.
            Open[i] = Open[--_open];
        }
    }

    /// <summary>
    /// This drops watches in progress without logging them.
    /// </summary>
    internal static void Clear() => _open = 0;
}

// An anglerfish built from lofted rings: an idle body, a striking body with the jaw
// dropped, and the lure on its stalk as a kind of its own.
internal static class FinalAscentAnglerLook {
    // Body (idle), Gape (striking, jaw open), Stalk (the lure).
    internal const int Kinds = 3;

    // Fish is the idle body, Strike the open-jawed strike.
    internal enum Kind { Body, Gape, Stalk, Fish = Body, Strike = Gape }

    /// <summary>
    /// There is one cached mesh per kind, indexed by the enum value; Fish and Strike share the
    /// slots of Body and Gape.
    /// </summary>
    private static readonly Mesh[] Meshes = new Mesh[Kinds];

    /// <summary>
    /// Builds the kind's mesh on first use and returns the same instance afterwards.
    /// </summary>
    internal static Mesh MeshOf(Kind kind) {
        int index = (int)kind;
        if (Meshes[index] == null) {
            Meshes[index] = Raw(kind).Done();
        }
        return Meshes[index];
    }

    /// <summary>
    /// Returns the builder unfinished. MeshOf calls Done on it, so callers of Raw can still add
    /// geometry.
    /// </summary>
    internal static FinalAscentSeaLife.Builder Raw(Kind kind) {
        FinalAscentSeaLife.Builder b = new FinalAscentSeaLife.Builder {
            Name = "FA_Angler_" + kind.ToString(),
            BendFrom = 0.05f,
            Tail = -0.5f
        };
        if (kind == Kind.Stalk) {
            Stalk(b);
        } else {
            Body(b, kind == Kind.Gape);
        }
        return b;
    }

    // Stubby, broad head tapering toward the tail, with an underslung jaw and teeth.
    private static void Body(FinalAscentSeaLife.Builder b, bool gape) {
        Color hide = FinalAscentCritterLook.Rgb(0.20f, 0.16f, 0.15f);
        Color darkHide = FinalAscentCritterLook.Rgb(0.32f, 0.26f, 0.24f);
        Color maw = FinalAscentCritterLook.Rgb(0.04f, 0.02f, 0.03f);
        Color bone = FinalAscentCritterLook.Rgb(0.92f, 0.90f, 0.82f);
        Color fin = FinalAscentCritterLook.Rgb(0.26f, 0.20f, 0.19f);

        // How far the lower jaw drops when striking.
        float open = gape ? 0.12f : 0f;
        const int crowns = 12;
        var rings = new[] {
            new FinalAscentSeaLife.Ring(0.40f, 0.17f, 0.15f, 0.17f + open, 0f, hide, darkHide),
            new FinalAscentSeaLife.Ring(0.30f, 0.25f, 0.23f, 0.23f + (0.6f * open), 0f, hide, darkHide),
            new FinalAscentSeaLife.Ring(0.15f, 0.28f, 0.26f, 0.25f + (0.2f * open), 0f, hide, darkHide),
            new FinalAscentSeaLife.Ring(0.0f, 0.25f, 0.22f, 0.21f, -0.01f, hide, darkHide),
            new FinalAscentSeaLife.Ring(-0.15f, 0.17f, 0.15f, 0.15f, -0.01f, hide, darkHide),
            new FinalAscentSeaLife.Ring(-0.28f, 0.09f, 0.09f, 0.08f, 0f, hide, darkHide),
            new FinalAscentSeaLife.Ring(-0.36f, 0.045f, 0.05f, 0.045f, 0f, hide, darkHide)
        };
        // The front end point sinks by half the jaw drop. The returned hull is kept for placing
        // the eye.
        var hull = b.Loft(rings, crowns,
            new Vector3(0f, -0.03f - (0.5f * open), 0.47f), new Vector3(0f, 0f, -0.4f),
            hide, hide);

        // Dark inside of the mouth.
        FinalAscentCritterLook.Blob(b, new Vector3(0f, -0.05f - (0.5f * open), 0.43f),
            new Vector3(0.15f, 0.05f + (0.6f * open), 0.05f), 4, 10, maw);

        // Two rows of teeth: the upper row points down, the lower row up.
        for (int row = 0; row < 2; row++) {
            // Only the lower row follows the jaw, so with a gape it sits at -0.22 instead of
            // -0.10.
            float y = row == 0 ? -0.02f : -0.10f - open;
            float sign = row == 0 ? -1f : 1f;
            for (int k = 0; k < 9; k++) {
                // Nine teeth span x from -0.13 to 0.13. z = 0.46 - 0.6x² bends the row back at the
                // sides: at x = 0.13, z is about 0.45.
                float xt = Mathf.Lerp(-0.13f, 0.13f, k / 8f);
                float z = 0.46f - (0.6f * xt * xt);
                // Teeth alternate between long and short, and a gape lengthens them by a fifth,
                // for example 0.07 to 0.084.
                float h = (k % 2 == 0 ? 0.07f : 0.045f) * (gape ? 1.2f : 1f);
                b.Fin(new[] {
                    new Vector3(xt - 0.012f, y, z),
                    new Vector3(xt + 0.012f, y, z),
                    new Vector3(xt, y + sign * h, z + 0.012f)
                }, new[] { bone, bone, bone }, null);
            }
        }

        b.Eye(hull, 0.27f, 0.75f, 0.025f, FinalAscentCritterLook.Rgb(0.70f, 0.74f, 0.66f), 1f);

        // Tail fin, weighted to swing more toward its tip.
        int top = b.V.Count;
        b.Fin(new[] {
            new Vector3(0f, 0f, -0.37f),
            new Vector3(0f, 0.15f, -0.55f),
            new Vector3(0f, 0.05f, -0.60f),
            new Vector3(0f, -0.05f, -0.60f),
            new Vector3(0f, -0.15f, -0.55f)
        }, new[] { fin, fin, fin, fin, fin }, new float[] { 0f, 1f, 1f, 1f, 1f });
        // The second weight rises from 0 at z = -0.37 to 1 at z = -0.57 and beyond: the -0.55
        // corners get 0.9, the -0.60 tip 1.
        FinalAscentCritterLook.Weigh(b, top, p =>
            new Vector2(1f, Mathf.Clamp01((-0.37f - p.z) / 0.2f)));

        // sign takes -1 and then 1, mirroring the pectoral fin to both sides.
        for (int sign = -1; sign <= 1; sign += 2) {
            b.Fin(new[] {
                new Vector3(sign * 0.22f, -0.08f, 0.02f),
                new Vector3(sign * 0.36f, -0.12f, -0.04f),
                new Vector3(sign * 0.33f, -0.16f, -0.12f),
                new Vector3(sign * 0.20f, -0.12f, -0.08f)
            }, new[] { fin, fin, fin, fin }, new float[] { 0f, 1f, 1f, 0.3f });
        }
        // This single fin lies in the midplane on the back, with no per-vertex weights.
        b.Fin(new[] {
            new Vector3(0f, 0.12f, -0.12f),
            new Vector3(0f, 0.22f, -0.2f),
            new Vector3(0f, 0.12f, -0.3f)
        }, new[] { fin, fin, fin }, null);
    }

    private static void Stalk(FinalAscentSeaLife.Builder b) {
        Color hide = FinalAscentCritterLook.Rgb(0.24f, 0.19f, 0.18f);
        // The stalk points sit at z 0, 0.14, 0.28 and 0.39, and the bulb is centred at 0.42, just
        // past the last one.
        float len = 0.42f;
        var stalk = new[] { Vector3.zero, new Vector3(0f, 0.05f, 0.33f * len),
            new Vector3(0f, 0.06f, 0.66f * len), new Vector3(0f, 0.015f, len - 0.03f) };
        FinalAscentCritterLook.Tube(b, stalk, new[] { 0.014f, 0.011f, 0.008f, 0.006f }, 5,
            new[] { hide, hide, hide, hide }, true, false, null);
        FinalAscentCritterLook.Blob(b, new Vector3(0f, 0f, len), new Vector3(0.035f, 0.035f, 0.035f),
            4, 7, LureColor);
    }

    // Colour of the lure's glowing bulb.
    internal static readonly Color LureColor = new Color(0.75f, 1f, 0.86f);

    // Collects instances per kind and draws each kind from one shared buffer.
    internal sealed class Batch {
        /// <summary>
        /// Each instance takes three Vector4s: position and size, forward and phase, then tint and
        /// strength.
        /// </summary>
        private readonly Vector4[][] _kinds = new Vector4[Kinds][];
        private readonly int[] _count = new int[Kinds];
        private Vector4[] _all = new Vector4[0];
        private GraphicsBuffer _buffer;
        // Each kind's nearest instances, for the shadow pass.
        private readonly int[] _near = new int[Kinds];
        private readonly Bounds[] _nearBox = new Bounds[Kinds];
        /// <summary>
        /// There are two property blocks per kind; DrawKind receives the pair starting at kind * 2.
        /// </summary>
        private readonly MaterialPropertyBlock[] _props = new MaterialPropertyBlock[Kinds * 2];

        internal int Total { get; private set; }

        /// <summary>
        /// Clear keeps the arrays and buffer for reuse and only resets the counts.
        /// </summary>
        internal void Clear() {
            Array.Clear(_count, 0, Kinds);
            Total = 0;
        }

        internal void Add(Kind kind, Vector3 pos, float size, Vector3 fwd, float phase, Color tint, float strength) {
            int index = (int)kind;
            Vector4[] store = _kinds[index];
            int at = _count[index];
            // Capacity is counted in Vector4s and doubles when needed: the fifth instance (at = 4)
            // needs 15 and gets 30, room for ten.
            if (store == null || store.Length < (at + 1) * 3) {
                Array.Resize(ref store, Mathf.Max(12, (at + 1) * 6));
                _kinds[index] = store;
            }
            store[at * 3] = new Vector4(pos.x, pos.y, pos.z, size);
            store[at * 3 + 1] = new Vector4(fwd.x, fwd.y, fwd.z, phase);
            store[at * 3 + 2] = new Vector4(tint.r, tint.g, tint.b, strength);
            _count[index] = at + 1;
            Total++;
        }

        /// <summary>
        /// Kinds are packed back to back in enum order, Body, Gape, then Stalk, and each one is
        /// drawn from its own slice of the shared buffer.
        /// </summary>
        internal void Draw(Camera eye, Material look, Bounds box) {
            if (Total == 0 || look == null || eye == null) {
                return;
            }
            int need = Total * 3;
            if (_all.Length < need) {
                // Growth goes to the next power of two, so 7 instances, 21 Vector4s, get 32.
                _all = new Vector4[Mathf.NextPowerOfTwo(need)];
            }
            // The lure stalk never casts a shadow.
            bool shadows = FinalAscentSeaLife.CastsShadows(look);
            Vector3 camera = eye.transform.position;
            int place = 0;
            for (int kind = 0; kind < Kinds; kind++) {
                // This is reset every draw, so a kind without shadows passes 0 to DrawKind.
                _near[kind] = 0;
                if (_count[kind] <= 0) {
                    continue;
                }
                if (shadows && kind != (int)Kind.Stalk) {
                    _near[kind] = FinalAscentSeaLife.NearFirst(_kinds[kind], _count[kind], camera,
                        out _nearBox[kind]);
                }
                System.Array.Copy(_kinds[kind], 0, _all, place, _count[kind] * 3);
                place += _count[kind] * 3;
            }
            // The buffer is recreated only when it is smaller than the staging array. A stride of
            // 16 bytes is one Vector4.
            if (_buffer == null || _buffer.count < _all.Length) {
                _buffer?.Release();
                _buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, _all.Length, 16);
            }
            // Only the filled part is uploaded; the rest of the buffer keeps old data.
            _buffer.SetData(_all, 0, 0, need);
            int offset = 0;
            for (int kind = 0; kind < Kinds; kind++) {
                int count = _count[kind];
                if (count == 0) {
                    continue;
                }
                // offset and count are in instances, not Vector4s, so offset grows by count.
                FinalAscentSeaLife.DrawKind(eye, look, MeshOf((Kind)kind), _buffer, MotionOf((Kind)kind),
                    offset, count, _near[kind], box, _nearBox[kind], _props, kind * 2);
                offset += count;
            }
        }

        /// <summary>
        /// Releasing also clears the counts, so a later Draw does nothing until new instances are
        /// added.
        /// </summary>
        internal void Release() {
            _buffer?.Release();
            _buffer = null;
            Clear();
        }
    }

    // Swim motion per kind: a slow sway at rest, faster when striking; the stalk stays still.
    internal static FinalAscentSeaLife.Motion MotionOf(Kind kind) {
        switch (kind) {
            case Kind.Body:
                return new FinalAscentSeaLife.Motion {
                    Bend = 0.02f, WaveK = 7f, Flap = 0.03f, FlapLag = 5f, Rate = 1.4f
                };
            case Kind.Gape:
                return new FinalAscentSeaLife.Motion {
                    Bend = 0.035f, WaveK = 7f, Flap = 0.05f, FlapLag = 4f, Rate = 6f
                };
            default:
                return default;
        }
    }
}
