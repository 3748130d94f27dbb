/*
 * Finds a spot on a chain's wall where a flat tongue of ground can stick out, builds that tongue
 * as the rest site, and then keeps prop spawners out of it. RestOnTongue drives the process:
 * TongueAim picks the route x, a front z and a parent, TongueShellOf or TongueFrontOf estimates
 * how far wall rocks stick out so the search stays clear of them, and TongueSeek runs one to four
 * passes until a tongue fits. Each built tongue and its area boxes are stored in TongueBuilt and
 * TongueAreas under place.Index, and TongueReset clears both. RestAreaPost reads TongueAreas, so
 * for a given place it only adds constraints after RestOnTongue has succeeded there. The remaining
 * helpers measure prop meshes by their reach from the pivot or their clearance around it, and test
 * boxes for overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// On failure it returns null and says why in `why`. On success it returns the filled
        /// RestSite, sets `parent` to the transform the tongue was laid under, folds the tongue's
        /// measurements into `print` by passing the old value to Print, writes a readable summary
        /// to `ground`, and clears `why`.
        /// </summary>
        private static RestSite RestOnTongue(ChainInstance place, out Transform parent, ref uint print, out string ground, out string why)
        {
            parent = null;
            ground = "";
            Transform CapyRoot = place.Root.transform;
            PlanRow Band = PlanOf(place.Kind);
            // The three heights are world y values offset from the chain root, so they shift with
            // the chain's placement and its Grow.y.
            float Mid = CapyRoot.position.y + RestMidY(place.Kind, place.Grow.y);           // the ledge middle
            float Sit = CapyRoot.position.y + Band.From + Band.Whole + place.Grow.y;        // the bunched seats
            float Base = CapyRoot.position.y + Band.From + 60f + 10f;

            float X, FrontZ;
            Material Rock;
            // TongueAim has already set `why` when it returns false.
            if (!TongueAim(place, Mid, out X, out FrontZ, out parent, out Rock, out why))
            {
                return null;
            }

            float MaxLift = 900f;
            // The last entry of TongueTryY sets how far the near search reaches vertically, and so
            // how tall a slice of wall mesh must be read.
            float Descend = TongueTryY[TongueTryY.Length - 1];
            List<Transform> Stock = new List<Transform> { CapyRoot };
            // The terrain is added as a separate source only when it is not already under the
            // root, so the same meshes are not gathered twice.
            if (place.Terrain != null && !place.Terrain.transform.IsChildOf(CapyRoot))
            {
                Stock.Add(place.Terrain.transform);
            }
            HashSet<Transform> Mounts = RestSpawners(Stock);
            bool Snowy = place.Kind == ChainKind.Alpine;
            // The vertical read window runs from Mid + Descend - 110 to Mid - Descend + 44. For
            // example, Descend = -100 gives a window from Mid - 210 to Mid + 144.
            RestSoup Soup = TongueSoupOf(Stock, Mounts, X, FrontZ, MaxLift,
                Mid + Descend - 60f - 40f - 10f,
                Mid - Descend + 40f + 4f, Snowy);
            // Without wall geometry in the window no face can be tested, so the search is skipped.
            if (Soup.Count == 0)
            {
                why = "no readable wall mesh at the route middle";
                return null;
            }

            RestSite Rest = TongueLayout(place.Kind == ChainKind.Alpine || place.Kind == ChainKind.Mesa);
            uint Salt = SaltOf(place, "rest");
            // Alpine searches allow only 10 below the face instead of 40, and ask for seating.
            bool Up = place.Kind == ChainKind.Alpine;
            TongueAsk Ask = new TongueAsk
            {
                Below = Up ? 10f : 40f,
                Seat = Up
            };

            string Estimate;
            // Mesa walls are measured by the depth of their rock shell, and all other kinds by how
            // far their wall rocks stick out. Both estimates raise the least tongue length
            // Ask.Least so the tongue clears the rocks.
            if (place.Kind == ChainKind.Mesa)
            {
                int ShellCount;
                float ShellRaw;
                float Shell = TongueShellOf(CapyRoot, Mid, out ShellCount, out ShellRaw);
                Ask.Wall = Mathf.Max(8f, Shell);
                Ask.Props = Shell;
                // For example, Shell = 32 gives Shell + 45 = 77, so Least is 77 unless 110 -
                // TonguePush[1] is smaller.
                Ask.Least = Mathf.Min(110f - TonguePush[1], Shell + 45f);
                Estimate = string.Format(CultureInfo.InvariantCulture,
                    ", rock shell {0:0} deep (estimate {2:0}, {1} spawner(s))", Shell, ShellCount, ShellRaw);
            }
            else
            {
                int FrontCount;
                string FrontMost;
                float FrontRaw;
                float Front = TongueFrontOf(CapyRoot, Mid, out FrontCount, out FrontMost, out FrontRaw);
                Ask.Props = Front;
                // Unlike the Mesa case, the result is floored at 50. With Front = 0, Min(..., 45)
                // is at most 45, so Least becomes 50. With Front = 20 it is 65, when 110 -
                // TonguePush[1] allows that.
                Ask.Least = Mathf.Max(50f, Mathf.Min(110f - TonguePush[1], Front + 45f));
                Estimate = string.Format(CultureInfo.InvariantCulture,
                    ", wall rocks {0:0} out (estimate {3:0}, {1} spawner(s){2})",
                    Front, FrontCount, FrontMost.Length > 0 ? ", most '" + FrontMost + "'" : "", FrontRaw);
            }

            // One TongueSearch is shared by every pass, so its counters and tallies build up
            // across passes and its Best survives between them. Later passes run only while Best
            // is still null.
            TongueSearch Search = new TongueSearch();
            Ask.Fits = TongueNearFits;
            Stopwatch Clock = Stopwatch.StartNew();
            // The near pass allows grades only up to 2. NearMs is read right after it so the tally
            // can report the first pass apart from the total.
            TongueSeek(Search, Ask, Soup, X, FrontZ, MaxLift, Mid, Sit, Base, Rest, Salt, TongueTryX, TongueTryY, 2);
            Search.EndPass("near");
            long NearMs = Clock.ElapsedMilliseconds;
            string Pass = "near";
            // The landing pass runs only for Alpine, trying the seat heights from TongueSeatYs as
            // y candidates. Its soup window is widened by TongueSeatBand on both sides of Mid.
            // Landing is switched on for this pass alone and reset afterwards, so later passes
            // search normally.
            if (Search.Best == null && Up)
            {
                float[] Seats = TongueSeatYs(place, X, Mid);
                if (Seats.Length != 0)
                {
                    RestSoup SeatSoup = TongueSoupOf(Stock, Mounts, X, FrontZ, MaxLift,
                        Mid - TongueSeatBand - 60f - 40f - 10f,
                        Mid + TongueSeatBand + 40f + 4f, Snowy);
                    Ask.Fits = 48;
                    Ask.Landing = true;
                    // TongueGrades.Length - 1 lets this pass accept every grade.
                    TongueSeek(Search, Ask, SeatSoup, X, FrontZ, MaxLift, Mid, Sit, Base, Rest, Salt, TongueTryX, Seats, TongueGrades.Length - 1);
                    Search.EndPass(string.Format("landing ({0} seats)", Seats.Length));
                    Ask.Landing = false;
                    Pass = "landing";
                }
            }
            if (Search.Best == null)
            {
                // The wide pass starts 300 further out in z, extends MaxLift by 300 to match, and
                // sizes its window from the largest far y offset in either direction.
                float FarZ = FrontZ - 300f;
                float FarMost = TongueFarY[TongueFarY.Length - 1];
                RestSoup FarSoup = TongueSoupOf(Stock, Mounts, X, FarZ, MaxLift + 300f,
                    Mid - Mathf.Abs(FarMost) - 60f - 40f - 10f,
                    Mid + Mathf.Abs(FarMost) + 40f + 4f, Snowy);
                Ask.Fits = 48;
                TongueSeek(Search, Ask, FarSoup, X, FarZ, MaxLift + 300f, Mid, Sit, Base, Rest, Salt, TongueFarX, TongueFarY, 2);
                Search.EndPass("wide");
                Pass = "wide";
                // As a last resort the near soup is searched again with every grade allowed.
                if (Search.Best == null)
                {
                    Ask.Fits = 48;
                    TongueSeek(Search, Ask, Soup, X, FrontZ, MaxLift, Mid, Sit, Base, Rest, Salt, TongueTryX, TongueTryY, TongueGrades.Length - 1);
                    Search.EndPass("over ground");
                    Pass = "near, over ground";
                }
            }
            // The total time is added only when a pass beyond the near one ran.
            string Tally = string.Format(CultureInfo.InvariantCulture, ", {0} fit(s), near {1} ms{2}{3}",
                Search.Fits, NearMs,
                Pass == "near" ? "" : string.Format(", all {0} ms", Clock.ElapsedMilliseconds),
                Estimate);
            if (Search.Best == null)
            {
                // The failure text lists why candidates were rejected (length, shape, area), the
                // per-pass tally and the rock estimate, for diagnosis.
                why = string.Format("{0} ({1} faces tried: {2} too long, {3} shape, {4} area not free",
                        Search.Last, Search.Tried, Search.Length, Search.Shape, Search.Area)
                    + " [" + Search.AreaTally + "]; passes: " + Search.PassTally + Tally + ")";
                return null;
            }

            RestTongue g = Search.Best;
            Vector3 Face = Search.Face;
            // The tint and a wall material are sampled within 16 of the chosen face. Only when
            // neither TongueAim nor that sample gave a material is a 64 radius tried, and that
            // call is kept for its material alone. A material from TongueAim takes precedence.
            Color? Mean = RestTintNear(Stock, Face, 16f, Mounts, out Material WallRock);
            if (Rock == null && WallRock == null)
            {
                RestTintNear(Stock, Face, 64f, Mounts, out WallRock);
            }
            Rock = Rock ?? WallRock;

            // The top material comes from the terrain (or the root) on TerrainLayer, else from the
            // root on MapLayer. It can stay null, in which case the rock material covers the top.
            Material Top = FinalAscentGapFill.GroundMaterial(place.Terrain != null ? place.Terrain : place.Root, TerrainLayer)
                ?? FinalAscentGapFill.GroundMaterial(place.Root, FinalAscentGapFill.MapLayer);
            // The onsen offset is kept in x, and its y is moved by TongueSiteS so the pond sits at
            // the tongue's site along its length.
            g.Pond = Rest.Onsen.HasValue
                ? new Vector2(Rest.Onsen.Value.x, TongueSiteS(g) + Rest.Onsen.Value.y)
                : (Vector2?)null;
            GrowMesh Tongue = TongueTwoFaced(RestTongueMesh(g, Mean, out int TongueFaces), TongueFaces);
            // Each material falls back to the other, so a single available material covers both
            // the top and the sides.
            GameObject Piece = LayRestMesh(Tongue, parent, "TFA_RestGround Tongue", Top ?? Rock, Rock ?? Top);
            Rest.Out = g.Out;
            Rest.Along = g.Along;
            Rest.Centre = TonguePoint(g, TongueSiteS(g), 0f, g.Top);
            // The ground query captures g, so the RestSite keeps this tongue's shape alive.
            Rest.Ground = p => TongueTopAt(g, p);
            Rest.Radius = g.Radius;
            Rest.KeepBox = TongueKeepBox(g, Rest);
            Rest.Clear = TongueClearBox(g, Rest);
            // The tongue and its area boxes are recorded under place.Index after keep ledges are
            // marked. RestAreaPost later reads TongueAreas from here.
            TongueKeepLedges(place, g, Rest.Radius);
            TongueBuilt[place.Index] = g;
            TongueAreas[place.Index] = TongueAreaParts(g, Rest).ToArray();

            // Narrow and Wide cover only the sections from 0 out to 9 short of the tip. If none
            // fall in that range, Narrow stays at float.MaxValue and Wide at 0.
            float Narrow = float.MaxValue;
            float Wide = 0f;
            for (int I = 0; I <= g.Sections; I++)
            {
                if (g.S(I) >= 0f && g.S(I) <= g.Reach - 9f)
                {
                    Narrow = Mathf.Min(Narrow, Mathf.Min(TongueHalf(g, I, -1), TongueHalf(g, I, 1)));
                    Wide = Mathf.Max(Wide, Mathf.Max(TongueHalf(g, I, -1), TongueHalf(g, I, 1)));
                }
            }
            print = Print(new object[]
            {
                print, Face - CapyRoot.position, g.Reach, g.Back, Narrow, Wide, Tongue.Triangles,
                Mean.HasValue, Top != null, g.Gapped, g.Grade
            });
            // Argument 13 is TongueWalk(g), the distance out from which the tongue is walkable.
            // Grades above 0 also report g.Touch.
            ground = string.Format(CultureInfo.InvariantCulture,
                "tongue {0:0} out of the wall at y {1:0} (ground below {2:0} out, root {3:0.0} deep, " +
                "half width {4:0.0}-{5:0.0}, keel {6:0}{7}, walkable from {13:0} out), {8} triangles{9}{10}{11}, {12}",
                g.Reach, Face.y - CapyRoot.position.y, g.Front, g.Back, Narrow, Wide, TongueDepth(g, 0f),
                g.Gapped ? ", climbing gap beside it" : g.Closed ? ", slot closed (no room for a gap)" : "",
                Tongue.Triangles,
                Piece == null ? " (NOT LAID)" : Rock == null ? " (no rock material)" : "",
                Mean.HasValue ? "" : " (no tint)",
                Top != null ? ", top '" + Top.name + "'" : " (top in rock)",
                g.Grade == 0
                    ? string.Format("grade 0: pause area r {0:0} free of laid geometry", g.Radius)
                    : string.Format("grade {0}: pause area r {1:0} free of laid geometry (better grades: {2})", g.Grade, g.Radius, g.Touch),
                TongueWalk(g));
            // Arguments 8 and 9 are placed in reverse order in the text: the tally comes last
            // inside the parentheses, after the enclosure value.
            Rest.How = string.Format(CultureInfo.InvariantCulture,
                "on a tongue at x {0:+0;-0} from the route, y {1:+0;-0} from the route middle {2:0} " +
                "({3} search, candidate {4}, score {5:0.0}, {6} faces tried, {7} fitted, enclosed {9:0.00}{8})",
                Search.X, Search.Y, Mid - CapyRoot.position.y, Pass, Search.BestIndex, Search.Score,
                Search.Tried, Search.Fitted, Tally, g.Closed01);
            why = null;
            return Rest;
        }

        /// <summary>
        /// Mesa shell estimate: it reads only the spawners under Desert_Segment/Wall/Rocks whose
        /// plain name, cut at '~', is in TongueShellRocks. It prefers those within 150 in y of
        /// `mid` and falls back to all matches. The result is the largest prop reach times the
        /// spawner's scale, rounded by Round16 into `raw` and capped at TongueShellMost. If the
        /// path is missing, it returns 0 with a count of 0.
        /// </summary>
        private static float TongueShellOf(Transform root, float mid, out int count, out float raw)
        {
            count = 0;
            raw = 0f;
            Transform Rocks = root.Find("Desert_Segment/Wall/Rocks");
            if (Rocks == null)
            {
                return 0f;
            }
            List<PropSpawner> Near = new List<PropSpawner>();
            List<PropSpawner> All = new List<PropSpawner>();
            foreach (PropSpawner Spawner in Rocks.GetComponentsInChildren<PropSpawner>(true))
            {
                string Name = FinalAscentNames.Plain(Spawner.name);
                int Tilde = Name.IndexOf('~');
                Name = Tilde >= 0 ? Name.Substring(0, Tilde) : Name;
                if (Array.IndexOf(TongueShellRocks, Name) >= 0)
                {
                    All.Add(Spawner);
                    if (Mathf.Abs(Spawner.transform.position.y - mid) <= 150f)
                    {
                        Near.Add(Spawner);
                    }
                }
            }
            List<PropSpawner> Chosen = Near.Count > 0 ? Near : All;
            count = Chosen.Count;
            Dictionary<GameObject, float> Reaches = new Dictionary<GameObject, float>();
            float Most = 0f;
            foreach (PropSpawner Spawner in Chosen)
            {
                float Scale = 1f;
                // Here the scale is the largest top scale among the unmuted random-scale modifiers
                // and never drops below 1. TongueLargestScale instead multiplies them together.
                foreach (PropSpawnerMod Mod in Spawner.modifiers ?? new List<PropSpawnerMod>())
                {
                    if (Mod is PSM_RandomScale Random && !Mod.mute)
                    {
                        Scale = Mathf.Max(Scale, Mathf.Max(Random.minScaleMult, Random.maxScaleMult) * Random.globalScaleMult);
                    }
                }
                // The override list replaces the spawner's props only when the flag is set and the
                // list exists.
                GameObject[] Props = Spawner.overrideProps && Spawner.overridePropsList != null
                    ? Spawner.overridePropsList.gameObjects
                    : Spawner.props;
                if (Props == null)
                {
                    Props = new GameObject[0];
                }
                foreach (GameObject Prop in Props)
                {
                    if (Prop == null)
                    {
                        continue;
                    }
                    float Reach;
                    // Reaches caches each prefab's mesh measurement, because the same prop can
                    // appear in many spawners.
                    if (!Reaches.TryGetValue(Prop, out Reach))
                    {
                        Reach = RestPropReach(Prop.transform);
                        Reaches[Prop] = Reach;
                    }
                    Most = Mathf.Max(Most, Reach * Scale);
                }
            }
            raw = Round16(Most);
            return Mathf.Min(TongueShellMost, raw);
        }

        /// <summary>
        /// A spawner counts as a wall rock when three things hold: its plain name cut at '~' is in
        /// TongueWallRockSizes, its parent's plain name is in TongueWallRockGroups, and some
        /// transform above the parent has "Segment" in its name (ordinal, case-sensitive).
        /// </summary>
        internal static bool TongueWallRock(Transform spawner)
        {
            string Name = FinalAscentNames.Plain(spawner.name);
            int Tilde = Name.IndexOf('~');
            Name = Tilde >= 0 ? Name.Substring(0, Tilde) : Name;
            if (Array.IndexOf(TongueWallRockSizes, Name) < 0 || spawner.parent == null
                || Array.IndexOf(TongueWallRockGroups, FinalAscentNames.Plain(spawner.parent.name)) < 0)
            {
                return false;
            }
            for (Transform Up = spawner.parent.parent; Up != null; Up = Up.parent)
            {
                if (Up.name.IndexOf("Segment", StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Multiplies the top scale of each unmuted PSM_RandomScale and returns 1 when there are
        /// none. For example, tops of 1.5 and 2 give 3.
        /// </summary>
        internal static float TongueLargestScale(PropSpawner spawner)
        {
            float Scale = 1f;
            foreach (PropSpawnerMod Mod in spawner.modifiers ?? new List<PropSpawnerMod>())
            {
                if (Mod is PSM_RandomScale Random && !Mod.mute)
                {
                    Scale *= TongueScaleTop(Random.minScaleMult, Random.maxScaleMult, Random.globalScaleMult);
                }
            }
            return Scale;
        }

        /// <summary>
        /// For example, min 0.8, max 1.2 and global 2 give 2.4. A negative global is clamped to 0.
        /// </summary>
        internal static float TongueScaleTop(float min, float max, float global)
        {
            return Mathf.Max(0f, Mathf.Max(min, max) * global);
        }

        /// <summary>
        /// Same measurement as TongueShellOf, but it takes wall rocks from anywhere under the root
        /// as judged by TongueWallRock. It also records "group/spawner" for the largest. A strict
        /// &gt; keeps the first of equal sizes, and `most` stays empty when no prop has a positive
        /// reach. The result is capped at TongueFrontMost.
        /// </summary>
        private static float TongueFrontOf(Transform root, float mid, out int count, out string most, out float raw)
        {
            count = 0;
            most = "";
            List<PropSpawner> Near = new List<PropSpawner>();
            List<PropSpawner> All = new List<PropSpawner>();
            foreach (PropSpawner Spawner in root.GetComponentsInChildren<PropSpawner>(true))
            {
                if (Spawner != null && TongueWallRock(Spawner.transform))
                {
                    All.Add(Spawner);
                    if (Mathf.Abs(Spawner.transform.position.y - mid) <= 150f)
                    {
                        Near.Add(Spawner);
                    }
                }
            }
            List<PropSpawner> Chosen = Near.Count > 0 ? Near : All;
            count = Chosen.Count;
            Dictionary<GameObject, float> Reaches = new Dictionary<GameObject, float>();
            float Largest = 0f;
            foreach (PropSpawner Spawner in Chosen)
            {
                float Scale = TongueLargestScale(Spawner);
                GameObject[] Props = Spawner.overrideProps && Spawner.overridePropsList != null
                    ? Spawner.overridePropsList.gameObjects
                    : Spawner.props;
                if (Props == null)
                {
                    Props = new GameObject[0];
                }
                foreach (GameObject Prop in Props)
                {
                    if (Prop == null)
                    {
                        continue;
                    }
                    float Reach;
                    if (!Reaches.TryGetValue(Prop, out Reach))
                    {
                        Reach = RestPropReach(Prop.transform);
                        Reaches[Prop] = Reach;
                    }
                    if (Reach * Scale > Largest)
                    {
                        Largest = Reach * Scale;
                        // The parent is known to exist here because TongueWallRock only accepts
                        // spawners that have one.
                        most = FinalAscentNames.Plain(Spawner.transform.parent.name) + "/" + FinalAscentNames.Plain(Spawner.name);
                    }
                }
            }
            raw = Round16(Largest);
            return Mathf.Min(TongueFrontMost, raw);
        }

        /// <summary>
        /// ToProp undoes the prop's whole world transform and then reapplies only its local scale.
        /// Child meshes are therefore measured around the pivot, at the prop's own scale but free
        /// of its position and rotation. Inactive children are included, and the largest reach
        /// wins.
        /// </summary>
        internal static float RestPropReach(Transform prop)
        {
            Matrix4x4 ToProp = Matrix4x4.Scale(prop.localScale) * prop.worldToLocalMatrix;
            float Reach = 0f;
            foreach (MeshFilter Filter in prop.GetComponentsInChildren<MeshFilter>(true))
            {
                if (Filter != null && Filter.sharedMesh != null)
                {
                    Reach = Mathf.Max(Reach, RestBoxReach(ToProp * Filter.transform.localToWorldMatrix, Filter.sharedMesh.bounds));
                }
            }
            return Reach;
        }

        /// <summary>
        /// The bits of Corner pick the sign on each axis: bit 0 for x, bit 1 for y, bit 2 for z.
        /// For example, 5 (binary 101) is (+x, -y, +z). The farthest transformed corner from the
        /// origin bounds how far the mesh reaches from the pivot.
        /// </summary>
        internal static float RestBoxReach(Matrix4x4 m, Bounds local)
        {
            float Reach = 0f;
            for (int Corner = 0; Corner < 8; Corner++)
            {
                Vector3 Point = m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3(
                    (Corner & 1) == 0 ? -1f : 1f,
                    (Corner & 2) == 0 ? -1f : 1f,
                    (Corner & 4) == 0 ? -1f : 1f)));
                Reach = Mathf.Max(Reach, Point.magnitude);
            }
            return Reach;
        }

        /// <summary>
        /// By default the route x is the campfire's x (or the root's when there is no campfire) and
        /// the front sits 400 below its z. Each wall kind then refines these values and picks a
        /// parent. Any other kind fails.
        /// </summary>
        private static bool TongueAim(ChainInstance place, float mid, out float routeX, out float frontZ, out Transform parent, out Material rock, out string why)
        {
            Transform CapyRoot = place.Root.transform;
            Vector3 Fire = place.Campfire != null ? place.Campfire.transform.position : CapyRoot.position;
            routeX = Fire.x;
            frontZ = Fire.z - 400f;
            parent = null;
            rock = null;
            why = null;
            switch (place.Kind)
            {
                case ChainKind.Shore:
                case ChainKind.Tropics:
                case ChainKind.Roots:
                {
                    StairLedges Stairs;
                    // Shore, Tropics and Roots need the staircase grid recorded in Ledges for this
                    // place.
                    if (!Ledges.TryGetValue(place.Index, out Stairs) || Stairs?.Grid?.P == null)
                    {
                        why = "no staircase grid";
                        return false;
                    }
                    Vector3[,] Grid = Stairs.Grid.P;
                    float MinX = float.MaxValue;
                    float MaxX = float.MinValue;
                    float NearZ = float.MaxValue;
                    foreach (Vector3 P in Grid)
                    {
                        MinX = Mathf.Min(MinX, P.x);
                        MaxX = Mathf.Max(MaxX, P.x);
                    }
                    // A grid wider than 200 keeps the route at least 100 inside its x edges, and a
                    // narrower one uses its centre. For example, with MinX 0, MaxX 500 and the
                    // fire at x 30, routeX is 100. With a span of 0 to 150 it is 75.
                    routeX = MaxX - MinX > 200f ? Mathf.Clamp(Fire.x, MinX + 100f, MaxX - 100f) : 0.5f * (MinX + MaxX);
                    foreach (Vector3 P in Grid)
                    {
                        // The front is placed 80 before the lowest z among grid points within 80
                        // of `mid` in y and 60 of the route in x. If no point qualifies, the
                        // default front stays.
                        if (Mathf.Abs(P.y - mid) < 80f && Mathf.Abs(P.x - routeX) < 60f)
                        {
                            NearZ = Mathf.Min(NearZ, P.z);
                        }
                    }
                    if (NearZ < float.MaxValue)
                    {
                        frontZ = NearZ - 80f;
                    }
                    parent = RestSegmentOf(place);
                    return true;
                }
                // Alpine needs the snow segment. The route follows the Capybara transform when
                // present, and the front is taken from the smaller of the fire and Capybara z. The
                // rock material comes from whichever bottom walls exist.
                case ChainKind.Alpine:
                {
                    Transform Snow = AlpineAt(CapyRoot, AlpineSegment);
                    if (Snow == null)
                    {
                        why = "no Snow_Segment";
                        return false;
                    }
                    List<Transform> Walls = new List<Transform>();
                    foreach (string Side in AlpineSides)
                    {
                        Transform Wall = AlpineAt(Snow, "WallSnow_" + Side + "/WallSnow_" + Side + "_Bot");
                        if (Wall != null)
                        {
                            Walls.Add(Wall);
                        }
                    }
                    Transform Capy = AlpineAt(Snow, "Capybara");
                    routeX = Capy != null ? Capy.position.x : CapyRoot.position.x;
                    frontZ = Mathf.Min(Fire.z, Capy != null ? Capy.position.z : Fire.z) - 400f;
                    rock = RestWallMaterial(Walls);
                    parent = Snow;
                    return true;
                }
                case ChainKind.Mesa:
                {
                    Transform WallMesh = CapyRoot.Find("Desert_Campfire/WallMesh");
                    if (WallMesh == null)
                    {
                        why = "no WallMesh";
                        return false;
                    }
                    // The route x is kept 60 inside MesaHalfWidth on either side of the root.
                    routeX = Mathf.Clamp(Fire.x, CapyRoot.position.x - MesaHalfWidth + 60f, CapyRoot.position.x + MesaHalfWidth - 60f);
                    frontZ = Fire.z - 400f;
                    rock = RestWallMaterial(new List<Transform> { WallMesh });
                    parent = CapyRoot.Find("Desert_Segment") ?? CapyRoot;
                    return true;
                }
                default:
                    why = "not a wall kind";
                    return false;
            }
        }

        /// <summary>
        /// It walks the tongue from its walkable start to 4 past its tip in steps of at most 8.
        /// Wherever a staircase ledge top reaches within 15 of the tongue's underside, it adds a
        /// keep circle (x, z, half width + 3) to Stairs.Keep. For example, a start of 20 and an end
        /// of 64 give ceil(44 / 8) = 6 steps, so there are 7 samples.
        /// </summary>
        private static void TongueKeepLedges(ChainInstance place, RestTongue g, float radius)
        {
            StairLedges Stairs;
            if (!Ledges.TryGetValue(place.Index, out Stairs) || Stairs == null)
            {
                return;
            }
            float End = g.Reach + 4f;
            float Start = TongueWalk(g);
            int Steps = Mathf.Max(1, Mathf.CeilToInt((End - Start) / 8f));
            for (int Step = 0; Step <= Steps; Step++)
            {
                float S = Start + (End - Start) * Step / Steps;
                // The clamped distance is used only for the width and depth lookups. The sample
                // position itself can run past the tip.
                float Along = Mathf.Clamp(S, 0f, g.Reach);
                Vector3 At = g.Root + g.Out * S;
                float Half = Mathf.Max(TongueHalfAt(g, Along, -1), TongueHalfAt(g, Along, 1));
                if (LedgeTop(Stairs, At.x, At.z, Half) >= g.Top - TongueDepth(g, Along) - 15f)
                {
                    Stairs.Keep.Add(new Vector3(At.x, At.z, Half + 3f));
                }
            }
        }

        /// <summary>
        /// It samples the point itself and 8 points around it at RestDir(0), RestDir(3) …
        /// RestDir(21), each scaled by RestOasisCapyLeast * r. It checks every cell from index 1
        /// upward and ignores NaN heights. It returns float.MinValue when nothing is found, which
        /// never passes the test in TongueKeepLedges.
        /// </summary>
        private static float LedgeTop(StairLedges ledges, float x, float z, float r)
        {
            float Highest = float.MinValue;
            for (int Probe = 0; Probe < 9; Probe++)
            {
                Vector2 Offset = Probe == 0 ? Vector2.zero : RestDir(3 * (Probe - 1)) * (RestOasisCapyLeast * r);
                for (int Cell = 1; Cell < ledges.Cells.Count; Cell++)
                {
                    float Height = ledges.Height(Cell, x + Offset.x, z + Offset.y);
                    if (!float.IsNaN(Height))
                    {
                        Highest = Mathf.Max(Highest, Height);
                    }
                }
            }
            return Highest;
        }

        /// <summary>
        /// Clears the per-place tongue and area tables. Without this, entries keyed by place index
        /// would carry over into a later build.
        /// </summary>
        internal static void TongueReset()
        {
            TongueBuilt.Clear();
            TongueAreas.Clear();
        }

        /// <summary>
        /// Returns 0 when no tongue was recorded for the place. Otherwise every spawner under the
        /// root, except those under `holder` (IsChildOf is also true for holder itself), gets one
        /// post constraint and one pre constraint. Both share the envelope and part boxes. The
        /// return value and `points` are equal, and calling this twice adds the constraints twice.
        /// </summary>
        internal static int RestAreaPost(ChainInstance place, Transform holder, out int points)
        {
            points = 0;
            Bounds[] Parts;
            if (!TongueAreas.TryGetValue(place.Index, out Parts))
            {
                return 0;
            }
            Bounds Area = TongueEnvelope(new List<Bounds>(Parts));
            Dictionary<GameObject, float> Cores = new Dictionary<GameObject, float>();
            int Posts = 0;
            foreach (PropSpawner Spawner in place.Root.transform.GetComponentsInChildren<PropSpawner>(true))
            {
                if (Spawner == null || Spawner.transform.IsChildOf(holder))
                {
                    continue;
                }
                // Missing constraint lists are created so a spawner without any constraints still
                // receives both.
                if (Spawner.postConstraints == null)
                {
                    Spawner.postConstraints = new List<PropSpawnerConstraintPost>();
                }
                Spawner.postConstraints.Add(new FinalAscentRestAreaPost
                {
                    Centre = holder,
                    Area = Area,
                    Parts = Parts,
                    Place = place.Index
                });
                Posts++;
                if (Spawner.constraints == null)
                {
                    Spawner.constraints = new List<PropSpawnerConstraint>();
                }
                Spawner.constraints.Add(new FinalAscentRestAreaPre
                {
                    Centre = holder,
                    Area = Area,
                    Parts = Parts,
                    Margin = RestAreaMargin(Spawner, Cores),
                    Place = place.Index
                });
                points++;
            }
            return Posts;
        }

        /// <summary>
        /// The margin follows the smallest core among the spawner's props, with one cache shared
        /// across all spawners. It is 0 when there are no props.
        /// </summary>
        internal static float RestAreaMargin(PropSpawner spawner, Dictionary<GameObject, float> cache)
        {
            GameObject[] Props = spawner.overrideProps && spawner.overridePropsList != null
                ? spawner.overridePropsList.gameObjects
                : spawner.props;
            float Least = float.MaxValue;
            if (Props == null)
            {
                Props = new GameObject[0];
            }
            foreach (GameObject Prop in Props)
            {
                if (Prop == null)
                {
                    continue;
                }
                float Core;
                if (!cache.TryGetValue(Prop, out Core))
                {
                    Core = RestPropCore(Prop.transform);
                    cache[Prop] = Core;
                }
                Least = Mathf.Min(Least, Core);
            }
            if (Least != float.MaxValue)
            {
                return RestMarginOf(Least);
            }
            return 0f;
        }

        /// <summary>
        /// Half the core, clamped to [0, 2] and rounded down to a multiple of 1/16. For example, a
        /// core of 1.3 gives 0.65, then 10.4/16, floored to 0.625. A core of 5 gives 2.
        /// </summary>
        internal static float RestMarginOf(float core)
        {
            return Mathf.Floor(Mathf.Clamp(0.5f * core, 0f, 2f) * 16f) / 16f;
        }

        /// <summary>
        /// Inclusive test: a point on the face of the box grown by `margin` on every side is
        /// refused.
        /// </summary>
        internal static bool RestAreaRefuses(Bounds area, float margin, Vector3 p)
        {
            Vector3 Min = area.min;
            Vector3 Max = area.max;
            return p.x >= Min.x - margin && p.x <= Max.x + margin
                && p.y >= Min.y - margin && p.y <= Max.y + margin
                && p.z >= Min.z - margin && p.z <= Max.z + margin;
        }

        /// <summary>
        /// Uses the same pivot frame as RestPropReach, keeping the largest clearance over all child
        /// meshes.
        /// </summary>
        internal static float RestPropCore(Transform prop)
        {
            Matrix4x4 ToProp = Matrix4x4.Scale(prop.localScale) * prop.worldToLocalMatrix;
            float Core = 0f;
            foreach (MeshFilter Filter in prop.GetComponentsInChildren<MeshFilter>(true))
            {
                if (Filter != null && Filter.sharedMesh != null)
                {
                    Core = Mathf.Max(Core, RestBoxCore(ToProp * Filter.transform.localToWorldMatrix, Filter.sharedMesh.bounds));
                }
            }
            return Core;
        }

        /// <summary>
        /// Uses Cramer's rule to solve for the mesh-local point that m maps onto the pivot. It then
        /// takes the distance from that point to the nearest face of the bounds, scaled by the
        /// smallest axis length so the result is a lower bound in prop units. It returns 0 when m
        /// is singular or the pivot lies outside or on the box; the negated &gt; test also turns
        /// NaN into 0. For example, bounds from (-1,-1,-1) to (1,2,1), a pivot at (0,0,0) and axis
        /// lengths 0.5, 1, 1 give min(1,1,1,2,1,1) × 0.5 = 0.5.
        /// </summary>
        internal static float RestBoxCore(Matrix4x4 m, Bounds local)
        {
            Vector3 AxisX = m.GetColumn(0);
            Vector3 AxisY = m.GetColumn(1);
            Vector3 AxisZ = m.GetColumn(2);
            Vector3 Back = -(Vector3)m.GetColumn(3);
            float Det = Vector3.Dot(AxisX, Vector3.Cross(AxisY, AxisZ));
            if (Mathf.Abs(Det) < 1e-09f)
            {
                return 0f;
            }
            Vector3 Origin = new Vector3(
                Vector3.Dot(Back, Vector3.Cross(AxisY, AxisZ)),
                Vector3.Dot(AxisX, Vector3.Cross(Back, AxisZ)),
                Vector3.Dot(AxisX, Vector3.Cross(AxisY, Back))) / Det;
            float Shrink = Mathf.Min(AxisX.magnitude, Mathf.Min(AxisY.magnitude, AxisZ.magnitude));
            float Inside = float.MaxValue;
            for (int Axis = 0; Axis < 3; Axis++)
            {
                Inside = Mathf.Min(Inside, Mathf.Min(Origin[Axis] - local.min[Axis], local.max[Axis] - Origin[Axis]));
            }
            if (!(Inside > 0f))
            {
                return 0f;
            }
            return Inside * Shrink;
        }

        /// <summary>
        /// Separating-axis test between the mesh bounds carried through m and an axis-aligned box.
        /// It checks the 3 world axes, the 3 box axes and their 9 cross products, and returns true
        /// when none of them separates the boxes.
        /// </summary>
        internal static bool RestBoxHits(Matrix4x4 m, Bounds local, Bounds box)
        {
            Vector3 Offset = m.MultiplyPoint3x4(local.center) - box.center;
            Vector3 Extents = box.extents;
            Vector3[] Sides =
            {
                m.MultiplyVector(new Vector3(local.extents.x, 0f, 0f)),
                m.MultiplyVector(new Vector3(0f, local.extents.y, 0f)),
                m.MultiplyVector(new Vector3(0f, 0f, local.extents.z))
            };

            // A near-zero axis, such as the cross product of parallel edges, is treated as not
            // separating. The strict > means boxes that only touch still count as hitting.
            bool Apart(Vector3 axis)
            {
                if (axis.sqrMagnitude < 1e-10f)
                {
                    return false;
                }
                float Mine = Mathf.Abs(Vector3.Dot(Sides[0], axis)) + Mathf.Abs(Vector3.Dot(Sides[1], axis)) + Mathf.Abs(Vector3.Dot(Sides[2], axis));
                float Theirs = Extents.x * Mathf.Abs(axis.x) + Extents.y * Mathf.Abs(axis.y) + Extents.z * Mathf.Abs(axis.z);
                return Mathf.Abs(Vector3.Dot(Offset, axis)) > Mine + Theirs;
            }

            Vector3[] World = { Vector3.right, Vector3.up, Vector3.forward };
            for (int I = 0; I < 3; I++)
            {
                if (Apart(World[I]) || Apart(Sides[I]))
                {
                    return false;
                }
                for (int J = 0; J < 3; J++)
                {
                    if (Apart(Vector3.Cross(Sides[I], World[J])))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
