/*
 * Lays the start camp's edge features and ponds, and writes and reads the '|'-separated start line
 * that describes the camp's ground. LayEdges runs its stages in a fixed order (bevels, lip rocks,
 * scree, talus, drifts), and each stage after the lip rocks has its own guard, so one failure is
 * logged while the later stages still run. LayDrifts turns a drift plan into a mesh with scree
 * curtains, records its vertices and adds its keep-out discs. Encode and EncodeNadir write a
 * version "5", a biome letter, numeric fields and grids, then a sorted key=value tail. Decode,
 * DecodeNadir and ReadTail undo this and return null on any fault.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent {
    internal static partial class FinalAscentStartCamp {
        private static void DriftNormals(FinalAscentStartCamp.Field f, FinalAscentStartCamp.Form m, FinalAscentStartCamp.Drift d, List<int> keys, Dictionary<int, int> crest, Dictionary<int, int> spokes, int w) {
            // Per-vertex area-weighted triangle normals, turned to face up; a
            // vertex that no triangle claims keeps straight up.
            Vector3[] tri = new Vector3[d.Verts.Count];
            // The i + 2 bound skips a trailing partial triple. The unnormalised cross product is
            // added to all three corners, so larger triangles pull harder.
            for (int i = 0; i + 2 < d.Tris.Count; i += 3) {
                Vector3 a = d.Verts[d.Tris[i]];
                Vector3 n = Vector3.Cross(d.Verts[d.Tris[i + 1]] - a, d.Verts[d.Tris[i + 2]] - a);
                tri[d.Tris[i]] += n;
                tri[d.Tris[i + 1]] += n;
                tri[d.Tris[i + 2]] += n;
            }
            for (int i = 0; i < tri.Length; i++) {
                // Flipping any downward sum makes the result independent of triangle winding.
                Vector3 n = tri[i].y < 0f ? -tri[i] : tri[i];
                // Normals are appended, so they line up with Verts by index only when the list
                // starts empty.
                d.Normals.Add(n.sqrMagnitude > 1e-8f ? n.normalized : Vector3.up);
            }
            // Crest columns take the plateau's own slope at their corner.
            foreach (int key in keys) {
                // A key packs a corner as c * w + l. For example, with w = 10, key 37 gives c = 3
                // and l = 7.
                int c = key / w;
                int l = key % w;
                float u = m.Corner[c, l];
                // Central differences across the corner give the plateau's slope along c (uz) and
                // along l (ux).
                float uz = Slope(f, m, c - 1, l, c + 1, l, u);
                float ux = Slope(f, m, c, l - 1, c, l + 1, u);
                for (int s = 0; s < spokes[key]; s++) {
                    // This overwrites the averaged normal for every spoke of the column. Spoke s
                    // sits RowCount vertices after the previous one, starting at crest[key].
                    d.Normals[crest[key] + s * RowCount] = new Vector3(-uz, 1f, -ux).normalized;
                }
            }
        }

        private static string LayDrifts(FinalAscentStartCamp.Field f, FinalAscentStartCamp.Form m, FinalAscentStartCamp.EdgePlan plan, Transform ground, Material look) {
            // Without a plot the seed is 0, so the drift layout is still repeatable.
            FinalAscentStartCamp.Drift d = DriftOf(f, m, plan, (uint)(f.Plot != null ? f.Plot.Seed : 0));
            // A plan without triangles lays nothing, prints nothing and adds no keep-out discs.
            if (d.Tris.Count == 0) {
                return null;
            }
            // These are copies, so the curtains appended below leave the drift's own lists
            // untouched.
            List<Vector3> verts = new List<Vector3>(d.Verts);
            List<Vector3> norms = new List<Vector3>(d.Normals);
            List<Vector2> uvs = new List<Vector2>(verts.Count);
            foreach (Vector3 v in verts) {
                // UVs are world x and z at one tenth scale. For example, a vertex at x = 25, z =
                // 40 gets (2.5, 4).
                uvs.Add(new Vector2(v.x, v.z) * 0.1f);
            }
            List<int> tris = new List<int>(d.Tris);
            foreach (FinalAscentStartCamp.DriftWall w in d.Curtains) {
                // Each curtain appends vertices, normals, UVs and triangles to the working lists.
                ScreeCurtain(verts, norms, uvs, tris, w.A, w.B, w.Floor);
            }
            StartPrint pr = f.Plot != null ? f.Plot.Print : null;
            if (pr != null) {
                // Only the drift's own vertices are printed, never the curtain vertices.
                pr.Add('g', d.Verts.Count);
                foreach (Vector3 v in d.Verts) {
                    pr.At('g', v.x);
                    pr.At('g', v.y);
                    pr.At('g', v.z);
                }
            }
            // Keep-out discs are registered before the material check, so other placement avoids
            // the drifts even when no mesh is built.
            f.KeepOut.AddRange(d.Discs);
            if (look == null) {
                return d.Note;
            }
            // 32-bit indices let the combined mesh pass 65535 vertices.
            Mesh mesh = new Mesh { name = "FA_StartCamp Drift", indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // Passing false keeps the mesh data readable after upload.
            mesh.UploadMeshData(false);
            GameObject go = new GameObject(mesh.name) { layer = TerrainLayer };
            go.transform.SetParent(ground, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = look;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return d.Note;
        }

        private static void LayEdges(FinalAscentStartCamp.Field f, FinalAscentStartCamp.Form m, Transform ground, Material look) {
            // Edges are laid only when the cached plan was made for this same form.
            FinalAscentStartCamp.EdgePlan plan = _edges != null && _edges.Of == m ? _edges : null;
            if (plan == null) {
                return;
            }
            // Bevels and lip rocks run outside any guard, so their exceptions reach the caller.
            int lip = LayBevels(f, m, plan, ground, look);
            int numRock = PlaceLipRocks(f, m, plan, ground);
            Plugin.Log.LogInfo((object)("[FinalAscent] " + EdgeLine(f, plan, lip, numRock)));
            string scree;
            try {
                scree = LayScree(f, m, plan, ground, look);
            } catch (Exception x) {
                // A scree failure becomes a message and is logged like a normal result, so talus
                // and drifts still follow.
                scree = "Start scree failed (" + x.Message + ") - its columns keep the skirt.";
            }
            if (scree != null) {
                Plugin.Log.LogInfo((object)("[FinalAscent] " + scree));
            }
            try {
                string talus = PlaceTalusRocks(f, m, plan, ground);
                if (talus != null) {
                    Plugin.Log.LogInfo((object)("[FinalAscent] " + talus));
                }
            } catch (Exception x) {
                Plugin.Log.LogWarning((object)("[FinalAscent] Start talus failed (" + x.Message + ") - the soft ramps stay bare."));
            }
            try {
                string line = LayDrifts(f, m, plan, ground, look);
                if (line != null) {
                    Plugin.Log.LogInfo((object)("[FinalAscent] " + line));
                }
            } catch (Exception x) {
                Plugin.Log.LogWarning((object)("[FinalAscent] Start drifts failed (" + x.Message + ") - the slab-table edges keep the bare skirt."));
            }
        }

        private static void LayWater(FinalAscentStartCamp.Field f, FinalAscentStartCamp.Form m, Transform ground) {
            FinalAscentStartCamp.WaterPlan wp = WaterPlanOf(f);
            FinalAscentStartCamp.PlateauPlot p = f.Plot;
            if (wp == null || p == null) {
                // A plot and a plan must both exist; nothing is logged otherwise.
                return; // no plot or no plan
            }
            WaterLog(f, m, wp, p);
            // With no ponds, a stated reason is logged as info, while a non-zero wish with no room
            // is logged as a warning. If neither holds, nothing is logged.
            if (wp.Ponds.Count == 0) {
                if (wp.Why != null) {
                    Plugin.Log.LogInfo((object)("[FinalAscent] Start ponds: none (" + wp.Why + ")."));
                } else if (wp.Wanted > 0) {
                    Plugin.Log.LogWarning((object)string.Format("{0} Start ponds: none of {1} found room on the plateau.", Tag, wp.Wanted));
                }
                return;
            }
            // Ponds are parented under the plot's layer holder while they are
            // laid; the plot's own group is restored afterwards.
            Transform saved = p.Group;
            Transform holder = p.Holder != null ? p.Holder.Find("FA_StartLayers") : null;
            p.Group = holder != null ? holder : ground;
            try {
                StartPond p1 = wp.Ponds[0].Def;
                // The first pond's definition picks the water source and material for every pond.
                // Ice ponds, and ponds with no zone name, get no source.
                WaterZone source = p1.Ice || string.IsNullOrEmpty(p1.ZoneFrom) ? null : FinalAscentStartPool.Water(p1.ZoneFrom);
                Material glow = !string.IsNullOrEmpty(p1.Material) ? p.MaterialNamed(p1.Material) : null;
                // Without a named material, the source zone's water-plane material is used if
                // there is one.
                if (glow == null && source != null && source.waterPlane != null) {
                    glow = source.waterPlane.sharedMaterial;
                }
                foreach (FinalAscentStartCamp.WaterPond pond in wp.Ponds) {
                    try {
                        // Each pond is guarded on its own, so one failure leaves the rest laid.
                        LayPond(f, m, ground, p, wp, pond, source, glow);
                    } catch (Exception x) {
                        Plugin.Log.LogError((object)string.Format("{0} Start pond {1} failed ({2}) - the others stay.", Tag, pond.Index + 1, x.Message));
                    }
                }
                if (wp.Ponds.Count < wp.Wanted) {
                    Plugin.Log.LogWarning((object)string.Format("{0} Start ponds: {1} of {2} found no room.", Tag, wp.Wanted - wp.Ponds.Count, wp.Wanted));
                }
            } finally {
                // Runs even if setup throws, so the plot's group is always restored.
                p.Group = saved;
            }
        }

        // Rotates (x, z) by yaw degrees: whole quarter turns are taken exactly,
        // the remainder through short sine and cosine series.
        internal static void Yawed(float yaw, float x, float z, out float ox, out float oz) {
            // The nearest whole quarter turn goes to the switch. The remainder is at most half a
            // quarter turn, so the series stay accurate. For example, yaw 100 gives turn 1 and a
            // 10-degree remainder.
            float q = yaw / 90f;
            int turn = Mathf.RoundToInt(q);
            float ang = (q - turn) * 1.5707964f;
            float a2 = ang * ang;
            float s = ang * (1f - a2 / 6f * (1f - a2 / 20f * (1f - a2 / 42f)));
            float c = 1f - a2 / 2f * (1f - a2 / 12f * (1f - a2 / 30f * (1f - a2 / 56f)));
            // This maps negative turns into 0..3. For example, yaw -90 gives turn -1, which is
            // handled as case 3.
            switch ((turn % 4 + 4) % 4) {
                default: ox = c * x + s * z; oz = c * z - s * x; break;
                case 1: ox = -s * x + c * z; oz = -c * x - s * z; break;
                case 2: ox = -c * x - s * z; oz = s * x - c * z; break;
                case 3: ox = s * x - c * z; oz = c * x + s * z; break;
            }
        }

        private static string EncodeNadir(char letter, int baseY, int x0, int z0, float[,] ground, SortedDictionary<string, string> tail) {
            StringBuilder sb = new StringBuilder(2048);
            // Layout: "5", letter, base, x0, z0, the two grid sizes, then the grid, followed by
            // any tail. That is eight fields before the tail, matching DecodeNadir.
            sb.Append("5").Append('|').Append(letter);
            foreach (int v in new int[] { baseY, x0, z0, ground.GetLength(0), ground.GetLength(1) }) {
                sb.Append('|').Append(N(v));
            }
            sb.Append('|');
            FinalAscentSummitScree.Write(sb, ground, baseY);
            WriteTail(sb, tail);
            return sb.ToString();
        }

        private static FinalAscentStartCamp.Island DecodeNadir(string core, char letter) {
            try {
                string[] part = core.Split('|');
                // The header needs at least eight fields; a rejection is logged with its reason.
                string why = Header(part, letter, 8);
                if (why != null) {
                    Rejected(why);
                    return null;
                }
                FinalAscentStartCamp.Island isl = new FinalAscentStartCamp.Island { Base = Int(part[2]), X0 = Int(part[3]), Z0 = Int(part[4]), Nx = Int(part[5]), Nz = Int(part[6]) };
                // Grids are limited to 1..64 cells per side before any cells are read.
                if (isl.Nx < 1 || isl.Nz < 1 || isl.Nx > 64 || isl.Nz > 64) {
                    return null;
                }
                isl.Ground = FinalAscentSummitScree.Read(part[7], isl.Nx, isl.Nz, isl.Base);
                isl.Tail = ReadTail(part, 8);
                // A bad grid or a bad tail rejects the whole island.
                return isl.Ground != null && isl.Tail != null ? isl : null;
            } catch (FormatException) {
                return null;
            } catch (OverflowException) {
                return null;
            }
        }

        // A start line: version, biome letter, the '|'-separated fields, then
        // the sorted key=value tail.
        private static string Encode(char letter, int baseY, int x0, int z0, int nx, int nz, int cx, int zf, int floorQ, int wallL, int wallR, char sides, float[,] own, int liftQ, float[,] edgeZ, float[,] edgeY, float[,] ridge, string water, SortedDictionary<string, string> tail) {
            StringBuilder sb = new StringBuilder(24576);
            // Fields 0 to 19 are version, letter, ten integers, sides, own grid, lift, edge Z,
            // edge Y, ridge depth, ridge grid and water. The tail starts at field 20.
            sb.Append("5").Append('|').Append(letter);
            foreach (int v in new int[] { baseY, x0, z0, nx, nz, cx, zf, floorQ, wallL, wallR }) {
                sb.Append('|').Append(N(v));
            }
            sb.Append('|').Append(sides).Append('|');
            FinalAscentSummitScree.Write(sb, own, baseY);
            sb.Append('|').Append(N(liftQ)).Append('|');
            FinalAscentSummitScree.Write(sb, edgeZ, zf);
            sb.Append('|');
            FinalAscentSummitScree.Write(sb, edgeY, baseY);
            // The ridge depth is written as 0 when there is no ridge, and the ridge field is then
            // left empty.
            sb.Append('|').Append(N(ridge != null ? ridge.GetLength(1) : 0)).Append('|');
            if (ridge != null) {
                FinalAscentSummitScree.Write(sb, ridge, baseY);
            }
            sb.Append('|').Append(water);
            WriteTail(sb, tail);
            return sb.ToString();
        }

        private static FinalAscentStartCamp.Field Decode(string core, char letter) {
            try {
                string[] part = core.Split('|');
                // A start line needs at least 20 fields before its tail.
                string why = Header(part, letter, 20);
                if (why != null) {
                    Rejected(why);
                    return null;
                }
                FinalAscentStartCamp.Field fd = new FinalAscentStartCamp.Field {
                    Base = Int(part[2]), X0 = Int(part[3]), Z0 = Int(part[4]), Nx = Int(part[5]), Nz = Int(part[6]),
                    Cx = Int(part[7]), Zf = Int(part[8]), FloorQ = Int(part[9]), WallL = Int(part[10]), WallR = Int(part[11]),
                    Stone = part[12] == "1", Plates = part[12] == "2", LiftQ = Int(part[14]), RidgeNz = Int(part[17])
                };
                // The foot data is copied in whenever it is set, not read from the line.
                if (_foot != null) {
                    fd.AtFoot = true;
                    fd.CampX = _foot.Camp.x;
                    fd.CampZ = _foot.Camp.z;
                    fd.SeaFoot = FinalAscentChain.ShoreDown(_foot.Index);
                    fd.EdgeAhead = _foot.Ahead;
                    fd.EdgeDrop = _foot.Drop;
                }
                // A "-" here means no water. Otherwise there are exactly four comma-separated
                // sixteenths.
                if (part[19] != "-") {
                    string[] w = part[19].Split(',');
                    if (w.Length != 4) {
                        return null;
                    }
                    // For example, w[0] = 40 puts the water top 2.5 above Base.
                    fd.WaterTop = fd.Base + Int(w[0]) / 16f;
                    fd.WaterNear = fd.Zf + Int(w[1]) / 16f;
                    fd.WaterLeft = Int(w[2]) / 16f;
                    fd.WaterRight = Int(w[3]) / 16f;
                    if (fd.WaterRight <= fd.WaterLeft) {
                        return null;
                    }
                }
                // The size and lift bounds are checked before any grid is read. A ridge one row
                // deep is rejected.
                if (fd.Nx < 8 || fd.Nz < 8 || fd.Nx > 256 || fd.Nz > 128 || fd.LiftQ < 0 || fd.LiftQ > 960 || fd.Run < 0f
                    || (fd.LiftQ > 0 && fd.Run <= 0f) || fd.RidgeNz < 0 || fd.RidgeNz == 1 || fd.RidgeNz > 64) {
                    return null;
                }
                fd.Own = FinalAscentSummitScree.Read(part[13], fd.Nx, fd.Nz, fd.Base);
                // The edge grids hold one row of Nx + 1 values, measured from Zf and Base.
                float[,] edgeZ = FinalAscentSummitScree.Read(part[15], fd.Nx + 1, 1, fd.Zf);
                float[,] edgeY = FinalAscentSummitScree.Read(part[16], fd.Nx + 1, 1, fd.Base);
                fd.Ridge = fd.RidgeNz > 0 ? FinalAscentSummitScree.Read(part[18], fd.Nx, fd.RidgeNz, fd.Base) : null;
                if (fd.Own == null || edgeZ == null || edgeY == null || (fd.RidgeNz > 0 && fd.Ridge == null)) {
                    return null;
                }
                if (fd.AtFoot && fd.Plates) {
                    FootPlates(fd);
                }
                fd.EdgeZ = new float[fd.Nx + 1];
                fd.EdgeY = new float[fd.Nx + 1];
                for (int i = 0; i <= fd.Nx; i++) {
                    // A column missing either value is NaN in both arrays, so the two arrays stay
                    // paired.
                    bool ok = !float.IsNaN(edgeZ[i, 0]) && !float.IsNaN(edgeY[i, 0]);
                    fd.EdgeZ[i] = ok ? edgeZ[i, 0] : float.NaN;
                    fd.EdgeY[i] = ok ? edgeY[i, 0] : float.NaN;
                }
                fd.Tail = ReadTail(part, 20);
                return fd.Tail != null ? fd : null;
            } catch (FormatException) {
                return null;
            } catch (OverflowException) {
                return null;
            }
        }

        private static string Header(string[] part, char letter, int fields) {
            if (part.Length < 2) {
                return "too short";
            }
            // The version is checked first, then the letter, then the field count, and the first
            // failure is the reason returned.
            if (part[0] != "5") {
                return "version " + part[0] + ", expected 5";
            }
            if (part[1].Length != 1 || part[1][0] != letter) {
                return string.Format("biome '{0}', expected '{1}'", part[1], letter);
            }
            if (part.Length >= fields) {
                return null;
            }
            return string.Format("{0} fields, expected at least {1}", part.Length, fields);
        }

        private static void WriteTail(StringBuilder text, SortedDictionary<string, string> tail) {
            if (tail == null || tail.Count == 0) {
                return;
            }
            List<string> keys = new List<string>(tail.Keys);
            // An ordinal sort gives the order ReadTail demands, whatever comparer the dictionary
            // was built with.
            keys.Sort(string.CompareOrdinal);
            int used = 0;
            foreach (string key in keys) {
                string value = tail[key] ?? "";
                string fault = TailFault(key, value);
                if (fault == null && key.StartsWith(ModKey, StringComparison.Ordinal) && value.Length > ModValueMost) {
                    fault = "over 2 KB";
                }
                // Each entry costs key + value + 2 for the '|' and '='. For example, "fog=0.5"
                // costs 8. A dropped entry frees no room, but later shorter entries may still fit.
                if (fault == null && used + key.Length + value.Length + 2 > TailMost) {
                    fault = "over the 16 KB tail";
                }
                if (fault != null) {
                    Plugin.Log.LogWarning((object)("[FinalAscent] Start line key '" + key + "' " + fault + " - dropped."));
                } else {
                    text.Append('|').Append(key).Append('=').Append(value);
                    used += key.Length + value.Length + 2;
                }
            }
        }

        private static SortedDictionary<string, string> ReadTail(string[] part, int from) {
            SortedDictionary<string, string> tail = new SortedDictionary<string, string>(StringComparer.Ordinal);
            string last = null;
            int used = 0;
            for (int i = from; i < part.Length; i++) {
                string field = part[i];
                int eq = field.IndexOf('=');
                // Only an '=' after at least one key character counts; a missing or leading '=' is
                // a fault.
                string key = eq > 0 ? field.Substring(0, eq) : field;
                string value = eq > 0 ? field.Substring(eq + 1) : "";
                string fault = eq <= 0 ? "has no value" : TailFault(key, value);
                // Keys must rise strictly in ordinal order, which also rejects duplicates.
                if (fault == null && last != null && string.CompareOrdinal(key, last) <= 0) {
                    fault = "out of order or twice";
                }
                if (fault == null && key.StartsWith(ModKey, StringComparison.Ordinal) && value.Length > ModValueMost) {
                    fault = "over 2 KB";
                }
                // Each field is charged its length plus one for its '|'.
                used += field.Length + 1;
                if (fault == null && used > TailMost) {
                    fault = "beyond the 16 KB tail";
                }
                if (fault != null) {
                    // A single bad field rejects the whole tail. Long keys are cut to 24
                    // characters in the log.
                    Rejected(string.Format("field {0} '{1}' {2}", i, key.Length > 24 ? key.Substring(0, 24) : key, fault));
                    return null;
                }
                tail[key] = value;
                last = key;
                // Unknown keys are kept, but each is logged only the first time Strangers sees it.
                if (!TailKeys.Contains(key) && !key.StartsWith(ModKey, StringComparison.Ordinal) && Strangers.Add(key)) {
                    Plugin.Log.LogInfo((object)("[FinalAscent] unknown start line key '" + key + "' - ignored."));
                }
            }
            return tail;
        }

        private static string TailFault(string key, string value) {
            // A key must start with a lowercase letter and continue with lowercase letters, digits
            // or dots.
            if (key.Length == 0 || key[0] < 'a' || key[0] > 'z') {
                return "has a malformed key";
            }
            foreach (char ch in key) {
                if ((ch < 'a' || ch > 'z') && (ch < '0' || ch > '9') && ch != '.') {
                    return "has a malformed key";
                }
            }
            // A value may not hold a field separator or a line break, nor begin with '='.
            if (value.IndexOf('|') >= 0 || value.IndexOf('\n') >= 0 || value.IndexOf('\r') >= 0 || (value.Length > 0 && value[0] == '=')) {
                return "has a forbidden value";
            }
            return null;
        }

        private static void Rejected(string why) {
            Plugin.Log.LogWarning((object)("[FinalAscent] Start line rejected: " + why + "."));
        }

        internal static string TailValue(SortedDictionary<string, string> tail, string key) {
            string value;
            // Returns null both for a missing tail and for a missing key.
            if (tail == null || !tail.TryGetValue(key, out value)) {
                return null;
            }
            return value;
        }

        internal static void TailUnreadable(string key) {
            Plugin.Log.LogWarning((object)("[FinalAscent] Start line key '" + key + "' unreadable - feature off."));
        }
    }
}
