using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Playables;
using Zorro.Core;

namespace TrueFinalAscent
{
    // Flash Freeze — a flat ice sheet forms at a character's feet, catches
    // them and later recedes. Each sheet is prebuilt inactive where possible;
    // a freeze only moves a pooled one and turns it on instead of
    // instantiating.


    // One frost ice sheet: a box collider on a kinematic body, with an
    // optional look quad. Spent sheets are parked in pools and reused.
    internal sealed class FinalAscentFrostSheet : MonoBehaviour
    {
        private const string RootName = "FA_FrostIce";
        private const string PoolName = "FA_FrostIcePool";
        private const int PoolMax = 4096;

        private static Transform _root;
        private static Transform _poolRoot;

        private static Mesh _quad;

        // Spent sheets ready for reuse. Look ones keep their look quad;
        // bare ones keep only the collider and kinematic body.
        private static readonly List<FinalAscentFrostSheet> PoolLook = new List<FinalAscentFrostSheet>();
        private static readonly List<FinalAscentFrostSheet> PoolBare = new List<FinalAscentFrostSheet>();
        private static readonly List<MeshRenderer> PoolVeil = new List<MeshRenderer>();
        // Every veil this class built: the pooled ones plus those in use.
        private static readonly HashSet<GameObject> Veils = new HashSet<GameObject>();
        // Spent looks awaiting the settle sweep's bury.
        private static readonly List<GameObject> Retired = new List<GameObject>();
        // Spent sheets awaiting that burial.
        private static readonly List<FinalAscentFrostSheet> RetiredSheets = new List<FinalAscentFrostSheet>();
        // Sheets sit on the map's layer; 21 when that layer has no name.
        internal static readonly int MapLayer = LayerMask.NameToLayer("Map") >= 0
            ? LayerMask.NameToLayer("Map") : 21;

        internal float Top
        {
            get { return transform.position.y; }
        }

        internal BoxCollider Box;
        internal bool Lava;
        internal Vector2 Half;           // half extents (x, z)
        private Rigidbody _body;         // kinematic, rides its transform: steps push walks
        private Transform _follow;       // the environment transform it rides while enabled, or null
        private Vector3 _offset;         // offset from the followed transform
        private MeshRenderer _shown;     // the frost's ice surface
        // Current object name, so a reuse under the same name skips renaming.
        private string _name;

        internal static int Reused;
        internal static int Built;
        internal static int VeilsReused;
        internal static int VeilsBuilt;

        internal const float LookLift = 0.02f;

        // Make one sheet of frost ice: solid, kinematic, on the map layer.
        // lava marks a sheet that is never pooled. follow ties it to the
        // environment transform it forms on, so it moves with it while
        // enabled; null is a still sheet. Sheets live under "FA_FrostIce";
        // Prebuild fills the pool, so a freeze can reuse instead of building.
        internal static FinalAscentFrostSheet Make(string name, bool lava,
            Vector3 top, Vector2 size, float depth, Transform follow,
            Material look, int lookLayer)
        {
            // Lava sheets are always built fresh and never taken from a pool. Otherwise the pool
            // is chosen by whether a look material was given, so a look request never receives a
            // bare sheet.
            var reusable = lava ? null : Pop(look != null ? PoolLook : PoolBare);
            if (reusable != null)
            {
                Reuse(reusable, name, top, size, depth, follow, look, lookLayer);
                Reused++;
                return reusable;
            }

            var obj = new GameObject(name) { layer = MapLayer };
            obj.transform.SetParent(Root(), false);
            obj.transform.position = top;
            var sheet = obj.AddComponent<FinalAscentFrostSheet>();
            sheet._name = name;
            sheet.Lava = lava;
            sheet.Half = size * 0.5f;

            // The walk-on slab hangs below the top surface.
            sheet.Box = obj.AddComponent<BoxCollider>();
            // The collider hangs entirely below the transform, so its top face is at Top. For
            // example, depth 0.4 gives center -0.2 and the box spans y-0.4 to y.
            sheet.Box.center = new Vector3(0f, -depth * 0.5f, 0f);
            sheet.Box.size = new Vector3(size.x, depth, size.y);
            sheet._body = obj.AddComponent<Rigidbody>();
            sheet._body.isKinematic = true;
            sheet._body.useGravity = false;
            obj.AddComponent<FinalAscentFrostSheetMark>().Lava = lava;

            if (follow != null)
            {
                sheet._follow = follow;
                // FixedUpdate holds this offset from the followed transform, so the sheet carries
                // what stands on it as the object moves.
                sheet._offset = top - follow.position;
            }
            // The component is enabled only when it follows something, so still sheets pay nothing
            // in FixedUpdate.
            sheet.enabled = follow != null;

            if (look != null)
            {
                // The look is given a parent, so it is not a veil and is not added to Veils.
                sheet._shown = Skin("Look", obj.transform, top, size, look, lookLayer)
                    .GetComponent<MeshRenderer>();
            }

            Built++;
            return sheet;
        }

