using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent;

internal static partial class FinalAscentStartCamp
{
    //  The start zone a mod placer's spot x,z with footprint r falls in, or None where it may not go.
    internal static TrueFinalAscent.Api.TfaStartZone ModZone(ModRun run, float x, float z,
        float r)
    {
        PlateauPlot plot = run.Plot;
        // NaN and infinite spots, and spots outside the plot's sides or before its back edge,
        // never get a zone.
        if (float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(z)
            || x < plot.Left || x > plot.Right || z < plot.Z0 || ModGuard(plot, x, z, r) != 0)
            return TrueFinalAscent.Api.TfaStartZone.None;
        StartZone zone = plot.ZoneAt(x, z);
        if (zone == StartZone.Fill)
            return z <= plot.Zf + 72f && !float.IsNaN(plot.FillHeight(x, z))
                ? TrueFinalAscent.Api.TfaStartZone.Front
                : TrueFinalAscent.Api.TfaStartZone.None;
        // Measuring runs skip the laid-ground check, so zones can be found before the mesh is
        // laid.
        if (!run.Measuring && !plot.Laid(x, z))
            return TrueFinalAscent.Api.TfaStartZone.None;
        return zone switch
        {
            StartZone.Bed => TrueFinalAscent.Api.TfaStartZone.Bed,
            StartZone.PathEdge => TrueFinalAscent.Api.TfaStartZone.Path,
            StartZone.Back => TrueFinalAscent.Api.TfaStartZone.Back,
            StartZone.Berm => TrueFinalAscent.Api.TfaStartZone.Sides,
            _ => TrueFinalAscent.Api.TfaStartZone.Field,
        };
    }

    //  Surface height at a mod placer's spot, writing nothing: the laid mesh up to the front
    //  edge, past that the fill, NaN elsewhere or while measuring.
    internal static float ModHeight(ModRun run, float x, float z)
    {
        PlateauPlot plot = run.Plot;
        if (run.Measuring || float.IsNaN(x) || float.IsNaN(z) || x < plot.Left
            || x > plot.Right || z < plot.Z0)
            return float.NaN;
        if (z <= plot.FrontAt(x))
            return plot.Laid(x, z) ? plot.MeshHeight(x, z, out _) : float.NaN;
        return z <= plot.Zf + 72f ? plot.FillHeight(x, z) : float.NaN;
    }

    //  Ground normal at a mod placer's spot: the mesh's own normal where it is laid, else a
    //  2m central-difference slope of ModHeight, else straight up.
    internal static Vector3 ModNormal(ModRun run, float x, float z)
    {
        PlateauPlot plot = run.Plot;
        if (!run.Measuring && !float.IsNaN(x) && !float.IsNaN(z) && x >= plot.Left
            && x <= plot.Right && z >= plot.Z0 && z <= plot.FrontAt(x) && plot.Laid(x, z))
        {
            plot.MeshHeight(x, z, out Vector3 n);
            return n;
        }
        // Two samples 2m apart, so y is 2. If any of the four is off the ground the normal is
        // straight up.
        float dx = ModHeight(run, x + 1f, z) - ModHeight(run, x - 1f, z);
        float dz = ModHeight(run, x, z + 1f) - ModHeight(run, x, z - 1f);
        return float.IsNaN(dx) || float.IsNaN(dz) ? Vector3.up : new Vector3(-dx, 2f, -dz).normalized;
    }

    //  Lowest surface under a footprint (center + 4 cardinal rim points); NaN when none of
    //  them is on ground.
    internal static float ModLowest(ModRun run, float x, float z, float r)
    {
        float low = float.NaN;
        Vector2[] feet =
        {
            Vector2.zero, new(-r, 0f), new(r, 0f), new(0f, -r), new(0f, r),
        };
        foreach (Vector2 f in feet)
        {
            float y = ModHeight(run, x + f.x, z + f.y);
            if (!float.IsNaN(y) && (float.IsNaN(low) || y < low)) low = y;
        }
        return low;
    }

