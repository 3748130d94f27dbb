/*
 * Places the start camp's edge pieces and ponds, and measures the start spot into a pipe-separated
 * text line that it can also read back. Measure probes the ground with casts to build the floor,
 * the own-ground grid, edge corners, a ridge grid and water planes. Encode writes them, in fixed
 * order, as version "5", a letter, the fixed fields and then sorted key=value tail pairs. Measure
 * decodes that line through Probe, lets the measure steps add tail keys and re-encodes it.
 * WriteTail and ReadTail share TailFault's rules, but writing drops a bad pair while reading
 * rejects the whole line. The lay methods wrap most optional stages in their own try blocks, so
 * one failure is logged and the rest still run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentStartCamp
{
    /// <summary>
    /// Runs only when the cached edge plan was built for this very Form. Bevels and lip rocks run
    /// without a guard. Scree, talus and drifts each have their own try block, so if one throws,
    /// the failure is logged and the later stages still run.
    /// </summary>
    private static void LayEdges(Field f, Form m, Transform ground, Material look)
    {
        // This is a reference comparison, so a plan built for any other Form instance counts as no
        // plan.
        EdgePlan plan = _edges != null && ReferenceEquals(_edges.Of, m) ? _edges : null;
        if (plan == null) return;
        int bevels = LayBevels(f, m, plan, ground, look);
        int rocks = PlaceLipRocks(f, m, plan, ground);
        Plugin.Log.LogInfo("[FinalAscent] " + EdgeLine(f, plan, bevels, rocks));
        string scree;
        // A scree failure becomes the logged message itself, so it is reported at info level and
        // talus and drifts still follow.
        try { scree = LayScree(f, m, plan, ground, look); }
        catch (Exception e) { scree = "Start scree failed (" + e.Message + ") - its columns keep the skirt."; }
        if (scree != null) Plugin.Log.LogInfo("[FinalAscent] " + scree);
        try
        {
            string talus = PlaceTalusRocks(f, m, plan, ground);
            if (talus != null) Plugin.Log.LogInfo("[FinalAscent] " + talus);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[FinalAscent] Start talus failed (" + e.Message + ") - the soft ramps stay bare.");
        }
        try
        {
            string drifts = LayDrifts(f, m, plan, ground, look);
            if (drifts != null) Plugin.Log.LogInfo("[FinalAscent] " + drifts);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[FinalAscent] Start drifts failed (" + e.Message + ") - the slab-table edges keep the bare skirt.");
        }
    }

    /// <summary>
    /// Lays every planned pond on the plot. It logs why the list is empty, or how many of the
    /// wanted ponds found no room.
    /// </summary>
    private static void LayWater(Field f, Form m, Transform ground)
    {
        WaterPlan plan = WaterPlanOf(f);
        PlateauPlot plot = f.Plot;
        if (plan == null || plot == null) return;
        WaterLog(f, m, plan, plot);
        if (plan.Ponds.Count == 0)
        {
            // A set Why means the plan chose to have no ponds, which is not a warning. With no
            // Why, only a positive Wanted count is worth a warning.
            if (plan.Why != null)
            {
                Plugin.Log.LogInfo("[FinalAscent] Start ponds: none (" + plan.Why + ").");
                return;
            }
            if (plan.Wanted > 0)
                Plugin.Log.LogWarning($"{Tag} Start ponds: none of {plan.Wanted} found room on the plateau.");
            return;
        }
        // Points plot.Group at the FA_StartLayers child of the holder, or at the ground, while
        // ponds are laid. The finally block restores the old group even when something throws.
        Transform group = plot.Group;
        Transform layers = plot.Holder != null ? plot.Holder.Find("FA_StartLayers") : null;
        plot.Group = layers != null ? layers : ground;
        try
        {
            // The zone and material come from the first pond's definition and are shared by all
            // ponds. Ice ponds and an empty ZoneFrom get no zone. Without a named material, the
            // zone's water plane material is used.
            StartPond def = plan.Ponds[0].Def;
            WaterZone zone = def.Ice || string.IsNullOrEmpty(def.ZoneFrom) ? null : FinalAscentStartPool.Water(def.ZoneFrom);
            Material look = string.IsNullOrEmpty(def.Material) ? null : plot.MaterialNamed(def.Material);
            if (look == null && zone != null && zone.waterPlane != null)
                look = zone.waterPlane.sharedMaterial;
            foreach (WaterPond pond in plan.Ponds)
            {
                // Each pond has its own try block, so one failing pond is logged by its 1-based
                // number and the rest are still laid.
                try { LayPond(f, m, ground, plot, plan, pond, zone, look); }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"{Tag} Start pond {pond.Index + 1} failed ({e.Message}) - the others stay.");
                }
            }
            if (plan.Ponds.Count < plan.Wanted)
                Plugin.Log.LogWarning($"{Tag} Start ponds: {plan.Wanted - plan.Ponds.Count} of {plan.Wanted} found no room.");
        }
        finally
        {
            plot.Group = group;
        }
    }

    /// <summary>Turns (x, z) by yaw degrees, using series sine and cosine on the rest after whole quarter turns.</summary>
    internal static void Yawed(float yaw, float x, float z, out float ox, out float oz)
    {
        // Splits the yaw into the nearest whole quarter turn plus a rest of at most 45 degrees.
        // This keeps the short series accurate. Example: yaw 100 gives turns 1.111, quarter 1,
        // rest 10 degrees (0.1745 rad).
        float turns = yaw / 90f;
        int quarter = Mathf.RoundToInt(turns);
        float rest = (turns - quarter) * 1.5707964f;
        float rest2 = rest * rest;
        // Both series are nested Taylor polynomials in the rest angle, in radians: sine up to the
        // 7th power, cosine up to the 8th.
        float sin = rest * (1f - rest2 / 6f * (1f - rest2 / 20f * (1f - rest2 / 42f)));
        float cos = 1f - rest2 / 2f * (1f - rest2 / 12f * (1f - rest2 / 30f * (1f - rest2 / 56f)));
        // Maps any quarter count, negative included, into 0..3. For example, -1 becomes 3.
        int q = (quarter % 4 + 4) % 4;
        // Angle addition over whole quarter turns. For yaw 100, q is 1, so s = cos 10° ≈ 0.985 =
        // sin 100° and c = -sin 10° ≈ -0.174 = cos 100°.
        float s = q switch { 0 => sin, 1 => cos, 2 => -sin, _ => -cos };
        float c = q switch { 0 => cos, 1 => -sin, 2 => -cos, _ => sin };
        // With yaw 90 (c = 0, s = 1), the point (1, 0) maps to (0, -1).
        ox = x * c + z * s;
        oz = z * c - x * s;
    }

    /// <summary>
    /// Layout: "5", letter, base, x0, z0, the grid's two sizes, then the grid written against
    /// baseY, then the tail. DecodeNadir reads the grid from field 7 and the tail from field 8.
    /// </summary>
    private static string EncodeNadir(char letter, int baseY, int x0, int z0, float[,] ground, SortedDictionary<string, string> tail)
    {
        StringBuilder text = new StringBuilder(2048);
        text.Append("5").Append('|').Append(letter);
        foreach (int value in new[] { baseY, x0, z0, ground.GetLength(0), ground.GetLength(1) })
            text.Append('|').Append(N(value));
        text.Append('|');
        FinalAscentSummitScree.Write(text, ground, baseY);
        WriteTail(text, tail);
        return text.ToString();
    }

    private static Island DecodeNadir(string core, char letter)
    {
        try
        {
            // Header failures are logged through Rejected. A size outside 1..64 and a parse
            // exception return null without a log.
            string[] part = core.Split('|');
            string fault = Header(part, letter, 8);
            if (fault != null)
            {
                Rejected(fault);
                return null;
            }
            Island island = new Island
            {
                Base = Int(part[2]),
                X0 = Int(part[3]),
                Z0 = Int(part[4]),
                Nx = Int(part[5]),
                Nz = Int(part[6])
            };
            if (island.Nx < 1 || island.Nz < 1 || island.Nx > 64 || island.Nz > 64) return null;
            island.Ground = FinalAscentSummitScree.Read(part[7], island.Nx, island.Nz, island.Base);
            island.Tail = ReadTail(part, 8);
            return island.Ground != null && island.Tail != null ? island : null;
        }
        catch (FormatException) { return null; }
        catch (OverflowException) { return null; }
    }

    /// <summary>
    /// Fields 2-11 hold the ten ints, 12 the sides code, 13 the own grid, 14 liftQ, 15 edgeZ
    /// against zf, 16 edgeY against baseY, 17 the ridge row count, 18 the ridge grid, 19 the water
    /// text and 20 onward the tail. Decode reads the same indices, so any change must be made in
    /// both.
    /// </summary>
    private static string Encode(char letter, int baseY, int x0, int z0, int nx, int nz, int cx, int zf, int floorQ, int wallL, int wallR, char sides, float[,] own, int liftQ, float[,] edgeZ, float[,] edgeY, float[,] ridge, string water, SortedDictionary<string, string> tail)
    {
        StringBuilder text = new StringBuilder(24576);
        text.Append("5").Append('|').Append(letter);
        foreach (int value in new[] { baseY, x0, z0, nx, nz, cx, zf, floorQ, wallL, wallR })
            text.Append('|').Append(N(value));
        text.Append('|').Append(sides).Append('|');
        FinalAscentSummitScree.Write(text, own, baseY);
        text.Append('|').Append(N(liftQ)).Append('|');
        FinalAscentSummitScree.Write(text, edgeZ, zf);
        text.Append('|');
        FinalAscentSummitScree.Write(text, edgeY, baseY);
        // With no ridge the count is 0 and field 18 stays empty, which Decode then skips.
        text.Append('|').Append(N(ridge != null ? ridge.GetLength(1) : 0)).Append('|');
        if (ridge != null) FinalAscentSummitScree.Write(text, ridge, baseY);
        text.Append('|').Append(water);
        WriteTail(text, tail);
        return text.ToString();
    }

    private static Field Decode(string core, char letter)
    {
        try
        {
            string[] part = core.Split('|');
            string fault = Header(part, letter, 20);
            if (fault != null)
            {
                Rejected(fault);
                return null;
            }
            Field field = new Field
            {
                Base = Int(part[2]),
                X0 = Int(part[3]),
                Z0 = Int(part[4]),
                Nx = Int(part[5]),
                Nz = Int(part[6]),
                Cx = Int(part[7]),
                Zf = Int(part[8]),
                FloorQ = Int(part[9]),
                WallL = Int(part[10]),
                WallR = Int(part[11]),
                Stone = part[12] == "1",
                Plates = part[12] == "2",
                LiftQ = Int(part[14]),
                RidgeNz = Int(part[17])
            };
            // Water is "-" or four ints in sixteenths: top against Base, near against Zf, then
            // absolute left and right. For example, top 32 and near -16 give Base + 2 and Zf - 1.
            if (part[19] != "-")
            {
                string[] water = part[19].Split(',');
                if (water.Length != 4) return null;
                field.WaterTop = field.Base + Int(water[0]) / 16f;
                field.WaterNear = field.Zf + Int(water[1]) / 16f;
                field.WaterLeft = Int(water[2]) / 16f;
                field.WaterRight = Int(water[3]) / 16f;
                if (field.WaterRight <= field.WaterLeft) return null;
            }
            // LiftQ is in sixteenths, so 960 equals the 60 m cap that Measure puts on a lift. A
            // ridge needs 2..64 rows or none, and any lift needs a positive Run.
            if (field.Nx < 8 || field.Nz < 8 || field.Nx > MaxHits || field.Nz > 128
                || field.LiftQ < 0 || field.LiftQ > 960 || field.Run < 0f || field.LiftQ > 0 && field.Run <= 0f
                || field.RidgeNz < 0 || field.RidgeNz == 1 || field.RidgeNz > 64)
                return null;
            field.Own = FinalAscentSummitScree.Read(part[13], field.Nx, field.Nz, field.Base);
            // Edge lines are grids of Nx + 1 by 1. Z is stored against Zf and y against Base.
            float[,] edgeZ = FinalAscentSummitScree.Read(part[15], field.Nx + 1, 1, field.Zf);
            float[,] edgeY = FinalAscentSummitScree.Read(part[16], field.Nx + 1, 1, field.Base);
            field.Ridge = field.RidgeNz > 0 ? FinalAscentSummitScree.Read(part[18], field.Nx, field.RidgeNz, field.Base) : null;
            if (field.Own == null || edgeZ == null || edgeY == null || field.RidgeNz > 0 && field.Ridge == null) return null;
            field.EdgeZ = new float[field.Nx + 1];
            field.EdgeY = new float[field.Nx + 1];
            // A corner is kept only when both z and y are present. Otherwise both become NaN, so
            // the two arrays always agree on which corners exist.
            for (int i = 0; i <= field.Nx; i++)
            {
                bool both = !float.IsNaN(edgeZ[i, 0]) && !float.IsNaN(edgeY[i, 0]);
                field.EdgeZ[i] = both ? edgeZ[i, 0] : float.NaN;
                field.EdgeY[i] = both ? edgeY[i, 0] : float.NaN;
            }
            field.Tail = ReadTail(part, 20);
            return field.Tail != null ? field : null;
        }
        catch (FormatException) { return null; }
        catch (OverflowException) { return null; }
    }

    /// <summary>
    /// Returns a reason text, or null when the line passes. Version and letter are checked before
    /// the field count, so a line that is short but has the wrong version reports the version.
    /// </summary>
    private static string Header(string[] part, char letter, int fields)
    {
        if (part.Length < 2) return "too short";
        if (part[0] != "5") return "version " + part[0] + ", expected 5";
        if (part[1].Length != 1 || part[1][0] != letter) return $"biome '{part[1]}', expected '{letter}'";
        if (part.Length >= fields) return null;
        return $"{part.Length} fields, expected at least {fields}";
    }

    private static void WriteTail(StringBuilder text, SortedDictionary<string, string> tail)
    {
        if (tail == null || tail.Count == 0) return;
        // Sorting the keys ordinally writes them in the order ReadTail requires, whatever comparer
        // the dictionary was built with.
        List<string> keys = new List<string>(tail.Keys);
        keys.Sort(string.CompareOrdinal);
        int length = 0;
        foreach (string key in keys)
        {
            // A null value is written as an empty string, which ReadTail accepts as "key=".
            string value = tail[key] ?? "";
            string fault = TailFault(key, value);
            if (fault == null && key.StartsWith(ModKey, StringComparison.Ordinal) && value.Length > ModValueMost)
                fault = "over 2 KB";
            // Each pair costs key + value + 2 for '|' and '='. A pair that would pass TailMost is
            // dropped, but a later, shorter pair can still fit.
            if (fault == null && length + key.Length + value.Length + 2 > TailMost)
                fault = "over the 16 KB tail";
            if (fault != null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Start line key '" + key + "' " + fault + " - dropped.");
            }
            else
            {
                text.Append('|').Append(key).Append('=').Append(value);
                length += key.Length + value.Length + 2;
            }
        }
    }

    /// <summary>
    /// Unlike WriteTail, any single fault here rejects the whole line by returning null, and Decode
    /// then returns null too.
    /// </summary>
    private static SortedDictionary<string, string> ReadTail(string[] part, int from)
    {
        SortedDictionary<string, string> tail = new SortedDictionary<string, string>(StringComparer.Ordinal);
        string last = null;
        int length = 0;
        for (int i = from; i < part.Length; i++)
        {
            string item = part[i];
            int eq = item.IndexOf('=');
            string key = eq > 0 ? item.Substring(0, eq) : item;
            string value = eq > 0 ? item.Substring(eq + 1) : "";
            // No '=' or a leading '=' means the item has no value. "key=" with an empty value is
            // allowed.
            string fault = eq <= 0 ? "has no value" : TailFault(key, value);
            // Keys must rise strictly in ordinal order, so both a repeated key and a misordered
            // key fail here.
            if (fault == null && last != null && string.CompareOrdinal(key, last) <= 0)
                fault = "out of order or twice";
            if (fault == null && key.StartsWith(ModKey, StringComparison.Ordinal) && value.Length > ModValueMost)
                fault = "over 2 KB";
            // Each item counts its own length plus one separator, and this is added before the
            // check, so an item that passes the limit fails.
            length += item.Length + 1;
            if (fault == null && length > TailMost)
                fault = "beyond the 16 KB tail";
            if (fault != null)
            {
                Rejected($"field {i} '{(key.Length > 24 ? key.Substring(0, 24) : key)}' {fault}");
                return null;
            }
            tail[key] = value;
            last = key;
            // Unknown keys without the mod prefix are kept. They are logged only when
            // Strangers.Add returns true, so each name is reported once.
            if (!TailKeys.Contains(key) && !key.StartsWith(ModKey, StringComparison.Ordinal) && Strangers.Add(key))
                Plugin.Log.LogInfo("[FinalAscent] unknown start line key '" + key + "' - ignored.");
        }
        return tail;
    }

    private static string TailFault(string key, string value)
    {
        // Keys must start with a-z and use only a-z, 0-9 and '.'.
        if (key.Length == 0 || key[0] < 'a' || key[0] > 'z') return "has a malformed key";
        foreach (char c in key)
        {
            if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '.')
                return "has a malformed key";
        }
        // A '|' or line break in a value would break the field or the line apart when read back. A
        // leading '=' is also refused.
        if (value.IndexOf('|') >= 0 || value.IndexOf('\n') >= 0 || value.IndexOf('\r') >= 0 || value.Length > 0 && value[0] == '=')
            return "has a forbidden value";
        return null;
    }

    private static void Rejected(string why)
    {
        Plugin.Log.LogWarning("[FinalAscent] Start line rejected: " + why + ".");
    }

    internal static string TailValue(SortedDictionary<string, string> tail, string key)
    {
        // Null means the key is absent or there is no tail. A present key can still return an
        // empty string.
        if (tail == null || !tail.TryGetValue(key, out string value)) return null;
        return value;
    }

    internal static void TailUnreadable(string key)
    {
        Plugin.Log.LogWarning("[FinalAscent] Start line key '" + key + "' unreadable - feature off.");
    }

    private static string Measure(ChainInstance place, Vector3 entry, char letter, out string why)
    {
        // why is set only on the single path that returns null, when no own ground is found ahead
        // of the entry.
        why = null;
        StartSides sides = FinalAscentStartStyles.Of(place).Sides;
        bool rock = sides == StartSides.Rock;
        Transform ground = GroundOf(place).transform;
        // Plate sides count only for a place without a ModId that actually has plates under its
        // ground.
        bool plates = sides == StartSides.Plates && place.ModId == null && FindPlates(ground) > 0;
        // Terrain is always hit. Map objects are also hit when the sides are rock or plates.
        int mask = 1 << TerrainLayer | (rock || plates ? 1 << MapLayer : 0);
        int baseY = Mathf.RoundToInt(entry.y);
        int entryX = Mathf.RoundToInt(entry.x);
        int entryZ = Mathf.RoundToInt(entry.z);
        // Casts start 31 m above the entry and reach 192 m. They accept levels from 160 m below to
        // 30 m above the entry.
        float castFrom = entry.y + 30f + 1f;
        float castReach = 192f;
        float lowest = entry.y - 160f;
        float highest = entry.y + 30f;
        FinalAscentSolo.Spec solo = FinalAscentSolo.FirstDome(place) ? FinalAscentSolo.Of(place.Kind) : null;
        Vector3? front = null;
        // A first dome with a set StartFront fixes the front, offset by the place. Its band is
        // StartReach unless that is NaN, otherwise 24 m.
        if (solo != null && solo.StartFront.HasValue)
            front = solo.StartFront.Value + place.Offset;
        float band = front.HasValue && !float.IsNaN(solo.StartReach) ? solo.StartReach : 24f;
        float crest = float.NaN;
        int damZ = -1;
        Walls(out int wallL, out int wallR);
        int frontZ, floorQ;
        float floor, groundFrom, hazard;
        bool joined;
        if (front.HasValue)
        {
            // The floor is kept in sixteenths. Example: a front 2.53 m above baseY gives floorQ =
            // round(40.48) = 40 and a floor of baseY + 2.5.
            frontZ = Mathf.RoundToInt(front.Value.z);
            floorQ = Mathf.RoundToInt((front.Value.y - baseY) * 16f);
            floor = baseY + floorQ / 16f;
            groundFrom = floor - 4f;
            hazard = float.NaN;
            joined = true;
        }
        else
        {
            int columns = 25;
            // Rows are scanned every 2 m, 25 columns each, 4 m apart across ±48 m. The first row
            // with at least max(3, ceil(7.5)) = 8 hits becomes the front.
            int need = Mathf.Max(3, Mathf.CeilToInt(columns * 0.3f));
            frontZ = int.MinValue;
            for (int z = entryZ - 40; z <= entryZ + SearchAhead && frontZ == int.MinValue; z += 2)
            {
                int hits = 0;
                for (int x = entryX - 48; x <= entryX + 48; x += 4)
                    hits += !float.IsNaN(OwnAt(ground, mask, new Vector3(x, castFrom, z), castReach, lowest, highest)) ? 1 : 0;
                if (hits >= need) frontZ = z;
            }
            if (frontZ == int.MinValue)
            {
                why = "no own ground before the beginning";
                return null;
            }
            List<float> levels = new List<float>();
            float water = float.NaN;
            // Samples 6 rows by 25 columns over the first 24 m, collecting ground levels and the
            // highest water seen.
            for (int z = frontZ; z < frontZ + 24; z += 4)
            {
                for (int x = entryX - 48; x <= entryX + 48; x += 4)
                {
                    Vector3 at = new Vector3(x, castFrom, z);
                    float level = OwnAt(ground, mask, at, castReach, lowest, highest);
                    if (!float.IsNaN(level)) levels.Add(level);
                    float wet = WaterAt(ground, at, castReach, lowest);
                    if (!float.IsNaN(wet) && (float.IsNaN(water) || wet > water)) water = wet;
                }
            }
            levels.Sort();
            // Upper median. For example, with 9 levels the 5th smallest is used. Water then lifts
            // the floor to at least 1 m above it.
            floor = levels[levels.Count / 2];
            if (!float.IsNaN(water)) floor = Mathf.Max(floor, water + 1f);
            floorQ = Mathf.RoundToInt((floor - baseY) * 16f);
            floor = baseY + floorQ / 16f;
            // The lowest accepted ground stays 4 m under the floor, but never less than 0.5 m
            // above water.
            groundFrom = float.IsNaN(water) ? floor - 4f : Mathf.Max(floor - 4f, water + 0.5f);
            // Only soft sides are checked for a ditch. moved is how many metres the front moves
            // ahead.
            int moved = rock || plates ? 0 : PastDitch(ground, mask, entryX, frontZ, groundFrom, castFrom, castReach, lowest, highest, need) - frontZ;
            frontZ += moved;
            if (moved > 0)
            {
                Plugin.Log.LogInfo($"{Tag} Start spot: ditch at the biome front bridged - join {moved} m further at z {frontZ}, "
                    + $"ground from y {groundFrom:F1} (floor {floor:F1}"
                    + (float.IsNaN(water) ? ")." : $", water {water:F1})."));
            }
            hazard = HazardTop(ground, frontZ, wallL, wallR);
            int plotX0 = wallL - WallMargin;
            int plotNx = Mathf.CeilToInt((wallR + WallMargin - plotX0) / 4f);
            // Rock never looks for a dam. Plates search with no height limit. Other sides search
            // only when a hazard rises above the floor.
            damZ = rock ? -1
                : plates ? DamAt(ground, mask, entryX, frontZ, floor, float.PositiveInfinity, castFrom, castReach, lowest, highest, need, plotX0, plotNx, false, out crest)
                : float.IsNaN(hazard) || hazard <= floor ? -1
                : DamAt(ground, mask, entryX, frontZ, floor, hazard, castFrom, castReach, lowest, highest, need, plotX0, plotNx, true, out crest);
            if (damZ >= 0)
            {
                float was = floor;
                // The floor is ceiled onto the plate tops, or onto the lower of crest and hazard,
                // so it never ends up under that level.
                floorQ = Mathf.CeilToInt(((plates ? PlateFloor(ground, mask, entryX, damZ, crest, castFrom, castReach, lowest, highest) : Mathf.Min(crest, hazard)) - baseY) * 16f);
                floor = baseY + floorQ / 16f;
                groundFrom = floor - 4f;
                moved += damZ - frontZ;
                frontZ = damZ;
                // The hazard is measured again at the new front because the join has moved.
                hazard = HazardTop(ground, frontZ, wallL, wallR);
                Plugin.Log.LogInfo(plates
                    ? $"{Tag} Start spot: slab table at the biome front - floor on its tops at y {floor:F1} instead of {was:F1}, " + $"join at z {frontZ} (crest {crest:F1})."
                    : $"{Tag} Start spot: dam behind the front - floor on its crest at y {floor:F1} instead of {was:F1}, " + $"join at z {frontZ} (crest {crest:F1}).");
            }
            else if (plates)
            {
                Plugin.Log.LogWarning($"{Tag} Start spot: slab table without a crest at the Alpine front - floor stays at y {floor:F1}.");
            }
            // When nothing moved the front, grid casts accept ground down to 40 m under the floor
            // instead of groundFrom.
            joined = moved > 0 || damZ >= 0;
        }

        float low = joined ? groundFrom : floor - 40f;
        // Lift in sixteenths, capped at 60 m. Example: hazard 5.03 m above the floor gives
        // ceil(80.48) = 81, a lift of 5.0625 m.
        int liftQ = float.IsNaN(hazard) || hazard <= floor ? 0 : Mathf.CeilToInt(Mathf.Min(hazard - floor, 60f) * 16f);
        int run = RunFor(liftQ / 16f);
        if (!float.IsNaN(hazard))
        {
            Plugin.Log.LogInfo($"{Tag} Start spot: hazard up to y {hazard:F1} (Gloom fog/lava heat), floor {floor:F1} - "
                + (liftQ > 0 ? $"lift {liftQ / 16f:F1} with descent {run} m." : "no lift needed."));
        }
        // The plot spans the walls plus a margin in 4 m cells. It starts Depth + run behind the
        // front and reaches Ahead past it, or 60 m for soft dome starts. Integer division drops a
        // partial row.
        int x0 = wallL - WallMargin;
        int nx = Mathf.CeilToInt((wallR + WallMargin - x0) / 4f);
        int z0 = frontZ - Depth - run;
        bool soft = front.HasValue && FinalAscentStartStyles.Of(place).SoftJoin;
        int nz = (Depth + run + (soft ? 60 : Ahead)) / 4;
        float[,] own = FinalAscentSummitScree.Empty(nx, nz);
        for (int ix = 0; ix < nx; ix++)
        {
            // Ticks once every 16 columns during these long cast loops.
            if ((ix & 15) == 0) FinalAscentKeepAlive.Tick();
            for (int iz = 0; iz < nz; iz++)
            {
                // Casts from cell centres, 60 m above the floor with a reach of 101 m, keeping
                // levels from low to floor + band.
                Vector3 at = new Vector3(x0 + (ix + 0.5f) * 4f, floor + 60f, z0 + (iz + 0.5f) * 4f);
                own[ix, iz] = OwnAt(ground, mask, at, 101f, low, floor + band);
            }
        }
        if (front.HasValue)
        {
            Plugin.Log.LogInfo($"{Tag} Start spot: dome start - front fixed at z {frontZ}, floor {floor:F1}, band +{band:F0}, "
                + $"{JoinedColumns(own, nx, nz, z0, frontZ)} of {nx + 1} columns on the biome ground.");
        }
        float[,] edgeZ = FinalAscentSummitScree.Empty(nx + 1, 1);
        float[,] edgeY = FinalAscentSummitScree.Empty(nx + 1, 1);
        // Edge corners are measured only for soft sides. For rock and plates the arrays stay as
        // Empty made them.
        if (!rock && !plates) Edges(ground, mask, floor, low, x0, nx, frontZ, edgeZ, edgeY);
        // The primary plane feeds field 19. WaterExtraText puts the other planes under the
        // "waters" key.
        List<WaterPlane> planes = WaterFrontPlanes(ground, frontZ, x0, nx);
        int primary = WaterPrimary(planes);
        float waterTop = primary >= 0 ? planes[primary].Top : float.NaN;
        float waterNear = primary >= 0 ? planes[primary].Near : float.NaN;
        float waterLeft = primary >= 0 ? planes[primary].Left : float.NaN;
        float waterRight = primary >= 0 ? planes[primary].Right : float.NaN;
        bool razed = RazedRidges.Count > 0;
        // 24 ridge rows of 4 m start 24 m behind the front. They are taken for non-rock sides, or
        // for any side once ridges have been razed, and then reach up to 48 m above the floor.
        int ridgeNz = razed || !rock ? 24 : 0;
        float[,] ridge = ridgeNz > 0 ? FinalAscentSummitScree.Empty(nx, ridgeNz) : null;
        float ridgeReach = 90f;
        float ridgeTop = floor + (razed ? 48f : 24f);
        float ridgeLow = joined ? groundFrom : floor - 40f;
        string bandText = null;
        // After a dam in front of a hazard, ridge tops are limited to between the hazard and 4 m
        // above the crest (or floor). This band is stored in sixteenths under "band".
        if (ridgeNz > 0 && damZ >= 0 && !rock && !plates && !float.IsNaN(hazard))
        {
            ridgeLow = hazard;
            ridgeTop = (float.IsNaN(crest) || float.IsInfinity(crest) ? floor : Mathf.Max(crest, floor)) + 4f;
            bandText = N(Mathf.RoundToInt((ridgeLow - baseY) * 16f)) + "," + N(Mathf.RoundToInt((ridgeTop - baseY) * 16f));
        }
        for (int ix = 0; ix < nx && ridgeNz > 0; ix++)
        {
            if ((ix & 15) == 0) FinalAscentKeepAlive.Tick();
            for (int iz = 0; iz < ridgeNz; iz++)
            {
                Vector3 at = new Vector3(x0 + (ix + 0.5f) * 4f, floor + 48f + 1f, frontZ - 24 + (iz + 0.5f) * 4f);
                float top = OwnAt(ground, mask, at, ridgeReach, ridgeLow, ridgeTop);
                float wet = float.IsNaN(top) ? float.NaN : WaterAt(ground, at, ridgeReach, top - 1f);
                bool flooded = false;
                for (int p = 0; p < planes.Count && !flooded; p++)
                {
                    WaterPlane plane = planes[p];
                    // A cell is flooded when its top lies less than 0.3 m above a plane whose
                    // rectangle holds it, or when water was found more than 0.3 m above the top.
                    flooded = top < plane.Top + 0.3f && at.x >= plane.Left && at.x <= plane.Right && at.z >= plane.Near && at.z <= plane.Far;
                }
                flooded = flooded || !float.IsNaN(wet) && wet > top + 0.3f;
                ridge[ix, iz] = float.IsNaN(top) || flooded || Busy(ground, new Vector3(at.x, top, at.z)) || Roofed(ground, mask, top, at) ? float.NaN : top;
            }
        }
        // Top is stored against baseY and near against frontZ, in sixteenths. Left is floored and
        // right is ceiled, so the stored span is never narrower than the plane.
        string waterText = float.IsNaN(waterTop)
            ? "-"
            : N(Mathf.RoundToInt((waterTop - baseY) * 16f)) + "," + N(Mathf.RoundToInt((waterNear - frontZ) * 16f)) + ","
              + N(Mathf.FloorToInt(waterLeft * 16f)) + "," + N(Mathf.CeilToInt(waterRight * 16f));
        char sideCode = rock ? '1' : plates ? '2' : '0';
        SortedDictionary<string, string> tail = new SortedDictionary<string, string>(StringComparer.Ordinal);
        string waters = WaterExtraText(planes, primary, baseY, frontZ);
        if (waters != null) tail["waters"] = waters;
        if (bandText != null) tail["band"] = bandText;
        // This first line already holds the waters and band keys. Probe decodes it the same way a
        // loader would.
        string first = Encode(letter, baseY, x0, z0, nx, nz, entryX, frontZ, floorQ, wallL, wallR, sideCode, own, liftQ, edgeZ, edgeY, ridge, waterText, tail);
        StartProbe probe = Probe(place, first, letter, mask, baseY);
        if (probe != null)
        {
            MeasureScan(probe, tail);
            if (tail.Count > 0)
                probe = Probe(place, Encode(letter, baseY, x0, z0, nx, nz, entryX, frontZ, floorQ, wallL, wallR, sideCode, own, liftQ, edgeZ, edgeY, ridge, waterText, tail), letter, mask, baseY) ?? probe;
            MeasureBelow(probe, tail);
            MeasureWaters(probe, tail);
            MeasureMod(probe, tail);
        }
        FinalAscentStartPool.Stamp(tail);
        // Stamp may add pool keys, so the line is re-encoded whenever the tail holds anything.
        if (tail.Count != 0)
            return Encode(letter, baseY, x0, z0, nx, nz, entryX, frontZ, floorQ, wallL, wallR, sideCode, own, liftQ, edgeZ, edgeY, ridge, waterText, tail);
        return first;
    }

    private static StartProbe Probe(ChainInstance place, string core, char letter, int mask, int baseY)
    {
        // Returns null when the line does not decode. Measure then skips every probe-based
        // measurement.
        Field field = Decode(core, letter);
        if (field == null) return null;
        uint seed = PlanField(field, place);
        return new StartProbe { Place = place, F = field, Offset = place.Offset, Mask = mask, Base = baseY, Seed = seed };
    }

    /// <summary>
    /// For every run of open front columns, finds where scree from the open end would land. The
    /// landings go under BelowKey.
    /// </summary>
    private static void MeasureBelow(StartProbe probe, SortedDictionary<string, string> tail)
    {
        try
        {
            Field f = probe.F;
            Transform ground = GroundOf(probe.Place).transform;
            int[] cells = FrontCells(f);
            bool[] open = new bool[f.Nx + 1];
            for (int i = 0; i <= f.Nx; i++)
                open[i] = JoinAt(f, cells, i, probe.Seed).Col < 0;
            int endRow = OpenEndRow(f);
            int noiseRow = OpenNoiseRow(f);
            float[,] below = FinalAscentSummitScree.Empty(f.Nx + 1, 1);
            float fogTop = ScreeFogTop(ground, f);
            int columns = 0;
            int landed = 0;
            int fogged = 0;
            float low = float.PositiveInfinity;
            float high = float.NegativeInfinity;
            for (int start = 0; start <= f.Nx; start++)
            {
                // Starts only at the first column of a run: open, with its left neighbour closed
                // or missing.
                if (!open[start] || start > 0 && open[start - 1]) continue;
                int end = start;
                while (end < f.Nx && open[end + 1]) end++;
                // Runs of two or more columns use the noisy row, when it lies between 1 and the
                // end row. Single columns use the straight end row.
                bool noisy = end - start + 1 >= 2 && noiseRow >= 1 && noiseRow < endRow;
                for (int i = start; i <= end; i++)
                {
                    // columns counts every open column, including those outside the walls and
                    // those with no landing.
                    if ((columns++ & 15) == 0) FinalAscentKeepAlive.Tick();
                    float x = f.CornerX(i);
                    if (x < f.WallL || x > f.WallR) continue;
                    int row = noisy ? noiseRow : endRow;
                    float z = noisy ? OpenNoisyEnd(f, x, noiseRow, probe.Seed) : f.CornerZ(endRow);
                    float y = ScreeLanding(ground, probe.Mask, x, z, Surface(f, x, f.CornerZ(row), probe.Seed));
                    if (float.IsNaN(y)) continue;
                    // Landings at or under the fog top are counted and left out. below keeps those
                    // cells as Empty made them.
                    if (!float.IsNaN(fogTop) && y <= fogTop)
                    {
                        fogged++;
                    }
                    else
                    {
                        below[i, 0] = y;
                        landed++;
                        low = Mathf.Min(low, y);
                        high = Mathf.Max(high, y);
                    }
                }
            }
            // The key is written only when at least one column landed, so a run with no landings
            // leaves the tail without it.
            if (landed > 0)
            {
                StringBuilder text = new StringBuilder(8 * (f.Nx + 1));
                FinalAscentSummitScree.Write(text, below, f.Base);
                tail[BelowKey] = text.ToString();
            }
            if (columns > 0)
            {
                Plugin.Log.LogInfo($"{Tag} Start scree measure: {columns} open columns, {landed} land on own ground within "
                    + $"{BelowReach:F0} m"
                    + (landed > 0 ? $" (y {low:F1}..{high:F1})" : "")
                    + (fogged > 0 ? $", {fogged} in the Gloom fog left out (top y {fogTop:F1})." : "."));
            }
        }
        catch (Exception e)
        {
            // Any failure is logged and leaves the tail without BelowKey unless that key was
            // already written.
            Plugin.Log.LogWarning("[FinalAscent] Start scree measure failed (" + e.Message + ") - no scree, lip and skirt stay.");
        }
    }
}