        private static void Reuse(FinalAscentFrostSheet sheet, string name,
            Vector3 top, Vector2 size, float depth, Transform follow,
            Material look, int lookLayer)
        {
            var obj = sheet.gameObject;
            // The object is renamed only when the requested name differs.
            if (!string.Equals(sheet._name, name, StringComparison.Ordinal))
            {
                obj.name = name;
                sheet._name = name;
            }
            obj.transform.position = top;
            // Reuse only receives pooled sheets, and those are never lava, so the flag is always
            // reset here.
            sheet.Lava = false;
            sheet.Half = size * 0.5f;
            sheet.Box.center = new Vector3(0f, -depth * 0.5f, 0f);
            sheet.Box.size = new Vector3(size.x, depth, size.y);
            sheet.Box.enabled = true;
            sheet._follow = follow;
            sheet._offset = follow != null ? top - follow.position : Vector3.zero;
            sheet.enabled = follow != null;

            // A bare sheet has no look renderer, so a look material is applied only when one
            // exists.
            if (look != null && sheet._shown != null)
            {
                var shownTransform = sheet._shown.transform;
                shownTransform.gameObject.layer = lookLayer;
                shownTransform.position = top + Vector3.up * LookLift;
                shownTransform.localScale = new Vector3(size.x, 1f, size.y);
                sheet._shown.sharedMaterial = look;
            }
            // World position is kept, so the position set above survives leaving the inactive pool
            // root. Leaving that root also makes the sheet active again.
            obj.transform.SetParent(Root(), true);
        }

        private static FinalAscentFrostSheet Pop(List<FinalAscentFrostSheet> pool)
        {
            // Every entry is removed as it is visited, so dead or incomplete sheets are dropped
            // for good. An empty pool returns null and Make builds a new sheet.
            for (int i = pool.Count - 1; i >= 0; i--)
            {
                var sheet = pool[i];
                pool.RemoveAt(i);
                // These checks use Unity's null, which also catches objects the engine has
                // destroyed.
                if (sheet != null && sheet.Box != null && sheet._body != null
                    // Look sheets need a live look renderer.
                    && (pool == PoolBare || sheet._shown != null))
                    return sheet;
            }
            return null;
        }

        private struct Ghosted
        {
            internal Collider Ice;
            internal Character Who;
            internal Collider[] Parts;
            internal float Until;
            internal float Surface;
        }
        private static readonly List<Ghosted> Ghosts = new List<Ghosted>();

        internal static bool AnyGhosts { get { return Ghosts.Count > 0; } }

        internal void Retire()
        {
            // Keep the renderers for the post-solve bury. Until then no
            // body solves against this sheet.
            Box.enabled = false;
            _follow = null;
            enabled = false;
            RetiredSheets.Add(this);
        }

        internal static void Retire(GameObject look)
        {
            // Buried later by BuryRetired.
            if (look != null) Retired.Add(look);
        }

        // Lays an ice coat over a renderer's mesh using the given ice
        // materials. The coat is queued with the retired looks, so the next
        // settle sweep removes it.
        internal static void FadeCopy(Renderer face, Material[] ice)
        {
            // Without a mesh or a first ice material, no coat is made and nothing is queued.
            var mesh = face != null ? face.GetComponent<MeshFilter>() : null;
            if (mesh == null || mesh.sharedMesh == null || ice == null || ice.Length == 0
                || ice[0] == null)
                return;
            var coat = FinalAscentShockFrostShell.Coat(face.transform, mesh.sharedMesh, ice[0],
                face.gameObject.layer);
            // The coat is created with the first material, and then the full array is applied to
            // it.
            coat.GetComponent<Renderer>().sharedMaterials = ice;
            Retired.Add(coat);
        }