    //  May x,z with footprint r hold a mod prop? It must lie in a start zone, be free on the
    //  plot (unless measuring) and clear every pending reservation.
    internal static bool ModFree(ModRun run, float x, float z, float r)
    {
        // A NaN or negative footprint counts as a point.
        r = float.IsNaN(r) || r < 0f ? 0f : r;
        if (ModZone(run, x, z, r) == TrueFinalAscent.Api.TfaStartZone.None)
            return false;
        if (!run.Measuring && !run.Plot.IsFree(x, z, r, false))
            return false;
        foreach (Spot s in run.Pending)
        {
            float m = r + s.R;
            // Squared distances avoid a square root; touching circles (distance equal to m) still
            // pass.
            if ((x - s.X) * (x - s.X) + (z - s.Z) * (z - s.Z) < m * m) return false;
        }
        return true;
    }

    //  Reserves a free spot for an open run as a hard pending footprint.
    internal static bool ModReserve(ModRun run, float x, float z, float r)
    {
        // A closed run never reserves, and a reserved spot is a hard footprint.
        if (!run.Open || !ModFree(run, x, z, r))
            return false;
        run.Pending.Add(new Spot
        {
            X = x, Z = z, R = Mathf.Max(r, 0f), Rock = false, Hard = true,
        });
        return true;
    }

    //  Places every mod layer a style lists across its zones, each scaled down to what the
    //  overall budget and its own bucket cap still allow. Returns the pieces placed.
    private static int ModPlaceLayers(ModRun run, FinalAscentStartModStyle style,
        Transform own)
    {
        if (!style.OwnLayers || style.ModLayers.Count == 0)
        {
            // A placeholder is printed even when nothing is placed, so the print keeps the same
            // sequence.
            run.Plot.Print.Add('m', 0);
            return 0;
        }
        PlateauPlot plot = run.Plot;
        bool fill = style.ModLayers.Exists(l => (l.Zones & TrueFinalAscent.Api.TfaStartZone.Front) != 0);
        List<ModCell> cells = ModCells(run, fill);
        int n = style.ModLayers.Count;
        // cells eligible per layer: in one of its zones and far enough from the hull
        List<int>[] eligible = new List<int>[n];
        int[] want = new int[n];
        Dictionary<string, int> bank = new();
        int total = 0;
        for (int l = 0; l < n; l++)
        {
            FinalAscentStartModStyle.ModLayer m = style.ModLayers[l];
            eligible[l] = new List<int>();
            // The same clearances, 6m for cover and 14m for the rest, are checked again in
            // ModStands.
            float clear = m.Kind == TrueFinalAscent.Api.TfaStartKind.Cover ? 6f : 14f;
            for (int c = 0; c < cells.Count; c++)
                if ((cells[c].Zone & m.Zones) != 0 && ModHullGap(plot, cells[c].X, cells[c].Z) >= clear - 2f)
                    eligible[l].Add(c);
            // Each cell is 4m by 4m, so 16 square metres; PerHa is per hectare. 50 eligible cells
            // at PerHa 100 give 50*16*100/10000 = 8 pieces.
            want[l] = Mathf.RoundToInt(eligible[l].Count * 16f * m.PerHa / 10000f);
            string bucketName = ModBucket(m.Kind);
            bank.TryGetValue(bucketName, out int banked);
            bank[bucketName] = banked + want[l];
            total += want[l];
        }
        // One factor for every layer: what is left of the overall 1000-piece budget over
        // everything all layers want. With 400 already used and 1200 wanted it is 600/1200 = 0.5,
        // so each layer gets half its want; it is clamped to 0..1 and is 1 when nothing is wanted.
        float global = total > 0
            ? Mathf.Clamp01((1000 - FinalAscentStartBudget.Total) / (float)total) : 1f;
        int placed = 0;
        for (int l = 0; l < n; l++)
        {
            FinalAscentStartModStyle.ModLayer layer = style.ModLayers[l];
            string bucket = ModBucket(layer.Kind);
            int cap = bucket == "rock" ? 320 : bucket == "plant" ? 420
                : bucket == "cover" ? 480 : 0;
            // Each bucket's own factor compares what is left under its cap with what all layers of
            // that bucket want together. With 120 rocks in place and 400 wanted across rock layers
            // it is (320-120)/400 = 0.5. The "tall" bucket has no cap here, so only the global
            // factor limits it.
            float local = cap > 0 && bank[bucket] > 0
                ? Mathf.Clamp01((cap - FinalAscentStartBudget.Bucket(bucket)) / (float)bank[bucket]) : 1f;
            // The stricter of the two factors wins, and flooring means a layer never exceeds what
            // both budgets allow.
            int grand = Mathf.FloorToInt(want[l] * Mathf.Min(local, global));
            int group = ModPlaceLayer(run, style, layer, eligible[l], cells, grand, own);
            // Both the layer index and its count go into the print so that every player's scatter
            // can be compared.
            plot.Print.Add('m', layer.Index);
            plot.Print.Add('m', group);
            placed += group;
        }
        return placed;
    }

