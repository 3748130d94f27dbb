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

        // Draws the coral heads from NextHead on within the budget: a base that carries a piece becomes its foot
        // (FlatCoralBase, which settles it and gives its top), and every piece becomes reef-parented collider geometry
        // (FlatCoralPiece) dropped by its base's planned top less its settled top, a free piece onto the sand
        // (FlatCoralSand); the perching pieces are kept for the starfish. The heads are done when all are drawn.
        private static void FlatCoralHeads(FlatCoralWork work, FinalAscentShoreFlat.Layout plan, Vector3 origin, FlatFloorBuilt floor,
            List<GameObject> rocks, List<GameObject> clusters, ref uint print, float budgetMs)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (work.NextHead < work.Heads.Count && watch.ElapsedMilliseconds < budgetMs)
            {
                int k = work.NextHead++;
                FinalAscentShoreFlat.CoralHead planned = work.Heads[k];
                var head = new FlatHeadBuilt();
                var drops = new float[planned.Bases.Count];
                for (int b = 0; b < planned.Bases.Count; b++)
                {
                    FinalAscentShoreFlat.CoralBase cb = planned.Bases[b];
                    if (b == 0) head.Foot = origin + new Vector3(cb.X, cb.Ground, cb.Z);
                    if (!CoralCarried(planned, b) || rocks.Count + clusters.Count == 0) continue;
                    GameObject foot = FlatCoralBase(cb, origin, floor, rocks, clusters, k, b, out float top);
                    if (foot == null) continue;
                    head.Pieces.Add(foot);
                    work.BaseCount++;
                    drops[b] = origin.y + cb.Ground + cb.Rise - top;
                }
                for (int i = 0; i < planned.Pieces.Count; i++)
                {
                    FinalAscentShoreFlat.CoralPiece piece = planned.Pieces[i];
                    float drop = piece.OnBase >= 0 && piece.OnBase < drops.Length ? drops[piece.OnBase] : piece.Y - FlatCoralSand(plan, piece);
                    GameObject made = FlatCoralPiece(piece, origin, floor, work.Map, work.Physics, drop,
                        "TFA_Coral" + (k + 1).ToString(CultureInfo.InvariantCulture) + "_" + (i + 1).ToString(CultureInfo.InvariantCulture), work.Poses);
                    head.Pieces.Add(made);
                    work.PerKind[Mathf.Clamp((int)piece.Kind, 0, work.PerKind.Length - 1)]++;
                    if (FinalAscentShoreFlat.CoralScenery(piece.Kind)) work.Scenery++; else work.Solid++;
                    if (piece.Perch) head.Perches.Add(made.transform.position);
                    print = Print(print, made.name, made.transform.position - origin);
                }
                floor.Heads.Add(head);
            }
            work.HeadsDone = work.NextHead >= work.Heads.Count;
        }

        // Merges the drawn corals cell by cell (64 m) within the budget: per cell one near and one far mesh of the coral
        // kit's detail and far data, a submesh per skin, under the reef and kept with the floor's corals.
        private static void FlatCoralCells(FlatCoralWork work, Vector3 origin, FlatFloorBuilt floor, float budgetMs)
        {
            if (work.Order == null)
            {
                work.ByCell = new Dictionary<long, List<FlatCoralPose>>();
                work.Order = new List<long>();
                foreach (FlatCoralPose pose in work.Poses)
                {
                    long key = ((long)Mathf.FloorToInt((pose.At.x - origin.x) / 64f) << 32) | (uint)Mathf.FloorToInt((pose.At.z - origin.z) / 64f);
                    if (!work.ByCell.TryGetValue(key, out List<FlatCoralPose> cell)) { work.ByCell[key] = cell = new List<FlatCoralPose>(); work.Order.Add(key); }
                    cell.Add(pose);
                }
            }
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (work.NextCell < work.Order.Count && watch.ElapsedMilliseconds < budgetMs)
            {
                List<FlatCoralPose> cell = work.ByCell[work.Order[work.NextCell++]];
                Vector3 centre = cell[0].At;
                Mesh near = FlatCoralMerge(cell, centre, false, out Material[] used);
                Mesh far = FlatCoralMerge(cell, centre, true, out _);
                if (near == null) continue;
                var go = new GameObject("TFA_CoralCell" + work.NextCell.ToString(CultureInfo.InvariantCulture));
                go.transform.SetParent(floor.Reef, false);
                go.transform.position = centre;
                MeshFilter filter = go.AddComponent<MeshFilter>();
                filter.sharedMesh = near;
                go.AddComponent<MeshRenderer>().sharedMaterials = used;
                floor.Corals.Add(new FlatCoralBuilt { Filter = filter, Near = near, Far = far ?? near });
                work.Skins += used.Length;
                work.Calls++;
                work.Tris += near.triangles.Length / 3;
            }
        }

        // The poses' coral kit data (detail or far) about the centre in one mesh, a submesh per skin (the body skin on
        // the kit's first part, the tips skin on the others); null with nothing to merge.
        private static Mesh FlatCoralMerge(List<FlatCoralPose> poses, Vector3 centre, bool far, out Material[] used)
        {
            var data = new FlatMergeData();
            var skins = new List<Material>();
            var subs = new List<List<int>>();
            foreach (FlatCoralPose pose in poses)
            {
                FinalAscentCoralKit.Baked kit = far ? FinalAscentCoralKit.Lod1Data(pose.Piece.Kind, pose.Piece.Variant) : FinalAscentCoralKit.Lod0Data(pose.Piece.Kind, pose.Piece.Variant);
                if (kit == null) continue;
                int start = data.V.Count;
                for (int k = 0; k < kit.V.Length; k++)
                {
                    data.V.Add(pose.Turn * (kit.V[k] * pose.Piece.Scale) + pose.At - centre);
                    data.N.Add(pose.Turn * kit.N[k]);
                    data.Uv.Add(kit.U[k]);
                }
                for (int part = 0; part < kit.Sub.Length; part++)
                {
                    if (kit.Sub[part] == null) continue;
                    Material skin = part == 0 ? pose.Body : pose.Tips;
                    int at = skins.IndexOf(skin);
                    if (at < 0) { skins.Add(skin); subs.Add(new List<int>()); at = skins.Count - 1; }
                    foreach (int x in kit.Sub[part]) subs[at].Add(start + x);
                }
            }
            used = skins.ToArray();
            if (data.V.Count == 0 || skins.Count == 0) return null;
            var mesh = new Mesh { name = far ? "TFA_CoralFar" : "TFA_CoralNear", indexFormat = data.V.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
            mesh.SetVertices(data.V);
            mesh.SetNormals(data.N);
            mesh.SetUVs(0, data.Uv);
            mesh.subMeshCount = subs.Count;
            for (int i = 0; i < subs.Count; i++) mesh.SetTriangles(subs[i], i);
            mesh.RecalculateBounds();
            FlatBedMeshes.Add(mesh);
            return mesh;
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

        // Keeps the plateau spawners off a castaway bag (it stays where RestSupply put it): each spawner whose area
        // reaches the bag's spot gets a mask around it.
        internal static void FlatBagSpot(PropSpawner bag, float x, float z, Vector3 origin, List<PropSpawner> plateau)
        {
            foreach (PropSpawner spawner in plateau)
                if (spawner != null && spawner != bag && FlatReaches(spawner, origin, x, z, 2.5f)) FlatKeepOff(spawner, origin, x, z, 2.5f);
        }

        // Not recovered from the callers: how the tropic segment is painted (it is left as it is).
        internal static string FlatTropicPaint(Transform segment)
        {
            return "tropic paint kept";
        }

        // The shelters' places: one spot on its island's ground, facing the plan's direction (what stands there is not
        // recovered from the callers).
        internal static string FlatShelters(FinalAscentShoreFlat.Layout plan, Vector3 origin, Transform segment, Transform holder, string variant, ref uint print)
        {
            return FlatSpots(plan, plan.Shelters, "TFA_FlatShelter", origin, holder, ref print) + " shelter spot(s)";
        }

        // The camps' places, as the shelters'.
        internal static string FlatCamps(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 origin, Transform holder, ref uint print)
        {
            return FlatSpots(plan, plan.Camps, "TFA_FlatCamp", origin, holder, ref print) + " camp spot(s)";
        }

        // One spot a landmark: at its ground, turned to its compass direction; returns how many.
        private static int FlatSpots(FinalAscentShoreFlat.Layout plan, List<FinalAscentShoreFlat.Landmark> marks, string name, Vector3 origin,
            Transform holder, ref uint print)
        {
            for (int i = 0; i < marks.Count; i++)
            {
                FinalAscentShoreFlat.Landmark one = marks[i];
                Transform spot = new GameObject(name + (i + 1).ToString(CultureInfo.InvariantCulture)).transform;
                spot.SetParent(holder, false);
                spot.SetPositionAndRotation(origin + new Vector3(one.X, FinalAscentShoreFlat.Height(plan, one.X, one.Z), one.Z),
                    Quaternion.LookRotation(FinalAscentShoreFlat.Compass(one.Dir), Vector3.up));
                print = Print(print, spot.name, spot.position - origin);
            }
            return marks.Count;
        }

        // The cove's capybaras: a copy of the capybara prop of the segment's "Default/Props/Capybaras" on each spot,
        // standing on the ground and facing the plan's direction.
        internal static string FlatCapybaras(FinalAscentShoreFlat.Layout plan, Vector3 origin, Transform holder, ref uint print)
        {
            if (plan.Capybaras.Count == 0) return "no capybaras";
            Transform from = ShoreFind(holder.parent, "Default/Props/Capybaras");
            PropSpawner spawner = from != null ? from.GetComponent<PropSpawner>() : null;
            GameObject capy = spawner != null && spawner.props != null ? Array.Find(spawner.props, p => p != null && p.GetComponentInChildren<MeshFilter>(true) != null) : null;
            if (capy == null) return "no capybara prop under 'Default/Props/Capybaras' - no capybaras";
            int seated = 0;
            for (int i = 0; i < plan.Capybaras.Count; i++)
            {
                FinalAscentShoreFlat.Landmark one = plan.Capybaras[i];
                GameObject made = FinalAscentSummitScree.Copy(capy, holder, "TFA_FlatCapybara" + (i + 1).ToString(CultureInfo.InvariantCulture));
                if (!FlatPlace(made, Quaternion.LookRotation(FinalAscentShoreFlat.Compass(one.Dir), Vector3.up), 1f, origin, one.X, one.Z,
                        origin.y + FinalAscentShoreFlat.Height(plan, one.X, one.Z))) continue;
                seated++;
                print = Print(print, made.name, made.transform.position - origin);
            }
            return string.Format(CultureInfo.InvariantCulture, "{0} capybara(s) '{1}'", seated, capy.name);
        }

        // The tropics islands' jungle: each plant a copy of the map's prop of its kind's name (found on the map's spawners
        // as the bridges are), turned by its yaw and sized between its kind's least and most; a kind without a name or
        // a prop is left out.
        internal static string FlatJungle(FinalAscentShoreFlat.Layout plan, Vector3 origin, Transform segment, Transform holder, ref uint print)
        {
            if (plan.Jungle.Count == 0) return "no jungle";
            var props = new Dictionary<string, GameObject>();
            MapHandler map = Zorro.Core.Singleton<MapHandler>.Instance;
            foreach (PropSpawner spawner in map != null ? map.GetComponentsInChildren<PropSpawner>(true) : segment.GetComponentsInChildren<PropSpawner>(true))
                foreach (GameObject prop in spawner.props ?? new GameObject[0])
                    if (prop != null && !props.ContainsKey(FinalAscentNames.Plain(prop.name))) props[FinalAscentNames.Plain(prop.name)] = prop;
            int grown = 0;
            for (int i = 0; i < plan.Jungle.Count; i++)
            {
                var plant = plan.Jungle[i];
                string name = FinalAscentShoreFlat.JungleNames[plant.Kind];
                if (name == null || !props.TryGetValue(name, out GameObject prop)) continue;
                GameObject made = FinalAscentSummitScree.Copy(prop, holder, "TFA_FlatJungle" + (i + 1).ToString(CultureInfo.InvariantCulture));
                float size = Mathf.Lerp(FinalAscentShoreFlat.JungleSizeMin[plant.Kind], FinalAscentShoreFlat.JungleSizeMax[plant.Kind], plant.Size);
                if (!FlatPlace(made, Quaternion.Euler(0f, plant.Yaw, 0f), size, origin, plant.X, plant.Z,
                        origin.y + FinalAscentShoreFlat.Height(plan, plant.X, plant.Z))) continue;
                grown++;
                print = Print(print, made.name, made.transform.position - origin);
            }
            return string.Format(CultureInfo.InvariantCulture, "{0} of {1} jungle plant(s)", grown, plan.Jungle.Count);
        }

        // The wreck trail: each piece a copy of its part of the parked start-camp wreck (a part that is not a whole half
        // keeps only its own mesh, as the canyon's wreck), turned by its lean over its yaw, sized, and sunk into the
        // ground at its spot.
        internal static string FlatWreck(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 origin, Transform segment, ref uint print)
        {
            Transform wreck = FinalAscentStartCamp.Wreck;
            if (plan.Pieces.Count == 0) return "no wreck pieces planned";
            if (wreck == null) return plan.Pieces.Count.ToString(CultureInfo.InvariantCulture) + " wreck pieces planned, no parked wreck - none laid";
            Transform holder = new GameObject("TFA_ShoreFlatWreck").transform;
            holder.SetParent(segment, false);
            holder.SetAsLastSibling();
            int laid = 0, missing = 0;
            for (int i = 0; i < plan.Pieces.Count; i++)
            {
                FinalAscentShoreFlat.Piece piece = plan.Pieces[i];
                Transform part = wreck.Find(FinalAscentShoreFlat.WreckParts[piece.Part]);
                if (part == null) { missing++; continue; }
                GameObject made = FinalAscentSummitScree.Copy(part.gameObject, holder, "TFA_FlatWreck" + (i + 1).ToString(CultureInfo.InvariantCulture));
                if (!FinalAscentShoreFlat.WreckWhole(piece.Part))
                    for (int k = made.transform.childCount - 1; k >= 0; k--) UnityEngine.Object.DestroyImmediate(made.transform.GetChild(k).gameObject);
                Quaternion turn = Quaternion.AngleAxis(piece.Lean, Quaternion.AngleAxis(piece.LeanAxis, Vector3.up) * Vector3.forward)
                    * Quaternion.AngleAxis(piece.Yaw, Vector3.up) * (Quaternion.Inverse(wreck.rotation) * part.rotation);
                if (!FlatPlace(made, turn, piece.Scale * part.lossyScale.x, origin, piece.X, piece.Z,
                        origin.y + FinalAscentShoreFlat.Height(plan, piece.X, piece.Z) - piece.Sink)) continue;
                laid++;
                print = Print(print, made.name, made.transform.position - origin);
            }
            return string.Format(CultureInfo.InvariantCulture, "{0} of {1} wreck piece(s) laid{2}", laid, plan.Pieces.Count,
                missing > 0 ? ", " + missing.ToString(CultureInfo.InvariantCulture) + " part(s) not in the parked wreck" : "");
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

        // The canyon's hot springs: on each hot-spring slot a mound of the canyon rock with its rim, settled on the canyon
        // floor under it, a floor glow round it and an orange light (off until the water lights it near the camera); the
        // feet and lights are kept for the water's vents. Its other play is not recovered from the callers.
        internal static void FlatCanyonPlay(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 origin, Transform segment, ref uint print)
        {
            var springs = new List<FinalAscentShoreFlat.CanyonSlot>(FinalAscentShoreFlat.CanyonSlotsOf(plan, FinalAscentShoreFlat.CanyonSlotKind.HotSpring));
            FlatCanyonKept.TryGetValue(place.Index, out FlatCaveBuilt walls);
            var floor = new SpringFloor(walls, springs, 6f);
            var feet = new List<Vector3>();
            var lights = new List<Light>();
            CanyonSpringFeet[place.Index] = feet;
            CanyonSpringLights[place.Index] = lights;
            Material skin = FlatCanyonStone(segment, walls);
            for (int i = 0; i < springs.Count; i++)
            {
                Vector3 at = springs[i].At;
                float y = floor.Down(i, at.x, at.z, at.y + 8f, 14f);
                if (!float.IsNaN(y)) at.y = y;
                Transform spring = new GameObject("TFA_CanyonSpring" + (i + 1).ToString(CultureInfo.InvariantCulture)).transform;
                spring.SetParent(segment, false);
                spring.position = origin + at;
                FlatSpringMound(spring, springs[i].Seed, skin);
                FlatSpringFloorGlow(spring, floor, i, at);
                Light glow = new GameObject("TFA_SpringLight").AddComponent<Light>();
                glow.transform.SetParent(spring, false);
                glow.type = LightType.Point;
                glow.color = new Color(1f, 0.5f, 0.16f);
                glow.range = 8f;
                glow.enabled = false;
                lights.Add(glow);
                feet.Add(at);
                print = Print(print, spring.name, at);
            }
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
