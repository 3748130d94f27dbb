// Stand-in machinery of the engine's built-in primitive meshes (never named by src/), which GameObject.CreatePrimitive
// hands its primitive: the unit cube, a sphere of diameter 1, a capsule and a cylinder 2 high and 1 across, the 10 m
// plane facing up and the unit quad facing back (-z), each plain and coarse, the faces turned outward.
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    internal static class Primitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> Made = new Dictionary<PrimitiveType, Mesh>();

        internal static Mesh Of(PrimitiveType type)
        {
            if (Made.TryGetValue(type, out Mesh made))
            {
                return made;
            }
            var v = new List<Vector3>();
            var t = new List<int>();
            Vector3 face = Vector3.zero;
            switch (type)
            {
                case PrimitiveType.Cube:
                    for (int i = 0; i < 8; i++)
                    {
                        v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
                    }
                    // Each face: its four corners share one coordinate.
                    for (int axis = 0; axis < 3; axis++)
                    {
                        for (int side = 0; side < 2; side++)
                        {
                            var c = new List<int>();
                            for (int i = 0; i < 8; i++)
                            {
                                if (((i >> axis) & 1) == side) c.Add(i);
                            }
                            t.AddRange(new[] { c[0], c[1], c[3], c[0], c[3], c[2] });
                        }
                    }
                    break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad:
                    float h = type == PrimitiveType.Plane ? 5f : 0.5f;
                    foreach (var (x, y) in new[] { (-h, -h), (h, -h), (-h, h), (h, h) })
                    {
                        v.Add(type == PrimitiveType.Plane ? new Vector3(x, 0f, y) : new Vector3(x, y, 0f));
                    }
                    t.AddRange(new[] { 0, 1, 3, 0, 3, 2 });
                    face = type == PrimitiveType.Plane ? Vector3.up : Vector3.back;
                    break;
                default:
                    // Turned about y: a profile of (radius, height) points, each a ring of 12.
                    var profile = new List<Vector2>();
                    if (type == PrimitiveType.Cylinder)
                    {
                        profile.AddRange(new[] { new Vector2(0f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, 1f), new Vector2(0f, 1f) });
                    }
                    else
                    {
                        float lift = type == PrimitiveType.Capsule ? 0.5f : 0f;
                        for (int i = 0; i <= 8; i++)
                        {
                            float a = (i / 8f - 0.5f) * Mathf.PI;
                            float y = 0.5f * Mathf.Sin(a);
                            profile.Add(new Vector2(0.5f * Mathf.Cos(a), y + (i < 4 ? -lift : i > 4 ? lift : 0f)));
                            if (i == 4 && lift > 0f)
                            {
                                profile[profile.Count - 1] = new Vector2(0.5f, -lift);
                                profile.Add(new Vector2(0.5f, lift));
                            }
                        }
                    }
                    for (int r = 0; r < profile.Count; r++)
                    {
                        for (int k = 0; k < 12; k++)
                        {
                            float a = k * Mathf.PI / 6f;
                            v.Add(new Vector3(profile[r].x * Mathf.Cos(a), profile[r].y, profile[r].x * Mathf.Sin(a)));
                        }
                    }
                    for (int r = 0; r + 1 < profile.Count; r++)
                    {
                        for (int k = 0; k < 12; k++)
                        {
                            int a = r * 12 + k, b = r * 12 + (k + 1) % 12;
                            t.AddRange(new[] { a, b, b + 12, a, b + 12, a + 12 });
                        }
                    }
                    break;
            }
            // Every face turned outward (the shapes hold the origin) or to the flat ones' side; a face with no area
            // (at a pole) is left out.
            var faces = new List<int>();
            for (int i = 0; i < t.Count; i += 3)
            {
                Vector3 a = v[t[i]], n = Vector3.Cross(v[t[i + 1]] - a, v[t[i + 2]] - a);
                if (n.sqrMagnitude < 1e-12f) continue;
                bool flip = Vector3.Dot(n, face == Vector3.zero ? a + v[t[i + 1]] + v[t[i + 2]] : face) < 0f;
                faces.AddRange(flip ? new[] { t[i], t[i + 2], t[i + 1] } : new[] { t[i], t[i + 1], t[i + 2] });
            }
            var mesh = new Mesh { name = type.ToString(), vertices = v.ToArray(), triangles = faces.ToArray() };
            mesh.RecalculateNormals();
            Made[type] = mesh;
            return mesh;
        }
    }
}