    //  The 4m cell grid mod layers draw from: plateau cells with a start zone other than the
    //  front, plus - when a layer wants it - the front fill cells past the plateau's edge.
    private static List<ModCell> ModCells(ModRun run, bool front)
    {
        PlateauPlot plot = run.Plot;
        List<ModCell> list = new();
        float leftWest = plot.Left + 14f + 2f;
        // The grid keeps 16m from each side, the 14m margin plus 2m, and 8m from the back.
        int nx = (int)((plot.Right - 14f - 2f - leftWest) / 4f);
        float zBase = plot.Z0 + 8f;
        for (int ix = 0; ix < nx; ix++)
        {
            float x = leftWest + (ix + 0.5f) * 4f;
            float limit = plot.FrontAt(x);
            // Plateau cells stop 3m short of the front edge or of Zf, whichever is nearer.
            int nz = (int)((Mathf.Min(limit, plot.Zf) - 3f - zBase) / 4f);
            for (int k = 0; k < nz; k++)
            {
                float z = zBase + (k + 0.5f) * 4f;
                TrueFinalAscent.Api.TfaStartZone zone = ModZone(run, x, z, 0f);
                if (zone is not (TrueFinalAscent.Api.TfaStartZone.None or TrueFinalAscent.Api.TfaStartZone.Front))
                    list.Add(new ModCell { X = x, Z = z, Zone = zone });
            }
            if (front)
            {
                int kf = 0;
                for (;; kf++)
                {
                    float z = limit + (kf + 0.5f) * 4f;
                    // Front fill cells stop 72m past Zf, the same reach ModZone and ModHeight use
                    // for the fill, so a cell past it could never be Front anyway.
                    if (z > plot.Zf + 72f)
                        break;
                    if (ModZone(run, x, z, 0f) == TrueFinalAscent.Api.TfaStartZone.Front)
                        list.Add(new ModCell { X = x, Z = z, Zone = TrueFinalAscent.Api.TfaStartZone.Front });
                }
            }
            // The keep-alive ticks every 16 columns during long loops.
            if ((ix & 15) == 0) FinalAscentKeepAlive.Tick();
        }
        return list;
    }

