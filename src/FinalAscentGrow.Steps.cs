// The build steps of FinalAscentGrow whose bodies were missing, written from their callers. A step the
// callers and its neighbours explain does what its name says and no more; a step nothing explains does
// nothing and says so in one line.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        // ---- Rests: soups, masks, decor plans and their self-test ----

        // The self-test wall (run.wallQuad) with two side walls at x = +9 and x = -9, each facing into the
        // gap: a slot 18 wide whose sides run from y 800 up to top (as Slot in the tongue self-test).
        private static RestSoup TongueSlotSoup(float top, ref TongueRun run)
        {
            return TongueSoup(new[]
            {
                run.wallQuad,
                TongueQuad(new Vector3(9f, 800f, -300f), new Vector3(9f, 800f, 0f), new Vector3(9f, top, 0f), new Vector3(9f, top, -300f), Vector3.left),
                TongueQuad(new Vector3(-9f, 800f, 0f), new Vector3(-9f, 800f, -300f), new Vector3(-9f, top, -300f), new Vector3(-9f, top, 0f), Vector3.right)
            });
        }

        // The solid ground a tongue search sees: every mesh collider under the roots, not under a spawned
        // prop, with its triangles between low and high inside the area (x and z).
        internal static RestSoup RestSoupOf(List<Transform> under, float low, float high, Rect area, HashSet<Transform> spawned)
        {
            RestSoup soup = new RestSoup();
            if (under == null) return soup;
            foreach (Transform root in under)
            {
                if (root == null) continue;
                foreach (MeshCollider one in root.GetComponentsInChildren<MeshCollider>())
                {
                    Mesh mesh = one.sharedMesh;
                    if (!one.enabled || one.isTrigger || mesh == null || !mesh.isReadable) continue;
                    if (spawned != null && RestSpawned(one.transform, root, spawned)) continue;
                    Vector3[] world = mesh.vertices;
                    Matrix4x4 m = one.transform.localToWorldMatrix;
                    for (int i = 0; i < world.Length; i++) world[i] = m.MultiplyPoint3x4(world[i]);
                    soup.Add(world, mesh.triangles, low, high, area);
                }
            }
            return soup;
        }

        // Keeps a spawner off the rest island: nothing it spawns may stand within reach of the island's
        // centre (measured flat, the island laid out from origin).
        internal static void RestMask(PropSpawner spawner, Vector3 origin, RestIsland island, float reach)
        {
            if (spawner == null || island == null) return;
            spawner.constraints ??= new List<PropSpawnerConstraint>();
            spawner.constraints.Add(new RestIslandMask { X = origin.x + island.X, Z = origin.z + island.Z, Reach = reach });
        }

        // The constraint RestMask adds: a spawn position passes when it lies at least Reach from X, Z.
        [Serializable]
        internal sealed class RestIslandMask : PropSpawnerConstraint
        {
            public float X;
            public float Z;
            public float Reach;

            public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
            {
                if (spawnData == null) return true;
                float dx = spawnData.pos.x - X, dz = spawnData.pos.z - Z;
                return dx * dx + dz * dz >= Reach * Reach;
            }
        }

        // The decor plan of a rest: the site's spots turned into points in the holder's frame.
        internal static RestDecorPlan RestPlanDecor(ChainInstance place, Transform holder, RestSite site)
        {
            Func<Vector2, Vector3> at = spot => holder.InverseTransformPoint(site.At(spot));
            RestDecorPlan plan = new RestDecorPlan
            {
                Place = place,
                Holder = holder,
                Label = place != null ? place.Kind + " slot " + (place.Index + 1).ToString(Inv) : "rest",
                Seed = FinalAscentSummitScree.Mix(0x5E57u, place != null ? (uint)place.Index : 0u, place != null ? (uint)place.Percent : 0u),
                Camp = at(site.Camp),
                Statue = at(site.Statue),
                Roof = at(site.Roof),
                RoofRadius = site.RoofRadius,
                RoofOut = site.RoofOut,
                Clear = site.Clear,
                Spring = site.Onsen.HasValue,
                SpringAt = site.Onsen.HasValue ? at(site.Onsen.Value) : Vector3.zero,
                Radius = site.Radius,
                Below = site.Below,
                Above = site.Above,
                Island = site.Island,
            };
            plan.Beam = plan.Camp;
            plan.Bags.Add(at(site.Bag1));
            plan.Bags.Add(at(site.Bag2));
            foreach (Vector2 post in site.Posts()) plan.Posts.Add(at(post));
            if (site.Ground != null)
            {
                // The site's ground is over the world as it stands now; the holder may move with its root later.
                Func<Vector3, float> ground = site.Ground;
                Matrix4x4 toWorld = holder.localToWorldMatrix, toHolder = holder.worldToLocalMatrix;
                plan.GroundAt = (x, z) =>
                {
                    Vector3 world = toWorld.MultiplyPoint3x4(new Vector3(x, 0f, z));
                    return toHolder.MultiplyPoint3x4(new Vector3(world.x, ground(world), world.z)).y;
                };
            }
            return plan;
        }

        // After generation each rest built for the place is finished on what spawned: the view cleared, the
        // statue set, the ground, camp, roof and beam laid, the parts joined to the map's lighting; one line each.
        internal static void RestAfter(ChainInstance place)
        {
            foreach (RestDecorPlan plan in RestBuilt)
            {
                if (!ReferenceEquals(plan.Place, place) || plan.Holder == null) continue;
                Plugin.Log.LogInfo(Tag + " Rest " + plan.Label + ": " + string.Join(", ", RestClear(plan), RestSetStatue(plan), RestGround(plan),
                    RestLayCamp(plan), RestLayRoof(plan), RestLayBeam(plan), RestJoinLight(plan), RestRefusals(place.Index)) + ".");
            }
        }

        // The rest self-tests that nothing else runs: the slab shapes, the rest plans and the roof lines.
        internal static void RestSelfTest(Action<string, bool, string> check)
        {
            RestSelfTestPart("rest shapes", () => RestShapeSelfTest(check), check);
            RestSelfTestPart("rest plans", () => RestPlanSelfTest(check), check);
            RestSelfTestPart("rest roof", () =>
            {
                // Each line reads "ok   " or "FAIL ", then the name and its detail.
                foreach (string line in RestRoofSelfTest())
                    check(line.Length > 5 ? line.Substring(5) : line, line.StartsWith("ok", StringComparison.Ordinal), null);
            }, check);
        }

        // Runs one part of the rest self-test; an exception counts as one failed check.
        private static void RestSelfTestPart(string name, Action part, Action<string, bool, string> check)
        {
            try
            {
                part();
            }
            catch (Exception e)
            {
                check(name + " ran through", false, e.GetType().Name + ": " + e.Message);
            }
        }

        // ---- Nadir: the grow steps, the census and its self-test ----

        // Tiles the Nadir's lines up the grown wall, as the Kiln's: each line rides the route (the growth per metre
        // of height) by the rise of its foot, and copies fill the length it gained.
        private static void NadirTileLines(ChainInstance place, Transform segment, Vector3 grow, NadirReport report)
        {
            Vector3 route = place.Root.transform.TransformVector(grow) / grow.y;
            foreach (PropSpawner_Line line in NadirLines(segment, report))
            {
                float low = NadirFoot(place, line), rise = NadirRaise(low, grow.y) - low;
                float gain = NadirRaise(low + line.height, grow.y) - low - line.height - rise;
                Move(place, line.transform, route * rise);
                foreach (PropSpawner tile in TileStack(place, line, route, line.height, gain, StackExtent.LineHeight))
                {
                    report.Tiles++;
                    report.Print.Add(tile.name);
                }
            }
        }

        // Moves the wreck (the plane) by the growth, as the tops.
        private static void NadirMoveWreck(ChainInstance place, Transform segment, Vector3 grow, NadirReport report)
        {
            Transform wreck = segment.Find("Default/Props/Plane");
            if (wreck == null) return;
            Move(place, wreck, place.Root.transform.TransformVector(grow), true);
            report.Wreck = "wreck '" + wreck.name + "' to " + FinalAscentBuilder.Fmt(wreck.position);
            report.Print.Add(wreck.position);
        }

        // Squashes the Nadir's lines into the shrunk wall: each line rides the route by the drop of its foot and
        // keeps the share of its length and count that is left.
        private static void NadirSquashLines(ChainInstance place, Transform segment, Vector3 grow, NadirReport report)
        {
            Vector3 route = place.Root.transform.TransformVector(grow) / grow.y;
            foreach (PropSpawner_Line line in NadirLines(segment, report))
            {
                float low = NadirFoot(place, line), lower = NadirRaise(low, grow.y);
                float share = (NadirRaise(low + line.height, grow.y) - lower) / line.height;
                Move(place, line.transform, route * (lower - low - line.height * (1f - share) * 0.5f));
                Extend(line, StackExtent.LineHeight, share);
                SetCount(line, Mathf.RoundToInt(line.nrOfSpawns * share));
                report.Print.Add(line.height);
            }
        }

        // The upright lines of the Nadir's line groups (not their copies), counted, those of the content entries too.
        private static List<PropSpawner_Line> NadirLines(Transform segment, NadirReport report)
        {
            List<PropSpawner_Line> lines = new List<PropSpawner_Line>();
            foreach (string path in NadirLineGroups)
            {
                Transform group = segment.Find(path);
                for (int i = 0; group != null && i < group.childCount; i++)
                {
                    PropSpawner_Line line = group.GetChild(i).GetComponent<PropSpawner_Line>();
                    if (line == null || line.name.IndexOf('~') >= 0 || !(line.height > 0f) || Mathf.Abs(line.transform.up.y) < 0.999f) continue;
                    lines.Add(line);
                    report.Lines++;
                    if (Array.IndexOf(NadirContent, path.Substring(path.LastIndexOf('/') + 1) + "/" + line.name) >= 0) report.Content++;
                    report.Print.Add(line.name);
                }
            }
            return lines;
        }

        // A line's foot in the root's height (the line stands centred on its point).
        private static float NadirFoot(ChainInstance place, PropSpawner_Line line) =>
            place.Root.transform.InverseTransformPoint(line.transform.position).y - line.height * 0.5f;

        // A height in the root after the growth: the wall from NadirFloor up NadirWhole stretches by dY, above it rises by dY.
        private static float NadirRaise(float y, float dY) => DomeRaise(new[] { NadirFloor, NadirFloor + NadirWhole }, dY, y);

        // Lifts the Nadir tops by the growth: the first of NadirTops is a name looked for anywhere under the
        // segment, the others are paths from it.
        private static void NadirLiftTops(ChainInstance place, Transform segment, Vector3 grow, NadirReport report)
        {
            if (segment == null || NadirTops == null) return;
            Vector3 shift = place.Root.transform.TransformVector(grow);
            for (int i = 0; i < NadirTops.Length; i++)
            {
                Transform top = i == 0 ? FlatBag(segment, NadirTops[i])?.transform : segment.Find(NadirTops[i]);
                if (top == null) continue;
                Move(place, top, shift, true);
                report.Tops++;
                report.Print.Add(NadirTops[i]);
            }
        }

        // Raises the tops of the Nadir's ghosts (its rising fields) by the growth; their rise keeps its speed.
        private static void NadirGrowGhosts(ChainInstance place, Vector3 grow, NadirReport report)
        {
            float dY = place.Root.transform.TransformVector(grow).y;
            List<string> raised = new List<string>();
            foreach (LavaRising ghost in place.Root.GetComponentsInChildren<LavaRising>(true))
            {
                if (ghost.risingFieldType != LavaRising.RisingFieldType.Field || ghost.topTransform == null) continue;
                if (ghost.lava != null) ghost.travelTime = RiseTravel(ghost.travelTime, ghost.topTransform.position.y - ghost.lava.position.y, dY);
                ghost.topTransform.position += new Vector3(0f, dY, 0f);
                report.Print.Add(ghost.topTransform.position.y);
                raised.Add(ghost.name);
            }
            report.Ghosts = string.Format(Inv, "ghosts {0} raised {1:+0.0;-0.0}", raised.Count > 0 ? string.Join(", ", raised) : "-", dY);
        }

        // Stretches the void's mood ("Void special day") up and back by the growth.
        private static void NadirStretchMood(Transform segment, Vector3 grow, NadirReport report)
        {
            Transform mood = segment.Find("Void special day");
            if (mood == null) return;
            Vector3 world = segment.TransformVector(grow);
            int n = StretchZone(mood, Vector3.up, world.y) + StretchZone(mood, Vector3.forward, world.z);
            report.Zone = "zone '" + mood.name + "' stretched to " + FinalAscentBuilder.Fmt(mood.position) + " (" + n + " bounds)";
            report.Print.Add(mood.position);
        }

        // Moves the Nadir's ambience with the wall at its height.
        private static void NadirMoveAmbience(Transform segment, Vector3 grow, int percent, NadirReport report)
        {
            Transform bed = segment.Find("NadirAmbience");
            if (bed == null) return;
            Transform root = segment.parent.parent;
            float y = root.InverseTransformPoint(bed.position).y;
            bed.position += root.TransformVector(grow) / grow.y * (NadirRaise(y, grow.y) - y);
            report.Ambience++;
            report.Print.Add(bed.position);
        }

        // Logs how many props each Nadir content spawner holds after generation ("Default/" + its entry).
        internal static void NadirCensus(ChainInstance place, Transform segment, int percent)
        {
            if (segment == null || NadirContent == null) return;
            List<string> counts = new List<string>();
            foreach (string content in NadirContent)
            {
                Transform spawner = segment.Find("Default/" + content);
                string name = content.Substring(content.IndexOf('/') + 1);
                counts.Add(name + " " + (spawner != null ? spawner.childCount.ToString(Inv) : "-"));
            }
            Plugin.Log.LogInfo(string.Format(Inv, "{0} Grow Nadir slot {1} p{2:000}: census {3}",
                Tag, place.Index + 1, percent, string.Join(", ", counts)));
        }

        // Every Nadir content entry ("Group/Name") names one of the line groups and is listed once.
        internal static void NadirContentSelfTest(Action<string, bool, string> check)
        {
            List<string> wrong = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            foreach (string content in NadirContent ?? new string[0])
            {
                int cut = content.IndexOf('/');
                string group = cut > 0 ? "Default/" + content.Substring(0, cut) : null;
                if (group == null || Array.IndexOf(NadirLineGroups ?? new string[0], group) < 0 || !seen.Add(content)) wrong.Add(content);
            }
            check("Nadir content: every entry names a line group, none twice", NadirContent != null && NadirContent.Length > 0 && wrong.Count == 0,
                wrong.Count > 0 ? string.Join(", ", wrong) : null);
        }

        // ---- Mesa: the grow steps ----

        // Stretches the Mesa's wall over the growth: each vertex of its meshes above the cut (MesaBandHigh, in the
        // root's frame) moves by the growth, so the faces across the cut stretch; spawned props are left alone.
        internal static string MesaGrowWall(ChainInstance place, Transform root, Vector3 delta, List<object> print)
        {
            Transform wall = root.Find("Desert_Segment/Wall");
            List<string> meshes = new List<string>();
            int raised = 0;
            foreach (MeshFilter filter in wall != null ? wall.GetComponentsInChildren<MeshFilter>(true) : new MeshFilter[0])
            {
                Mesh mesh = filter.sharedMesh;
                if (mesh == null || !mesh.isReadable || filter.GetComponentInParent<PropSpawner>(true) != null) continue;
                Matrix4x4 toRoot = root.worldToLocalMatrix * filter.transform.localToWorldMatrix, back = toRoot.inverse;
                Vector3[] points = mesh.vertices;
                for (int i = 0; i < points.Length; i++)
                {
                    Vector3 p = toRoot.MultiplyPoint3x4(points[i]);
                    if (p.y <= MesaBandHigh) continue;
                    points[i] = back.MultiplyPoint3x4(p + delta);
                    raised++;
                }
                Mesh grown = UnityEngine.Object.Instantiate(mesh);
                grown.vertices = points;
                foreach (MeshCollider collider in filter.GetComponents<MeshCollider>())
                    if (collider.sharedMesh == mesh) collider.sharedMesh = grown;
                filter.sharedMesh = grown;
                meshes.Add(filter.name);
            }
            print.Add(raised);
            return "wall " + (meshes.Count > 0 ? string.Join(", ", meshes) : "-") + " (" + raised + " vertices raised)";
        }

        // The Mesa's table spawners follow the growth: each becomes the pieces of its plan (MesaPlanOf), a piece
        // without a suffix the spawner itself, the others copies of it made before it changes.
        internal static string MesaGrowSpawners(ChainInstance place, Transform root, Vector3 delta, List<object> print)
        {
            List<string> spawners = new List<string>();
            int tiles = 0;
            foreach (string path in MesaTable.Keys)
            {
                PropSpawner spawner = root.Find(path)?.GetComponent<PropSpawner>();
                if (spawner == null) continue;
                Transform t = spawner.transform;
                List<MesaPiece> plan = MesaPlanOf(new MesaSpawner
                {
                    Path = path,
                    Position = root.InverseTransformPoint(t.position),
                    Up = root.InverseTransformDirection(t.up),
                    Forward = root.InverseTransformDirection(t.forward),
                    Area = spawner.area,
                    Count = spawner.nrOfSpawns,
                    Rays = spawner.raycastPosition,
                    Variant = t.GetComponentInParent<BiomeVariant>(true) != null || t.GetComponentInParent<VariantObject>(true) != null
                }, delta);
                List<PropSpawner> made = new List<PropSpawner>();
                foreach (MesaPiece piece in plan)
                    made.Add(piece.Suffix == null ? spawner : MakeTile(place, spawner, piece.Suffix.Length > 0 ? piece.Suffix : null).GetComponent<PropSpawner>());
                for (int i = 0; i < plan.Count; i++)
                {
                    MesaPlace(place, root, made[i], plan[i]);
                    tiles += made[i] != spawner ? 1 : 0;
                    print.Add(made[i].name);
                    print.Add(made[i].transform.position);
                }
                if (plan.Count > 0) spawners.Add(spawner.name);
            }
            return "spawners " + (spawners.Count > 0 ? string.Join(", ", spawners) : "-") + " (" + tiles + " tiles)";
        }

        // Lays one piece of a Mesa spawner's plan on its spawner or copy (heights in the root's frame).
        private static void MesaPlace(ChainInstance place, Transform root, PropSpawner tile, MesaPiece piece)
        {
            Transform t = tile.transform;
            if (piece.Upright)
            {
                t.position = root.TransformPoint(piece.At);
                t.rotation = root.rotation * Quaternion.LookRotation(Vector3.ProjectOnPlane(root.InverseTransformDirection(t.forward), Vector3.up), Vector3.up);
            }
            t.position += root.TransformVector(piece.Recentre);
            if (piece.Min > float.NegativeInfinity || piece.Max < float.PositiveInfinity) Window(tile, piece.Min, piece.Max);
            Move(place, t, root.TransformVector(piece.Lift), true);
            if (piece.AreaY >= 0f) tile.area = new Vector2(tile.area.x, piece.AreaY);
            if (piece.Count >= 0) SetCount(tile, piece.Count);
            if (piece.Noise >= 0) Noise(tile, piece.Noise, piece.Lean, MesaBandHigh);
        }

        // Widens the Mesa's sun boxes (a HotSun's position and scale) over the growth: the far side moves by it.
        internal static string MesaStretchSun(Transform root, Vector3 delta, List<object> print)
        {
            Vector3 world = root.TransformVector(delta);
            List<string> boxes = new List<string>();
            foreach (HotSun sun in root.GetComponentsInChildren<HotSun>(true))
            {
                sun.transform.position += world * 0.5f;
                sun.transform.localScale += new Vector3(Mathf.Abs(world.x), Mathf.Abs(world.y), Mathf.Abs(world.z));
                print.Add(sun.transform.localScale);
                boxes.Add(sun.name + " " + FinalAscentBuilder.Fmt(sun.transform.localScale));
            }
            return "sun " + (boxes.Count > 0 ? string.Join(", ", boxes) : "-");
        }

        // ---- Kiln ----

        // The grown Kiln's surface: the vein strips along the gullies (counted for the report) and the rib
        // rocks stood on the ridges; the axis frame sits at the pivot.
        private static void KilnSurfaceBuild(Transform root, Transform cone, Transform model, Vector3 pivot, KilnFrame frame, KilnHull hull,
            KilnRelief relief, KilnReport report)
        {
            KilnVeinSoup veins = KilnVeins(hull, frame, relief);
            report.Veins = string.Format(Inv, "veins {0} ({1} strip triangles)", veins.Veins, veins.Tris.Count / 3);
            report.Rocks = KilnPlaceRocks(root, cone, pivot, KilnRocks(hull, frame, relief), report);
        }

        // ---- The flats: corals, finds, landmarks, wreck and caves ----

        // Starts the coral work: the plan's coral heads, to be drawn slice by slice.
        private static FlatCoralWork FlatCoralsBegin(FinalAscentShoreFlat.Layout plan, Vector3 origin, FlatFloorBuilt floor, Transform segment,
            List<GameObject> rocks, List<GameObject> clusters, ref uint print)
        {
            // The skins: the shell props' for the polyps, the plateau rocks' for the stone (the polyps' where the
            // rocks have none); the reef beds are laid first.
            floor.Polyp = CoralSource(CoralPolypSource(segment));
            floor.Stone = CoralSource(CoralStoneSource(rocks)) ?? floor.Polyp;
            FlatCoralWork work = new FlatCoralWork { Heads = FinalAscentShoreFlat.CoralHeadsOf(plan) ?? new List<FinalAscentShoreFlat.CoralHead>(), Map = LayerMask.NameToLayer("Map") };
            work.Beds = FlatReefBeds(plan, origin, floor, work.Map, work.Physics, floor.Stone, ref print);
            if (work.Heads.Count == 0) work.Done = "no coral heads";
            print = Print(print, "corals", work.Heads.Count);
            return work;
        }

        // Not recovered from the callers: how a coral head is drawn; the heads count as done, none drawn.
        private static void FlatCoralHeads(FlatCoralWork work, FinalAscentShoreFlat.Layout plan, Vector3 origin, FlatFloorBuilt floor,
            List<GameObject> rocks, List<GameObject> clusters, ref uint print, float budgetMs)
        {
            work.NextHead = work.Heads.Count;
            work.HeadsDone = true;
        }

        // Not recovered from the callers: how the drawn corals are merged per cell; with none drawn there are no cells.
        private static void FlatCoralCells(FlatCoralWork work, Vector3 origin, FlatFloorBuilt floor, float budgetMs)
        {
            work.Order ??= new List<long>();
            work.NextCell = work.Order.Count;
        }

        // What the coral work came to, for the sea floor line.
        private static string FlatCoralSummary(FlatCoralWork work, FinalAscentShoreFlat.Layout plan)
        {
            if (work == null) return "corals -";
            if (work.Done != null) return work.Beds + "; corals: " + work.Done;
            return work.Beds + "; " + string.Format(CultureInfo.InvariantCulture, "corals: {0} heads planned, {1} drawn", work.Heads.Count, work.Poses.Count);
        }

        // The plan's sea finds on the reef by kind (0 anchor, 1 barrels, 2 net, 3 giant clam; the clam banks and
        // bottles are drawn by the decor), the overhangs and the loot spots; the rigs are kept for the decor, and
        // the plateau spawners keep off the finds.
        private static string FlatFinds(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 origin, Transform segment, FlatFloorBuilt floor,
            List<PropSpawner> plateau, List<GameObject> rocks, List<GameObject> flats, ref uint print)
        {
            FlatFindsBuilt built = new FlatFindsBuilt { Shell = floor.Polyp };
            FlatFindsKept[place.Index] = built;
            if (floor.Stone == null || floor.Polyp == null) return "finds: no sea floor look - none laid";
            int map = LayerMask.NameToLayer("Map");
            HashSet<int> snappers = FinalAscentShoreFlat.SnapperClams(plan);
            for (int i = 0; i < plan.Finds.Count; i++)
            {
                FinalAscentShoreFlat.SeaFind one = plan.Finds[i];
                string id = (i + 1).ToString(CultureInfo.InvariantCulture);
                GameObject made = null;
                switch (one.Kind)
                {
                    case 0: made = FlatAnchor(plan, one, origin, floor.Reef, floor.Stone, map, id, out _); break;
                    case 1: made = FlatBarrels(plan, one, origin, floor.Reef, floor.Stone, floor.Stone, map, id, built); break;
                    case 2: made = FlatNet(plan, one, origin, floor, rocks, id, built); break;
                    case 3: made = FlatGiantClam(plan, one, origin, floor.Reef, floor.Polyp, built, map, id, snappers.Contains(i) ? place.Index : -1, i); break;
                }
                if (made != null) print = Print(print, made.name, made.transform.position - origin);
            }
            for (int i = 0; i < plan.Overhangs.Count; i++)
                FlatOverhang(plan, plan.Overhangs[i], origin, floor, rocks, flats, (i + 1).ToString(CultureInfo.InvariantCulture));
            float[] discs = FlatFindDiscs(plan);
            foreach (PropSpawner spawner in plateau)
            {
                if (spawner == null) continue;
                spawner.constraints ??= new List<PropSpawnerConstraint>();
                spawner.constraints.RemoveAll(c => c is FinalAscentFlatFindKeep);
                spawner.constraints.Add(new FinalAscentFlatFindKeep { Origin = origin, Discs = discs });
            }
            return FinalAscentShoreFlat.FindsSummary(plan) + "; " + FlatFindLoot(place, plan, origin, segment, built);
        }

        // Not recovered from the callers: where a castaway bag is moved to (it stays where RestSupply put it).
        internal static void FlatBagSpot(PropSpawner bag, float x, float z, Vector3 origin, List<PropSpawner> plateau)
        {
        }

        // Not recovered from the callers: how the tropic segment is painted (it is left as it is).
        internal static string FlatTropicPaint(Transform segment)
        {
            return "tropic paint kept";
        }

        // Not recovered from the callers: how a shelter is built; the line tells what was planned.
        internal static string FlatShelters(FinalAscentShoreFlat.Layout plan, Vector3 origin, Transform segment, Transform holder, string variant, ref uint print)
        {
            return plan.Shelters.Count.ToString(CultureInfo.InvariantCulture) + " shelters planned, none built";
        }

        // Not recovered from the callers: how a camp is built; the line tells what was planned.
        internal static string FlatCamps(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 origin, Transform holder, ref uint print)
        {
            return plan.Camps.Count.ToString(CultureInfo.InvariantCulture) + " camps planned, none built";
        }

        // Not recovered from the callers: how the capybaras are placed; the line tells what was planned.
        internal static string FlatCapybaras(FinalAscentShoreFlat.Layout plan, Vector3 origin, Transform holder, ref uint print)
        {
            return plan.Capybaras.Count.ToString(CultureInfo.InvariantCulture) + " capybara spots planned, none filled";
        }

        // Not recovered from the callers: how the jungle is grown; the line tells what was planned.
        internal static string FlatJungle(FinalAscentShoreFlat.Layout plan, Vector3 origin, Transform segment, Transform holder, ref uint print)
        {
            return plan.Jungle.Count.ToString(CultureInfo.InvariantCulture) + " jungle patches planned, none grown";
        }

        // Not recovered from the callers: how the wreck is laid; the line tells what was planned.
        internal static string FlatWreck(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 origin, Transform segment, ref uint print)
        {
            return plan.Pieces.Count.ToString(CultureInfo.InvariantCulture) + " wreck pieces planned, none laid";
        }

        // The fruit spawners under the flat islands' holder; the gating itself is not recovered (none is gated).
        internal static string FlatSupplyGates(Transform holder, bool gate)
        {
            int spawners = holder != null ? holder.GetComponentsInChildren<PropSpawner>(true).Length : 0;
            return spawners.ToString(CultureInfo.InvariantCulture) + " spawners, none gated";
        }

        // Not recovered from the callers: how a cave is dressed (it is left bare).
        private static string FlatCaveDecor(ChainInstance place, FlatBuilt built, FlatCaveBuilt cave, Material palette)
        {
            return "cave decor: none";
        }

        // Not recovered from the callers: the canyon's play step (it does nothing).
        internal static void FlatCanyonPlay(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 origin, Transform segment, ref uint print)
        {
        }

        // The canyon's air: the bladder kelp and the wreck with its oxygen tank, kept for the canyon decor (its bells
        // add their pockets) and the water.
        internal static void FlatCanyonOxy(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 origin, Transform segment, ref uint print)
        {
            CanyonOxyBuilt built = new CanyonOxyBuilt { Origin = origin };
            FlatCanyonOxyKept[place.Index] = built;
            string kelp = FlatCanyonBladders(plan, origin, segment, built);
            string wreck = FlatCanyonWreck(place, plan, origin, segment, segment, built, ref print);
            Plugin.Log.LogInfo(Tag + " Grow Shore slot " + (place.Index + 1) + ": flat canyon air: " + kelp + "; " + wreck + ".");
        }

        // Not recovered from the callers: the canyon's play step after generation (it does nothing).
        internal static void FlatCanyonPlayAfter(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 origin, Transform segment)
        {
        }

        // Not recovered from the callers: the canyon's oxygen step after generation (it does nothing).
        internal static void FlatCanyonOxyAfter(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 origin, Transform segment)
        {
        }

        // Not recovered from the callers: what the flat field self-test checks (it checks nothing).
        internal static void FlatFieldSelfTest(Action<string, bool, string> check)
        {
        }
    }
}