        // Retired sheets and looks are pooled again, or destroyed when the
        // pool is full or they cannot be reused.
        internal static void BuryRetired()
        {
            for (int i = 0; i < RetiredSheets.Count; i++)
            {
                var sheet = RetiredSheets[i];
                if (sheet == null) continue;
                // The pool is chosen by whether the sheet still has its look renderer, so Pop's
                // look check rarely has to throw entries away.
                var pool = sheet._shown != null ? PoolLook : PoolBare;
                if (sheet.Lava || pool.Count >= PoolMax)
                {
                    Destroy(sheet.gameObject);
                    continue;
                }
                // Parking under the inactive pool root deactivates the sheet, which hides it and
                // stops its collider until Reuse moves it out.
                sheet.transform.SetParent(PoolRoot(), true);
                pool.Add(sheet);
            }
            RetiredSheets.Clear();
            for (int i = 0; i < Retired.Count; i++)
            {
                var veil = Retired[i];
                if (veil == null) continue;
                MeshRenderer shown;
                // Only veils this class made without a parent are pooled. FadeCopy coats and other
                // looks are destroyed, and are taken out of Veils first so the set only tracks
                // live veils.
                if (Veils.Contains(veil) && PoolVeil.Count < PoolMax
                    && (shown = veil.GetComponent<MeshRenderer>()) != null)
                {
                    veil.transform.SetParent(PoolRoot(), true);
                    PoolVeil.Add(shown);
                }
                else
                {
                    Veils.Remove(veil);
                    Destroy(veil);
                }
            }
            Retired.Clear();
        }

        // One named quad of the shared mesh under parent, skinned with the
        // look material on the given layer. Without a parent it is a veil,
        // taken from the veil pool when one is there.
        internal static GameObject Skin(string name, Transform parent, Vector3 top,
            Vector2 size, Material look, int layer)
        {
            if (parent == null)
            {
                var veil = PopVeil(name, top, size, look, layer);
                if (veil != null)
                {
                    VeilsReused++;
                    return veil;
                }
                VeilsBuilt++;
            }
            var skin = new GameObject(name) { layer = layer };
            skin.transform.SetParent(parent != null ? parent : Root(), false);
            // The quad sits LookLift above the ice top. Unghost uses the same margin to decide
            // when feet are back above the surface.
            skin.transform.position = top + Vector3.up * LookLift;
            skin.transform.localScale = new Vector3(size.x, 1f, size.y);
            skin.AddComponent<MeshFilter>().sharedMesh = Quad();
            Renderer r = skin.AddComponent<MeshRenderer>();
            r.sharedMaterial = look;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = true;
            if (parent == null) Veils.Add(skin);
            return skin;
        }

        private static GameObject PopVeil(string name, Vector3 top, Vector2 size,
            Material look, int layer)
        {
            for (int i = PoolVeil.Count - 1; i >= 0; i--)
            {
                var r = PoolVeil[i];
                PoolVeil.RemoveAt(i);
                if (r == null) continue;
                var skin = r.gameObject;
                skin.name = name;
                skin.layer = layer;
                skin.transform.position = top + Vector3.up * LookLift;
                skin.transform.localScale = new Vector3(size.x, 1f, size.y);
                r.sharedMaterial = look;
                // The veil keeps the world position set above while leaving the inactive pool
                // root, which makes it active again.
                skin.transform.SetParent(Root(), true);
                return skin;
            }
            return null;
        }

        internal static int PooledLooks { get { return PoolLook.Count; } }
        internal static int PooledVeils { get { return PoolVeil.Count; } }

        // Build the pools ahead of time, one piece per frame, so a freeze
        // burst finds sheets and veils ready instead of creating them.
        internal static IEnumerator Prebuild(int looks, int veils)
        {
            // Each pool is capped at PoolMax, which also bounds what BuryRetired will keep.
            looks = Mathf.Min(looks, PoolMax);
            veils = Mathf.Min(veils, PoolMax);
            // One piece is built per frame, so prebuilding spreads its cost over frames instead of
            // stalling a single one.
            while (PoolLook.Count < looks)
            {
                PoolLook.Add(Spare());
                yield return null;
            }
            while (PoolVeil.Count < veils)
            {
                PoolVeil.Add(SpareVeil());
                yield return null;
            }
        }

