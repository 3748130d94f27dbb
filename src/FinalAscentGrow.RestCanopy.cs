using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>Seat a capybara on the water surface: its mesh centre is lifted to `surface` and
        /// held within `room` of the pond's middle.</summary>
        private static void RestSeatCapy(Transform capy, Vector3 middle, float surface, float room)
        {
            // the capybara's own mesh: its "Cube" child, else the first mesh it carries
            MeshFilter sit = null;
            foreach (MeshFilter f in capy.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                // The first mesh found is kept unless a "Cube" mesh shows up, and the last "Cube"
                // found wins.
                if (sit == null || f.name == "Cube") sit = f;
            }
            if (sit == null) return;
            Bounds m = RestWorldBounds(sit.transform.localToWorldMatrix, sit.sharedMesh.bounds);
            Vector2 off = new Vector2(m.center.x - middle.x, m.center.z - middle.z);
            // The room shrinks by 0.6 of the larger half-extent so the body stays inside the pond.
            // With room 2 and extents 0.5 it becomes 1.7.
            Vector2 clamped = RestPondClamp(off, room - 0.6f * Mathf.Max(m.extents.x, m.extents.z));
            // Moves the root by the mesh centre's error, so a mesh offset from the capybara's
            // origin still lands on the water.
            capy.position += new Vector3(clamped.x - off.x, surface - m.center.y, clamped.y - off.y);
        }

        /// <summary>Unit vector along local axis a.</summary>
        private static Vector3 RestAxis(int a)
        {
            Vector3 v = Vector3.zero;
            v[a] = 1f;
            return v;
        }

        /// <summary>World-up axis of `t`, with whether its +axis points upward.</summary>
        private static int RestUpAxis(Transform t, out bool upright)
        {
            int axis = 0;
            float best = -1f;
            upright = true;
            for (int a = 0; a < 3; a++)
            {
                float y = t.TransformDirection(RestAxis(a)).y;
                if (Mathf.Abs(y) > best) { best = Mathf.Abs(y); axis = a; upright = y > 0f; }
            }
            return axis;
        }

        /// <summary>The axis of `child`'s OWN frame closest to `parentAxis`.</summary>
        private static int RestOwnAxis(Transform child, int parentAxis)
        {
            Vector3 v = Quaternion.Inverse(child.localRotation) * RestAxis(parentAxis);
            return Mathf.Abs(v.x) >= Mathf.Abs(v.y) && Mathf.Abs(v.x) >= Mathf.Abs(v.z) ? 0
                : Mathf.Abs(v.y) >= Mathf.Abs(v.z) ? 1 : 2;
        }

        /// <summary>How much to squash the basin's UP-axis: `gap` is the basin's crown over the water,
        /// `rimOver` and `waterOver` the heights the rim and the water should keep.  No gap keeps the
        /// basin as it is (1); otherwise their difference over the gap, clamped to 0.1..1.</summary>
        internal static float RestSpringSquash(float gap, float rimOver, float waterOver)
        {
            // Written as !(gap > ...) so a NaN gap also keeps the basin unsquashed.
            if (!(gap > 0.001f))
                return 1f;
            // The wanted rim height over the water is never under 0.05. With gap 2, rim 0.95 and
            // water 0.6 the result is 0.35 / 2 = 0.175.
            return Mathf.Clamp(Mathf.Max(0.05f, rimOver - waterOver) / gap, 0.1f, 1f);
        }

        /// <summary>Shape a capybara spring onto the baked ground: restore its spawned proportions,
        /// squash the basin where its floor is unknown, seat the whole spring on the ground, seat its
        /// capybaras in the water and its berry bushes on the ground.  Returns what was done, or why
        /// the spring stayed where it spawned.</summary>
        private static string RestShapeSpring(RestDecorPlan plan, Transform spring)
        {
            // the basin: a child with a mesh of its own and a "Water" child
            Transform basin = null, rim = null;
            foreach (Transform t in spring)
            {
                Transform w = t.Find(RestOasisWater);
                if (w != null && t.GetComponent<MeshFilter>() != null && t.GetComponent<MeshFilter>().sharedMesh != null)
                { basin = t; rim = w; break; }
            }
            if (basin == null || plan.GroundAt == null)
                return basin == null ? "spring kept as spawned (no basin with '" + RestOasisWater + "' under '" + spring.name + "')"
                                     : "spring kept as spawned (no ground)";

            // the spawned proportions - captured ONCE, so a later pass restores before shaping
            RestSpringPose pose;
            // Keyed by instance id and captured only on the first pass, so every later pass starts
            // from the spawned scales and positions; shaping from the current values instead would
            // compound the squash each time.
            if (!RestSpringPoses.TryGetValue(spring.GetInstanceID(), out pose))
            {
                pose = new RestSpringPose { Basin = basin.localScale };
                foreach (Transform c in basin) { pose.Inside.Add(c.localScale); pose.InsideAt.Add(c.localPosition); }
                foreach (Transform c in spring) pose.Capys.Add(c.localPosition);
                RestSpringPoses[spring.GetInstanceID()] = pose;
            }
            basin.localScale = pose.Basin;
            int i = 0;
            // Restores by child index, so it holds only while the child order is unchanged;
            // children beyond the captured count keep their current values.
            foreach (Transform r in basin) { r.localScale = i < pose.Inside.Count ? pose.Inside[i] : r.localScale;
                                              r.localPosition = i < pose.InsideAt.Count ? pose.InsideAt[i] : r.localPosition; i++; }
            i = 0;
            foreach (Transform c in spring) { c.localPosition = i < pose.Capys.Count ? pose.Capys[i] : c.localPosition; i++; }

            // the basin's crown over the water, in the holder's frame
            Matrix4x4 inH = plan.Holder.worldToLocalMatrix;
            Mesh m0 = basin.GetComponent<MeshFilter>().sharedMesh;
            // The height of the basin mesh's top over the water's origin, both in the holder's
            // frame.
            float rimCrown = RestWorldBounds(inH * basin.localToWorldMatrix, m0.bounds).max.y - inH.MultiplyPoint3x4(rim.position).y;

            var capys = new List<Transform>();
            foreach (Transform c in spring)
                if (c.name.StartsWith("Capybara", StringComparison.Ordinal)) capys.Add(c);

            // the basin's up axis, its mesh's known floor and the world length of one unit along that axis
            int up = RestUpAxis(basin, out bool upright);
            float floor0 = RestPondFloor(m0.name);
            float pitch = basin.TransformVector(RestAxis(up)).magnitude;
            // The natural path needs the +up axis pointing up, a known floor for the mesh and a
            // non-zero unit length; anything else falls back to squashing.
            bool natural = upright && !float.IsNaN(floor0) && pitch > 0.0001f;

            // squash the basin's UP-axis unless its floor is known
            float squash = natural ? 1f : RestSpringSquash(rimCrown, 0.95f, 0.6f);
            Vector3 next = pose.Basin;
            next[up] *= squash;
            basin.localScale = next;
            i = 0;
            foreach (Transform r in basin)                // a rock keeps its SIZE, not its height
            {
                if (i < pose.Inside.Count)
                {
                    Vector3 keep = pose.Inside[i];
                    // Dividing the rock's own axis that lines up with the basin's up axis cancels
                    // the parent's squash. Squash 0.5 doubles that axis, so the rock keeps its
                    // size while its position still follows the squashed basin.
                    keep[RestOwnAxis(r, up)] /= squash;
                    r.localScale = keep;
                }
                i++;
            }
            // a known floor: the water stands 0.8m over it
            if (natural)
            {
                Vector3 at = rim.localPosition;
                // floor0 is in mesh units, so 0.8m is converted by the world length of one unit. A
                // pitch of 2 puts the water 0.4 units over the floor.
                at[up] = floor0 + 0.8f / pitch;
                rim.localPosition = at;
            }

            // seat over the baked ground at the planned spot, or under the water's middle
            MeshFilter rimMesh = rim.GetComponent<MeshFilter>();
            Vector3 rimMid = inH.MultiplyPoint3x4(rim.TransformPoint(rimMesh != null && rimMesh.sharedMesh != null
                ? rimMesh.sharedMesh.bounds.center : Vector3.zero));
            // A natural spring moves to its planned spot; a squashed one only moves up or down
            // under the water's middle.
            Vector3 track = natural ? plan.SpringAt : rimMid;
            float basinG = plan.GroundAt(track.x, track.z);
            if (float.IsNaN(basinG))
                return "spring kept at its height (no ground under the water)";
            // Natural water sits 0.2m below the ground in the dip; flattened water sits 0.6m above
            // it.
            float surface = basinG + (natural ? -0.2f : 0.6f);
            spring.position += plan.Holder.TransformVector(
                new Vector3(track.x - rimMid.x, surface - rimMid.y, track.z - rimMid.z));
            Vector3 surfaceW = plan.Holder.TransformPoint(new Vector3(track.x, surface, track.z));

            foreach (Transform c in capys)
                RestSeatCapy(c, surfaceW, surfaceW.y, natural ? RestSpringPool : 0.5f * rimCrown);

            // each berry bush rests on the baked ground under it, sunk by a fifth of its height
            int bushes = 0;
            foreach (Transform t in spring)
            {
                MeshFilter mf = t.GetComponent<MeshFilter>();
                if (!t.name.StartsWith("berrybush", StringComparison.OrdinalIgnoreCase) || mf == null || mf.sharedMesh == null)
                    continue;
                Bounds b = RestWorldBounds(plan.Holder.worldToLocalMatrix * t.localToWorldMatrix, mf.sharedMesh.bounds);
                float g = plan.GroundAt(b.center.x, b.center.z);
                if (float.IsNaN(g))
                    continue;
                // The bush's bottom goes a fifth of its height below the ground. A 1m bush ends
                // with its bottom 0.2m under the ground.
                t.position += plan.Holder.TransformVector(Vector3.up * (g - 0.2f * b.size.y - b.min.y));
                bushes++;
            }
            string how = natural
                ? string.Format(CultureInfo.InvariantCulture, "natural, water {0:0.00} deep and {1:0.00} under the ground in the tongue's dip, rim up to {2:0.00} over the ground", 0.8f, 0.2f, (m0.bounds.max[up] - floor0) * pitch - 0.8f - 0.2f)
                : string.Format(CultureInfo.InvariantCulture, "flattened to x{0:0.00} (bowl unknown), water {1:0.00} over the ground", squash, 0.6f);
            return string.Format(CultureInfo.InvariantCulture,
                "capybara spring {0}, {1} berry bush(es) on the ground, {2} capybara(s) seated in the water", how, bushes, capys.Count);
        }

        /// <summary>Turn a bag so the face that is up on its prefab points up again, pivoting about its
        /// mesh's centre.  Returns false when it is already level.</summary>
        private static bool RestLayFlat(PropSpawner tile, Transform bag)
        {
            // the PREFAB's up face, not the settled hierarchy's
            GameObject src = RestPrefabOf(tile, bag);
            // Without a prefab, the bag's local +Y is taken as its up face.
            Vector3 face = src != null ? Quaternion.Inverse(src.transform.rotation) * Vector3.up : Vector3.up;
            // Within half a degree counts as level and is left alone.
            if (Vector3.Angle(bag.rotation * face, Vector3.up) < 0.5f)
                return false;
            // pivot about the mesh's centre: the bag's own origin may sit far from it
            Vector3 pivot = bag.position;
            foreach (MeshFilter f in bag.GetComponentsInChildren<MeshFilter>(false))
                if (f.sharedMesh != null) { pivot = f.transform.TransformPoint(f.sharedMesh.bounds.center); break; }
            Quaternion before = bag.rotation;
            bag.rotation = RestUpright(before, face);
            // Turns the offset from the mesh centre by the same change of rotation, so the mesh
            // centre stays where it was.
            bag.position = pivot + bag.rotation * Quaternion.Inverse(before) * (bag.position - pivot);
            return true;
        }

        /// <summary>The source camp: the first "Campfire" prop under the place's own campfire whose
        /// campfire has logs, else the first such prop on the map (looked up once).</summary>
        private static GameObject RestCampSource(ChainInstance place)
        {
            GameObject real = place.Campfire != null ? RestCampIn(place.Campfire.transform) : null;
            if (real != null) return real;
            // The map-wide search runs once; a null result is cached too and is never searched
            // again. A hit under the place's own campfire is not cached.
            if (!_campSought)
            {
                _campSought = true;
                MapHandler maps = Singleton<MapHandler>.Instance;
                _campSource = maps != null ? RestCampIn(maps.transform) : null;
            }
            return _campSource;
        }
        private static GameObject RestCampIn(Transform under)
        {
            foreach (PropSpawner ps in under.GetComponentsInChildren<PropSpawner>(true))
            {
                if (ps == null || ps.props == null || ps.props.Length == 0) continue;
                if (FinalAscentNames.Plain(ps.name) != "Campfire") continue;
                // Only the spawner's first prop is considered.
                GameObject p = ps.props[0];
                Campfire fire = p != null ? p.GetComponentInChildren<Campfire>(true) : null;
                if (fire != null && fire.logRoot != null) return p;
            }
            return null;
        }

        /// <summary>A vanilla campfire's log - its mesh and materials - or nothing.  The materials are
        /// kept VERBATIM.</summary>
        private static bool RestLogLook(ChainInstance place, out Mesh mesh, out Material[] look)
        {
            GameObject host = RestCampSource(place);
            Campfire fire = host != null ? host.GetComponentInChildren<Campfire>(true) : null;
            MeshFilter mf = fire != null && fire.logRoot != null
                ? fire.logRoot.GetComponentInChildren<MeshFilter>(true) : null;
            MeshRenderer mr = mf != null ? mf.GetComponent<MeshRenderer>() : null;
            mesh = mf != null ? mf.sharedMesh : null;
            look = mr != null ? mr.sharedMaterials : null;
            return mesh != null && look != null;
        }

        /// <summary>Up to three vanilla logs as seats around the grill, 1.8m long and 0.45m thick, each
        /// lying across its direction from the fire at the seat ring, where it keeps clear of the
        /// camp's content.</summary>
        private static string RestLayCamp(RestDecorPlan plan)
        {
            if (!RestLogLook(plan.Place, out Mesh logMesh, out Material[] logLook))
                return "NO SEATS (no vanilla log)";
            int seats = 0;
            Vector2 camp = new Vector2(plan.Camp.x, plan.Camp.z);
            List<Vector3> avoid = plan.Avoid;
            // The seeded roll scaled by 8 picks the first start to try, and ties keep the earliest
            // start from there.
            int dir = RestSeatTurn(camp, avoid, (int)(FinalAscentSummitScree.Roll(plan.Seed, 2) * 8f), out int _);
            for (int s = 0; s < 3; s++)
            {
                // The three seats are 8 direction steps apart; RestSeatTurn chooses among the 8
                // starts in between.
                int d0 = dir + 8 * s;
                // A blocked seat is skipped, not moved, so fewer than three seats may be laid.
                if (!RestSeatClear(camp, d0, avoid)) continue;
                Vector3 farSide = RestFlat(RestDir(d0));                 // out from the fire
                Vector3 along = Vector3.Cross(Vector3.up, farSide);      // log axis: along the ring
                Vector3 at = plan.Camp + farSide * RestSeatRing;
                // 0.225 is half the 0.45 thickness, which rests the log on the lowest ground under
                // it; it is then sunk 0.12m.
                at.y = RestSeatGround(plan.GroundAt, at, along, plan.Camp.y) + 0.225f - 0.12f;
                if (RestLog(plan.Holder, "TFA_RestSeat", logMesh, logLook, at, along, 1.8f, 0.45f) != null)
                    seats++;
            }
            return string.Format("{0} seat(s) around the grill", seats);
        }

        /// <summary>The lowest ground across a seat log's footprint: three samples along the log's own
        /// axis, the lowest wins; `fallback` where none reads.</summary>
        internal static float RestSeatGround(Func<float, float, float> ground, Vector3 at, Vector3 axis, float fallback)
        {
            if (ground == null) return fallback;
            float g = float.MaxValue;
            foreach (float along in new[] { -0.5f, 0f, 0.5f })
            {
                // Samples the log's middle and both ends, 0.9m out along its 1.8m length.
                Vector3 p = at + axis * (along * 1.8f);
                float h = ground(p.x, p.z);
                g = float.IsNaN(h) ? g : Mathf.Min(g, h);
            }
            // Samples reading NaN are skipped; when all three are NaN the fallback is used.
            return g < float.MaxValue ? g : fallback;
        }
        /// <summary>The start of the ring's eight positions whose three logs are clear the most often.</summary>
        internal static int RestSeatTurn(Vector2 camp, List<Vector3> avoid, int start, out int clear)
        {
            int best = start; clear = -1;
            for (int k = 0; k < 8; k++)
            {
                int s0 = start + k, n = 0;
                for (int j = 0; j < 3; j++) n += RestSeatClear(camp, s0 + 8 * j, avoid) ? 1 : 0;
                // Strictly greater keeps the earliest of equally clear starts. Clear ends between
                // 0 and 3, because the first start always beats -1.
                if (n > clear) { clear = n; best = s0; }
            }
            return best;
        }

        /// <summary>Whether a seat log in direction `dir` keeps clear of the camp's content: its middle
        /// and both ends are tested against every avoided circle, with the log's half-thickness and a
        /// 0.3m margin.</summary>
        internal static bool RestSeatClear(Vector2 camp, int dir, List<Vector3> avoid)
        {
            Vector2 outward = RestDir(dir), across = new Vector2(-outward.y, outward.x);
            Vector2 middle = camp + outward * RestSeatRing;
            foreach (Vector3 a in avoid)
            {
                // Each avoided entry packs its world x and z into x and y, and its radius into z.
                Vector2 t = new Vector2(a.x, a.y);
                // The entry's radius plus the log's half-thickness plus the margin. A radius of 1
                // needs 1.525m.
                float need = a.z + 0.225f + 0.3f;
                foreach (float along in new[] { -0.5f, 0f, 0.5f })       // ends and middle
                    if ((middle + across * (along * 1.8f) - t).sqrMagnitude < need * need)
                        return false;
            }
            return true;
        }

        /// <summary>Horizontal direction as a vector in world xz.</summary>
        private static Vector3 RestFlat(Vector2 d) { return new Vector3(d.x, 0f, d.y); }

        /// <summary>A BARE log - the vanilla mesh and verbatim materials - with its bounds centre at
        /// `at`, its long axis turned onto `axis`, scaled to `length` along it and `thick` across its
        /// other axes.  No collider, nothing that wakes up.</summary>
        private static GameObject RestLog(Transform holder, string name, Mesh mesh, Material[] look,
            Vector3 at, Vector3 axis, float length, float thick)
        {
            Bounds b = mesh.bounds;
            // The mesh's longest axis; ties prefer x, then y.
            int eax = b.size.x >= b.size.y && b.size.x >= b.size.z ? 0 : (b.size.y >= b.size.z ? 1 : 2);  // the long axis
            // A degenerate mesh makes no log.
            if (b.size[eax] < 0.001f) return null;
            Vector3 scl = new Vector3(thick / Mathf.Max(0.001f, b.size.x),
                                      thick / Mathf.Max(0.001f, b.size.y),
                                      thick / Mathf.Max(0.001f, b.size.z));
            // Every axis is first scaled to the thickness, then the long axis is overwritten. A
            // 0.3x0.3x2 mesh at 0.45 and 1.8 gets (1.5, 1.5, 0.9).
            scl[eax] = length / b.size[eax];
            Vector3 cur = Vector3.zero; cur[eax] = 1f;
            Quaternion rot = Quaternion.FromToRotation(cur, axis.normalized);
            var go = new GameObject(name);
            go.transform.SetParent(holder, false);
            go.transform.localRotation = rot;
            go.transform.localScale = scl;
            // where the mesh's bounds centre lands, then shift so that point becomes `at`
            go.transform.localPosition = at - rot * Vector3.Scale(scl, b.center);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = look;
            return go;
        }

        /// <summary>A roof clump's share of its span, 0 centre to 1 edge - the rectangle's own radius.</summary>
        internal static float RestCanopyShare(RestCanopy c, float x, float z)
        {
            // Elliptical distance: 1 on the rectangle's inscribed ellipse and beyond 1 outside it.
            // Halves are floored at 0.5 so a thin span cannot divide by zero.
            Vector2 p = new Vector2((x - c.Centre.x) / Mathf.Max(0.5f, c.HalfX), (z - c.Centre.z) / Mathf.Max(0.5f, c.HalfZ));
            return p.magnitude;
        }

        /// <summary>The underside at share `f` of the span: 0.6m over the base height at the middle,
        /// falling to 0.9m under it at the edge, along the square of the share.</summary>
        internal static float RestCanopyUnder(RestCanopy c, float f)
        {
            // Capped at 1, so clumps past the edge stay at the edge's drop. At share 0.5, s is
            // 0.25 and the underside is 0.225m over the base.
            float s = Mathf.Min(1f, f * f);
            return c.Centre.y + 7f + c.Lift + 0.6f * (1f - s) - 0.9f * s;
        }

        /// <summary>The canopy's clump spots: a triangular 3m lattice inside an ellipse of
        /// RestClumpInside of the span, each spot jittered a little in place and height, with its own
        /// size and yaw.</summary>
        internal static List<RestClump> RestCanopySpots(RestCanopy c)
        {
            var spots = new List<RestClump>();
            // The row spacing of a 3m triangular lattice, 3 * sqrt(3) / 2.
            float row = 2.598076f;    // rows of a 3m triangular lattice
            int nz = Mathf.CeilToInt(c.HalfZ / row) + 1, nx = Mathf.CeilToInt(c.HalfX / 3f) + 1;
            int n = 0;
            for (int jz = -nz; jz <= nz; jz++)
            for (int jx = -nx; jx <= nx; jx++)
            {
                // Odd rows are shifted half a step. & 1 also marks negative odd rows.
                float ox = jx * 3f + ((jz & 1) != 0 ? 1.5f : 0f), oz = jz * row;
                float ex = ox / (RestClumpInside * Mathf.Max(0.5f, c.HalfX)), ez = oz / (RestClumpInside * Mathf.Max(0.5f, c.HalfZ));
                // The ellipse test uses the lattice spot before jitter.
                if (ex * ex + ez * ez > 1f) continue;
                // offsets of a few decimetres, so the clumps do not stand in a perfect grid
                n++;
                // Jitter of up to 0.25m either way.
                float x0 = 0.25f * (2f * FinalAscentSummitScree.Roll(c.Seed, 40 + 5 * n) - 1f);
                float z0 = 0.25f * (2f * FinalAscentSummitScree.Roll(c.Seed, 41 + 5 * n) - 1f);
                float x = c.Centre.x + ox + x0, z = c.Centre.z + oz + z0;
                // up to 20cm of vertical jitter
                float under = RestCanopyUnder(c, RestCanopyShare(c, x, z)) + 0.2f * (2f * FinalAscentSummitScree.Roll(c.Seed, 42 + 5 * n) - 1f);
                var bottom = new Vector3(x, under, z);
                spots.Add(new RestClump { Bottom = bottom, Size = 6f * (RestClumpInside + 0.22f * FinalAscentSummitScree.Roll(c.Seed, 43 + 5 * n)), Yaw = (int)(FinalAscentSummitScree.Roll(c.Seed, 44 + 5 * n) * 24f) });
            }
            return spots;
        }

        private static GameObject RestLeafSource()
        {
            // Searched once per load of these fields; a null result is cached as well.
            if (_leafSought) return _leafSource;
            _leafSought = true;
            MapHandler maps = Singleton<MapHandler>.Instance;
            if (maps == null) return null;
            GameObject fallback = null;
            foreach (PropSpawner ps in maps.GetComponentsInChildren<PropSpawner>(true))
            {
                Transform members = ps != null ? ps.transform.parent : null;
                Transform holder = members != null ? members.parent : null;
                if (holder == null || members.name != "Props"
                    || !FinalAscentNames.Plain(ps.name).StartsWith("Bushes", StringComparison.Ordinal)
                    || ps.props == null || ps.props.Length == 0 || ps.props[0] == null) continue;
                // Only bushes spawned in a "Props" group under a holder ending "_Campfire"
                // qualify.
                if (!holder.name.EndsWith("_Campfire", StringComparison.Ordinal)) continue;
                // A jungle camp's bush ends the search; otherwise the first qualifying bush is
                // used.
                if (holder.name.StartsWith("Jungle", StringComparison.Ordinal))  // the jungle camp's own leaves win
                { _leafSource = ps.props[0]; break; }
                fallback = fallback ?? ps.props[0];
            }
            _leafSource = _leafSource ?? fallback;
            Plugin.Log.LogInfo(_leafSource != null
                ? "[FinalAscent] Rest: canopy clumps from the vanilla bush '" + _leafSource.name + "'."
                : "[FinalAscent] Rest: no camp bush for the canopy - roofs keep their posts and rafters.");
            return _leafSource;
        }

        /// <summary>Strip a copy of everything that would wake up in the scene: particles, lights and
        /// colliders.</summary>
        private static void RestBare(GameObject copy)
        {
            foreach (ParticleSystem p in copy.GetComponentsInChildren<ParticleSystem>(true))
                if (p != null && p.gameObject != copy) UnityEngine.Object.DestroyImmediate(p.gameObject);
            RestStrip(copy);
            // Lights and colliders lose only the component; their objects stay.
            foreach (Light l in copy.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(l);
            foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
        }

        /// <summary>Lay a bare copy of the bush on the roof at `spot`: scaled to the spot's size across,
        /// at most half as much (and no taller than 2.2m) upward, turned to the spot's yaw, with the
        /// bottom of its bounds resting on the spot.</summary>
        private static bool RestClumpLay(Transform roof, GameObject source, RestClump spot)
        {
            GameObject copy = UnityEngine.Object.Instantiate(source, Cradle(), false);
            copy.name = "TFA_RestLeaves";
            RestBare(copy);
            // The transform is reset so the bounds below are measured in the bush's own unscaled
            // frame.
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;
            Matrix4x4 toDeck = copy.transform.worldToLocalMatrix;  // world points, in the copy's own frame
            Bounds b;
            b = default(Bounds); bool any = false;
            foreach (MeshFilter f in copy.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null || f.GetComponent<MeshRenderer>() == null) continue;
                Bounds w = RestWorldBounds(toDeck * f.transform.localToWorldMatrix, f.sharedMesh.bounds);
                if (!any) { b = w; any = true; } else b.Encapsulate(w);
            }
            float span = Mathf.Max(b.size.x, b.size.z);
            // A bush whose span or height is under HullTeeReach is dropped, and so is one with no
            // rendered mesh.
            if (!any || span < HullTeeReach || b.size.y < HullTeeReach)
            { UnityEngine.Object.DestroyImmediate(copy); return false; }
            float scale = spot.Size / span;
            // Upward scale is at most half the sideways scale and keeps the bush no taller than
            // 2.2m. A bush 2m wide and 1.5m tall at size 6 gets scale 3, and tall is min(1.5,
            // 1.467), which gives 2.2m.
            float tall = Mathf.Min(0.5f * scale, 2.2f / b.size.y);
            Vector3 size = new Vector3(scale, tall, scale);
            Quaternion turn = Quaternion.LookRotation(RestFlat(RestDir(spot.Yaw)));
            copy.transform.SetParent(roof, false);
            copy.transform.localRotation = turn;
            copy.transform.localScale = size;
            // Puts the bottom centre of the measured bounds, after scale and turn, on the spot.
            copy.transform.localPosition = spot.Bottom - turn * Vector3.Scale(size, new Vector3(b.center.x, b.min.y, b.center.z));
            copy.SetActive(true);
            return true;
        }

        /// <summary>The canopy's leaf colour for a chain's biome.</summary>
        internal static Color RestCanopyColor(ChainKind kind)
        {
            switch (kind)
            {
                case ChainKind.Alpine:
                    return new Color(0.16f, 0.38f, 0.42f);
                case ChainKind.Mesa:
                    return new Color(0.34f, 0.2f, 0.08f);
                case ChainKind.Caldera:
                    return new Color(0.11f, 0.1f, 0.1f);
                case ChainKind.Gloom:
                    return new Color(0.22f, 0.09f, 0.36f);
                case ChainKind.Nadir:
                    return new Color(0.86f, 0.88f, 0.9f);
                default:
                    return new Color(0.15f, 0.34f, 0.16f);
            }
        }

        /// <summary>Destroy every tinted leaf material made so far; returns how many.</summary>
        internal static int ForgetRestLooks()
        {
            int gone = 0;
            foreach (Material look in RestCanopyLooks.Values)
            {
                if (look != null)
                {
                    // Destroy is deferred, so the count is of materials marked for removal; the
                    // cache is cleared so the next tint makes new copies.
                    UnityEngine.Object.Destroy(look);
                    gone++;
                }
            }
            RestCanopyLooks.Clear();
            return gone;
        }

        /// <summary>Tint the leaves under a roof to the biome's canopy colour: each leaf material is
        /// copied once per biome and its green colours shifted to the tint.</summary>
        private static string RestTintCanopy(Transform roof, ChainKind kind)
        {
            Color tint = RestCanopyColor(kind);
            int renderers = 0;
            string first = null;
            foreach (MeshRenderer mr in roof.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!RestUnderLeaves(mr.transform, roof)) continue;
                Material[] mats = mr.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material src = mats[i];
                    // Materials made here carry this name prefix, so a second tint pass leaves
                    // them alone instead of copying a copy.
                    if (src == null || src.name.StartsWith("TFA_RestLeaves", StringComparison.Ordinal)) continue;
                    string prop = src.HasProperty("_BaseColor") ? "_BaseColor" : src.HasProperty("_Color") ? "_Color" : null;
                    if (prop == null) continue;
                    // One copy per source material and biome: the instance id sits in the high
                    // bits and the kind in the low byte. This holds only while the kind's value
                    // fits in a byte.
                    long key = (long)src.GetInstanceID() << 8 | (byte)kind;
                    Material look;
                    // A cached copy that was destroyed compares equal to null in Unity and is made
                    // again.
                    if (!RestCanopyLooks.TryGetValue(key, out look) || look == null)
                    {
                        RestLogLeafLook(src);
                        look = new Material(src) { name = "TFA_RestLeaves " + kind };
                        int shifted = RestRecolor(look, src.GetColor(prop), tint);
                        first = first ?? string.Format(CultureInfo.InvariantCulture, "{0} colour(s) shifted from {1} {2}", shifted, prop, RestRgb(src.GetColor(prop)));
                        RestCanopyLooks[key] = look;
                    }
                    mats[i] = look;
                    changed = true;
                }
                if (changed)
                {
                    // The array read from sharedMaterials is changed in place; only assigning it
                    // back updates the renderer.
                    mr.sharedMaterials = mats;
                    renderers++;
                }
            }
            return string.Format(CultureInfo.InvariantCulture, "leaves {0} on {1} renderer(s){2}", RestRgb(tint), renderers, first != null ? " (" + first + ")" : "");
        }

        /// <summary>Shift every greenish leaf colour of `copy` to the tint, keeping its brightness
        /// relative to the old base colour, and hold its hue variation low.</summary>
        private static int RestRecolor(Material copy, Color oldBase, Color tint)
        {
            int shifted = 0;
            foreach (string prop in RestLeafColours)
            {
                if (copy.HasProperty(prop) && RestGreenish(copy.GetColor(prop)))
                {
                    copy.SetColor(prop, RestShade(copy.GetColor(prop), oldBase, tint));
                    shifted++;
                }
            }
            // Caps the hue variation at 0.08 so the tint stays even; lower values are kept.
            if (copy.HasProperty("_HueStr"))
                copy.SetFloat("_HueStr", Mathf.Min(copy.GetFloat("_HueStr"), 0.08f));
            return shifted;
        }

        /// <summary>A coloured (not grey) colour whose green is at least about its strongest channel.</summary>
        internal static bool RestGreenish(Color c)
        {
            float hi = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            float lo = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            // The spread over 0.05 rejects greys. Green may sit up to 0.02 under the stronger of
            // red and blue: (0.2, 0.5, 0.1) passes, (0.5, 0.5, 0.5) does not.
            return hi - lo > 0.05f && c.g >= Mathf.Max(c.r, c.b) - 0.02f;
        }

        /// <summary>The tint scaled by the old colour's luminance relative to the old base's, keeping
        /// the old alpha.</summary>
        internal static Color RestShade(Color old, Color oldBase, Color tint)
        {
            // Luminance weights; the floor keeps a black base from dividing by zero.
            float baseLum = Mathf.Max(0.001f, 0.2126f * oldBase.r + 0.7152f * oldBase.g + 0.0722f * oldBase.b);
            // k is not capped. An old colour with half the base's luminance gives half the tint,
            // and a brighter one can go past the tint.
            float k = (0.2126f * old.r + 0.7152f * old.g + 0.0722f * old.b) / baseLum;
            return new Color(tint.r * k, tint.g * k, tint.b * k, old.a);
        }
    }
}
