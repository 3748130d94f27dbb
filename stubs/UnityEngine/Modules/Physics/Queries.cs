// Stand-in machinery of the physics module's queries (never named by src/): rays, sphere casts, capsule and box
// overlaps tested against the scene's active colliders (box, sphere, capsule, character controller, mesh triangles), as
// plain geometry. Nothing moves or collides here; a query only answers what lies where.
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    internal static class Queries
    {
        // The colliders on active objects of the scenes, as last found, and the count of members they were found at.
        private static List<Collider> standing;
        private static int standingAt;

        /// <summary>The colliders a query may meet: enabled, on an active object of a scene (not a prefab asset).</summary>
        internal static List<Collider> Live()
        {
            if (standingAt != Registry.Members)
            {
                int at = Registry.Members;
                standing = Registry.Find(typeof(Collider), false, false, false).ConvertAll(o => (Collider)o);
                standingAt = at;
            }
            return standing.FindAll(c => !c.destroyed && c.enabled);
        }

        internal static bool Counts(Collider c, int layerMask, QueryTriggerInteraction triggers)
        {
            if ((layerMask & (1 << c.gameObject.layer)) == 0)
            {
                return false;
            }
            if (c.isTrigger)
            {
                return triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && Physics.queriesHitTriggers);
            }
            return true;
        }

        /// <summary>Every collider the ray (radius 0) or the swept sphere meets within maxDistance, nearest first.
        /// A shape that already holds the ray's origin (or overlaps the sphere at its start) is not met.</summary>
        internal static List<RaycastHit> Cast(List<Collider> colliders, Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction triggers, List<Bounds> around = null, List<RaycastHit> into = null)
        {
            List<RaycastHit> hits = into ?? new List<RaycastHit>();
            hits.Clear();
            float length = direction.magnitude;
            if (length < 1e-8f || maxDistance < 0f || float.IsNaN(maxDistance))
            {
                return hits;
            }
            Vector3 dir = direction / length;
            for (int k = 0; k < colliders.Count; k++)
            {
                Collider c = colliders[k];
                if (c == null || !c.enabled || !Counts(c, layerMask, triggers) || around != null && !Crosses(around[k], origin, dir, maxDistance + radius))
                {
                    continue;
                }
                if (Hit(c, origin, dir, radius, maxDistance, out RaycastHit hit))
                {
                    hits.Add(hit);
                }
            }
            // The hits come back sorted nearest first, while Unity leaves the order of RaycastAll
            // and SphereCastAll results undefined. A caller that relies on this order gets it only
            // here.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        /// <summary>Whether any collider comes within radius of the segment from a to b.</summary>
        internal static bool Touches(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (Collider c in Live())
            {
                if (Counts(c, layerMask, triggers) && Near(c, a, b, radius))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Every collider on the mask that comes within radius of the segment from a to b.</summary>
        internal static List<Collider> Overlap(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction triggers) =>
            Live().FindAll(c => Counts(c, layerMask, triggers) && Near(c, a, b, radius));

        /// <summary>Every collider on the mask that overlaps the turned box: the nearest point of the shape and the
        /// nearest point of the box are drawn towards each other in turn until they meet or stop moving.</summary>
        internal static List<Collider> InBox(Vector3 center, Vector3 half, Quaternion turn, int layerMask, QueryTriggerInteraction triggers)
        {
            if (turn.x == 0f && turn.y == 0f && turn.z == 0f && turn.w == 0f)
            {
                turn = Quaternion.identity;
            }
            Quaternion back = Quaternion.Inverse(turn);
            Vector3 h = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z));
            Vector3 ax = turn * new Vector3(h.x, 0f, 0f), ay = turn * new Vector3(0f, h.y, 0f), az = turn * new Vector3(0f, 0f, h.z);
            var around = new Bounds(center, 2f * new Vector3(
                Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z)));
            return Live().FindAll(c =>
            {
                if (!Counts(c, layerMask, triggers) || !c.bounds.Intersects(around))
                {
                    return false;
                }
                Vector3 p = center;
                for (int i = 0; i < 32; i++)
                {
                    Vector3 q = Closest(c, p);
                    Vector3 r = center + turn * Vector3.Max(-h, Vector3.Min(h, back * (q - center)));
                    if ((r - q).sqrMagnitude <= 1e-8f)
                    {
                        return true;
                    }
                    if ((r - p).sqrMagnitude <= 1e-10f)
                    {
                        return false;
                    }
                    p = r;
                }
                return false;
            });
        }

        internal static bool Hit(Collider c, Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            float t;
            Vector3 normal;
            int triangle = -1;
            switch (c)
            {
                case BoxCollider box:
                    if (!BoxCast(box.transform, box.center, box.size, origin, dir, radius, out t, out normal)) return false;
                    break;
                case SphereCollider sphere:
                {
                    Transform tr = sphere.transform;
                    if (!SphereCast(tr.TransformPoint(sphere.center), sphere.radius * MaxAbs(tr.lossyScale) + radius, origin, dir, out t, out normal)) return false;
                    break;
                }
                case CapsuleCollider capsule:
                    Segment(capsule.transform, capsule.center, capsule.radius, capsule.height, capsule.direction, out Vector3 p0, out Vector3 p1, out float r);
                    if (!CapsuleCast(p0, p1, r + radius, origin, dir, out t, out normal)) return false;
                    break;
                case CharacterController controller:
                    Segment(controller.transform, controller.center, controller.radius, controller.height, 1, out Vector3 q0, out Vector3 q1, out float rq);
                    if (!CapsuleCast(q0, q1, rq + radius, origin, dir, out t, out normal)) return false;
                    break;
                case MeshCollider mesh:
                    // A swept sphere meets the triangles along its centre ray, touching them one radius earlier.
                    if (!MeshCast(mesh, origin, dir, out t, out normal, out triangle)) return false;
                    // Unlike Unity's exact sweep, a sphere whose centre ray passes beside the mesh
                    // but whose body would clip an edge is not met here. A face met at a slant is
                    // also reported late: at 60° off the face's normal, the sphere truly touches
                    // radius / cos 60° = 2 × radius before t, but this gives t − radius.
                    t = Math.Max(0f, t - radius);
                    break;
                // Collider types other than these five are never met by a ray or sweep here, and
                // Closest puts them at infinity for overlaps. Unity's queries also meet other
                // colliders, such as terrain.
                default:
                    return false;
            }
            if (t > maxDistance)
            {
                return false;
            }
            hit.m_Collider = c;
            hit.distance = t;
            hit.normal = normal;
            hit.point = origin + dir * t - normal * radius;
            hit.triangleIndex = triangle;
            return true;
        }

        /// <summary>While a batch of rays runs, the world-to-local matrices of the transforms it may meet, worked out
        /// once (nothing moves within a batch); null outside one.</summary>
        internal static Dictionary<Transform, Matrix4x4> Held;

        private static Matrix4x4 ToLocal(Transform tr) =>
            Held != null && Held.TryGetValue(tr, out Matrix4x4 m) ? m : tr.worldToLocalMatrix;

        // Whether the ray from o along the unit direction d meets the box within max (the slab test).
        private static bool Crosses(Bounds box, Vector3 o, Vector3 d, float max)
        {
            Vector3 lo = box.min, hi = box.max;
            float enter = 0f, exit = max;
            return Slab(o.x, d.x, lo.x, hi.x, ref enter, ref exit) && Slab(o.y, d.y, lo.y, hi.y, ref enter, ref exit) && Slab(o.z, d.z, lo.z, hi.z, ref enter, ref exit);
        }

        private static bool Slab(float o, float d, float lo, float hi, ref float enter, ref float exit)
        {
            if (Math.Abs(d) < 1e-12f)
            {
                return o >= lo && o <= hi;
            }
            float t1 = (lo - o) / d, t2 = (hi - o) / d;
            enter = Math.Max(enter, Math.Min(t1, t2));
            exit = Math.Min(exit, Math.Max(t1, t2));
            return enter <= exit;
        }

        private static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));

        private static Vector3 Axis(int direction) => direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;

        /// <summary>A capsule's core segment and radius in world space (the radius follows the widest scale across
        /// the axis, the height the scale along it).</summary>
        private static void Segment(Transform tr, Vector3 center, float radius, float height, int direction, out Vector3 p0, out Vector3 p1, out float r)
        {
            Vector3 s = tr.lossyScale;
            float along = Math.Abs(direction == 0 ? s.x : direction == 2 ? s.z : s.y);
            float across = direction == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z)) : direction == 2 ? Math.Max(Math.Abs(s.x), Math.Abs(s.y)) : Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            r = radius * across;
            float half = Math.Max(height * 0.5f * along - r, 0f);
            Vector3 mid = tr.TransformPoint(center);
            Vector3 axis = tr.rotation * Axis(direction);
            p0 = mid - axis * half;
            p1 = mid + axis * half;
        }

        private static bool SphereCast(Vector3 c, float r, Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Vector3 m = o - c;
            float cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f)
            {
                return false;
            }
            float b = Vector3.Dot(m, d);
            float disc = b * b - cc;
            if (b > 0f || disc < 0f)
            {
                return false;
            }
            t = -b - (float)Math.Sqrt(disc);
            normal = (o + d * t - c).normalized;
            return true;
        }

        private static bool CapsuleCast(Vector3 p0, Vector3 p1, float r, Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            t = float.PositiveInfinity;
            normal = Vector3.zero;
            Vector3 axis = p1 - p0;
            float len = axis.magnitude;
            if ((ClosestOnSegment(p0, p1, o) - o).sqrMagnitude <= r * r)
            {
                return false;
            }
            if (len > 1e-6f)
            {
                Vector3 u = axis / len;
                // The side: the ray against the infinite cylinder, kept where it falls between the ends.
                Vector3 m = o - p0;
                Vector3 dp = d - u * Vector3.Dot(d, u);
                Vector3 mp = m - u * Vector3.Dot(m, u);
                float a = Vector3.Dot(dp, dp);
                float b = Vector3.Dot(mp, dp);
                float c = Vector3.Dot(mp, mp) - r * r;
                float disc = b * b - a * c;
                if (a > 1e-10f && disc >= 0f)
                {
                    float side = (-b - (float)Math.Sqrt(disc)) / a;
                    float at = Vector3.Dot(m + d * side, u);
                    if (side >= 0f && at >= 0f && at <= len)
                    {
                        t = side;
                    }
                }
            }
            foreach (Vector3 end in new[] { p0, p1 })
            {
                if (SphereCast(end, r, o, d, out float te, out _) && te < t)
                {
                    t = te;
                }
            }
            if (float.IsPositiveInfinity(t))
            {
                return false;
            }
            Vector3 at2 = o + d * t;
            normal = (at2 - ClosestOnSegment(p0, p1, at2)).normalized;
            return true;
        }

        private static bool BoxCast(Transform tr, Vector3 center, Vector3 size, Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Matrix4x4 toLocal = ToLocal(tr);
            Vector3 lo = toLocal.MultiplyPoint3x4(o) - center;
            // The local direction is left unnormalised, so the ray's parameter stays in world metres.
            Vector3 ld = toLocal.MultiplyVector(d);
            Vector3 s = tr.lossyScale;
            // Each half-extent grows by the radius, so the swept sphere meets a sharp-cornered box
            // rather than the rounded one Unity sweeps against. Near an edge or corner, a hit is
            // reported here, and earlier, where Unity would report it later or miss it.
            Vector3 half = new Vector3(
                Math.Abs(size.x) * 0.5f + radius / Math.Max(Math.Abs(s.x), 1e-6f),
                Math.Abs(size.y) * 0.5f + radius / Math.Max(Math.Abs(s.y), 1e-6f),
                Math.Abs(size.z) * 0.5f + radius / Math.Max(Math.Abs(s.z), 1e-6f));
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int face = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float p = lo[i], v = ld[i], h = half[i];
                if (Math.Abs(v) < 1e-12f)
                {
                    if (p < -h || p > h)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (-h - p) / v, t2 = (h - p) / v;
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > enter)
                {
                    enter = near;
                    face = i;
                    sign = v > 0f ? -1f : 1f;
                }
                exit = Math.Min(exit, far);
            }
            if (face < 0 || enter > exit || enter < 0f)
            {
                return false;
            }
            t = enter;
            Vector3 n = Vector3.zero;
            n[face] = sign;
            normal = WorldNormal(toLocal, n);
            return true;
        }

        // A normal of local space carried to world space (by the inverse transpose of the local-to-world matrix).
        private static Vector3 WorldNormal(Matrix4x4 toLocal, Vector3 n)
        {
            return new Vector3(
                toLocal.m00 * n.x + toLocal.m10 * n.y + toLocal.m20 * n.z,
                toLocal.m01 * n.x + toLocal.m11 * n.y + toLocal.m21 * n.z,
                toLocal.m02 * n.x + toLocal.m12 * n.y + toLocal.m22 * n.z).normalized;
        }

        private static bool MeshCast(MeshCollider mc, Vector3 o, Vector3 d, out float t, out Vector3 normal, out int triangle)
        {
            t = float.PositiveInfinity;
            normal = Vector3.zero;
            triangle = -1;
            Mesh mesh = mc.sharedMesh;
            if (mesh == null)
            {
                return false;
            }
            Matrix4x4 toLocal = ToLocal(mc.transform);
            Vector3 lo = toLocal.MultiplyPoint3x4(o);
            Vector3 ld = toLocal.MultiplyVector(d);
            Bounds b = mesh.bounds;
            if (!b.Contains(lo) && !b.IntersectRay(new Ray(lo, ld)))
            {
                return false;
            }
            Vector3[] v = mesh.QueryVertices;
            int[] tris = mesh.QueryTriangles;
            bool backfaces = Physics.queriesHitBackfaces;
            Vector3 best = Vector3.zero;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = v[tris[i]], e1 = v[tris[i + 1]] - a, e2 = v[tris[i + 2]] - a;
                Vector3 p = Vector3.Cross(ld, e2);
                float det = Vector3.Dot(e1, p);
                // The face's front is where its winding turns clockwise, as Cross(e1, e2) points: a ray meeting
                // the front has det > 0.
                if (Math.Abs(det) < 1e-12f || (!backfaces && det < 0f))
                {
                    continue;
                }
                float inv = 1f / det;
                Vector3 s = lo - a;
                float bu = Vector3.Dot(s, p) * inv;
                if (bu < 0f || bu > 1f)
                {
                    continue;
                }
                Vector3 q = Vector3.Cross(s, e1);
                float bv = Vector3.Dot(ld, q) * inv;
                if (bv < 0f || bu + bv > 1f)
                {
                    continue;
                }
                float at = Vector3.Dot(e2, q) * inv;
                if (at >= 0f && at < t)
                {
                    t = at;
                    triangle = i / 3;
                    best = Vector3.Cross(e1, e2);
                }
            }
            if (triangle < 0)
            {
                return false;
            }
            normal = WorldNormal(toLocal, best);
            if (Vector3.Dot(normal, d) > 0f)
            {
                normal = -normal;
            }
            return true;
        }

        private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            float k = len2 < 1e-12f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * k;
        }

        // The segment is walked in steps no longer than a tenth of the radius (at most 64), the nearest point of
        // the shape measured from each.
        private static bool Near(Collider c, Vector3 a, Vector3 b, float radius)
        {
            Bounds wide = c.bounds;
            wide.Expand(radius * 2f);
            Bounds seg = new Bounds(a, Vector3.zero);
            seg.Encapsulate(b);
            if (!wide.Intersects(seg))
            {
                return false;
            }
            // Unity's capsule overlap is exact, while this samples at most 65 points. For example,
            // a segment 10 long with radius 0.01 is clamped to 64 steps, so the points lie about
            // 0.156 apart, and a thin shape passing between two of them more than 0.01 from each
            // is not found here.
            int steps = Mathf.Clamp(Mathf.CeilToInt((b - a).magnitude / Math.Max(radius * 0.1f, 1e-3f)), 1, 64);
            for (int i = 0; i <= steps; i++)
            {
                Vector3 p = Vector3.Lerp(a, b, i / (float)steps);
                if ((Closest(c, p) - p).sqrMagnitude <= radius * radius)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The point of the collider's shape (solid) nearest to p.</summary>
        internal static Vector3 Closest(Collider c, Vector3 p)
        {
            switch (c)
            {
                case BoxCollider box:
                {
                    Transform tr = box.transform;
                    Vector3 l = tr.InverseTransformPoint(p) - box.center;
                    Vector3 h = box.size * 0.5f;
                    l = new Vector3(Mathf.Clamp(l.x, -Math.Abs(h.x), Math.Abs(h.x)), Mathf.Clamp(l.y, -Math.Abs(h.y), Math.Abs(h.y)), Mathf.Clamp(l.z, -Math.Abs(h.z), Math.Abs(h.z)));
                    return tr.TransformPoint(l + box.center);
                }
                case SphereCollider sphere:
                {
                    Vector3 centre = sphere.transform.TransformPoint(sphere.center);
                    float r = sphere.radius * MaxAbs(sphere.transform.lossyScale);
                    Vector3 off = p - centre;
                    return off.magnitude <= r ? p : centre + off.normalized * r;
                }
                case CapsuleCollider capsule:
                    Segment(capsule.transform, capsule.center, capsule.radius, capsule.height, capsule.direction, out Vector3 p0, out Vector3 p1, out float rc);
                    return Rounded(p0, p1, rc, p);
                case CharacterController controller:
                    Segment(controller.transform, controller.center, controller.radius, controller.height, 1, out Vector3 q0, out Vector3 q1, out float rq);
                    return Rounded(q0, q1, rq, p);
                case MeshCollider mesh:
                    // This gives the nearest point on the triangles even when the MeshCollider is
                    // convex. A query lying wholly inside a convex mesh, farther than its radius
                    // from every face, therefore meets nothing here, while Unity treats a convex
                    // mesh as solid for overlaps.
                    return MeshClosest(mesh, p);
                default:
                    return new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            }
        }

        private static Vector3 Rounded(Vector3 p0, Vector3 p1, float r, Vector3 p)
        {
            Vector3 core = ClosestOnSegment(p0, p1, p);
            Vector3 off = p - core;
            return off.magnitude <= r ? p : core + off.normalized * r;
        }

        private static Vector3 MeshClosest(MeshCollider mc, Vector3 p)
        {
            Vector3 best = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            Mesh mesh = mc.sharedMesh;
            if (mesh == null)
            {
                return best;
            }
            Matrix4x4 toWorld = mc.transform.localToWorldMatrix;
            Vector3[] v = mesh.QueryVertices;
            int[] tris = mesh.QueryTriangles;
            float bestD = float.PositiveInfinity;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 q = OnTriangle(p, toWorld.MultiplyPoint3x4(v[tris[i]]), toWorld.MultiplyPoint3x4(v[tris[i + 1]]), toWorld.MultiplyPoint3x4(v[tris[i + 2]]));
                float dd = (q - p).sqrMagnitude;
                if (dd < bestD)
                {
                    bestD = dd;
                    best = q;
                }
            }
            return best;
        }

        // The nearest point of triangle abc to p (Ericson, Real-Time Collision Detection, 5.1.5).
        private static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }
}