        // A prebuilt look sheet, parked under PoolName's inactive root. Its
        // pieces match what Make builds, so Reuse can size and place it.
        private static FinalAscentFrostSheet Spare()
        {
            // The spare's size is left at the defaults. Reuse sets the box and look size, and
            // renames the object because its name differs from the requested one.
            var obj = new GameObject("FA_FrostWater") { layer = MapLayer };
            obj.transform.SetParent(PoolRoot(), false);
            var sheet = obj.AddComponent<FinalAscentFrostSheet>();
            sheet._name = obj.name;
            sheet.Lava = false;
            sheet.enabled = false;

            sheet.Box = obj.AddComponent<BoxCollider>();
            sheet._body = obj.AddComponent<Rigidbody>();
            sheet._body.isKinematic = true;
            sheet._body.useGravity = false;
            obj.AddComponent<FinalAscentFrostSheetMark>().Lava = false;

            var lookHolder = new GameObject("Look");
            lookHolder.transform.SetParent(obj.transform, false);
            lookHolder.AddComponent<MeshFilter>().sharedMesh = Quad();
            var mr = lookHolder.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = true;
            sheet._shown = mr;
            return sheet;
        }

        private static MeshRenderer SpareVeil()
        {
            var go = new GameObject("FA_FrostWaterVeil");
            go.transform.SetParent(PoolRoot(), false);
            go.AddComponent<MeshFilter>().sharedMesh = Quad();
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = true;
            Veils.Add(go);
            return r;
        }

        // New round: the old round's pools hold references to objects the
        // scene change destroyed, so drop them instead of reusing dead objects.
        internal static void ForgetPool()
        {
            // Root objects are rebuilt on demand, because Root and PoolRoot test for destroyed
            // transforms.
            PoolLook.Clear();
            PoolBare.Clear();
            PoolVeil.Clear();
            Veils.Clear();
        }

        private void FixedUpdate()
        {
            if (_follow == null) return;
            Vector3 target = _follow.position + _offset;
            // The threshold is a squared distance of 1e-6, which is 0.001 units. Smaller drift
            // does not trigger a MovePosition.
            if ((_body.position - target).sqrMagnitude > 0.000001f)
                _body.MovePosition(target);
        }
        internal void Raise(float top)
        {
            Vector3 p = transform.position;
            p.y = top;
            transform.position = p;
            // The body's position is set along with the transform, so the kinematic body does not
            // lag one physics step behind the raise.
            if (_body != null) _body.position = p;
            if (_follow != null) _offset = p - _follow.position;
        }

        // A flat (x, z) test against this sheet's own footprint and
        // band, with no physics query.
        internal bool Covers(Vector3 point, float below, float above)
        {
            Vector3 p = transform.position;
            // Half.y holds the z half extent. For example, size (4, 2) gives Half (2, 1), so a
            // point 1.5 away in z is outside.
            return Mathf.Abs(point.x - p.x) <= Half.x
                && Mathf.Abs(point.z - p.z) <= Half.y
                && point.y >= p.y - below && point.y <= p.y + above;
        }

        private static Transform Root()
        {
            if (_root == null)
                _root = new GameObject(RootName).transform;
            return _root;
        }

        private static Transform PoolRoot()
        {
            if (_poolRoot == null)
            {
                var pool = new GameObject(PoolName);
                pool.SetActive(false);
                _poolRoot = pool.transform;
            }
            return _poolRoot;
        }

        // A figure's feet: the lowest of its two foot parts. The figure's
        // own center stands in when there are none.
        internal static float Feet(Character who)
        {
            // MaxValue marks that neither foot was found, and the check below tests for it.
            float lowest = float.MaxValue;
            var parts = who.refs?.ragdoll?.partDict;
            if (parts != null)
            {
                if (parts.TryGetValue(BodypartType.Foot_L, out var left) && left != null)
                    lowest = Mathf.Min(lowest, left.transform.position.y);
                if (parts.TryGetValue(BodypartType.Foot_R, out var right) && right != null)
                    lowest = Mathf.Min(lowest, right.transform.position.y);
            }
            // When neither foot part is found, the figure's center height is used instead.
            if (lowest != float.MaxValue) return lowest;
            return who.Center.y;
        }

