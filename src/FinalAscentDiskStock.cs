/*
 * Loads tree templates from disk in two stages: Warm queues the family's Read on a pool thread,
 * and Tick, called repeatedly on the main thread, hands the read set to a Builder. The Builder
 * makes meshes, resolves textures, makes materials, bakes collider meshes on another pool thread,
 * and then builds one tree per step under a hidden parent. _state carries progress between the
 * threads: 0 idle, 1 reading, 2 read and building, 3 ready, -1 failed. Callers poll Ready or
 * Failed, clone from Templates, and use OutlineOf for a template's recorded outline. Shader and
 * texture lookups are cached in static dictionaries shared by every instance and by FromDisk.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace TrueFinalAscent
{
    /// <summary>
    /// Templates built from what the disk readers found, read on a plain pool thread and then
    /// built on the main thread a little per frame. Templates are built once and from then on
    /// only cloned. The family decides what is read and what is done to each built node.
    /// 
    /// Assigning a mesh collider cooks that collider on the main thread. So every collider mesh
    /// the finished trees will need is baked up front on a pool thread: Physics.BakeMesh fills
    /// the mesh's own cache (keyed by the mesh's instance id), and a later assignment reuses
    /// that cooked data instead of cooking again. BakeMesh needs that exact mesh instance,
    /// i.e. it runs after the meshes are built.
    /// 
    /// The load never throws: any problem only ends in the warning with Fallback.
    /// </summary>
    internal sealed class FinalAscentDiskStock
    {
        /// <summary>
        /// Prefix for some of the log lines; others write the same text inline.
        /// </summary>
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Seconds of real time one Step may spend, measured with Time.realtimeSinceStartup, so
        /// 0.004 is 4 ms per Tick. The check comes after each unit of work, so one large mesh or
        /// tree can overrun it.
        /// </summary>
        private const float Budget = 0.004f;
        /// <summary>
        /// Cooking options used when a node records a negative Cooking value. MakeGo and Hulls both
        /// apply the same rule, so the baked combination matches the one later assigned to the
        /// collider.
        /// </summary>
        private const int DefaultCooking = 30;

        /// <summary>
        /// The hooks and texts that set one kind of stock apart. The strings only go into log lines
        /// and into the attic's name.
        /// </summary>
        internal sealed class Family
        {
            internal string Label;
            internal string What;
            /// <summary>
            /// Used as the error text when Read returns a set with no trees.
            /// </summary>
            internal string Empty;
            /// <summary>
            /// Appended right after the closing parenthesis of the failure warning, so any
            /// separating text must be part of it.
            /// </summary>
            internal string Fallback;
            internal string Attic;
            /// <summary>
            /// Runs on a pool thread, so it must not touch Unity objects; an exception it throws
            /// becomes the failure message.
            /// </summary>
            internal Func<FinalAscentShroomTreeData.Set> Read;
            /// <summary>
            /// Sees the raw set once, on the main thread, when the builder is created.
            /// </summary>
            internal Action<FinalAscentShroomTreeData.Set> Loaded;
            /// <summary>
            /// Runs on each node after its own components exist but before its children are built;
            /// the string is the name of the tree's root.
            /// </summary>
            internal Action<FinalAscentShroomTreeData.Go, GameObject, string> Before;
            /// <summary>
            /// Runs after the node's children are built, before the node's active flag is applied.
            /// </summary>
            internal Action<FinalAscentShroomTreeData.Go, GameObject> After;
        }

        internal FinalAscentDiskStock(Family family) { _family = family; }

        private readonly Family _family;
        /// <summary>
        /// Progress shared with the pool thread: 0 idle, 1 reading, 2 read, 3 built, -1 failed.
        /// </summary>
        private int _state;
        /// <summary>
        /// Written on the pool thread and only used on the main thread once _state reads 2; cleared
        /// after the build so the raw data can be collected.
        /// </summary>
        private FinalAscentShroomTreeData.Set _set;
        private string _error;
        /// <summary>
        /// Makes the failure warning appear once per instance.
        /// </summary>
        private bool _told;
        private Builder _builder;
        private Transform _attic;

        /// <summary>
        /// Tick already turns a build with no templates into -1, so the count check only matters
        /// while state 3 could hold an empty list.
        /// </summary>
        internal bool Ready { get { return _state == 3 && _templates.Count > 0; } }
        internal bool Failed { get { return _state == -1; } }
        internal List<GameObject> Templates { get { return _templates; } }
        private readonly List<GameObject> _templates = new List<GameObject>();
        /// <summary>
        /// Keyed by the template object itself, and cleared whenever a new builder starts.
        /// </summary>
        private readonly Dictionary<GameObject, FinalAscentShroomTreeData.Outline> _outlines = new Dictionary<GameObject, FinalAscentShroomTreeData.Outline>();

        /// <summary>The outline of a built template - null for anything that is not one.</summary>
        internal FinalAscentShroomTreeData.Outline OutlineOf(GameObject template)
        {
            FinalAscentShroomTreeData.Outline o;
            // A clone is a different object and not a key, so asking about a clone also yields
            // null.
            return (template != null && _outlines.TryGetValue(template, out o)) ? o : null;
        }

        /// <summary>Start the read on a pool thread. Safe to call again.</summary>
        internal void Warm()
        {
            // Only state 0 starts a read; after a failure (-1) Warm does not retry.
            if (_state != 0) return;
            // Root is set on the calling thread before the work is queued, so the reader already
            // sees it.
            FinalAscentDiskFile.Root = Application.dataPath;
            // Set before queuing, so a second Warm call returns at once.
            _state = 1;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    _set = _family.Read();
                    // A set with no trees counts as a failure, not as an empty success.
                    System.Threading.Interlocked.Exchange(ref _state, _set.Trees.Count > 0 ? 2 : -1);
                    if (_set.Trees.Count == 0) _error = _family.Empty;
                }
                catch (Exception ex)
                {
                    // Keeps the exception type name and message, e.g. "IOException: ...", for the
                    // later warning.
                    _error = ex.GetType().Name + ": " + ex.Message;
                    System.Threading.Interlocked.Exchange(ref _state, -1);
                }
                finally { FinalAscentDiskFile.Forget(); }
            });
        }

        /// <summary>
        /// Call once per frame on the main thread. In state 2 it creates the Builder lazily from
        /// the read set and steps it within Budget; once Step returns true, the state ends as 3 or
        /// -1. In every state it also checks for the one-time failure warning.
        /// </summary>
        internal void Tick()
        {
            if (_state == 2)
            {
                try
                {
                    if (_builder == null) _builder = new Builder(this, _set);
                    if (_builder.Step(Budget))
                    {
                        // Dropping the builder also drops its mesh and material dictionaries; the
                        // built templates keep the objects they use.
                        _builder = null;
                        _set = null;                  // the built objects are all that counts
                        _state = _templates.Count > 0 ? 3 : -1;
                        // The read succeeded but every tree failed to yield a template, so this is
                        // reported as a distinct error.
                        if (_state == -1) _error = "read, but no template could be built";
                    }
                }
                catch (Exception ex)                  // from building itself, not from the read
                {
                    // Templates added before the exception stay in the list, but state -1 keeps
                    // Ready false.
                    _builder = null;
                    _set = null;
                    _error = ex.GetType().Name + ": " + ex.Message;
                    _state = -1;
                }
            }
            // Failures from the pool thread in Warm are reported here too, since this check runs
            // in every state.
            if (_state == -1 && !_told)
            {
                _told = true;
                // The warning is built as label, then what, then the error in parentheses, then
                // Fallback appended unchanged.
                Plugin.Log.LogWarning("[FinalAscent] " + _family.Label + ": the " + _family.What + " could not be read from disk (" + _error + ")" + _family.Fallback);
            }
        }

        /// <summary>Parent of the built templates: deactivated, so none of them ever renders or collides itself.</summary>
        private Transform Attic()
        {
            // Created on the first tree build; the Unity null check also recreates it if the
            // object was destroyed.
            if (_attic == null)
            {
                GameObject a = new GameObject(_family.Attic);
                // Made inactive before anything is parented to it, so every template is inactive
                // in the hierarchy from the start.
                a.SetActive(false);
                // Survives scene loads, so the templates stay available for cloning.
                Object.DontDestroyOnLoad(a);
                _attic = a.transform;
            }
            return _attic;
        }

        /// <summary>One node down, depth-first, each parent before its children - the order of the build.</summary>
        private static GameObject MakeGo(FinalAscentShroomTreeData.Go d, Transform parent, Dictionary<string, Mesh> meshes, Dictionary<string, Material> mats, Dictionary<string, Renderer> renderers, List<KeyValuePair<GameObject, FinalAscentShroomTreeData.Lod>> lods, string rootName, Family family)
        {
            // Builds one node and, recursively, its subtree. Pos and Scl supply three floats each,
            // and Rot supplies four in x, y, z, w order.
            GameObject go = new GameObject(d.Name);
            go.layer = d.Layer;
            // The local values are assigned after parenting, so they are taken relative to the
            // parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(d.Pos[0], d.Pos[1], d.Pos[2]);
            go.transform.localRotation = new Quaternion(d.Rot[0], d.Rot[1], d.Rot[2], d.Rot[3]);
            go.transform.localScale = new Vector3(d.Scl[0], d.Scl[1], d.Scl[2]);
            Mesh m;
            // A missing or unknown mesh key leaves the node without a MeshFilter rather than
            // failing.
            if (d.MeshKey != null && meshes.TryGetValue(d.MeshKey, out m)) go.AddComponent<MeshFilter>().sharedMesh = m;
            if (d.HasRenderer)
            {
                MeshRenderer r = go.AddComponent<MeshRenderer>();
                // One slot per recorded key keeps slot positions aligned with submeshes; unknown
                // keys, and materials that MakeMaterial could not build, leave null slots.
                Material[] mm = new Material[d.MaterialKeys.Length];
                for (int i = 0; i < mm.Length; i++)
                {
                    Material mt;
                    mm[i] = d.MaterialKeys[i] != null && mats.TryGetValue(d.MaterialKeys[i], out mt) ? mt : null;
                }
                r.sharedMaterials = mm;
                // The clamp keeps the value within the four ShadowCastingMode values.
                r.shadowCastingMode = (ShadowCastingMode)Mathf.Clamp(d.CastShadows, 0, 3);
                r.receiveShadows = d.ReceiveShadows;
                r.enabled = d.RendererEnabled;
                // Registered so that MakeLod can resolve this tree's LOD levels; a later node with
                // the same key replaces the earlier renderer.
                if (d.RendererKey != null) renderers[d.RendererKey] = r;
            }
            Mesh cm;
            // The collider is added only when its mesh was built; otherwise the node gets no
            // collider at all.
            if (d.HasCollider && d.ColliderMeshKey != null && meshes.TryGetValue(d.ColliderMeshKey, out cm))
            {
                MeshCollider c = go.AddComponent<MeshCollider>();
                // Negative Cooking means the default, the same rule Hulls uses when it bakes.
                c.cookingOptions = (MeshColliderCookingOptions)(d.Cooking >= 0 ? d.Cooking : DefaultCooking);
                c.convex = d.Convex;                  // set before the mesh is linked
                c.sharedMesh = cm;                    // the pre-baked hull is picked up
                c.isTrigger = d.Trigger;
                c.enabled = d.ColliderEnabled;
            }
            // rootName is the tree root's name for every node of the tree, passed down unchanged
            // through the recursion.
            if (family.Before != null) family.Before(d, go, rootName);
            // LOD groups are only collected here; the caller builds them after the whole tree
            // exists.
            if (d.Lod != null) lods.Add(new KeyValuePair<GameObject, FinalAscentShroomTreeData.Lod>(go, d.Lod));
            foreach (FinalAscentShroomTreeData.Go k in d.Kids) MakeGo(k, go.transform, meshes, mats, renderers, lods, rootName, family);
            if (family.After != null) family.After(d, go);
            // The active flag is applied last, after the children and both hooks have run.
            go.SetActive(d.Active);
            return go;
        }

        /// <summary>LODGroup after the children - the renderers it refers to do not exist until now.</summary>
        private static void MakeLod(GameObject go, FinalAscentShroomTreeData.Lod d, Dictionary<string, Renderer> renderers)
        {
            LODGroup g = go.AddComponent<LODGroup>();
            // Heights, Renderers and Widths are indexed together, so Renderers and Widths need at
            // least as many entries as Heights.
            LOD[] lods = new LOD[d.Heights.Length];
            for (int i = 0; i < lods.Length; i++)
            {
                List<Renderer> rs = new List<Renderer>();
                foreach (string k in d.Renderers[i])
                {
                    Renderer r;
                    // Keys without a registered renderer are dropped, so a level can end up with
                    // no renderers.
                    if (k != null && renderers.TryGetValue(k, out r) && r != null) rs.Add(r);
                }
                lods[i] = new LOD(d.Heights[i], rs.ToArray()) { fadeTransitionWidth = d.Widths[i] };
            }
            // The recorded fade mode is cast straight to the enum.
            g.fadeMode = (LODFadeMode)d.FadeMode;
            g.animateCrossFading = d.Animate;
            g.SetLODs(lods);
            g.localReferencePoint = new Vector3(d.RefPoint[0], d.RefPoint[1], d.RefPoint[2]);
            g.size = d.Size;
        }

        /// <summary>
        /// Builds a Mesh from flat float arrays for d.Count vertices: three floats per position and
        /// normal, four per tangent and color, two per UV. For example, a Count of 2 reads 6
        /// position floats and 8 color floats.
        /// </summary>
        private static Mesh MakeMesh(FinalAscentShroomTreeData.MeshData d)
        {
            Mesh m = new Mesh { name = d.Name };
            // 16-bit indices reach only 65535, so larger meshes switch to 32-bit indices.
            if (d.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(V3(d.Pos, d.Count));
            if (d.Nrm != null) m.SetNormals(V3(d.Nrm, d.Count));
            if (d.Tan != null) m.SetTangents(V4(d.Tan, d.Count));
            if (d.Col != null)
            {
                List<Color> cs = new List<Color>(d.Count);
                for (int i = 0; i < d.Count; i++) cs.Add(new Color(d.Col[i * 4], d.Col[i * 4 + 1], d.Col[i * 4 + 2], d.Col[i * 4 + 3]));
                m.SetColors(cs);
            }
            if (d.Uv0 != null) m.SetUVs(0, V2(d.Uv0, d.Count));
            if (d.Uv1 != null) m.SetUVs(1, V2(d.Uv1, d.Count));
            // Subs, Topologies and Bases are read by the same index, so all three need
            // d.Subs.Count entries.
            m.subMeshCount = d.Subs.Count;
            for (int i = 0; i < d.Subs.Count; i++)
            {
                // A recorded topology of 0 maps to Triangles; any other value is cast directly.
                MeshTopology topo = (MeshTopology)(d.Topologies[i] == 0 ? (int)MeshTopology.Triangles : d.Topologies[i]);
                // Bounds are not computed per submesh; they are computed once below, after all
                // index lists are set.
                m.SetIndices(d.Subs[i], topo, i, false, d.Bases[i]);
            }
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Each helper reads n times its stride floats, so a shorter array throws; in the builder,
        /// that exception is caught by Tick.
        /// </summary>
        private static List<Vector3> V3(float[] f, int n) { List<Vector3> v = new List<Vector3>(n); for (int i = 0; i < n; i++) v.Add(new Vector3(f[i * 3], f[i * 3 + 1], f[i * 3 + 2])); return v; }
        private static List<Vector4> V4(float[] f, int n) { List<Vector4> v = new List<Vector4>(n); for (int i = 0; i < n; i++) v.Add(new Vector4(f[i * 4], f[i * 4 + 1], f[i * 4 + 2], f[i * 4 + 3])); return v; }
        private static List<Vector2> V2(float[] f, int n) { List<Vector2> v = new List<Vector2>(n); for (int i = 0; i < n; i++) v.Add(new Vector2(f[i * 2], f[i * 2 + 1])); return v; }

        /// <summary>The material on its own - for others to build a single material from disk data.</summary>
        internal static Material FromDisk(FinalAscentShroomTreeData.MatData data)
        {
            // A null argument yields null, with no lookup.
            if (data == null) return null;
            // Wraps the one material in a throwaway set, so its textures are first looked up among
            // the textures already loaded.
            ScanPictures(new FinalAscentShroomTreeData.Set { Materials = { { data.Name, data } } });
            Material m = MakeMaterial(data);
            // The Invalid keywords are enabled only on this path, after MakeMaterial has set
            // shaderKeywords; builder materials do not get them.
            if (m != null) foreach (string k in data.Invalid) m.EnableKeyword(k);
            return m;
        }

        /// <summary>
        /// Without a shader the result is null and a warning is logged; MakeGo then leaves that
        /// material slot empty.
        /// </summary>
        private static Material MakeMaterial(FinalAscentShroomTreeData.MatData d)
        {
            Shader sh = FindShader(d.Shader);
            if (sh == null) { Plugin.Log.LogWarning("[FinalAscent] Disk reader: shader '" + d.Shader + "' for '" + d.Name + "' not found."); return null; }
            Material m = new Material(sh) { name = d.Name + " (Platte)" };
            // Properties the shader does not have are skipped silently, for floats and colors
            // alike.
            foreach (KeyValuePair<string, float> f in d.Floats) if (m.HasProperty(f.Key)) m.SetFloat(f.Key, f.Value);
            foreach (KeyValuePair<string, float[]> c in d.Colors) if (m.HasProperty(c.Key)) m.SetColor(c.Key, new Color(c.Value[0], c.Value[1], c.Value[2], c.Value[3]));
            foreach (FinalAscentShroomTreeData.TexRef t in d.Textures)
            {
                if (!m.HasProperty(t.Property)) continue;
                // A null texture name keeps the shader's texture but still applies the recorded
                // scale and offset.
                if (t.Name != null)
                {
                    Texture tx = Picture(t);
                    if (tx != null) m.SetTexture(t.Property, tx);
                }
                m.SetTextureScale(t.Property, new Vector2(t.Scale[0], t.Scale[1]));
                m.SetTextureOffset(t.Property, new Vector2(t.Offset[0], t.Offset[1]));
            }
            // Assigning shaderKeywords replaces the whole keyword set, after all properties have
            // been set.
            m.shaderKeywords = d.Keywords;
            // A negative Queue keeps the shader's own render queue.
            if (d.Queue >= 0) m.renderQueue = d.Queue;
            return m;
        }

        /// <summary>
        /// Process-wide caches keyed by shader name and by texture file and path id; they can also
        /// hold null results.
        /// </summary>
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, Texture> Pictures = new Dictionary<string, Texture>();

        /// <summary>The shader for the recorded name: Shader.Find first, then any loaded shader of that name.</summary>
        private static Shader FindShader(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Shader s;
            // A cached null, or a shader that has since been destroyed, is looked up again.
            if (Shaders.TryGetValue(name, out s) && s != null) return s;
            Shader f = Shader.Find(name);
            // Resources.FindObjectsOfTypeAll also returns loaded shaders that are not in any
            // scene.
            if (f == null)
                foreach (Shader x in Resources.FindObjectsOfTypeAll<Shader>())
                    if (x != null && x.name == name) { f = x; break; }
            Shaders[name] = f;
            return f;
        }
        /// <summary>
        /// For example, File "a.assets" with PathId 12 gives the key "a.assets:12".
        /// </summary>
        private static string Key(FinalAscentShroomTreeData.TexRef t) { return t.File + ":" + t.PathId; }

        /// <summary>
        /// One pass over every texture the game has loaded, for every texture of this set that
        /// is still missing, matched by name.
        /// </summary>
        private static void ScanPictures(FinalAscentShroomTreeData.Set set)
        {
            // Texture names are compared without regard to case.
            Dictionary<string, List<FinalAscentShroomTreeData.TexRef>> wanted = new Dictionary<string, List<FinalAscentShroomTreeData.TexRef>>(StringComparer.OrdinalIgnoreCase);
            foreach (FinalAscentShroomTreeData.MatData m in set.Materials.Values)
            {
                if (m == null) continue;
                foreach (FinalAscentShroomTreeData.TexRef t in m.Textures)
                {
                    // Keys already in Pictures are skipped, even when Picture cached them as null,
                    // so a texture that failed from disk is not scanned for again.
                    if (t.Name == null || Pictures.ContainsKey(Key(t))) continue;
                    List<FinalAscentShroomTreeData.TexRef> list;
                    if (!wanted.TryGetValue(t.Name, out list)) { list = new List<FinalAscentShroomTreeData.TexRef>(); wanted[t.Name] = list; }
                    list.Add(t);
                }
            }
            if (wanted.Count == 0) return;
            // One scan over all loaded textures serves every wanted name at once.
            Texture[] all = Resources.FindObjectsOfTypeAll<Texture>();
            foreach (Texture t in all)
            {
                if (t == null) continue;
                List<FinalAscentShroomTreeData.TexRef> list;
                if (!wanted.TryGetValue(t.name, out list)) continue;
                // Every reference with this name gets the first loaded texture found; removing the
                // name keeps later textures with the same name from replacing it.
                foreach (FinalAscentShroomTreeData.TexRef r in list) Pictures[Key(r)] = t;
                wanted.Remove(t.name);
                if (wanted.Count == 0) break;
            }
        }

        private static Texture Picture(FinalAscentShroomTreeData.TexRef t)
        {
            string key = Key(t);
            Texture picture;
            // A cached null is not returned; the disk read is attempted again on each call.
            if (Pictures.TryGetValue(key, out picture) && picture != null) return picture;
            Texture d = DiskPicture(t);
            Pictures[key] = d;                        // null = not there
            return d;
        }

        /// <summary>
        /// The file's own texture: from the serialized file, its pixel data raw or from the
        /// external stream file. Crunched formats are skipped.
        /// </summary>
        private static Texture DiskPicture(FinalAscentShroomTreeData.TexRef t)
        {
            try
            {
                // Root is set again because this also runs through FromDisk, without Warm.
                FinalAscentDiskFile.Root = Application.dataPath;
                Dictionary<string, object> x = FinalAscentDiskFile.Get(t.File).Read(t.PathId);
                int w = FinalAscentDiskData.I(x, "m_Width"), h = FinalAscentDiskData.I(x, "m_Height");
                int fmt = FinalAscentDiskData.I(x, "m_TextureFormat"), mips = FinalAscentDiskData.I(x, "m_MipCount");
                // A m_ColorSpace of 0 is passed to the Texture2D constructor as its linear flag.
                bool linear = FinalAscentDiskData.I(x, "m_ColorSpace") == 0;
                if (fmt == 28 || fmt == 29 || fmt == 64 || fmt == 65)     // crunched formats
                {
                    Plugin.Log.LogWarning(Tag + " Disk reader: texture '" + t.Name + "' is compressed (format " + fmt + ") - skipped.");
                    return null;
                }
                byte[] data = FinalAscentDiskData.Bytes(x, "image data");
                // Empty inline data means the pixels are in the external stream file, at the
                // recorded path, offset and size.
                if (data.Length == 0)
                {
                    Dictionary<string, object> s = FinalAscentDiskData.Map(x, "m_StreamData");
                    data = FinalAscentDiskFile.Stream(FinalAscentDiskData.S(s, "path"), FinalAscentDiskData.L(s, "offset"), FinalAscentDiskData.L(s, "size"));
                }
                Texture2D tex = new Texture2D(w, h, (TextureFormat)fmt, mips, linear) { name = t.Name + " (Platte)" };
                // Any failure from here on, such as a byte count that does not fit the format and
                // size, is caught below and yields null.
                tex.LoadRawTextureData(data);
                // Uploads without regenerating mipmaps and marks the texture as no longer
                // readable, which releases its CPU-side copy.
                tex.Apply(false, true);
                Dictionary<string, object> s2 = FinalAscentDiskData.Map(x, "m_TextureSettings");
                // The stored sampler settings are cast straight to their enums and applied after
                // the upload.
                tex.filterMode = (FilterMode)FinalAscentDiskData.I(s2, "m_FilterMode");
                tex.anisoLevel = FinalAscentDiskData.I(s2, "m_Aniso");
                tex.wrapModeU = (TextureWrapMode)FinalAscentDiskData.I(s2, "m_WrapU");
                tex.wrapModeV = (TextureWrapMode)FinalAscentDiskData.I(s2, "m_WrapV");
                Plugin.Log.LogInfo(Tag + " Disk reader: texture '" + t.Name + "' fetched from disk (" + w + "x" + h + ", format " + fmt + ").");
                return tex;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[FinalAscent] Disk reader: texture '" + t.Name + "' not readable (" + e.Message + ").");
                return null;
            }
        }

        /// <summary>The step-by-step build within a time budget per call, with the hulls baked on a pool thread.</summary>
        private sealed class Builder
        {
            /// <summary>
            /// The phases run in this order. Meshes come first because the bake needs their
            /// instance ids and the trees need the meshes, materials come before the trees, and the
            /// bake finishes before any collider is assigned, so assignment reuses the baked data.
            /// </summary>
            private const int MeshPhase = 0;
            private const int PictureStep = 1;
            private const int MaterialPhase = 2;
            private const int BakeStep = 3;
            private const int TreeStep = 4;
            private const int DonePhase = 5;

            internal Builder(FinalAscentDiskStock stock, FinalAscentShroomTreeData.Set set)
            {
                _stock = stock;
                _set = set;
                string who = stock._family.Label;
                // Copied into lists so that _next can resume from the same position across Step
                // calls.
                _meshData = new List<KeyValuePair<string, FinalAscentShroomTreeData.MeshData>>(set.Meshes);
                _matData = new List<KeyValuePair<string, FinalAscentShroomTreeData.MatData>>(set.Materials);
                if (!string.Equals(set.Version, "6000.3.15f1", StringComparison.Ordinal))
                    Plugin.Log.LogWarning("[FinalAscent] " + who + ": the game is built with Unity " + set.Version + ", the blueprints are for 6000.3.15f1 - trying anyway.");
                foreach (string p in set.Problems) Plugin.Log.LogWarning("[FinalAscent] " + who + ": " + p);
                if (stock._family.Loaded != null) stock._family.Loaded(set);
                // Clearing here means a new build never mixes with templates or outlines from an
                // earlier one.
                stock._templates.Clear();
                stock._outlines.Clear();
            }

            internal bool Step(float budget)
            {
                float t0 = Time.realtimeSinceStartup;
                // Work returns false while the bake is still running, which ends this Step until
                // the next Tick. Since the budget is checked after the work, each call does at
                // least one unit.
                while (_phase < DonePhase && Work())
                    if (Time.realtimeSinceStartup - t0 >= budget) break;
                if (_phase < DonePhase) return false;
                string who = _stock._family.Label;
                // A bake error is only logged as a warning; the colliders are still built and cook
                // when their mesh is assigned.
                if (_bakeError != null) Plugin.Log.LogWarning("[FinalAscent] " + who + ": hulls not pre-baked (" + _bakeError + ") - they are baked on assignment.");
                Plugin.Log.LogInfo("[FinalAscent] " + who + ": " + _stock._templates.Count + " " + _stock._family.What + " built from disk: " + string.Join(", ", _stock._templates.ConvertAll(delegate(GameObject t) { return t.name; }).ToArray()));
                return true;
            }

            /// <summary>One step forward; false while waiting for the bake or once nothing is left.</summary>
            private bool Work()
            {
                switch (_phase)
                {
                    case MeshPhase:
                        // _next is shared by the mesh, material and tree phases and is reset at
                        // each change of phase.
                        if (_next >= _meshData.Count) { _phase = PictureStep; _next = 0; return true; }
                        KeyValuePair<string, FinalAscentShroomTreeData.MeshData> mk = _meshData[_next++];
                        // A null entry is skipped, so nodes that name this key get no mesh.
                        if (mk.Value != null) _meshes[mk.Key] = MakeMesh(mk.Value);
                        return true;
                    case PictureStep:
                        ScanPictures(_set);
                        _phase = MaterialPhase;
                        return true;
                    case MaterialPhase:
                        if (_next >= _matData.Count) { _phase = BakeStep; _next = 0; return true; }
                        KeyValuePair<string, FinalAscentShroomTreeData.MatData> mtf = _matData[_next++];
                        if (mtf.Value != null) _mats[mtf.Key] = MakeMaterial(mtf.Value);
                        return true;
                    case BakeStep:
                        // The first visit starts the bake. Later visits return false until the
                        // pool thread sets _baked, giving up the rest of the frame.
                        if (!_baking) { StartBake(); return true; }
                        if (!_baked) return false;
                        _phase = TreeStep;
                        return true;
                    case TreeStep:
                        if (_next >= _set.Trees.Count) { _phase = DonePhase; return true; }
                        FinalAscentShroomTreeData.Go root = _set.Trees[_next++];
                        // Each tree gets its own renderer map and LOD list, so renderer keys are
                        // only resolved within one tree.
                        Dictionary<string, Renderer> rs = new Dictionary<string, Renderer>();
                        List<KeyValuePair<GameObject, FinalAscentShroomTreeData.Lod>> ls = new List<KeyValuePair<GameObject, FinalAscentShroomTreeData.Lod>>();
                        GameObject made = MakeGo(root, _stock.Attic(), _meshes, _mats, rs, ls, root.Name, _stock._family);
                        foreach (KeyValuePair<GameObject, FinalAscentShroomTreeData.Lod> l in ls) MakeLod(l.Key, l.Value, rs);
                        _stock._templates.Add(made);
                        // Outlines are keyed by the built object; trees without an outline get no
                        // entry.
                        if (root.Outline != null) _stock._outlines[made] = root.Outline;
                        return true;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Every collider mesh the trees will assign, cooked on a pool thread (keyed by the
            /// mesh's instance id, each mesh/convex/cooking combination once) so that the main
            /// thread does not cook them itself. An exception there is only reported: a collider
            /// that was not baked cooks on assignment.
            /// </summary>
            private void StartBake()
            {
                // Setting _baking first means the bake is queued once only.
                _baking = true;
                List<int> ids = new List<int>();
                List<bool> convex = new List<bool>();
                List<int> cooking = new List<int>();
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                // The instance ids and flags are gathered here on the main thread; only these
                // plain values are passed to the pool thread.
                foreach (FinalAscentShroomTreeData.Go t in _set.Trees) Hulls(t, ids, convex, cooking, seen);
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    // An exception stops the remaining bakes; finally still sets _baked, so the
                    // builder never waits forever.
                    try { for (int i = 0; i < ids.Count; i++) Physics.BakeMesh(ids[i], convex[i], (MeshColliderCookingOptions)cooking[i]); }
                    catch (Exception e) { _bakeError = e.GetType().Name + ": " + e.Message; }
                    finally { _baked = true; }
                });
            }

            private void Hulls(FinalAscentShroomTreeData.Go d, List<int> ids, List<bool> convex, List<int> cooking, HashSet<string> seen)
            {
                Mesh m;
                if (d.HasCollider && d.ColliderMeshKey != null && _meshes.TryGetValue(d.ColliderMeshKey, out m) && m != null)
                {
                    // For example, key "trunk" with Convex true and Cooking -1 gives
                    // "trunk|True|30". The same mesh with Convex false forms a new key and is
                    // baked again.
                    int c = d.Cooking >= 0 ? d.Cooking : DefaultCooking;
                    if (seen.Add(d.ColliderMeshKey + "|" + d.Convex + "|" + c)) { ids.Add(m.GetInstanceID()); convex.Add(d.Convex); cooking.Add(c); }
                }
                foreach (FinalAscentShroomTreeData.Go k in d.Kids) Hulls(k, ids, convex, cooking, seen);
            }

            private readonly FinalAscentDiskStock _stock;
            private readonly FinalAscentShroomTreeData.Set _set;
            private readonly List<KeyValuePair<string, FinalAscentShroomTreeData.MeshData>> _meshData;
            private readonly List<KeyValuePair<string, FinalAscentShroomTreeData.MatData>> _matData;
            private int _phase, _next;
            private bool _baking;
            /// <summary>
            /// Volatile because the pool thread writes it and the main thread polls it on each
            /// Step.
            /// </summary>
            private volatile bool _baked;
            private string _bakeError;
            private readonly Dictionary<string, Mesh> _meshes = new Dictionary<string, Mesh>();
            private readonly Dictionary<string, Material> _mats = new Dictionary<string, Material>();
        }
    }
}