    //  Places up to want pieces of one layer: seeded picks of eligible cells jittered within the
    //  cell, and after each placed leader a few cluster members around it. Stops when the
    //  bucket's budget runs out.
    private static int ModPlaceLayer(ModRun run, FinalAscentStartModStyle style,
        FinalAscentStartModStyle.ModLayer l, List<int> eligible, List<ModCell> cells, int want,
        Transform own)
    {
        if (want <= 0 || eligible.Count == 0) return 0;
        PlateauPlot plot = run.Plot;
        string bucket = ModBucket(l.Kind);
        // Followers land between 35% and 100% of spread from their leader, and spread is never
        // below 3m. A look radius of 1 with scale 0.8 to 1.2 gives 3*1*1 = 3m.
        float spread = Mathf.Max(3f, 3f * (l.Radius > 0f ? l.Radius : l.Look.Radius) * 0.5f * (l.ScaleMin + l.ScaleMax));
        int placed = 0, group = 0;
        float cx = 0f, cz = 0f;
        // Twelve tries per wanted piece plus sixteen, so a crowded layer gives up instead of
        // looping; each try has its own seed from the layer index and try number, so every player
        // gets the same picks.
        int tries = want * 12 + 16;
        for (int t = 0; t < tries && placed < want; t++)
        {
            // The keep-alive ticks every 64 tries.
            if ((t & 63) == 0) FinalAscentKeepAlive.Tick();
            uint r = FinalAscentSummitScree.Mix(plot.Seed, unchecked(32528u + (uint)l.Index), (uint)t);
            // Cluster members only follow a placed leader; group counts how many are still owed
            // around it and falls on every near try, placed or not.
            bool near = group > 0 && FinalAscentSummitScree.Roll(r, 0) < l.Cluster;
            float x, z;
            if (near)
            {
                Vector2 dir = MarkDir[(int)(FinalAscentSummitScree.Roll(r, 1) * 16f) & 15];
                float d = spread * (0.35f + 0.65f * FinalAscentSummitScree.Roll(r, 2));
                x = cx + dir.x * d;
                z = cz + dir.y * d;
                group--;
            }
            else
            {
                // Min guards a roll of exactly 1, which would index one past the last eligible
                // cell.
                ModCell c = cells[eligible[Mathf.Min(eligible.Count - 1, (int)(FinalAscentSummitScree.Roll(r, 1) * eligible.Count))]];
                x = c.X + (FinalAscentSummitScree.Roll(r, 2) - 0.5f) * 4f;
                z = c.Z + (FinalAscentSummitScree.Roll(r, 3) - 0.5f) * 4f;
            }
            int outcome = ModTry(run, style, l, r, t, ref x, z, own);
            // A spent budget ends the layer at once and reports how many pieces were left
            // unplaced.
            if (outcome < 0) { FinalAscentStartBudget.Refused(bucket, want - placed); break; }
            if (outcome > 0)
            {
                placed++;
                if (!near)
                {
                    cx = x; cz = z;
                    // A new leader owes 2 to 6 followers, and only when the layer clusters at all.
                    group = l.Cluster > 0f ? 2 + (int)(FinalAscentSummitScree.Roll(r, 11) * 5f) : 0;
                }
            }
        }
        return placed;
    }