        // Set the figure's body on top of the given surface with one warp,
        // sent over its own photon view to everyone.
        internal static void Lift(Character me, float surface, string why)
        {
            if (me == null || me.refs?.view == null) return;
            // Carry the figure to its form's own stance: the warp lands
            // feet-down, and keeping the standing figure's own center
            // height above the feet would warp with a drop in it.
            Vector3 center = me.Center;
            Vector3 where = new Vector3(center.x,
                surface + (center.y - Feet(me)) + 0.15f, center.z);
            // Unconditional: this line is the only record of the move.
            Plugin.Log.LogInfo(
                $"[FinalAscent] Flash Freeze: own figure set onto the {why} ice "
                + $"({center.y:F1} -> {where.y:F1}).");
            // Begin and End stay paired through try/finally, so End still runs if the RPC throws.
            FinalAscentTraceCause.Begin("shockfrost");
            try
            {
                // RpcTarget.All also runs the warp on the sending client.
                me.refs.view.RPC("WarpPlayerRPC", RpcTarget.All, where, false);
            }
            finally { FinalAscentTraceCause.End(); }
        }

        // Let figures pass through this sheet: every collider of a figure
        // inside the sheet's footprint and band ignores the sheet's box
        // until Unghost returns them.
        internal void Ghost(float depth, float minHead = float.NegativeInfinity)
        {
            for (int i = 0; i < Character.AllCharacters.Count; i++)
            {
                var who = Character.AllCharacters[i];
                // A figure already ghosted against this same box is skipped, so it never gets two
                // entries that would release it twice.
                if (who == null || IsGhosted(who) || who.Head.y < minHead) continue;
                Vector3 center = who.Center;
                // Only a figure whose center or feet lie on the ice's
                // footprint, at most depth below its surface, is let through.
                if (!Covers(center, depth, 0f)
                    && !Covers(new Vector3(center.x, Feet(who), center.z), depth, 0f))
                    continue;
                // Every collider under the figure, the ragdoll body's
                // included.
                var parts = who.GetComponentsInChildren<Collider>();
                foreach (var part in parts)
                    if (part != null) Physics.IgnoreCollision(Box, part, true);
                // Let go once the figure stands back above the sheet's
                // surface, or once the timer runs out.
                Ghosts.Add(new Ghosted { Ice = Box, Who = who, Parts = parts,
                    Until = Time.time + GhostFor, Surface = Top });
            }
        }

        private bool IsGhosted(Character who)
        {
            for (int i = 0; i < Ghosts.Count; i++)
                if (Ghosts[i].Who == who && Ghosts[i].Ice == Box) return true;
            return false;
        }

        private const float GhostFor = 3f;

        // Release: every ghost, or only those whose figure is gone, whose
        // time is up or whose feet are back above the surface.
        internal static void Unghost(bool all)
        {
            // The loop runs backward so RemoveAt does not skip the next entry.
            for (int i = Ghosts.Count - 1; i >= 0; i--)
            {
                Ghosted g = Ghosts[i];
                // Gone, or standing back on its own ground.
                if (!all && g.Who != null && g.Ice != null
                    && Time.time < g.Until && Feet(g.Who) < g.Surface + LookLift)
                    continue;
                // If the ice is gone, there is no pair left to restore and the entry is simply
                // dropped.
                if (g.Ice != null)
                    foreach (var part in g.Parts)
                        if (part != null) Physics.IgnoreCollision(g.Ice, part, false);
                Ghosts.RemoveAt(i);
            }
        }

        public FinalAscentFrostSheet() { }

        internal static Mesh QuadMesh()
        {
            return Quad();
        }

        // A shared 1x1 quad in XZ facing up, made once; scaling supplies
        // the extent.
        private static Mesh Quad()
        {
            if (_quad != null) return _quad;
            _quad = new Mesh { name = "FA_FrostQuad" };
            _quad.vertices = new[]
            {
                new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f),
                new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, -0.5f)
            };
            _quad.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(0f, 1f),
                new Vector2(1f, 1f), new Vector2(1f, 0f)
            };
            _quad.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            _quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            // The bounds are recomputed after the vertices are set, so culling uses the unit quad.
            _quad.RecalculateBounds();
            return _quad;
        }
    }
}
