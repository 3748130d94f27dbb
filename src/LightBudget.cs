using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;

namespace TrueFinalAscent
{
    // A bake input must be a valid, readable mesh with a positions stream.
    internal static class FinalAscentBakeFilter
    {
        /// <summary>
        /// Keyed by mesh instance ID; cleared only by Reset.
        /// </summary>
        private static readonly Dictionary<int, bool> Verdicts = new Dictionary<int, bool>();

        // Whether a renderer belongs to the occluder set: enabled, on an occluder layer,
        // not tagged DoNotBake, and under a LOD group only the first renderer of LOD1
        // (or of LOD0 when there is only one level).
        internal static bool Renderer(MeshRenderer renderer, LayerMask occluders)
        {
            if (renderer == null || !renderer.enabled)
            {
                return false;
            }

            bool inOccluders = ((1 << renderer.gameObject.layer) & occluders.value) != 0;
            if (!inOccluders)
            {
                return false;
            }

            if (renderer.CompareTag("DoNotBake"))
            {
                return false;
            }

            // Only the direct parent is checked for a LODGroup.
            Transform holder = renderer.transform.parent;
            if (holder == null || !holder.TryGetComponent(out LODGroup lod))
            {
                return true;
            }

            LOD[] levels = lod.GetLODs();
            if (levels == null || levels.Length == 0)
            {
                return true;
            }

            // LOD1 when there are two or more levels, otherwise LOD0. Only the renderer at index 0
            // of that level passes, and other renderers under the group fail.
            Renderer[] finest = levels.Length <= 1 ? levels[0].renderers : levels[1].renderers;
            return finest != null && finest.Length > 0 && finest[0] == renderer;
        }

        internal static bool Mesh(Mesh mesh)
        {
            return mesh != null && mesh.isReadable && mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Position);
        }

        internal static void Reset()
        {
            Verdicts.Clear();
        }

        // Whether the mesh's position stream can be fetched as a vertex buffer. The result
        // is cached per instance ID until Reset, so every caller agrees on the same verdict.
        internal static bool HasVertexBuffer(Mesh mesh)
        {
            if (mesh == null)
            {
                return false;
            }

            int id = mesh.GetInstanceID();
            if (Verdicts.TryGetValue(id, out bool cached))
            {
                return cached;
            }

            bool usable = false;
            try
            {
                if (mesh.vertexCount > 0 && Mesh(mesh))
                {
                    // The Raw target is added before fetching the buffer and is left set on the
                    // mesh afterwards. The probe is disposed at once; only whether a buffer came
                    // back matters.
                    mesh.vertexBufferTarget |= GraphicsBuffer.Target.Raw;
                    int stream = mesh.GetVertexAttributeStream(UnityEngine.Rendering.VertexAttribute.Position);
                    using GraphicsBuffer probe = mesh.GetVertexBuffer(stream);
                    usable = probe != null;
                }
            }
            catch (Exception)
            {
                usable = false;
            }

            Verdicts[id] = usable;
            return usable;
        }

        // Matrix and bounds values that cannot be baked. Returns the reason, or null when
        // the data looks sane.
        internal static string Insane(in UnityEngine.Rendering.UnifiedRayTracing.MeshInstanceDesc desc)
        {
            var mesh = desc.mesh;
            if (mesh == null)
            {
                return "no mesh";
            }

            if (desc.subMeshIndex < 0 || desc.subMeshIndex >= mesh.subMeshCount)
            {
                return $"submesh {desc.subMeshIndex} of {mesh.subMeshCount}";
            }

            if (mesh.GetIndexCount(desc.subMeshIndex) < 3)
            {
                return $"submesh {desc.subMeshIndex} has " + $"{mesh.GetIndexCount(desc.subMeshIndex)} indices";
            }

            var matrix = desc.localToWorldMatrix;
            for (int i = 0; i < 16; i++)
            {
                float value = matrix[i];
                if (float.IsNaN(value) || float.IsInfinity(value))
                {
                    return "matrix contains NaN or infinity";
                }
            }

            var scale = matrix.lossyScale;
            float largest = Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            float smallest = Mathf.Min(Mathf.Abs(scale.x), Mathf.Min(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            // Scale is compared as absolute values, so a negative scale passes while a near-zero
            // one fails.
            if (smallest < 1e-6f)
            {
                return $"scale almost zero ({scale.x:0.###}/{scale.y:0.###}/{scale.z:0.###})";
            }

            if (largest > 10000f)
            {
                return $"scale absurdly large ({largest:0})";
            }

            var box = mesh.bounds;
            var center = matrix.MultiplyPoint3x4(box.center);
            if (float.IsNaN(center.x) || float.IsInfinity(center.x) ||
                float.IsNaN(center.y) || float.IsInfinity(center.y) ||
                float.IsNaN(center.z) || float.IsInfinity(center.z))
            {
                return "center not finite";
            }

            // Half-diagonal of the mesh bounds times the largest scale axis.
            float extent = box.extents.magnitude * largest;
            if (float.IsNaN(extent) || float.IsInfinity(extent) || extent > 100000f)
            {
                return $"extent absurdly large ({extent:0} m)";
            }

            return null;
        }

        // Whether the instance, with the world z reach of its transformed extents, overlaps the
        // z range.
        internal static bool InSpan(in UnityEngine.Rendering.UnifiedRayTracing.MeshInstanceDesc desc, float fromZ, float toZ)
        {
            // Unlike Insane, there is no null check on the mesh here.
            var mesh = desc.mesh;
            var box = mesh.bounds;
            var center = desc.localToWorldMatrix.MultiplyPoint3x4(box.center);
            var extent = box.extents;
            var m = desc.localToWorldMatrix;
            // The world z reach of the transformed extents, so rotated instances are not cut
            // off. Both ends of the span count as overlap.
            float reach = Mathf.Abs(m.m20) * extent.x + Mathf.Abs(m.m21) * extent.y + Mathf.Abs(m.m22) * extent.z;
            return center.z + reach >= fromZ && center.z - reach <= toZ;
        }
    }
}
