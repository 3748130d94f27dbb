using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace TrueFinalAscent
{
    /// <summary>
    /// The flat shore floor's kit: templates read from the map's own props (a mesh, where it sits in its
    /// prop, and its materials) and the small meshes the floor makes itself (starfish, disc, kelp blade and
    /// kelp clumps), built once and shared. Everything made here is plain geometry with fixed numbers, so
    /// every client makes the same meshes.
    /// </summary>
    internal static class FinalAscentFloorKit
    {
        /// <summary>A mesh to copy, where it sits inside its prop, and its materials.</summary>
        internal sealed class Template
        {
            internal Mesh Mesh;
            /// <summary>The mesh's transform relative to its prop's root.</summary>
            internal Matrix4x4 Local = Matrix4x4.identity;
            internal Material[] Looks;

            /// <summary>The mesh's height as placed by <see cref="Local"/> (0 without a mesh).</summary>
            internal float Height
            {
                get
                {
                    if (Mesh == null) return 0f;
                    Bounds b = Mesh.bounds;
                    float low = float.PositiveInfinity, high = float.NegativeInfinity;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 p = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) != 0 ? 1f : -1f, (i & 2) != 0 ? 1f : -1f, (i & 4) != 0 ? 1f : -1f));
                        float y = Local.MultiplyPoint3x4(p).y;
                        low = Mathf.Min(low, y);
                        high = Mathf.Max(high, y);
                    }
                    return high - low;
                }
            }
        }

        /// <summary>The anemone templates found in the loaded scenes by <see cref="Preload"/>.</summary>
        internal static readonly List<Template> Anemones = new List<Template>();

        private static readonly Dictionary<string, Mesh> Made = new Dictionary<string, Mesh>(StringComparer.Ordinal);

        // --- templates from props ------------------------------------------------------------------------------

        /// <summary>
        /// The template of a prop: the mesh of its child named <paramref name="child"/> when given (for
        /// example a shell without its bandage), else its first mesh; null when it has none with materials.
        /// </summary>
        internal static Template TemplateOf(GameObject prop, string child)
        {
            if (prop == null) return null;
            Transform root = prop.transform;
            Transform from = root;
            if (!string.IsNullOrEmpty(child))
            {
                from = Deep(root, child);
                if (from == null) return null;
            }
            MeshFilter filter = from.GetComponent<MeshFilter>() ?? from.GetComponentInChildren<MeshFilter>(true);
            if (filter == null || filter.sharedMesh == null) return null;
            Renderer renderer = filter.GetComponent<Renderer>();
            if (renderer == null || renderer.sharedMaterials == null || renderer.sharedMaterials.Length == 0 || renderer.sharedMaterials[0] == null) return null;
            return new Template
            {
                Mesh = filter.sharedMesh,
                Local = root.worldToLocalMatrix * filter.transform.localToWorldMatrix,
                Looks = renderer.sharedMaterials
            };
        }

        /// <summary>The templates of a list of props (each as <see cref="TemplateOf"/>), the props without one left out.</summary>
        internal static List<Template> TemplatesOf(IEnumerable<GameObject> props, string child)
        {
            var list = new List<Template>();
            if (props == null) return list;
            foreach (GameObject prop in props)
            {
                Template t = TemplateOf(prop, child);
                if (t != null) list.Add(t);
            }
            return list;
        }

        /// <summary>The map's skull under a root (the first mesh whose name holds "Skull"), as a template of its own; null without one.</summary>
        internal static Template SkullOf(Transform root)
        {
            if (root == null) return null;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null || filter.name.IndexOf("Skull", StringComparison.OrdinalIgnoreCase) < 0) continue;
                Renderer renderer = filter.GetComponent<Renderer>();
                if (renderer == null || renderer.sharedMaterials == null || renderer.sharedMaterials.Length == 0) continue;
                return new Template { Mesh = filter.sharedMesh, Local = Matrix4x4.identity, Looks = renderer.sharedMaterials };
            }
            return null;
        }

        /// <summary>
        /// Reads the anemone templates from the loaded scenes (every mesh whose object name holds
        /// "Anemone", one per mesh), once; later calls keep what was read while its meshes live.
        /// </summary>
        internal static void Preload()
        {
            Anemones.RemoveAll(t => t.Mesh == null);
            if (Anemones.Count > 0) return;
            var seen = new HashSet<Mesh>();
            var found = new List<KeyValuePair<string, Template>>();
            for (int s = 0; s < SceneManager.sceneCount; s++)
            {
                Scene scene = SceneManager.GetSceneAt(s);
                if (!scene.isLoaded) continue;
                foreach (GameObject top in scene.GetRootGameObjects())
                {
                    foreach (MeshFilter filter in top.GetComponentsInChildren<MeshFilter>(true))
                    {
                        if (filter.sharedMesh == null || filter.name.IndexOf("Anemone", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        if (!seen.Add(filter.sharedMesh)) continue;
                        Renderer renderer = filter.GetComponent<Renderer>();
                        if (renderer == null || renderer.sharedMaterials == null || renderer.sharedMaterials.Length == 0) continue;
                        found.Add(new KeyValuePair<string, Template>(filter.sharedMesh.name,
                            new Template { Mesh = filter.sharedMesh, Local = Matrix4x4.identity, Looks = renderer.sharedMaterials }));
                    }
                }
            }
            // By mesh name, so every client lists them in the same order.
            found.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            foreach (KeyValuePair<string, Template> pair in found) Anemones.Add(pair.Value);
        }

        private static Transform Deep(Transform root, string name)
        {
            if (root.name == name) return root;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        // --- made meshes ---------------------------------------------------------------------------------------

        /// <summary>A flat five-armed starfish, 1 across from arm tip to arm tip, resting on y 0.</summary>
        internal static Mesh StarMesh()
        {
            return Cached("TFA_Star", () =>
            {
                const int arms = 5;
                const float tip = 0.5f, waist = 0.18f, high = 0.06f;
                var verts = new List<Vector3> { new Vector3(0f, high, 0f) };
                var tris = new List<int>();
                int ring = arms * 2;
                for (int i = 0; i < ring; i++)
                {
                    float a = Mathf.PI * 2f * i / ring;
                    float r = (i & 1) == 0 ? tip : waist;
                    verts.Add(new Vector3(Mathf.Sin(a) * r, (i & 1) == 0 ? 0.01f : high * 0.5f, Mathf.Cos(a) * r));
                }
                for (int i = 0; i < ring; i++)
                {
                    tris.Add(0);
                    tris.Add(1 + i);
                    tris.Add(1 + (i + 1) % ring);
                }
                return Build("TFA_Star", verts, tris);
            });
        }

        /// <summary>A thin disc of radius 0.5 (16 sides), its top at y 0.04 and its rim at y 0.</summary>
        internal static Mesh DiscMesh()
        {
            return Cached("TFA_Disc", () =>
            {
                const int sides = 16;
                var verts = new List<Vector3> { new Vector3(0f, 0.04f, 0f) };
                var tris = new List<int>();
                for (int i = 0; i < sides; i++)
                {
                    float a = Mathf.PI * 2f * i / sides;
                    verts.Add(new Vector3(Mathf.Sin(a) * 0.5f, 0f, Mathf.Cos(a) * 0.5f));
                }
                for (int i = 0; i < sides; i++)
                {
                    tris.Add(0);
                    tris.Add(1 + i);
                    tris.Add(1 + (i + 1) % sides);
                }
                return Build("TFA_Disc", verts, tris);
            });
        }

        /// <summary>One kelp blade: 1 high, 0.12 wide, in eight segments, swaying a little to one side as it rises.</summary>
        internal static Mesh KelpMesh()
        {
            return Cached("TFA_Kelp", () =>
            {
                var verts = new List<Vector3>();
                var tris = new List<int>();
                Blade(verts, tris, Vector3.zero, 0f, 1f, 0.12f, 8, 0.08f);
                return Build("TFA_Kelp", verts, tris);
            });
        }

        /// <summary>
        /// A kelp clump of <see cref="FinalAscentShoreFlat.KelpClumpBlades"/>[variant] blades set round its
        /// foot, each a little taller than the one before; <paramref name="far"/> gives the coarse version
        /// (three segments a blade instead of eight) for drawing from afar.
        /// </summary>
        internal static Mesh KelpClumpMesh(int variant, bool far)
        {
            int[] counts = FinalAscentShoreFlat.KelpClumpBlades;
            int at = Mathf.Clamp(variant, 0, counts.Length - 1);
            string key = "TFA_KelpClump" + at + (far ? "_Far" : "");
            return Cached(key, () =>
            {
                int blades = counts[at];
                var verts = new List<Vector3>();
                var tris = new List<int>();
                for (int b = 0; b < blades; b++)
                {
                    float a = 360f * b / blades + 37f * at;
                    Vector3 foot = Quaternion.Euler(0f, a, 0f) * new Vector3(0f, 0f, 0.08f);
                    float high = 0.8f + 0.4f * b / Mathf.Max(1, blades - 1);
                    Blade(verts, tris, foot, a, high, 0.1f, far ? 3 : 8, 0.1f);
                }
                return Build(key, verts, tris);
            });
        }

        /// <summary>A two-sided ribbon from <paramref name="foot"/>, facing <paramref name="yaw"/>, bending out by <paramref name="sway"/> at its top.</summary>
        private static void Blade(List<Vector3> verts, List<int> tris, Vector3 foot, float yaw, float high, float wide, int segments, float sway)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            int start = verts.Count;
            for (int s = 0; s <= segments; s++)
            {
                float t = s / (float)segments;
                float half = 0.5f * wide * (1f - 0.6f * t);
                Vector3 mid = foot + turn * new Vector3(0f, high * t, sway * t * t);
                verts.Add(mid + turn * new Vector3(-half, 0f, 0f));
                verts.Add(mid + turn * new Vector3(half, 0f, 0f));
            }
            for (int s = 0; s < segments; s++)
            {
                int a = start + 2 * s;
                // Both faces, so the blade shows from either side.
                tris.Add(a); tris.Add(a + 2); tris.Add(a + 1);
                tris.Add(a + 1); tris.Add(a + 2); tris.Add(a + 3);
                tris.Add(a); tris.Add(a + 1); tris.Add(a + 2);
                tris.Add(a + 1); tris.Add(a + 3); tris.Add(a + 2);
            }
        }

        private static Mesh Cached(string key, Func<Mesh> make)
        {
            if (Made.TryGetValue(key, out Mesh mesh) && mesh != null) return mesh;
            mesh = make();
            Made[key] = mesh;
            return mesh;
        }

        private static Mesh Build(string name, List<Vector3> verts, List<int> tris)
        {
            var mesh = new Mesh { name = name };
            var uvs = new List<Vector2>(verts.Count);
            foreach (Vector3 v in verts) uvs.Add(new Vector2(v.x + 0.5f, v.z + v.y + 0.5f));
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
