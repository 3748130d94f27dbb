/*
 * Places scenery around a start camp: tall rows, plant groups, scattered plants and cover, and
 * rocks. BuildRuns turns the style's layers (or probe layers, or built-in defaults) into LayerRun
 * records. Each run is then filled by one of three strategies: density scatter over categorised
 * cells (Scatter/Fill), groups around a centre (Groves/Members), or evenly spaced rows (Skyline).
 * Every attempt goes through Place, which checks budget, look, scale, footing, slope and crowding
 * before putting the object. Cells are shared indices into _cx/_cz, listed per category in _byCat.
 * A single budget refusal sets _halt, and every placement loop checks it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

internal static partial class FinalAscentStartCamp
{
    private sealed partial class LayerPass
    {
        /// <summary>
        /// Adds cells over the fill area, one per ix by ridge-row grid point, and lists them under
        /// category 7. It runs only for a PlateauPlot with at least one ridge row, and only when
        /// some style layer targets the Fill zone. Tick is called once per column so long grids
        /// keep the keep-alive ticking.
        /// </summary>
        private void BuildFillCells()
        {
            PlateauPlot plot = _p as PlateauPlot;
            if (plot == null || plot.F.RidgeNz < 1 || !WantsFill())
            {
                return;
            }
            Field field = plot.F;
            for (int ix = 0; ix < field.Nx; ix++)
            {
                float x = field.X(ix);
                for (int iz = 0; iz < field.RidgeNz; iz++)
                {
                    float z = field.RidgeZ(iz);
                    if (FillCell(x, z))
                    {
                        // The index is read from _cx.Count before the append, so it points at the
                        // coordinates added on the next two lines; _cx and _cz must stay the same
                        // length for cell indices to be valid.
                        _byCat[7].Add(_cx.Count);
                        _cx.Add(x);
                        _cz.Add(z);
                    }
                }
                Tick();
            }
        }

        /// <summary>
        /// Only the style's own layers are checked, so probe and default layers never cause fill
        /// cells to be built. A null array or null entries count as no Fill layer.
        /// </summary>
        private bool WantsFill()
        {
            StartLayer[] layers = _style.Layers;
            for (int i = 0; layers != null && i < layers.Length; i++)
            {
                if (layers[i] != null && layers[i].Zone == StartZone.Fill)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A plot that is not a PlateauPlot has no sight cone, so nothing is ever inside it.
        /// </summary>
        private bool InCone(float x, float z, float radius)
        {
            PlateauPlot plot = _p as PlateauPlot;
            return plot != null && FinalAscentStartCamp.InSightCone(plot.F, x, z, radius);
        }

        /// <summary>
        /// Uses the hull parts when they exist, otherwise the distance to the axis-aligned hull
        /// box; a point inside the box gives 0. Example: box x 0..10, z 0..4, point (13, 8): dx =
        /// 3, dz = 4, gap 5.
        /// </summary>
        private float HullGap(float x, float z)
        {
            if (_p.HullParts != null)
            {
                return _p.HullGap(x, z);
            }
            // A box with min.x above max.x marks an empty hull, so every point counts as
            // infinitely far from it.
            if (_p.HullMin.x > _p.HullMax.x)
            {
                return float.MaxValue;
            }
            float dx = Mathf.Max(Mathf.Max(_p.HullMin.x - x, 0f), x - _p.HullMax.x);
            float dz = Mathf.Max(Mathf.Max(_p.HullMin.y - z, 0f), z - _p.HullMax.y);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Authored layers win. Probe layers are tried only when none are authored and LayerProbe
        /// is set. Defaults are used only when both give nothing. If authored layers exist but all
        /// are skipped, the result is empty and no defaults are added.
        /// </summary>
        private List<LayerRun> BuildRuns()
        {
            List<LayerRun> runs = new List<LayerRun>();
            StartLayer[] layers = _style.Layers;
            if ((layers == null || layers.Length == 0) && FinalAscentStartCamp.LayerProbe)
            {
                layers = ProbeLayers();
            }
            if (layers != null && layers.Length != 0)
            {
                for (int i = 0; i < layers.Length; i++)
                {
                    LayerRun run = layers[i] != null ? Authored(layers[i], i) : null;
                    if (run != null)
                    {
                        runs.Add(run);
                    }
                }
                return runs;
            }
            _defaults = true;
            AddDefaults(runs);
            return runs;
        }

        /// <summary>
        /// Caches look lists by the name list joined with "|", so each name combination is resolved
        /// once. Runs with the same names share the same list instance.
        /// </summary>
        private List<FinalAscentSummitScree.Look> Templates(string[] names)
        {
            string key = string.Join("|", names);
            if (!_templates.TryGetValue(key, out List<FinalAscentSummitScree.Look> looks))
            {
                looks = FinalAscentStartPool.Named(_p.Place, names);
                _templates[key] = looks;
            }
            return looks;
        }

        /// <summary>
        /// Counts the skip in _skipped and logs the layer index, label and reason as a warning.
        /// </summary>
        private void Skip(int index, string label, string why)
        {
            _skipped++;
            Plugin.Log.LogWarning((object)string.Format("{0} Start layer #{1} ({2}) skipped: {3}.", Tag, index, label, why));
        }

        /// <summary>
        /// Validates one authored layer and builds its run, returning null (with a logged skip)
        /// when it has no names, no matching looks, or nothing to drive placement.
        /// </summary>
        private LayerRun Authored(StartLayer l, int index)
        {
            string label = l.Names != null && l.Names.Length != 0 ? string.Join("/", l.Names) : "-";
            if (l.Names == null || l.Names.Length == 0)
            {
                Skip(index, label, "no names");
                return null;
            }
            List<FinalAscentSummitScree.Look> looks = Templates(l.Names);
            if (looks.Count == 0)
            {
                Skip(index, label, "no template found");
                return null;
            }
            LayerRun run = Make(l, index, label, looks);
            if (l.Spacing > 0f && !run.Skyline)
            {
                Plugin.Log.LogWarning((object)string.Format("{0} Start layer #{1} ({2}): Spacing only applies to the zones Back and Berm - ignored.", Tag, index, label));
            }
            if (l.PerHa > 0f)
            {
                // PerHa is stored as a per-thousand density. Scatter computes cells × 16 × density
                // / 1000, which treats each cell as 16 square units. Example: 500 cells at PerHa
                // 60 gives density 6 and round(500×16×6/1000) = 48 placements, that is 0.8 hectare
                // × 60.
                AddDensity(run, l.Zone, l.PerHa / 10f);
            }
            // A density-driven, non-grove run gets Count 0 so Scatter takes its density path.
            // Groves keep Most as their group count, and Groves falls back to density only if that
            // is not positive.
            run.Count = l.PerHa > 0f && !run.Grove ? 0 : l.Most;
            // Skyline runs are driven by Spacing, so they are exempt from needing a count or
            // density.
            if (!run.Skyline && run.Count == 0 && !HasDensity(run))
            {
                Skip(index, label, "no density, group or count");
                return null;
            }
            return run;
        }

        /// <summary>
        /// Builds the shared run record for authored and default layers. Skyline requires Spacing
        /// &gt; 0 and the Back or Berm zone. Kind defaults to "tall" for skyline, else "plant". A
        /// zero Salt falls back to a value offset by the layer index. Grove means a non-skyline
        /// layer whose group can exceed one member. HullNeed is 3 units of hull clearance for cover
        /// and 8 otherwise.
        /// </summary>
        private LayerRun Make(StartLayer l, int index, string label, List<FinalAscentSummitScree.Look> looks)
        {
            bool skyline = l.Spacing > 0f && (l.Zone == StartZone.Back || l.Zone == StartZone.Berm);
            string kind = !string.IsNullOrEmpty(l.Kind) ? l.Kind : skyline ? "tall" : "plant";
            LayerRun run = new LayerRun { L = l, Index = index, Label = label, Kind = kind };
            run.Section = kind == "rock" ? 'r' : 'd';
            run.Looks = looks;
            run.Salt = l.Salt != 0u ? l.Salt : (uint)(23824 + index);
            run.Mask = MaskOf(l.Zone);
            run.Most = l.Most;
            run.Skyline = skyline;
            run.Grove = !skyline && l.GroupMax > 1;
            run.Cover = kind == "cover";
            run.Rock = kind == "rock";
            run.HullNeed = run.Cover ? 3f : 8f;
            return run;
        }

        /// <summary>
        /// One bit per zone value, except PathEdge, which maps to categories 8 and 9 (the near and
        /// far slots used by SetDensity).
        /// </summary>
        private static int MaskOf(StartZone zone)
        {
            if (zone == StartZone.PathEdge)
            {
                return 1 << 8 | 1 << 9;
            }
            return 1 << (int)zone;
        }

        /// <summary>
        /// Mirrors MaskOf: PathEdge writes both category 8 and 9, any other zone writes its own
        /// index.
        /// </summary>
        private static void AddDensity(LayerRun run, StartZone zone, float perThousand)
        {
            if (zone == StartZone.PathEdge)
            {
                run.Density[8] = perThousand;
                run.Density[9] = perThousand;
                return;
            }
            run.Density[(int)zone] = perThousand;
        }

        private static bool HasDensity(LayerRun run)
        {
            foreach (float density in run.Density)
            {
                if (density > 0f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fallback layers built from the style's plant pool. Looks with Tall and Radius both at
        /// most 1.5 count as small cover, the rest as large plants. With no plants at all nothing
        /// is added.
        /// </summary>
        private void AddDefaults(List<LayerRun> runs)
        {
            List<FinalAscentSummitScree.Look> plants = FinalAscentStartPool.Plants(_p.Place, _style);
            if (plants == null || plants.Count == 0)
            {
                return;
            }
            List<FinalAscentSummitScree.Look> small = new List<FinalAscentSummitScree.Look>();
            List<FinalAscentSummitScree.Look> large = new List<FinalAscentSummitScree.Look>();
            foreach (FinalAscentSummitScree.Look look in plants)
            {
                (look.Tall <= 1.5f && look.Radius <= 1.5f ? small : large).Add(look);
            }
            bool alpine = _style.Kind == ChainKind.Alpine;
            if (large.Count > 0)
            {
                LayerRun groves = Default(new StartLayer { Zone = StartZone.Field, GroupMin = 3, GroupMax = 5, GroupReach = 7f, Solid = true }, 0, "groves", large, "plant");
                // Group count is 3 plus the roll times four, truncated; a roll of 0.6 gives 3 + 2
                // = 5 groves.
                groves.Count = 3 + (int)(_p.Roll(groves.Salt, 0, 0) * 4f);
                runs.Add(groves);
                if (!alpine)
                {
                    // Non-alpine styles get a few large accents in the Bed zone, held to at most 4
                    // units past the anchor's z by ZMax.
                    LayerRun accents = Default(new StartLayer { Zone = StartZone.Bed, Solid = true }, 1, "accents", large, "plant");
                    accents.Count = 1 + (int)(_p.Roll(accents.Salt, 0, 0) * 3f);
                    accents.ZMax = _p.Anchor.z + 4f;
                    runs.Add(accents);
                }
                LayerRun field = Default(new StartLayer { Zone = StartZone.Field, Solid = true }, 2, "plants", large, "plant");
                SetDensity(field, 4f, 4f, 2f, 2f, 2f, 0f, 2f, 0f);
                if (small.Count == 0)
                {
                    // With no small looks to act as cover, the large-plant densities are tripled
                    // (ring 4 becomes 12, field 2 becomes 6).
                    SetDensity(field, 12f, 12f, 6f, 6f, 6f, 0f, 6f, 0f);
                }
                runs.Add(field);
            }
            if (small.Count > 0)
            {
                LayerRun cover = Default(new StartLayer { Zone = StartZone.Field, Solid = false }, 3, "cover", small, "cover");
                // The bed slot (last argument) is 0 for alpine, which drops bit 5 from the mask.
                // _bedCover records whether bed cover was requested.
                SetDensity(cover, 8f, 8f, 4f, 4f, 4f, 3f, 12f, alpine ? 0f : 8f);
                _bedCover = !alpine;
                runs.Add(cover);
            }
        }

        /// <summary>
        /// Shared settings for default runs. Scale is 0.85–1.2 times the look's Unit.x (ByUnit).
        /// Non-cover runs are Limited, so Place stops choosing heavy or big looks once 28 heavy or
        /// 22 big copies exist. Non-cover runs also cast shadows for big looks.
        /// </summary>
        private LayerRun Default(StartLayer l, int index, string label, List<FinalAscentSummitScree.Look> looks, string kind)
        {
            l.Kind = kind;
            l.ScaleMin = 0.85f;
            l.ScaleMax = 1.2f;
            LayerRun run = Make(l, index, label, looks);
            run.ByUnit = true;
            run.Limited = kind != "cover";
            run.ShadowBig = kind != "cover";
            return run;
        }

        /// <summary>
        /// Maps named slots to category indices and rebuilds the mask from scratch. Any category
        /// whose density is positive is enabled, and the zone bit set by Make is discarded.
        /// Example: near 0, far 12 sets bit 9 but not bit 8.
        /// </summary>
        private static void SetDensity(LayerRun run, float ring, float front, float field, float berm, float back, float near, float far, float bed)
        {
            run.Density[3] = ring;
            run.Density[4] = front;
            run.Density[2] = field;
            run.Density[1] = berm;
            run.Density[0] = back;
            run.Density[8] = near;
            run.Density[9] = far;
            run.Density[5] = bed;
            run.Mask = 0;
            for (int i = 0; i < 10; i++)
            {
                run.Mask |= run.Density[i] > 0f ? 1 << i : 0;
            }
        }

        /// <summary>
        /// Builds a test layer set from the plant pool. Two skyline rows (Back and Berm) use the
        /// two tallest plants; ties in height are broken by key so the choice is repeatable. With
        /// only one plant, that name is used twice. A grove layer and a ring of cover at 60 per
        /// hectare use every plant.
        /// </summary>
        private StartLayer[] ProbeLayers()
        {
            List<FinalAscentSummitScree.Look> plants = FinalAscentStartPool.Plants(_p.Place, _style);
            if (plants == null || plants.Count == 0)
            {
                return null;
            }
            List<FinalAscentSummitScree.Look> byHeight = new List<FinalAscentSummitScree.Look>(plants);
            byHeight.Sort((FinalAscentSummitScree.Look a, FinalAscentSummitScree.Look b) =>
                a.Tall != b.Tall ? b.Tall.CompareTo(a.Tall) : string.CompareOrdinal(a.Key, b.Key));
            string[] all = new string[plants.Count];
            for (int i = 0; i < all.Length; i++)
            {
                all[i] = plants[i].Name;
            }
            string[] tallest = { byHeight[0].Name, byHeight[Mathf.Min(1, byHeight.Count - 1)].Name };
            return new StartLayer[]
            {
                new StartLayer { Names = tallest, Zone = StartZone.Back, Spacing = 9f, Rows = 2, Most = 70, ScaleMin = 1f, ScaleMax = 1.3f, SinkMax = FieldSeeds, Solid = true, Kind = "tall", Salt = 23952u },
                new StartLayer { Names = tallest, Zone = StartZone.Berm, Spacing = 9f, Rows = 2, Most = 70, ScaleMin = 1f, ScaleMax = 1.3f, SinkMax = FieldSeeds, Solid = true, Kind = "tall", Salt = 23953u },
                new StartLayer { Names = all, Zone = StartZone.Field, GroupMin = 3, GroupMax = 5, GroupReach = 6f, Most = 4, ScaleMin = 0.8f, ScaleMax = 1.2f, Solid = true, Shadow = true, Kind = "plant", Salt = 23954u },
                new StartLayer { Names = all, Zone = StartZone.Ring, PerHa = 60f, ScaleMin = 0.8f, ScaleMax = 1.2f, Kind = "cover", Salt = 23955u }
            };
        }

        /// <summary>
        /// Gathers candidate cells from each category in the mask. The hull test here is 2 units
        /// looser than HullNeed, because Fill jitters the final spot and Stands applies the exact
        /// test. Cells past ZMax are dropped. Fill cells (category 7) are also thinned by
        /// FadeKeeps.
        /// </summary>
        private List<int> Eligible(LayerRun run, int mask)
        {
            List<int> cells = new List<int>();
            for (int cat = 0; cat < 10; cat++)
            {
                if ((mask & 1 << cat) == 0)
                {
                    continue;
                }
                foreach (int cell in _byCat[cat])
                {
                    if (run.HullNeed > 0f && HullGap(_cx[cell], _cz[cell]) < run.HullNeed - 2f)
                    {
                        continue;
                    }
                    if (_cz[cell] > run.ZMax)
                    {
                        continue;
                    }
                    if (cat == 7 && !FadeKeeps(run, cell))
                    {
                        continue;
                    }
                    cells.Add(cell);
                }
            }
            return cells;
        }

        /// <summary>
        /// For Fade strictly between 0 and 1, fill cells get rarer with depth past the front line.
        /// keep = 1 + (fade − 1) × Smooth(depth/72). Example: fade 0.4 with Smooth giving 0.5 keeps
        /// 70%. The roll depends only on seed, salt and cell, so a cell's fate is the same every
        /// time.
        /// </summary>
        private bool FadeKeeps(LayerRun run, int cell)
        {
            float fade = run.L.Fade;
            if (fade <= 0f || fade >= 1f)
            {
                return true;
            }
            float depth = _cz[cell] - _p.FrontAt(_cx[cell]);
            float keep = 1f + (fade - 1f) * FinalAscentSummitScree.Smooth(depth / 72f);
            return FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(_p.Seed, run.Salt, (uint)(cell ^ 61869)), 0) < keep;
        }

        /// <summary>
        /// A run without density places Count copies over all its masked cells. Otherwise each
        /// category gets its own target, and Most caps the total across categories. Example: 200
        /// cells at density 4 gives round(12.8) = 13.
        /// </summary>
        private void Scatter(LayerRun run)
        {
            int most = run.Most > 0 ? run.Most : int.MaxValue;
            if (!HasDensity(run))
            {
                Fill(run, Eligible(run, run.Mask), run.Count, most, 0);
                return;
            }
            for (int placed = 0, cat = 0; cat < 10 && placed < most && !_halt; cat++)
            {
                if (run.Density[cat] <= 0f)
                {
                    continue;
                }
                List<int> cells = Eligible(run, 1 << cat);
                int want = Mathf.RoundToInt(cells.Count * 16f * run.Density[cat] / 1000f);
                // Offsetting the attempt index by (cat + 1) × 65536 keeps the seed streams of
                // different categories apart.
                placed += Fill(run, cells, want, most - placed, (cat + 1) * 65536);
            }
        }

        /// <summary>
        /// Makes up to want × 12 + 16 random attempts (172 for want 13). Each attempt picks a cell
        /// and jitters it up to 2 units on each axis. It returns how many copies were placed, and
        /// halts everything when Place reports the budget is exhausted.
        /// </summary>
        private int Fill(LayerRun run, List<int> cells, int want, int room, int tBase)
        {
            want = Mathf.Min(want, room);
            if (cells.Count == 0 || want <= 0)
            {
                return 0;
            }
            int placed = 0;
            for (int tries = want * 12 + 16, t = 0; t < tries && placed < want && !_halt; t++)
            {
                Tick();
                uint seed = AttemptSeed(run, tBase + t);
                // Min guards against a roll of exactly 1 indexing past the end of the list.
                int cell = cells[Mathf.Min(cells.Count - 1, (int)(FinalAscentSummitScree.Roll(seed, 0) * cells.Count))];
                int result = Place(run, seed,
                    _cx[cell] + (FinalAscentSummitScree.Roll(seed, 1) - 0.5f) * 4f,
                    _cz[cell] + (FinalAscentSummitScree.Roll(seed, 2) - 0.5f) * 4f);
                placed += result > 0 ? 1 : 0;
                if (result < 0)
                {
                    Halt(run, want - placed);
                }
            }
            return placed;
        }

        /// <summary>
        /// For each group, tries up to 24 seeded spots to find a centre, then surrounds it with
        /// members. When Count is not positive, the group count comes from the same density formula
        /// Scatter uses. A group whose 24 tries all fail is dropped without retrying.
        /// </summary>
        private void Groves(LayerRun run)
        {
            StartLayer layer = run.L;
            List<int> cells = Eligible(run, run.Mask);
            if (cells.Count == 0)
            {
                return;
            }
            float reach = layer.GroupReach > 0f ? layer.GroupReach : 6f;
            int groups = run.Count;
            for (int cat = 0; groups <= 0 && cat < 10; cat++)
            {
                if (run.Density[cat] > 0f)
                {
                    groups += Mathf.RoundToInt(Eligible(run, 1 << cat).Count * 16f * run.Density[cat] / 1000f);
                }
            }
            for (int g = 0; g < groups && !_halt; g++)
            {
                for (int t = 0; t < 24 && !_halt; t++)
                {
                    Tick();
                    // The group index is scaled by MaxHits so each group draws its tries from its
                    // own seed range.
                    uint seed = AttemptSeed(run, g * MaxHits + t);
                    int cell = cells[Mathf.Min(cells.Count - 1, (int)(FinalAscentSummitScree.Roll(seed, 0) * cells.Count))];
                    float x = _cx[cell] + (FinalAscentSummitScree.Roll(seed, 1) - 0.5f) * 4f;
                    float z = _cz[cell] + (FinalAscentSummitScree.Roll(seed, 2) - 0.5f) * 4f;
                    // A centre too close to an earlier centre is counted as crowding and another
                    // try is made.
                    if (Gapped(run, x, z))
                    {
                        run.Crowd++;
                        continue;
                    }
                    int result = Place(run, seed, x, z);
                    if (result < 0)
                    {
                        Halt(run, groups - g);
                        break;
                    }
                    if (result != 0)
                    {
                        run.Centres.Add(new Vector2(x, z));
                        Members(run, seed, x, z, reach);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// GroupGap of zero or less disables spacing between centres. Distances are compared
        /// squared to avoid a square root.
        /// </summary>
        private static bool Gapped(LayerRun run, float x, float z)
        {
            float gap = run.L.GroupGap;
            if (gap <= 0f)
            {
                return false;
            }
            foreach (Vector2 centre in run.Centres)
            {
                float dx = centre.x - x;
                float dz = centre.y - z;
                if (dx * dx + dz * dz < gap * gap)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Group size is between max(1, GroupMin) and GroupMax, and the centre already counts as
        /// member 0. Example: GroupMin 3, GroupMax 5, roll 0.5 gives 3 + (int)1.5 = 4, so three
        /// more. Each member gets 4 tries, drawn in the square and kept only inside the reach disc.
        /// </summary>
        private void Members(LayerRun run, uint s, float cx, float cz, float reach)
        {
            StartLayer layer = run.L;
            int least = Mathf.Max(1, layer.GroupMin);
            int size = Mathf.Min(layer.GroupMax, least + (int)(FinalAscentSummitScree.Roll(s, 3) * (layer.GroupMax - least + 1)));
            for (int member = 1; member < size && !_halt; member++)
            {
                for (int t = 0; t < 4; t++)
                {
                    uint seed = FinalAscentSummitScree.Mix(s, (uint)(member * 8 + t), 41342u);
                    float dx = (FinalAscentSummitScree.Roll(seed, 0) * 2f - 1f) * reach;
                    float dz = (FinalAscentSummitScree.Roll(seed, 1) * 2f - 1f) * reach;
                    if (dx * dx + dz * dz > reach * reach)
                    {
                        continue;
                    }
                    int result = Place(run, seed, cx + dx, cz + dz);
                    if (result < 0)
                    {
                        Halt(run, size - member);
                    }
                    // Breaks on a placement and also on a budget refusal; after a refusal, _halt
                    // then ends the outer loop.
                    if (result != 0)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Lays tall rows on a grid. Back rows run along x at a set depth from Z0; Berm rows run
        /// along z as two columns inset from each side. Odd rows shift by half the spacing. Default
        /// Back depths with 2 rows are 18.5 and 27.5; default Berm insets are 9.5 and 20.5.
        /// </summary>
        private void Skyline(LayerRun run)
        {
            StartLayer layer = run.L;
            float spacing = layer.Spacing;
            int rows = Mathf.Max(1, layer.Rows);
            List<Vector2> spots = new List<Vector2>();
            for (int row = 0; row < rows; row++)
            {
                float stagger = (row & 1) == 1 ? spacing * 0.5f : 0f;
                if (layer.Zone == StartZone.Back)
                {
                    float z = _p.Z0 + (layer.GroupReach > 0f ? layer.GroupReach + row * spacing : 14f + (row + 0.5f) * 18f / rows);
                    float x0 = _p.Left + 14f + 4f + stagger;
                    for (int k = 0; x0 + k * spacing <= _p.Right - 14f - 4f; k++)
                    {
                        spots.Add(new Vector2(x0 + k * spacing, z));
                    }
                }
                else
                {
                    float inset = layer.GroupReach > 0f ? layer.GroupReach + row * spacing : 4f + (row + 0.5f) * 22f / rows;
                    for (int side = 0; side < 2; side++)
                    {
                        float x = side == 0 ? _p.Left + 14f + inset : _p.Right - 14f - inset;
                        float z0 = _p.Z0 + 36f + stagger;
                        for (int k = 0; z0 + k * spacing <= _p.FrontAt(x) - 8f; k++)
                        {
                            spots.Add(new Vector2(x, z0 + k * spacing));
                        }
                    }
                }
            }
            int count = spots.Count;
            for (int p = 0; p < count && !_halt; p++)
            {
                // When there are more spots than Most, a spot is kept only where
                // floor((p+1)×Most/count) steps up, spreading exactly Most picks evenly. Example:
                // count 10, Most 4 keeps spots 2, 4, 7 and 9. The long cast keeps the product from
                // overflowing.
                if (run.Most > 0 && count > run.Most && (long)(p + 1) * run.Most / count == (long)p * run.Most / count)
                {
                    continue;
                }
                Tick();
                uint seed = AttemptSeed(run, p);
                // Jitter is up to ±20% of the spacing, so rows look loose without spots swapping
                // order.
                float x = spots[p].x + (FinalAscentSummitScree.Roll(seed, 1) - 0.5f) * 0.4f * spacing;
                float z = spots[p].y + (FinalAscentSummitScree.Roll(seed, 2) - 0.5f) * 0.4f * spacing;
                if (Place(run, seed, x, z) < 0)
                {
                    Halt(run, count - p);
                }
            }
        }

        /// <summary>
        /// Deterministic per attempt: the plot seed, the run salt, and an index of layer ×
        /// 1,000,000 plus the try number, so layers use separate ranges while t stays below a
        /// million.
        /// </summary>
        private uint AttemptSeed(LayerRun run, int t)
        {
            return FinalAscentSummitScree.Mix(_p.Seed, run.Salt, (uint)(run.Index * 1000000 + t));
        }

        /// <summary>
        /// _halt is shared by the whole pass, so one refusal stops the remaining attempts of every
        /// later run as well. The number of copies still wanted is reported to the budget.
        /// </summary>
        private void Halt(LayerRun run, int missing)
        {
            _halt = true;
            FinalAscentStartBudget.Refused(run.Kind, missing);
        }

        /// <summary>
        /// Only every 64th tick is forwarded to the keep-alive, so the extra call is cheap.
        /// </summary>
        private void Tick()
        {
            _tick++;
            if ((_tick & 63) == 0)
            {
                FinalAscentKeepAlive.Tick();
            }
        }

        /// <summary>
        /// Returns -1 when the kind's budget is full (callers then halt), 0 when this spot or look
        /// is rejected, and 1 when a copy is placed. Each rejection is counted in the run as Stand,
        /// Slope, Crowd or Budget. Checks run from cheapest to most expensive, and the object is
        /// put only after all pass.
        /// </summary>
        private int Place(LayerRun run, uint s, float x, float z)
        {
            StartLayer layer = run.L;
            if (!FinalAscentStartBudget.Fits(run.Kind))
            {
                run.Budget++;
                return -1;
            }
            // For Limited runs, heavy looks are allowed only below 28 heavy copies and big looks
            // only below 22 big copies.
            FinalAscentSummitScree.Look look = FinalAscentSummitScree.Pick(run.Looks, s, !run.Limited || _heavy < 28, !run.Limited || _big < 22);
            if (look == null)
            {
                run.Stand++;
                return 0;
            }
            // A rock that is not upright gets a random tumbled face, and that face's low, tall and
            // radius replace the look's own.
            FinalAscentStartPool.Face face = run.Rock && !layer.Upright ? FinalAscentStartPool.Tumbled(look, FinalAscentSummitScree.Roll(s, 11)) : null;
            float low = face != null ? face.Low : look.Low;
            float tall = face != null ? face.Tall : look.Tall;
            float radius = face != null ? face.Radius : look.Radius;
            // Near-zero units fall back to 1 so the divisions below stay finite.
            float unitX = look.Unit.x > 0.001f ? look.Unit.x : 1f;
            float unitY = look.Unit.y > 0.001f ? look.Unit.y : 1f;
            float scale;
            // Height mode picks a target height and converts it to scale. Example: HeightMin 4,
            // HeightMax 8, skewed roll 0.5, tall 2, unit 1 gives target 6, scale 3, and height 2 ×
            // 3 = 6.
            if (layer.HeightMax > 0f && tall > 0.01f)
            {
                float minHeight = Mathf.Min(layer.HeightMin > 0f ? layer.HeightMin : layer.HeightMax, layer.HeightMax);
                scale = (minHeight + (layer.HeightMax - minHeight) * StartLayer.Skew(FinalAscentSummitScree.Roll(s, 10), layer.Pow)) * unitY / tall;
            }
            else
            {
                // Otherwise scale is drawn from ScaleMin to ScaleMax (1 if ScaleMax is unset);
                // ByUnit runs multiply it by the look's x unit.
                float pick = layer.ScaleMax > 0f ? layer.ScaleMin + (layer.ScaleMax - layer.ScaleMin) * StartLayer.Skew(FinalAscentSummitScree.Roll(s, 4), layer.Pow) : 1f;
                scale = run.ByUnit ? unitX * pick : pick;
            }
            scale = Mathf.Max(scale, 0.01f);
            float height = tall / unitY * scale;
            float reach = radius / unitX * scale;
            // Crown, when set, resizes the footprint used for clearance checks relative to the
            // visual reach.
            float crown = layer.Crown > 0f ? reach * layer.Crown : reach;
            if (!Stands(run, s, x, z, height, crown))
            {
                run.Stand++;
                return 0;
            }
            bool onFill = z > _p.FrontAt(x);
            float yaw = FinalAscentSummitScree.Roll(s, 5) * 360f;
            Vector3 centre = FinalAscentStartPool.Centre(look) * scale;
            if (face != null)
            {
                centre = face.Turn * centre;
            }
            float cx = x;
            float cz = z;
            // When the look's centre is more than a quarter of reach from its pivot (0.0625 =
            // 0.25²), ground is sampled under the rotated centre, which must also be on usable
            // ground. Example: reach 4 means an offset above 1. The object itself still stands at
            // x, z.
            if (!layer.OnPivot && centre.x * centre.x + centre.z * centre.z > 0.0625f * reach * reach)
            {
                FinalAscentStartCamp.Yawed(yaw, centre.x, centre.z, out float dx, out float dz);
                cx += dx;
                cz += dz;
                if (!(onFill ? _p.FillFree(cx, cz, 0f) : _p.Laid(cx, cz)))
                {
                    run.Stand++;
                    return 0;
                }
            }
            Vector3 normal;
            // On fill, NaN from the fill mesh means there is no surface there.
            float ground = onFill ? _p.FillMesh(cx, cz, out normal) : _p.MeshHeight(cx, cz, out normal);
            if (onFill && float.IsNaN(ground))
            {
                run.Stand++;
                return 0;
            }
            // normal.y is the cosine of the slope angle: 0.6 accepts about 53° for skyline or
            // taller-than-6 objects, 0.82 about 35° for the rest.
            if (normal.y < (run.Skyline || height > 6f ? 0.6f : 0.82f))
            {
                run.Slope++;
                return 0;
            }
            // Clearance is tested on a reduced crown: 40% for skyline rows and 50% for cover, so
            // these can stand closer together.
            float room = run.Skyline ? 0.4f : run.Cover ? 0.5f : 1f;
            if (!_p.IsFree(x, z, crown * room, run.Rock))
            {
                run.Crowd++;
                return 0;
            }
            // Wide non-cover objects sit at the lowest ground under their foot so no edge floats.
            // Level rejects the spot if that lowest point drops more than Level below the centre.
            if (crown > 1.5f && !run.Cover)
            {
                float centreGround = ground;
                float foot = layer.Foot > 0f ? layer.Foot * reach : 0.5f * crown;
                float lowest = onFill ? _p.FillLowest(cx, cz, foot) : _p.Lowest(cx, cz, foot);
                ground = float.IsNaN(lowest) ? ground : Mathf.Min(ground, lowest);
                if (layer.Level > 0f && centreGround - ground > layer.Level)
                {
                    run.Slope++;
                    return 0;
                }
            }
            // Sink is a fraction of height between SinkMin and SinkMax, or none when SinkMax is
            // unset.
            float sink = layer.SinkMax > 0f ? layer.SinkMin + (layer.SinkMax - layer.SinkMin) * FinalAscentSummitScree.Roll(s, 9) : 0f;
            // Example: ground 10, sink 0.1, height 6, low 0 gives y = 10 − 0.15 − 0.6 = 9.25.
            // Looks listed as lying flat instead sit 0.05 above the ground.
            float y = _style.LiesFlat(look.Name)
                ? ground + 0.05f
                : ground - 0.15f - sink * height - (layer.OnPivot ? 0f : low / unitY * scale);
            float tilt = 0f;
            Vector3 axis = Vector3.right;
            // Non-rock looks that follow the ground tilt to its normal. Otherwise an up-to-TiltMax
            // tilt is applied around a random horizontal axis, with a near-zero axis replaced by
            // right.
            if (!layer.Upright && !run.Rock && FinalAscentStartPool.UpToNormal(look) > 0f)
            {
                tilt = _p.NormalTilt(look, normal, out axis);
            }
            else if (!layer.Upright && layer.TiltMax > 0f)
            {
                tilt = layer.TiltMax * FinalAscentSummitScree.Roll(s, 6);
                axis = new Vector3(FinalAscentSummitScree.Roll(s, 7) * 2f - 1f, 0f, FinalAscentSummitScree.Roll(s, 8) * 2f - 1f);
                axis = axis.sqrMagnitude > 0.01f ? axis.normalized : Vector3.right;
            }
            bool shadow = run.ShadowBig ? look.Big : layer.Shadow && !run.Cover;
            Quaternion turn = face != null ? face.Turn : Quaternion.identity;
            Vector3 at = new Vector3(x, y, z);
            GameObject placed = _p.Put(look.Source, run.Rock ? "FA_StartRock" : "FA_StartLayer_" + look.Name, at, yaw, tilt, axis, turn, scale, layer.Keep, layer.Solid, shadow, layer.Material, run.Kind, run.Section);
            // A failed put counts as Budget; it returns -1 only if the kind's budget is now
            // actually full, so other failures just try again elsewhere.
            if (placed == null)
            {
                run.Budget++;
                return FinalAscentStartBudget.Fits(run.Kind) ? 0 : -1;
            }
            if (_p.Spots != null)
            {
                // Hard spots (solid, non-cover, with a canopy or tall non-rock) keep Canopy, or
                // 30% of reach, as blocked radius; soft spots keep the clearance factor used
                // above.
                bool hard = layer.Solid && !run.Cover && (layer.Canopy > 0f || !run.Rock && (run.Skyline || height >= 6f));
                float keep = !hard ? room : layer.Canopy > 0f ? layer.Canopy : 0.3f;
                _p.Spots.Add(new Spot { X = x, Z = z, R = reach * keep, Rock = run.Rock, Hard = hard });
            }
            if (layer.Decor != null)
            {
                run.Decor += FinalAscentStartDecor.Replay(_p, placed, look.Source, layer.Decor, at, yaw, tilt, axis, turn, scale, s, run.Section, "plant");
            }
            if (layer.VineHold && !onFill)
            {
                FinalAscentStartDecor.Hold(placed, look.Name, at, ground, height, reach, scale, yaw, s);
            }
            // The counters updated here feed later decisions: _heavy and _big gate Pick for
            // limited runs.
            _placedCat[Mathf.Max(0, CatOf(x, z))]++;
            run.Placed++;
            _kinds.TryGetValue(run.Kind, out int kindCount);
            _kinds[run.Kind] = kindCount + 1;
            _copies++;
            _heavy += look.Heavy ? 1 : 0;
            _big += look.Big ? 1 : 0;
            return 1;
        }

        /// <summary>
        /// Applies position rules for an object of this height and radius. It must lie inside the
        /// side margins (15 units from each edge) and on usable ground. On the laid side it must
        /// also be at least 8 past Z0, with its footprint ending 3 before the front. Its category
        /// must be in the mask and z within ZMax. It needs hull clearance, and non-cover objects
        /// stay out of the fan sector.
        /// </summary>
        private bool Stands(LayerRun run, uint s, float x, float z, float height, float radius)
        {
            bool onFill = z > _p.FrontAt(x);
            if (onFill)
            {
                if (x < _p.Left + 14f + 1f || x > _p.Right - 14f - 1f || !_p.FillFree(x, z, radius))
                {
                    return false;
                }
            }
            else if (x < _p.Left + 14f + 1f || x > _p.Right - 14f - 1f || z < _p.Z0 + 8f
                || z + 0.5f * radius > _p.FrontAt(x) - 3f || !_p.Laid(x, z))
            {
                return false;
            }
            int cat = CatOf(x, z);
            if (cat < 0 || (run.Mask & 1 << cat) == 0 || z > run.ZMax)
            {
                return false;
            }
            // This is the exact hull test: HullNeed plus half the radius for non-cover, against
            // Eligible's looser pre-filter.
            if (run.HullNeed > 0f && HullGap(x, z) < run.HullNeed + (run.Cover ? 0f : 0.5f * radius)
                || !run.Cover && _p.InFanSector(x, z, radius, 26f))
            {
                return false;
            }
            // Beyond 20 units past the anchor, the path keeps a graded clearance. Within 4 nothing
            // stands, within 12 only things up to 1.5 tall, within 18 only things up to 6 tall.
            // Example: off 10 with height 3 is rejected.
            if (z >= _p.Anchor.z + 20f && (z <= _p.Zf || onFill))
            {
                float off = Mathf.Abs(x - _p.PathX(z));
                if (off < 4f || off < 12f && height > 1.5f || off < 18f && height > 6f)
                {
                    return false;
                }
            }
            if (height > 6f && InCone(x, z, radius))
            {
                return false;
            }
            // Tall objects on fill survive only with probability FillOpen, which thins them near
            // the sight axis.
            return !onFill || height <= 6f || FinalAscentSummitScree.Roll(s, 13) <= FillOpen(x, z);
        }

        private float FillOpen(float x, float z)
        {
            PlateauPlot plot = _p as PlateauPlot;
            if (plot == null)
            {
                return 1f;
            }
            return FillOpenAt(plot.F, x, z);
        }

        /// <summary>
        /// Measures how far the point sits off the sight axis, in units of the cone's half-width at
        /// that distance. It returns 0.3 + 0.7 × Smooth((off − 0.4) / 1.2), so points at off 0.4
        /// use Smooth(0) and those at 1.6 use Smooth(1). Points behind the axis origin, or with no
        /// axis at all, get 1.
        /// </summary>
        private static float FillOpenAt(Field f, float x, float z)
        {
            if (!FinalAscentStartCamp.SightAxis(f, out float ox, out float oz, out float dirX, out float dirZ, out _))
            {
                return 1f;
            }
            float dx = x - ox;
            float dz = z - oz;
            float along = dx * dirX + dz * dirZ;
            if (along <= 0f)
            {
                return 1f;
            }
            float off = Mathf.Abs(dx * dirZ - dz * dirX) / (along * SightTan);
            return 0.3f + 0.7f * FinalAscentSummitScree.Smooth((off - 0.4f) / 1.2f);
        }

        /// <summary>
        /// Working state for one layer: its settings, chosen looks and seed salt, the category mask
        /// and per-category densities, and the placement targets. Stand, Slope, Crowd and Budget
        /// count rejections by cause; Centres holds grove centres for Gapped. ZMax defaults to no
        /// limit.
        /// </summary>
        private sealed class LayerRun
        {
            internal StartLayer L;
            internal int Index;
            internal string Label;
            internal string Kind;
            internal char Section;
            internal List<FinalAscentSummitScree.Look> Looks;
            internal uint Salt;
            internal int Mask;
            internal int Most;
            internal int Count;
            internal int Placed;
            internal int Decor;
            internal bool Skyline;
            internal bool Grove;
            internal bool Cover;
            internal bool Rock;
            internal bool ByUnit;
            internal bool Limited;
            internal bool ShadowBig;
            internal float HullNeed;
            internal int Stand;
            internal int Slope;
            internal int Crowd;
            internal int Budget;
            internal float[] Density = new float[10];
            internal float ZMax = float.MaxValue;
            internal readonly List<Vector2> Centres = new List<Vector2>();
        }
    }

    /// <summary>
    /// Holds path-layout values as plain fields with no behaviour of its own.
    /// </summary>
    private sealed class PathPlan
    {
        internal float From;
        internal float To;
        internal float Start;
        internal float End;
        internal int Direction;
        internal float Ox;
        internal float Oz;
        internal uint Wave;
        internal int KeepFrom;
        internal int KeepTo;
        internal bool Gate;
        internal float GateZ;
        internal float GateLeft;
        internal float GateRight;
        internal int Steps;
        internal float CrestLow;
        internal float CrestHigh;
        internal uint CrestWave;
        internal int Rocks;
        internal float RockLow;
        internal float RockHigh;
        internal string RockNote;
    }

    /// <summary>
    /// Plain counters for scatter results, grouped by outcome.
    /// </summary>
    private sealed class ScatterTally
    {
        internal int Rocks;
        internal int Plants;
        internal int Blocked;
        internal int Refused;
        internal int Inside;
    }

    private sealed partial class FanTally
    {
        internal int Rejected;
        internal int Refilled;
        internal float Gap;

        /// <summary>
        /// Lists each nonzero Why counter with the FanKeepName at the same index, joined by commas,
        /// or "none" when all are zero. FanKeepName must have at least as many entries as Why.
        /// </summary>
        internal string Reasons()
        {
            List<string> parts = new List<string>();
            for (int i = 0; i < Why.Length; i++)
            {
                if (Why[i] > 0)
                {
                    parts.Add(FinalAscentStartCamp.FanKeepName[i] + " " + Why[i].ToString());
                }
            }
            if (parts.Count <= 0)
            {
                return "none";
            }
            return string.Join(", ", parts);
        }
    }
}