    //  Tries one mod layer spot: zone, footing, sight cone, slope, free space, then the copy.
    //  Returns -1 when the budget is spent, 0 when refused, 1 when placed.
    private static int ModTry(ModRun run, FinalAscentStartModStyle style,
        FinalAscentStartModStyle.ModLayer l, uint r, int t, ref float x, float z, Transform own)
    {
        string bucket = ModBucket(l.Kind);
        // This is checked before any other test so that a spent budget returns -1 rather than 0.
        if (!FinalAscentStartBudget.Fits(bucket))
            return -1;
        PlateauPlot plot = run.Plot;
        Field f = plot.F;
        FinalAscentSummitScree.Look look = l.Look;
        TrueFinalAscent.Api.TfaStartZone zone = ModZone(run, x, z, 0f);
        if ((zone & l.Zones) == 0) return 0;
        bool rock = l.Kind == TrueFinalAscent.Api.TfaStartKind.Rock;
        bool cover = l.Kind == TrueFinalAscent.Api.TfaStartKind.Cover;
        bool tall = l.Kind == TrueFinalAscent.Api.TfaStartKind.Tall;
        float scale = l.ScaleMin + (l.ScaleMax - l.ScaleMin) * FinalAscentSummitScree.Roll(r, 4);
        float r0 = (l.Radius > 0f ? l.Radius : look.Radius) * scale;
        // Only rocks in the open field are held to the style's rock size. The scale shrinks by the
        // same ratio so the mesh matches the clamped radius.
        if (rock && zone == TrueFinalAscent.Api.TfaStartZone.Field && r0 > style.RockMax)
        {
            scale *= style.RockMax / r0;
            r0 = style.RockMax;
        }
        float extent = look.Tall * scale;
        if (ModGuard(plot, x, z, r0) != 0) return 0;
        float h;
        if (zone == TrueFinalAscent.Api.TfaStartZone.Front)
        {
            h = plot.FillHeight(x, z);
            if (float.IsNaN(h) || Mathf.Abs(x - PathX(f, f.Zf)) < 12f + r0)
                return 0; // no fill here, or too close to the path
        }
        else
        {
            if (!ModStands(plot, x, z, r0, extent, cover)) return 0;
            // Anything taller than 6m inside the sight cone is moved sideways to a seeded spot out
            // of the cone. The new spot must pass every zone, guard and standing test again, or
            // the try is refused. x is passed by ref so the caller sees the moved spot and can use
            // it as a cluster centre.
            if (extent > 6f && InSightCone(f, x, z, r0))
            {
                float side = OutOfSightCone(f, x, z, r0, plot.Seed, t);
                if (float.IsNaN(side) || InSightCone(f, side, z, r0)
                    || (ModZone(run, side, z, 0f) & l.Zones) == 0
                    || ModGuard(plot, side, z, r0) != 0
                    || !ModStands(plot, side, z, r0, extent, cover))
                    return 0;
                x = side;
            }
            h = plot.MeshHeight(x, z, out Vector3 hullNormal);
            // Tall or high pieces need ground no steeper than about 53 degrees (normal y of 0.6);
            // other pieces use ModFlat.
            if (hullNormal.y < (tall || extent > 6f ? 0.6f : ModFlat))
                return 0;
            // Large rocks sit at the lowest point within half their radius, so they do not float
            // on a slope.
            if (rock && r0 > 1.5f) h = Mathf.Min(h, plot.Lowest(x, z, 0.5f * r0));
        }
        float footGap = tall ? 0.4f : cover ? 0.5f : 1f;
        // The free-space test uses a shrunken footprint, so pieces can pack closer than their full
        // radius. Rocks are tested as rocks.
        if (!plot.IsFree(x, z, r0 * footGap, rock)) return 0;
        float sink = l.Sink >= 0f ? l.Sink
            : rock ? 0.35f + FieldSeeds * FinalAscentSummitScree.Roll(r, 9)
            : tall ? 0.05f : 0f;
        // Pieces are set 0.15m below the ground plus their sink share of their height, and their
        // lowest point is lifted to the ground.
        float yY = h - 0.15f - sink * extent - look.Low * scale;
        float yTilt = 0f;
        Vector3 axis = Vector3.right;
        if (l.Tilt > 0f)
        {
            yTilt = l.Tilt * FinalAscentSummitScree.Roll(r, 6);
            Vector2 dir = MarkDir[(int)(FinalAscentSummitScree.Roll(r, 7) * 16f) & 15];
            axis = new Vector3(dir.x, 0f, dir.y);
        }
        bool shadow = !cover && (l.Shadows == TrueFinalAscent.Api.TfaShadow.On
            || (l.Shadows == TrueFinalAscent.Api.TfaShadow.Auto
                && (rock ? r0 >= 3f : l.Kind == TrueFinalAscent.Api.TfaStartKind.Plant && look.Big)));
        GameObject obj = ModPut(run, look.Source, l.Turn, l.Size,
            (rock ? "FA_StartModRock_" : "FA_StartModLayer_") + look.Name,
            new Vector3(x, yY, z), FinalAscentSummitScree.Roll(r, 5) * 360f, yTilt, axis, scale,
            l.Keep, !cover, shadow, bucket, own);
        if (obj == null)
        {
            // tell a spent budget apart from a template that could not be copied
            if (!FinalAscentStartBudget.Fits(bucket)) return -1;
            return 0;
        }
        // tall or big non-rock pieces keep a narrow hard footprint
        bool big = !cover && !rock && (tall || extent >= 6f);
        plot.Spots.Add(new Spot
        {
            X = x,
            Z = z,
            R = r0 * (big ? 0.3f : footGap),
            Rock = rock,
            Hard = big,
        });
        return 1;
    }

    //  May a piece of this radius and height stand at x,z: inside the plateau margins, on laid
    //  ground, clear of the hull and, further up, clear of the path by its height.
    private static bool ModStands(PlateauPlot plot, float x, float z, float radius, float height,
        bool cover)
    {
        if (x < plot.Left + 14f + 1f || x > plot.Right - 14f - 1f || z < plot.Z0 + 8f
            || z + 0.5f * radius > plot.FrontAt(x) - 3f || !plot.Laid(x, z))
            return false;
        if (ModHullGap(plot, x, z) < (cover ? 6f : 14f))
            return false;
        // From 20m past the anchor up to Zf, pieces keep at least 4m from the path, 12m if taller
        // than 1.5m, and 18m if taller than 6m.
        if (z >= plot.Anchor.z + 20f && z <= plot.Zf)
        {
            float off = Mathf.Abs(x - plot.PathX(z));
            if (off < 4f || off < 12f && height > 1.5f || off < 18f && height > 6f)
                return false;
        }
        return true;
    }

