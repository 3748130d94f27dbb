using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The wall that closes the Nadir walkway's end where no tongue leads down: a rock slab standing
    /// across the tip from below the walk up past it, so nobody walks off the drop. It is added to the
    /// lips as a <see cref="FinalAscentNadirLips.Form.Wall"/>.
    /// </summary>
    internal static class FinalAscentNadirWall
    {
        private const string Name = "FA_NadirWall";

        /// <summary>Half the wall's width across the walkway, its height over the walk and its depth under it.</summary>
        private const float HalfWidth = 6f;
        private const float Over = 2.5f;
        private const float Under = 12f;
        /// <summary>The wall's thickness and how far past the tip it stands.</summary>
        private const float Thick = 1.5f;
        private const float Ahead = 0.5f;
        /// <summary>Columns across the wall and the lean of its faces from the seed.</summary>
        private const int Columns = 12;
        private const float Jag = 0.35f;

        /// <summary>
        /// Builds the closing wall at slot i's walkway tip. A tongue being refused (<paramref name="closing"/>
        /// false, with its <paramref name="note"/>) gets the wall in its place; a closing call after the
        /// tongue was laid (<paramref name="tongue"/> given) or with flush ground (none given) leaves the
        /// way open. Returns the line for the build report.
        /// </summary>
        internal static string Build(int i, ChainInstance next, Transform parent, Vector3 tip, uint seed, string note,
                                     Material ground, Material rock, string look, bool closing, FinalAscentNadirLanding.Landing tongue)
        {
            string slot = (next != null ? next.Kind.ToString() : "?") + " slot " + (i + 1).ToString(CultureInfo.InvariantCulture);
            if (closing)
                return tongue != null ? "the tongue's sides stay open" : "flush ground, no wall";
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var uvs = new List<Vector2>();
            // Front and back faces, each a strip of Columns quads from below the walk up past it.
            for (int face = 0; face < 2; face++)
            {
                float z = Ahead + (face == 0 ? 0f : Thick);
                int start = verts.Count;
                for (int c = 0; c <= Columns; c++)
                {
                    float x = -HalfWidth + 2f * HalfWidth * c / Columns;
                    float jag = Jag * (FinalAscentSummitScree.Roll(seed, face * 64 + c) * 2f - 1f);
                    verts.Add(new Vector3(x, -Under, z + jag));
                    verts.Add(new Vector3(x, Over, z + 0.5f * jag));
                    uvs.Add(new Vector2(x / 4f, -Under / 4f));
                    uvs.Add(new Vector2(x / 4f, Over / 4f));
                }
                for (int c = 0; c < Columns; c++)
                {
                    int a = start + 2 * c;
                    if (face == 0) { tris.Add(a); tris.Add(a + 1); tris.Add(a + 3); tris.Add(a); tris.Add(a + 3); tris.Add(a + 2); }
                    else { tris.Add(a); tris.Add(a + 3); tris.Add(a + 1); tris.Add(a); tris.Add(a + 2); tris.Add(a + 3); }
                }
            }
            // The top joins the two faces' upper rows.
            int back = Columns + 1;
            for (int c = 0; c < Columns; c++)
            {
                int f0 = 2 * c + 1, f1 = 2 * (c + 1) + 1, b0 = 2 * (back + c) + 1, b1 = 2 * (back + c + 1) + 1;
                tris.Add(f0); tris.Add(b0); tris.Add(b1);
                tris.Add(f0); tris.Add(b1); tris.Add(f1);
            }
            var mesh = new Mesh { name = Name };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var made = new GameObject(Name) { layer = FinalAscentGapFill.TerrainLayer };
            made.transform.SetParent(parent, false);
            made.transform.SetPositionAndRotation(tip, Quaternion.identity);
            made.AddComponent<MeshFilter>().sharedMesh = mesh;
            made.AddComponent<MeshRenderer>().sharedMaterial = rock != null ? rock : ground;
            made.AddComponent<MeshCollider>().sharedMesh = mesh;
            var laid = new FinalAscentNadirLips.Laid
            {
                Place = i,
                Next = next,
                Form = FinalAscentNadirLips.Form.Wall,
                Tip = tip,
                Body = made,
                Top = ground,
                Rock = rock,
                Seed = seed,
                LaneHalf = HalfWidth
            };
            laid.Index(verts, tris);
            for (int c = 0; c <= Columns; c++) laid.Brink.Add(tip + verts[2 * c + 1]);
            FinalAscentNadirLips.Bound(laid, verts);
            FinalAscentNadirLips.Add(laid);
            return string.Format(CultureInfo.InvariantCulture, "{0}: wall ({1}), {2} wide, {3} triangles, '{4}' ({5})",
                slot, note ?? "closing", 2f * HalfWidth, tris.Count / 3, made.GetComponent<MeshRenderer>().sharedMaterial != null ? made.GetComponent<MeshRenderer>().sharedMaterial.name : "-", look);
        }
    }
}
