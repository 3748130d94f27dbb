/*
 * Builds the reef parts of a flat shore floor from a planned layout. These parts are chunked reef
 * bed meshes with colliders and near and far look meshes, rock or cluster bases, collider pieces
 * with their skins, and swaying soft coral visuals. Coral skins are tinted material copies cached
 * in CoralSkins, and the reef bed meshes are tracked in FlatBedMeshes. Each builder step runs
 * through FlatStep, which times it into FlatTimes and ticks the keep-alive, or through
 * FlatNextPart for stepped builders. Spawners get coral-keep and own-ground constraints, and
 * source tile children stay parked in the cradle until FlatBuildEnd gives them back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Splits each reef's bed grid into 64-cell chunks and builds one object per non-empty
        /// chunk, with a collider mesh, a near look mesh and a far look mesh. It returns a summary
        /// string for the log, and `print` is threaded through Print once per chunk.
        /// </summary>
        private static string FlatReefBeds(FinalAscentShoreFlat.Layout plan, Vector3 o, FlatFloorBuilt fb, int map, PhysicsMaterial physics, Material stone, ref uint print)
        {
            // Drops entries whose meshes have been destroyed before new ones are added.
            FlatBedMeshes.RemoveWhere(m => m == null);
            if (plan.Reefs.Count == 0 || stone == null)
            {
                // Both early exits return a reason for the summary and build nothing.
                return plan.Reefs.Count == 0 ? "no reef beds" : "no bed skin - no reef beds";
            }
            // Stone gain applies only when a separate stone material exists; if Stone is the same
            // as Polyp, no gain is used.
            bool stoneGain = fb.Stone != null && fb.Stone != fb.Polyp;

            // There is one neutral-shade skin per coral colour, plus a last slot holding the bone
            // tint. Negative look indices are mapped to that last slot.
            var looks = new Material[FlatCoralColours.Length + 1];
            for (int i = 0; i < looks.Length; i++)
            {
                looks[i] = i < FlatCoralColours.Length
                    ? CoralSkin(stone, stoneGain, i, 1)
                    : FlatTinted(stone, CoralBone, 739);
                // Full vertex colour is forced where the shader has the property, so the
                // per-vertex colours that FlatBedMesh sets are shown.
                if (looks[i].HasProperty("_VertexColorAmount"))
                {
                    looks[i].SetFloat("_VertexColorAmount", 1f);
                }
            }
            // `chunk` counts across all reefs, so the second number in an object's name runs on
            // from reef to reef.
            int chunk = 0;
            long nearTris = 0, farTris = 0;
            for (int ri = 0; ri < plan.Reefs.Count; ri++)
            {
                FinalAscentShoreFlat.CoralReef reef = plan.Reefs[ri];
                FinalAscentShoreFlat.BedGrid g = FinalAscentShoreFlat.ReefBedGrid(plan, ri);
                // i1 and j1 are the last cell indices, inclusive.
                int i1 = g.I0 + g.W - 1, j1 = g.J0 + g.D - 1;
                const float chunkCells = 64f;
                // These are the chunk columns and rows that the grid touches. For example, I0 = 60
                // and W = 10 give i1 = 69, ciLo = 0 and ciHi = 1, so two chunk columns.
                int ciLo = Mathf.FloorToInt(g.I0 / chunkCells), ciHi = Mathf.FloorToInt(i1 / chunkCells);
                int cjLo = Mathf.FloorToInt(g.J0 / chunkCells), cjHi = Mathf.FloorToInt(j1 / chunkCells);
                for (int ci = ciLo; ci <= ciHi; ci++)
                {
                    for (int cj = cjLo; cj <= cjHi; cj++)
                    {
                        // The chunk's cell range is clipped to the grid and made relative to it.
                        // With I0 = 60 and W = 10, ci = 0 gives 0..4 and ci = 1 gives max(0, 64 −
                        // 60) = 4 to min(9, 128 − 60) = 9.
                        List<Vector2Int> quads = FinalAscentShoreFlat.ReefBedQuads(plan, ri, g,
                            Mathf.Max(0, Mathf.RoundToInt((ci * chunkCells) / 1f) - g.I0),
                            Mathf.Min(g.W - 1, Mathf.RoundToInt(((ci + 1) * chunkCells) / 1f) - g.I0),
                            Mathf.Max(0, Mathf.RoundToInt((cj * chunkCells) / 1f) - g.J0),
                            Mathf.Min(g.D - 1, Mathf.RoundToInt(((cj + 1) * chunkCells) / 1f) - g.J0));
                        // A chunk that the reef's quads do not cover gets no object.
                        if (quads.Count == 0)
                        {
                            continue;
                        }
                        // The chunk centre, in local x and z. All three meshes are built relative
                        // to it and the object is placed at o + shift, so vertex coordinates stay
                        // near zero.
                        Vector3 shift = new Vector3((ci + 0.5f) * chunkCells, 0f, (cj + 0.5f) * chunkCells);
                        Mesh mesh = FlatBedSolid(g, quads, shift);
                        Mesh look = FlatBedLook(plan, reef, g, quads, looks, shift,
                            out Material[] used, out Mesh far);
                        // A direct child of the Reef group at the chunk's offset,
                        // with the group's lossy scale divided out.
                        GameObject go = new GameObject("TFA_ReefBed" + (ri + 1).ToString(CultureInfo.InvariantCulture)
                            + "_" + chunk.ToString(CultureInfo.InvariantCulture));
                        go.transform.SetParent(fb.Reef, false);
                        go.transform.SetPositionAndRotation(o + shift, Quaternion.identity);
                        Vector3 gs = fb.Reef.lossyScale;
                        go.transform.localScale = new Vector3(1f / gs.x, 1f / gs.y, 1f / gs.z);
                        // A negative map keeps the object on its default layer.
                        if (map >= 0)
                        {
                            go.layer = map;
                        }
                        MeshFilter near = go.AddComponent<MeshFilter>();
                        near.sharedMesh = look;
                        MeshRenderer mr = go.AddComponent<MeshRenderer>();
                        mr.sharedMaterials = used;
                        // Records the filter with both its near and far meshes in fb.Corals.
                        fb.Corals.Add(new FlatCoralBuilt { Filter = near, Near = look, Far = far });
                        mr.shadowCastingMode = ShadowCastingMode.Off;
                        // The collider takes the plain solid mesh, not the coloured look mesh.
                        MeshCollider collider = go.AddComponent<MeshCollider>();
                        collider.sharedMaterial = physics;
                        collider.sharedMesh = mesh;
                        // All three meshes are registered in FlatBedMeshes.
                        FlatBedMeshes.Add(mesh);
                        FlatBedMeshes.Add(look);
                        FlatBedMeshes.Add(far);
                        chunk++;
                        // Triangle counts are the index count divided by 3, summed over every
                        // submesh.
                        nearTris += look.triangles.Length / 3;
                        farTris += far.triangles.Length / 3;
                        print = Print(print, go.name, mesh.vertexCount, mesh.bounds.center);
                    }
                }
            }
            return string.Format(CultureInfo.InvariantCulture,
                "{0} reef bed chunk(s), {1} bed look tris near, {2} far", chunk, nearTris, farTris);
        }

        // The owned collider mesh: the chunk's quads of the bed grid, vertices
        // shifted by the chunk centre.
        private static Mesh FlatBedSolid(FinalAscentShoreFlat.BedGrid g, List<Vector2Int> quads, Vector3 shift)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // Removes duplicate grid corners, using key k·D + l, so neighbouring quads share
            // vertices. For example, with D = 10 the corner (2, 3) has key 23.
            var index = new Dictionary<int, int>();
            int Vertex(int k, int l)
            {
                int key = k * g.D + l;
                if (index.TryGetValue(key, out int i))
                {
                    return i;
                }
                // One unit per cell in x and z, height from g.Y, and moved into the chunk's frame
                // by subtracting shift.
                vertices.Add(new Vector3((g.I0 + k) * 1f, g.Y[k, l], (g.J0 + l) * 1f) - shift);
                index[key] = vertices.Count - 1;
                return vertices.Count - 1;
            }
            foreach (Vector2Int q in quads)
            {
                int i00 = Vertex(q.x, q.y), i10 = Vertex(q.x + 1, q.y);
                int i01 = Vertex(q.x, q.y + 1), i11 = Vertex(q.x + 1, q.y + 1);
                // Two triangles per quad, wound clockwise as seen from above so that the faces
                // point up.
                triangles.Add(i00); triangles.Add(i01); triangles.Add(i11);
                triangles.Add(i00); triangles.Add(i11); triangles.Add(i10);
            }
            Mesh m = FlatCoralOwned("TFA_ReefBedSolid");
            m.SetVertices(vertices);
            m.SetTriangles(triangles, 0);
            // Only bounds are computed, since the mesh serves as a collider.
            m.RecalculateBounds();
            return m;
        }

        // The visible bed as owned meshes, a near one and a far one, each with
        // one submesh per look that either of them uses (submesh k draws the
        // look whose slot is k + 1).
        private static Mesh FlatBedLook(FinalAscentShoreFlat.Layout plan, FinalAscentShoreFlat.CoralReef reef,
            FinalAscentShoreFlat.BedGrid g, List<Vector2Int> quads, Material[] looks, Vector3 shift, out Material[] used, out Mesh far)
        {
            // The last argument of ReefBedSurface is 3 for the near set and 1 for the far set.
            var near = new FinalAscentShoreFlat.BedLookSet();
            var fr = new FinalAscentShoreFlat.BedLookSet();
            FinalAscentShoreFlat.ReefBedSurface(plan, reef, g, quads, near, 3);
            FinalAscentShoreFlat.ReefBedSurface(plan, reef, g, quads, fr, 1);
            // slot[j] holds the 1-based submesh index of look j, with 0 meaning unused. Both sets
            // share one numbering, so the near and far meshes take the same material array.
            var slot = new int[looks.Length];
            var subs = new List<Material>();
            // Example with 7 looks: near faces with looks 2, 2 and −1, then a far face with look
            // 5, give slot[2] = 1, slot[6] = 2 and slot[5] = 3. `used` is then {looks[2],
            // looks[6], looks[5]}.
            foreach (FinalAscentShoreFlat.BedLookSet set in new[] { near, fr })
            {
                foreach (int f in set.Looks)
                {
                    // Negative looks go to the last (bone) slot. Others are clamped into the
                    // colour range, so an out-of-range colour reuses the end colour.
                    int j = f < 0 ? looks.Length - 1 : Mathf.Clamp(f, 0, looks.Length - 2);
                    if (slot[j] == 0)
                    {
                        subs.Add(looks[j]);
                        slot[j] = subs.Count;
                    }
                }
            }
            // Both meshes get used.Length submeshes, so a look that only the other set uses leaves
            // an empty submesh.
            used = subs.ToArray();
            far = FlatBedMesh(fr, looks.Length, slot, used.Length, shift, "TFA_ReefBed_L1");
            return FlatBedMesh(near, looks.Length, slot, used.Length, shift, "TFA_ReefBed");
        }

        // One owned mesh from one surface set: each face's shared verts, normals and colours,
        // uv0 from the unshifted x,z, submesh per
        // material slot (triangles grouped by look in face order).
        private static Mesh FlatBedMesh(FinalAscentShoreFlat.BedLookSet set, int lookCount, int[] slot, int subCount, Vector3 shift, string name)
        {
            // One triangle list per submesh of the shared material array.
            var groups = new List<int>[subCount];
            for (int g = 0; g < groups.Length; g++)
            {
                groups[g] = new List<int>();
            }
            for (int f = 0; f < set.Looks.Count; f++)
            {
                // Uses the same look mapping as FlatBedLook. slot[j] is nonzero here because
                // FlatBedLook filled it from this same set.
                int j = set.Looks[f] < 0 ? lookCount - 1 : Mathf.Clamp(set.Looks[f], 0, lookCount - 2);
                List<int> g = groups[slot[j] - 1];
                // set.Tris holds three indices per face, with face f starting at 3f.
                g.Add(set.Tris[3 * f]);
                g.Add(set.Tris[3 * f + 1]);
                g.Add(set.Tris[3 * f + 2]);
            }
            var vertices = new List<Vector3>(set.V.Count);
            var uv = new List<Vector2>(set.V.Count);
            foreach (Vector3 v in set.V)
            {
                vertices.Add(v - shift);
                // UVs come from the unshifted x and z, at 0.3 per unit, so the texture runs on
                // across chunk borders.
                uv.Add(new Vector2(v.x * 0.3f, v.z * 0.3f));
            }
            Mesh m = FlatCoralOwned(name);
            // A 16-bit index buffer stops at 65535 vertices, so larger meshes switch to 32-bit
            // indices.
            if (vertices.Count > 65000)
            {
                m.indexFormat = IndexFormat.UInt32;
            }
            m.SetVertices(vertices);
            m.SetNormals(set.N);
            m.SetColors(set.C);
            m.SetUVs(0, uv);
            m.subMeshCount = groups.Length;
            for (int j = 0; j < groups.Length; j++)
            {
                m.SetTriangles(groups[j], j);
            }
            // Tangents are computed after the normals and UVs they depend on have been set.
            m.RecalculateTangents();
            m.RecalculateBounds();
            return m;
        }

        // Whether any piece of the head that is not scenery stands on base `b`.
        private static bool CoralCarried(FinalAscentShoreFlat.CoralHead planned, int b)
        {
            // Returns false for a head with no pieces, or when every piece on `b` is scenery.
            return planned.Pieces.Any(p => p.OnBase == b && !FinalAscentShoreFlat.CoralScenery(p.Kind));
        }

        // A usable coral skin source: an opaque material, else null.
        private static Material CoralSource(Material source)
        {
            // Accepts only render queues below GeometryLast, so alpha-tested-after-geometry and
            // transparent materials are rejected.
            return source != null && source.renderQueue < (int)RenderQueue.GeometryLast ? source : null;
        }

        // A grown coral polyp surface source: the first shell prop's material,
        // with a "Big" prop's only as a fallback.
        private static Material CoralPolypSource(Transform segment)
        {
            Material bulb = null;
            foreach (var p in FlatShellProps(segment))
            {
                // The "Big" match ignores case. Big props are looked up with a named template, and
                // the others with null.
                bool tall = p.name.IndexOf("Big", StringComparison.OrdinalIgnoreCase) >= 0;
                FinalAscentFloorKit.Template t = FinalAscentFloorKit.TemplateOf(p, tall ? "HomeShell_NoBandage" : null);
                if (t == null) continue;
                // The first non-Big prop with a template wins at once. `bulb` keeps the first Big
                // candidate in case none is found, and the result stays null when neither is
                // found.
                if (!tall) return t.Looks[0];
                bulb = bulb ?? t.Looks[0];
            }
            return bulb;
        }

        // A grown coral stone surface source: the first renderer's first shared
        // material among the prefabs; null on a miss.
        private static Material CoralStoneSource(List<GameObject> prefabs)
        {
            foreach (GameObject p in prefabs)
            {
                // Also searches inactive children. Null prefabs, and prefabs whose first material
                // slot is empty, are skipped.
                Renderer mr = p != null ? p.GetComponentInChildren<Renderer>(true) : null;
                if (mr != null && mr.sharedMaterials.Length > 0 && mr.sharedMaterials[0] != null)
                {
                    return mr.sharedMaterials[0];
                }
            }
            return null;
        }

        // The sand a flat piece stands on: the lowest ground under its radius,
        // less a margin and the drop its tilt gives.
        private static float FlatCoralSand(FinalAscentShoreFlat.Layout plan, FinalAscentShoreFlat.CoralPiece piece)
        {
            // The piece's world radius.
            float r = FinalAscentCoralKit.Radius(piece.Kind, piece.Variant) * piece.Scale;
            // Example: r = 2 and Tilt = 10 put the piece 0.1 + 2 × 10 × 0.017454 ≈ 0.449 below the
            // lowest ground under it.
            return FinalAscentShoreFlat.CoralGroundMin(plan, piece.X, piece.Z, r) - 0.1f - r * piece.Tilt * 0.017454f;
        }

        // A flat head's foot: a copy of a cluster or a rock, parented to the
        // reef and scaled to the base's size, sunk so it rises at most 0.55 of
        // its own height and settled down to the base's top; `top` is where its
        // crown ends.
        private static GameObject FlatCoralBase(FinalAscentShoreFlat.CoralBase cb, Vector3 o, FlatFloorBuilt fb,
            List<GameObject> rocks, List<GameObject> clusters, int k, int b, out float top)
        {
            top = 0f;
            // Clusters are used when there are no rocks. When both kinds exist, clusters are used
            // on a roll under 0.25 and rocks otherwise.
            List<GameObject> pool = clusters.Count > 0 && (rocks.Count == 0 || FinalAscentSummitScree.Roll(cb.Seed, 1) < 0.25f) ? clusters : rocks;
            // The Min keeps the pick inside the pool if the roll reaches 1.
            GameObject copy = FinalAscentSummitScree.Copy(pool[Mathf.Min(pool.Count - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(cb.Seed, 2) * pool.Count))], fb.Reef,
                "TFA_CoralBase" + (k + 1).ToString(CultureInfo.InvariantCulture) + "_" + (b + 1).ToString(CultureInfo.InvariantCulture));
            // The copy is turned on if it came out inactive.
            if (!copy.activeSelf)
            {
                copy.SetActive(true);
            }
            // With no bounds the copy is destroyed, and the caller gets null with top 0.
            if (!FlatLocalBounds(copy, out Bounds local))
            {
                Object.DestroyImmediate(copy);
                return null;
            }
            // A uniform scale that fits the larger horizontal extent to cb.Size, with the Max
            // guarding a zero extent. For example, Size 3 on local 1.5 × 0.5 × 1 gives width 2 and
            // height 1.
            float width = cb.Size / Mathf.Max(0.001f, Mathf.Max(local.size.x, local.size.z));
            float height = local.size.y * width;
            // How far the top may rise above the ground: at most Rise, and at most 0.55 of the
            // scaled height. The y passed to FlatPlace lies one full height below ground + drift.
            float drift = Mathf.Min(cb.Rise, 0.55f * height);
            float topWorld = o.y + cb.Ground + cb.Rise;
            // Side tilts are whole degrees from −5 to 5 for rolls in 0..1, and the yaw is a whole
            // degree from 0 to 360.
            int tx = Mathf.RoundToInt(10f * FinalAscentSummitScree.Roll(cb.Seed, 4) - 5f);
            int tz = Mathf.RoundToInt(10f * FinalAscentSummitScree.Roll(cb.Seed, 5) - 5f);
            Quaternion turn = Quaternion.Euler(tx, Mathf.Round(360f * FinalAscentSummitScree.Roll(cb.Seed, 3)), tz);
            if (!FlatPlace(copy, turn, width, o, cb.X, cb.Z, o.y + cb.Ground + drift - height, false))
            {
                return null;
            }
            if (!FlatBounds(copy, out Bounds world))
            {
                Object.DestroyImmediate(copy);
                return null;
            }
            // Example: a crown 0.2 above the top gives d = ceil(3.2) / 16 = 0.25, so the base ends
            // 0.05 below its top.
            if (world.max.y > topWorld)
            {
                // Settle the crown down to the base's top in sixteenth steps.
                float d = Mathf.Ceil((world.max.y - topWorld) * 16f) / 16f;
                copy.transform.position += Vector3.down * d;
                top = world.max.y - d;
            }
            else
            {
                // A crown already at or below the top stays where it is.
                top = world.max.y;
            }
            return copy;
        }

        // One planned piece as owned, reef-parented collider geometry; its
        // pose and both skins go to `poses`.
        private static GameObject FlatCoralPiece(FinalAscentShoreFlat.CoralPiece piece, Vector3 o, FlatFloorBuilt fb, int map,
            PhysicsMaterial physics, float drop, string name, List<FlatCoralPose> poses)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(fb.Reef, false);
            if (map >= 0)
            {
                go.layer = map;
            }
            // The yaw is applied first, about the up axis, and then the tilt about the compass
            // direction. The piece is lowered by `drop`.
            go.transform.SetPositionAndRotation(o + new Vector3(piece.X, piece.Y - drop, piece.Z),
                Quaternion.AngleAxis(piece.Tilt, FinalAscentShoreFlat.Compass(piece.TiltDir)) * Quaternion.Euler(0f, piece.Yaw, 0f));
            Vector3 gs = fb.Reef.lossyScale;
            // Dividing by the reef group's lossy scale leaves the piece at piece.Scale in the
            // world.
            go.transform.localScale = new Vector3(piece.Scale / gs.x, piece.Scale / gs.y, piece.Scale / gs.z);
            MeshCollider collider = go.AddComponent<MeshCollider>();
            collider.cookingOptions = (MeshColliderCookingOptions)MoleDolo;
            // Non-convex, so the collider follows the mesh's concave shape.
            collider.convex = false;
            collider.sharedMaterial = physics;
            collider.sharedMesh = FinalAscentCoralKit.Collider(piece.Kind, piece.Variant);
            // Brain, Table and Finger pieces take the stone source, and every other kind takes the
            // polyp source.
            bool wood = piece.Kind == FinalAscentShoreFlat.CoralKind.Brain || piece.Kind == FinalAscentShoreFlat.CoralKind.Table || piece.Kind == FinalAscentShoreFlat.CoralKind.Finger;
            Material source = wood ? fb.Stone : fb.Polyp;
            bool stoneGain = wood && fb.Stone != fb.Polyp;
            // The pose is read back from the transform, so it is in world space after parenting.
            poses.Add(new FlatCoralPose
            {
                Piece = piece, At = go.transform.position, Turn = go.transform.rotation,
                Body = CoralSkin(source, stoneGain, piece.Colour, piece.Body),
                Tips = CoralSkin(source, stoneGain, piece.Colour, piece.Tips),
            });
            return go;
        }

        // One colour's skin on a shell material, built once per (source, stone,
        // colour, shade) and cached under the source's instance id and the
        // variant number. `stone` raises the result by CoralGainStone.
        // shade 0/1/2/3 is bright/neutral/muted/dark.
        private static Material CoralSkin(Material source, bool stone, int colour, int shade)
        {
            // Clamping lets any colour or shade index a valid skin.
            colour = Mathf.Clamp(colour, 0, FlatCoralColours.Length - 1);
            shade = Mathf.Clamp(shade, 0, 3);
            // colour·4 + shade is unique per pair because shade is below 4. Example: stone, colour
            // 2, shade 3 gives 600 + 48 + 8 + 3 = 659.
            int variant = 600 + (stone ? 48 : 0) + colour * 4 + shade;
            // The key mixes the source's instance id with the variant, so different source
            // materials get separate copies.
            long key = ((long)source.GetInstanceID() << RestStepTemplates) ^ (uint)variant;
            // A cached skin that has since been destroyed compares as null and is rebuilt.
            if (CoralSkins.TryGetValue(key, out Material made) && made != null)
            {
                return made;
            }
            Color c = FlatCoralColours[colour];
            // Muted and dark shades first blend the colour toward CoralSand by CoralMute.
            if (shade == 2 || shade == 3)
            {
                c = Color.Lerp(c, CoralSand, CoralMute);
            }
            // A new Material copied from FlatTinted's result, so the edits below touch only this
            // copy.
            made = new Material(FlatTinted(source, c, variant)) { name = source.name + " TFA_Coral" + variant.ToString(CultureInfo.InvariantCulture) };
            // Recolour every hue-carrying slot towards `c`, scaled by the slot's
            // own luminance relative to `c`'s.
            float cl = Mathf.Max(0.05f, 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b);
            foreach (string slot in CoralHueSlots)
            {
                if (!made.HasProperty(slot))
                {
                    continue;
                }
                Color lit = made.GetColor(slot);
                float sl = 0.2126f * lit.r + 0.7152f * lit.g + 0.0722f * lit.b;
                // The ratio is clamped to 0.6–1.4. For example, a slot luminance of 0.5 against a
                // colour luminance of 0.25 gives 2, which is clamped to 1.4.
                Color sc = c * Mathf.Clamp(sl / cl, 0.6f, 1.4f);
                sc.a = lit.a;
                // Moves 85% of the way to the recoloured value, keeping the slot's alpha.
                made.SetColor(slot, Color.Lerp(lit, sc, 0.85f));
            }
            float gain = stone ? CoralGainStone : 1f;
            // Hue slots get this shade pass as well. Example: shade 3 on (0.5, 0.4, 0.3) gives
            // (0.34, 0.272, 0.204), then the gain is applied with each channel capped at 1. Shade
            // 1 is left unchanged.
            foreach (string slot in FlatTintSlots.Concat(CoralHueSlots))
            {
                if (made.HasProperty(slot))
                {
                    Color v = made.GetColor(slot);
                    Color t = shade == 3 ? v * 0.68f
                        : shade == 2 ? v * 0.85f
                        : shade == 0 ? Color.Lerp(v, Color.white, CoralLight)
                        : v;
                    made.SetColor(slot, new Color(Mathf.Min(1f, t.r * gain), Mathf.Min(1f, t.g * gain), Mathf.Min(1f, t.b * gain), v.a));
                }
            }
            // A mass has no glint: damp the source's glossiness and metal.
            foreach (string slot in CoralGlossSlots)
            {
                if (made.HasProperty(slot))
                {
                    // Glossiness and metal values are multiplied by 0.3.
                    made.SetFloat(slot, made.GetFloat(slot) * 0.3f);
                }
            }
            // No interactable highlight on the copy.
            if (made.IsKeywordEnabled("_INTERACTABLE_ON"))
            {
                made.DisableKeyword("_INTERACTABLE_ON");
            }
            // The finished skin is stored in the cache under its key.
            CoralSkins[key] = made;
            // The log note keys on source and stone flag only, so each pair is logged once, at its
            // first neutral-shade build.
            long note = ((long)source.GetInstanceID() << 1) ^ (stone ? 1 : 0);
            if (shade == 1 && CoralSkinLogged.Add(note))
            {
                Plugin.Log.LogInfo(Tag + string.Format(CultureInfo.InvariantCulture,
                    " Flat Shore coral skin ({0}): '{1}' ({2}, queue {3}), ", stone ? "stone" : "polyp", source.name, source.shader.name, made.renderQueue)
                    + string.Format(CultureInfo.InvariantCulture, "_BaseColor {0}, _Tint {1} for colour {2}.", Read("_BaseColor"), Read("_Tint"), colour));
            }
            return made;

            // A local function that reads a colour slot as RGBA hex, or "-" when the slot is
            // missing.
            string Read(string slot) => made.HasProperty(slot) ? ColorUtility.ToHtmlStringRGBA(made.GetColor(slot)) : "-";
        }

        // The grown soft corals' look geometry: one visual per scenery piece of
        // each coral head, in both skins, with its own sway and its pair of
        // detail levels.
        private static string FlatSoftCorals(FinalAscentShoreFlat.Layout plan, Vector3 o, FlatCells cells, FlatFloorBuilt fb, FinalAscentSeaFloorLook look)
        {
            // Needs the built floor and its polyp material.
            if (fb == null || fb.Polyp == null || plan.Corals.Count == 0)
            {
                return plan.Corals.Count == 0 ? "no soft corals" : "no coral skin - no soft corals";
            }
            var levels = FinalAscentShoreFlat.CoralHeadsOf(plan);
            int made = 0;
            // The bound on both counts keeps index r valid for levels and for plan.Corals alike.
            for (int r = 0; r < levels.Count && r < plan.Corals.Count; r++)
            {
                var pieces = levels[r].Pieces;
                for (int i = 0; i < pieces.Count; i++)
                {
                    FinalAscentShoreFlat.CoralPiece piece = pieces[i];
                    // Pieces that are not scenery are skipped here.
                    if (!FinalAscentShoreFlat.CoralScenery(piece.Kind))
                    {
                        continue;
                    }
                    Mesh lod = FinalAscentCoralKit.Lod0(piece.Kind, piece.Variant);
                    // A template of the piece's Lod0 mesh with no extra local transform.
                    var template = new FinalAscentFloorKit.Template { Mesh = lod, Local = Matrix4x4.identity };
                    // Two skins, body shade then tips shade, from the polyp source without stone
                    // gain.
                    Material[] skins = { CoralSkin(fb.Polyp, false, piece.Colour, piece.Body), CoralSkin(fb.Polyp, false, piece.Colour, piece.Tips) };
                    GameObject go = FlatVisual(cells.At(piece.X, piece.Z), "TFA_SoftCoral", template, skins,
                        o + new Vector3(piece.X, piece.Y, piece.Z), Quaternion.AngleAxis(piece.Tilt, FinalAscentShoreFlat.Compass(piece.TiltDir)) * Quaternion.Euler(0f, piece.Yaw, 0f), piece.Scale);
                    // Hashing the head seed, a constant and the piece index gives each piece its
                    // own steady sway.
                    uint h = FinalAscentSummitScree.Mix(plan.Corals[r].Seed, 20727u, (uint)i);
                    // The amplitude argument is 4 for Soft pieces and 6 otherwise. The phase is
                    // spread over 0..6.2832 by a roll of the piece hash.
                    look.AddSway(go.transform, piece.Kind == FinalAscentShoreFlat.CoralKind.Soft ? 4f : 6f, 6.2832f * FinalAscentSummitScree.Roll(h, 12));
                    // Registers the filter with Lod0 as the near mesh and Lod1 as the far one.
                    look.AddCoral(go.GetComponent<MeshFilter>(), lod, FinalAscentCoralKit.Lod1(piece.Kind, piece.Variant), false);
                    made++;
                }
            }
            return string.Format(CultureInfo.InvariantCulture, "{0} soft corals", made);
        }

        // Gives every spawner from index `from` on one FinalAscentFlatCoralKeep
        // constraint over the coral discs (radius plus 0.3), flagged for
        // urchins when `nests` or the spawner is named so; returns how many.
        private static int FlatCoralKeep(FinalAscentShoreFlat.Layout plan, Vector3 o, IList<PropSpawner> tiles, int from, bool nests)
        {
            if (plan.Corals.Count == 0)
            {
                return 0;
            }
            // Packed x, z, radius triples, shared by every spawner's constraint.
            var discs = new float[3 * plan.Corals.Count];
            for (int i = 0; i < plan.Corals.Count; i++)
            {
                discs[3 * i] = plan.Corals[i].X;
                discs[3 * i + 1] = plan.Corals[i].Z;
                discs[3 * i + 2] = plan.Corals[i].R + 0.3f;
            }
            int n = 0;
            for (int i = from; i < tiles.Count; i++)
            {
                PropSpawner sp = tiles[i];
                if (sp == null)
                {
                    continue;
                }
                sp.constraints = sp.constraints ?? new List<PropSpawnerConstraint>();
                // Any earlier coral-keep constraint is removed first, so running this again does
                // not stack them.
                sp.constraints.RemoveAll(c => c is FinalAscentFlatCoralKeep);
                // The urchin flag is set when `nests` is true or when the plain name starts with
                // "Urchins", matched case-sensitively.
                sp.constraints.Add(new FinalAscentFlatCoralKeep { Origin = o, Discs = discs, Urchins = nests || FinalAscentNames.Plain(sp.name).StartsWith("Urchins", StringComparison.Ordinal) });
                n++;
            }
            return n;
        }

        // The step timings, in build order.
        private static string FlatTimesOf()
        {
            // Empty when no step has been timed.
            return string.Join(", ", FlatTimes);
        }

        /// <summary>
        /// Clears the painting state and returns every parked child to its tile.
        /// </summary>
        private static void FlatBuildEnd()
        {
            _flatPaintSegment = null;
            _flatPainters = null;
            FlatUnparkAll();
        }

        // Moves the source tile's children to a holder in the cradle until
        // FlatUnparkAll gives them back.
        private static void FlatPark(PropSpawner source)
        {
            Transform sp = source.transform;
            // Does nothing for a tile with no children or one already parked, so a tile never gets
            // a second holder.
            if (sp.childCount == 0 || FlatParked.ContainsKey(sp))
            {
                return;
            }
            Transform holder = new GameObject("FA_GrowParked").transform;
            holder.SetParent(Cradle(), false);
            FlatParked[sp] = holder;
            // Child 0 is always moved, because reparenting removes it from sp and shifts the
            // remaining indices. Local transforms are kept.
            while (sp.childCount > 0)
            {
                sp.GetChild(0).SetParent(holder, false);
            }
        }

        /// <summary>
        /// Moves each holder's children back to its tile, destroys the holders and empties the map.
        /// </summary>
        private static void FlatUnparkAll()
        {
            foreach (KeyValuePair<Transform, Transform> pair in FlatParked)
            {
                // If the tile is gone, the children stay in the holder and are destroyed with it.
                while (pair.Key != null && pair.Value != null && pair.Value.childCount > 0)
                {
                    pair.Value.GetChild(0).SetParent(pair.Key, false);
                }
                if (pair.Value != null)
                {
                    Object.DestroyImmediate(pair.Value.gameObject);
                }
            }
            // Clearing the map lets the same tiles be parked again later.
            FlatParked.Clear();
        }

        // Gives every spawner under the slot one FinalAscentFlatOwnGround
        // constraint for this slot, after resetting the slot; returns how many.
        private static int FlatOwnGround(ChainInstance place)
        {
            // The slot is reset before any spawner is given its constraint.
            FinalAscentFlatOwnGround.Reset(place.Index);
            int n = 0;
            foreach (PropSpawner sp in place.Root.GetComponentsInChildren<PropSpawner>(true))
            {
                sp.constraints = sp.constraints ?? new List<PropSpawnerConstraint>();
                // Replaces any earlier own-ground constraint rather than adding another.
                sp.constraints.RemoveAll(c => c is FinalAscentFlatOwnGround);
                sp.constraints.Add(new FinalAscentFlatOwnGround { Place = place.Index });
                n++;
            }
            return n;
        }

        // One builder step: runs it, logs a failure as "<what> failed", and
        // records its time.
        private static string FlatStep(ChainInstance place, string what, Func<string> step)
        {
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                // A throw is turned into the returned text "<what> failed", so the caller can
                // carry on with later steps.
                return step();
            }
            catch (Exception thrown)
            {
                Plugin.Log.LogError(Tag + " Grow Shore slot " + (place.Index + 1) + ": flat " + what + " failed: " + thrown);
                return what + " failed";
            }
            finally
            {
                // The time is recorded in milliseconds as "<what> <ms>" whether the step succeeded
                // or failed.
                FlatTimes.Add(what + " " + watch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
                // Tick the watchdog after every step.
                FinalAscentKeepAlive.Tick();
            }
        }

        // Advances one part of a stepped builder; a throw is logged and ends it.
        private static bool FlatNextPart(ChainInstance place, string what, System.Collections.IEnumerator part)
        {
            // True while the part has more to do. False when it ends or throws, and a throw is
            // logged.
            try { return part.MoveNext(); }
            catch (System.Exception thrown)
            {
                Plugin.Log.LogError(Tag + " Grow Shore slot " + (place.Index + 1) + ": flat " + what + " failed: " + thrown);
                return false;
            }
        }
    }
}