    //  Distance from x,z to the hull's bounding rectangle; unbounded when there is no hull.
    private static float ModHullGap(PlateauPlot plot, float x, float z)
    {
        // A minimum above the maximum marks a plot without a hull.
        if (plot.HullMin.x > plot.HullMax.x)
            return float.MaxValue;
        // The distance is zero inside the rectangle and grows only along the axes where the point
        // is outside.
        float dx = Mathf.Max(Mathf.Max(plot.HullMin.x - x, 0f), x - plot.HullMax.x);
        float dz = Mathf.Max(Mathf.Max(plot.HullMin.y - z, 0f), z - plot.HullMax.y);
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    private static string ModBucket(TrueFinalAscent.Api.TfaStartKind kind)
    {
        return kind switch
        {
            TrueFinalAscent.Api.TfaStartKind.Rock => "rock",
            TrueFinalAscent.Api.TfaStartKind.Cover => "cover",
            TrueFinalAscent.Api.TfaStartKind.Tall => "tall",
            _ => "plant",
        };
    }

    //  Copies a style's template into the camp at the given pose, counts it against its bucket
    //  and prints it. Null when the budget refuses or the template cannot be copied.
    private static GameObject ModPut(ModRun run, GameObject source, Quaternion baseTurn,
        Vector3 baseSize, string name, Vector3 at, float yaw, float tilt, Vector3 axis,
        float scale, string[] keep, bool solid, bool shadow, string bucket, Transform group)
    {
        PlateauPlot plot = run.Plot;
        if (source == null || !FinalAscentStartBudget.Allow(bucket))
            return null;
        GameObject obj = ModCopy(source, group, name, keep, true, new ModTally());
        if (obj == null)
        {
            FinalAscentModBiomes.WarnOnce("startroot|" + run.Id + "|" + source.name,
                "Start style '" + run.Id + "': template '" + source.name
                + "' has a network, body or item root - not copied.");
            return null;
        }
        if (!solid)
        {
            foreach (Collider c in obj.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(c);
        }
        if (!shadow)
        {
            foreach (Renderer rend in obj.GetComponentsInChildren<Renderer>(true))
                rend.shadowCastingMode = ShadowCastingMode.Off;
        }
        Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
        // The tilt is applied on top of the yaw turn, and only for a non-zero axis.
        if (tilt != 0f && axis.sqrMagnitude > 0f)
            turn = Quaternion.AngleAxis(tilt, axis) * turn;
        obj.transform.SetPositionAndRotation(at, turn * baseTurn);
        obj.transform.localScale = baseSize * scale;
        FinalAscentStartBudget.Count(bucket, obj, source);
        plot.Print.Piece('m', StartPrint.HashOf(source), at, yaw, scale, obj);
        // The tilt goes into the print in quarter degrees.
        plot.Print.Add('m', Mathf.RoundToInt(tilt * 4f));
        return obj;
    }

    //  A style's grove: 3-7 plant or tall pieces on a 16-direction ring around the first mark
    //  slot, each picked, scaled and turned by seeded rolls and kept only where it fits.
    private static int ModGrove(ModRun run, FinalAscentStartModStyle style, Transform own)
    {
        FinalAscentStartModStyle.ModMark mark = style.Mark;
        MarkSlot slot = mark != null && mark.Grove ? MarkFirst(true) : null;
        List<FinalAscentStartModStyle.ModLayer> plants = style.ModLayers.FindAll(l =>
            l.Kind == TrueFinalAscent.Api.TfaStartKind.Plant || l.Kind == TrueFinalAscent.Api.TfaStartKind.Tall);
        PlateauPlot plot = run.Plot;
        if (slot == null || plants.Count == 0)
        {
            plot.Print.Add('m', 0);
            return 0;
        }
        uint grove = 32560u;
        // 3 to 7 members; the cap of 12 never binds with these rolls.
        int members = Mathf.Min(12, 3 + (int)(plot.Roll(grove, ModDressMost, 0) * 5f));
        int turn = (int)(plot.Roll(grove, ModDressMost, 1) * 16f) & 15;
        int placed = 0;
        for (int k = 0; k < members; k++)
        {
            int slotKey = 401 + k;
            FinalAscentStartModStyle.ModLayer pick = plants[Mathf.Min(plants.Count - 1,
                (int)(plot.Roll(grove, slotKey, 0) * plants.Count))];
            // Members are spread evenly around the 16 directions starting from a seeded turn. With
            // 5 members the steps are k*16/5, which gives 0, 3, 6, 9, 12.
            Vector2 dir = MarkDir[(turn + k * 16 / members) & 15];
            float near = 6f * (MarkPartNear + (1f - MarkPartNear) * plot.Roll(grove, slotKey, 1));
            float x = slot.X + dir.x * near, z = slot.Z + dir.y * near;
            float scale = pick.ScaleMin + (pick.ScaleMax - pick.ScaleMin) * plot.Roll(grove, slotKey, 2);
            float rad = (pick.Radius > 0f ? pick.Radius : pick.Look.Radius) * scale;
            if (!MarkPartFits(plot, slot, x, z, rad)) continue;
            float h = plot.MeshHeight(x, z, out _);
            float yY = h - 0.15f - pick.Look.Low * scale;
            bool shadow = pick.Shadows == TrueFinalAscent.Api.TfaShadow.On || (pick.Shadows == TrueFinalAscent.Api.TfaShadow.Auto
                && pick.Kind == TrueFinalAscent.Api.TfaStartKind.Plant && pick.Look.Big);
            float ry = plot.Roll(grove, slotKey, 3) * 360f;
            GameObject obj = ModPut(run, pick.Source, pick.Turn, pick.Size,
                "FA_StartModGrove_" + pick.Look.Name, new Vector3(x, yY, z), ry, 0f, Vector3.up,
                scale, pick.Keep, true, shadow, "landmarks", own);
            if (obj == null) continue;
            plot.Spots.Add(new Spot { X = x, Z = z, R = rad, Rock = false, Hard = false });
            placed++;
        }
        plot.Print.Add('m', placed);
        return placed;
    }

    //  The planned front edge per field corner: the recorded edge where it lies near the first
    //  owned cell around the front, else that cell; pushed back from open water with a little
    //  noise; infinity where neither neighbouring column owns ground.
    private static float[] PlannedFront(Field f, uint seed)
    {
        int nx = f.Nx;
        int[] cross = new int[nx];
        for (int i = 0; i < nx; i++)
        {
            cross[i] = -1;
            for (int j = 0; j < f.Nz && cross[i] < 0; j++)
            {
                float z = f.Z(j);
                // A column's front cell is its first owned cell from 24m before Zf up to 12m past
                // it; -1 means none.
                if (z >= f.Zf - 24f && z <= f.Zf + 12f && !float.IsNaN(f.Own[i, j]))
                    cross[i] = j;
            }
        }
        float[] front = new float[nx + 1];
        for (int k = 0; k <= nx; k++)
        {
            int iw = k > 0 ? cross[k - 1] : -1, it = k < nx ? cross[k] : -1;
            // A corner takes the neighbouring column whose front cell comes first. On a tie it
            // takes the higher owned height, and the left column wins if the heights are equal.
            int host = iw >= 0 && (it < 0 || iw < it || iw == it && f.Own[k - 1, iw] >= f.Own[k, it])
                ? k - 1 : it >= 0 ? k : -1;
            if (host < 0)
            {
                front[k] = float.PositiveInfinity;
                continue;
            }
            // The recorded edge is used unless it lies more than 8m before the host cell.
            bool edge = !float.IsNaN(f.EdgeZ[k]) && f.EdgeZ[k] >= f.Z(cross[host]) - 8f;
            float corner = edge ? f.EdgeZ[k] : f.Z(cross[host]);
            float top = edge ? f.EdgeY[k] + 0.25f : f.Own[host, cross[host]] - 0.4f;
            float px = f.CornerX(k);
            // Near water with a low top, the front is pushed back at least 8m past WaterNear, with
            // noise added to the last 6m.
            if (!float.IsNaN(f.WaterTop) && px >= f.WaterLeft - 4f && px <= f.WaterRight + 4f
                && top < f.WaterTop + 0.6f && corner <= f.WaterNear + 2f + 6f)
                corner = Mathf.Max(corner, f.WaterNear + 2f + 6f
                    * FinalAscentSummitScree.Noise(px / 22f, 0.5f, seed ^ 47692u));
            front[k] = corner;
        }
        return front;
    }
}
