using System.IO;
using UnityEngine;

namespace TrueFinalAscent;

// === TrueFinalAscent: the hand-made tools, dressed from Meshy ===
// Every climbing tool gets its own bundled model in place of the template's meshes.
// Each tool stays exactly what it is: the pickaxe stays a pickaxe, logic and all.
//
// A Meshy bundle's own shader is not used: each tool gets a copy of the template's material instead,
// with each bundled texture put into the slot that carries it.
internal static class FinalAscentMeshyLook
{
    private static readonly string[] BaseSlots = { "_MainTex", "_BaseMap", "_BaseTexture", "_Texture", "_Albedo", "_BaseColorMap" };
    private static readonly string[] NormalSlots = { "_BumpMap", "_NormalMap", "_Normal" };
    /// <summary>
    /// Names of the generated model objects. The hold patch recognizes a dressed tool by its hull's
    /// GameObject name being in this set.
    /// </summary>
    internal static readonly System.Collections.Generic.HashSet<string> Models = new System.Collections.Generic.HashSet<string>();

    // The model hangs from the centre of the hands, and NOT from the item's own pivot - the pivots of the old tools vary between models.
    internal sealed class Fit
    {
        internal string Bundle, What, Model;
        /// <summary>
        /// Maps the template's bounds, taken in the item root's space, to the scale factor applied
        /// to the model.
        /// </summary>
        internal System.Func<Bounds, float> Height;
        internal float GripAt;     // where the hands grip, measured up the model
        internal float Girth;      // how far each hand sits from the grip
        /// <summary>
        /// Builds the collider on the new model object. It becomes the item's only collider.
        /// </summary>
        internal System.Func<GameObject, Collider> Hull;
    }

    // The tool's own model replaces the template's meshes below the hands and carries the material.
    internal static bool Dress(GameObject made, Item item, Fit fit)
    {
        string tag = "[FinalAscent] " + fit.What + ":";
        string path = Path.Combine(Path.GetDirectoryName(typeof(FinalAscentMeshyLook).Assembly.Location) ?? ".", fit.Bundle);
        // Every return before the template's meshes are destroyed leaves the item exactly as it
        // was, so the template serves as the placeholder.
        if (!File.Exists(path)) { Plugin.Log.LogInfo(tag + " '" + fit.Bundle + "' not included - placeholder."); return false; }
        AssetBundle bundle = AssetBundle.LoadFromFile(path);
        if (bundle == null) { Plugin.Log.LogWarning(tag + " '" + fit.Bundle + "' cannot be opened - placeholder."); return false; }
        Mesh mesh = null; Texture2D albedo = null, normal = null, icon = null;
        try
        {
            Mesh[] meshes = bundle.LoadAllAssets<Mesh>();
            // Only the first mesh is used. Textures are matched by name suffix, and a later match
            // replaces an earlier one.
            mesh = meshes.Length > 0 ? meshes[0] : null;
            foreach (Texture2D tex in bundle.LoadAllAssets<Texture2D>())
            {
                if (tex.name.EndsWith("_albedo")) albedo = tex;
                else if (tex.name.EndsWith("_normal")) normal = tex;
                else if (tex.name.EndsWith("_icon")) icon = tex;
            }
        }
        finally { bundle.Unload(false); }
        if (mesh == null || albedo == null) { Plugin.Log.LogWarning(tag + " bundle lacks mesh or texture - placeholder."); return false; }
        // The bundle was unloaded with false, so its assets live on. These flags keep an
        // unused-asset sweep from freeing them.
        foreach (Object keep in new Object[] { mesh, albedo, normal, icon }) if (keep != null) keep.hideFlags |= HideFlags.DontUnloadUnusedAsset;

        Transform root = made.transform;
        Bounds own = default; bool have = false;
        Material look = null;
        int layer = made.layer;
        foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true))
        {
            // Hands and particles are skipped so they neither shape the bounds nor lose their
            // renderers.
            if (r is ParticleSystemRenderer || Hand(r.transform, root)) continue;
            Mesh t = (r is SkinnedMeshRenderer sk) ? sk.sharedMesh : (r.GetComponent<MeshFilter>() != null ? r.GetComponent<MeshFilter>().sharedMesh : null);
            if (t == null) continue;
            // The first mesh renderer found supplies the material copied later and the layer used
            // if there is no collider.
            if (look == null) { look = r.sharedMaterial; layer = r.gameObject.layer; }
            Bounds mb = t.bounds;
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of the corner pick the sign on x, y and z. Corner 5 (binary 101)
                // is +x, -y, +z.
                Vector3 p = mb.center + Vector3.Scale(mb.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                // All eight corners are carried into root space, so rotated or scaled children
                // still give a correct axis-aligned box.
                Vector3 lp = root.InverseTransformPoint(r.transform.TransformPoint(p));
                if (!have) { own = new Bounds(lp, Vector3.zero); have = true; } else own.Encapsulate(lp);
            }
        }
        if (!have || look == null) { Plugin.Log.LogWarning(tag + " template has no mesh - placeholder."); return false; }

        // The template's own meshes go; whatever hangs under the hands stays.
        foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer || Hand(r.transform, root)) continue;
            MeshFilter mf = r.GetComponent<MeshFilter>();
            Object.DestroyImmediate(r);
            if (mf != null) Object.DestroyImmediate(mf);
        }
        bool colliderSeen = false;
        // The first collider's layer overrides the renderer's, because rays and the hook hit
        // colliders. The hull replaces every template collider.
        foreach (Collider c in made.GetComponentsInChildren<Collider>(true)) { if (!colliderSeen) { layer = c.gameObject.layer; colliderSeen = true; } Object.DestroyImmediate(c); }

        float k = fit.Height(own);
        // Transform.Find with a bare name looks only at direct children of the root.
        Transform handR = root.Find("Hand_R"), handL = root.Find("Hand_L");
        // With both hands the grip is their midpoint: (0.1,0,0) and (-0.1,0,0) give (0,0,0). Only
        // Hand_R gives its position. Otherwise the bounds centre is used.
        Vector3 grip = handR != null && handL != null ? (handR.localPosition + handL.localPosition) * 0.5f : (handR != null ? handR.localPosition : own.center);
        GameObject m = new GameObject(fit.Model); Models.Add(fit.Model); // placed under the item, not among the hands
        m.layer = layer; // rays and the hook follow the template
        Plugin.Log.LogInfo(string.Format("{0} model on layer {1} ({2}), scale {3:0.###}.", tag, LayerMask.LayerToName(layer), layer, k));
        m.transform.SetParent(root, false);
        m.transform.SetSiblingIndex(0);
        m.transform.localRotation = Quaternion.identity;
        m.transform.localScale = Vector3.one * k;
        // The model's origin sits k*GripAt below the grip, so the point GripAt up the model meets
        // the hands. With k = 0.5 and GripAt = 1.2 it sits 0.6 below.
        m.transform.localPosition = new Vector3(grip.x, grip.y - k * fit.GripAt, grip.z);
        // The hands are set around the grip, each on its own side.
        Hug(handR, grip, k * fit.Girth, Vector3.right);
        Hug(handL, grip, k * fit.Girth, Vector3.left);
        m.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer mr = m.AddComponent<MeshRenderer>();
        Material look2 = new Material(look); // the template and its model stay untouched
        foreach (string slot in BaseSlots) if (look2.HasProperty(slot)) look2.SetTexture(slot, albedo);
        foreach (string slot in NormalSlots) if (normal != null && look2.HasProperty(slot)) look2.SetTexture(slot, normal);
        foreach (string slot in new[] { "_Tint", "_BaseColor", "_Color", "_Color1", "_Color21", "_Color3" })
            if (look2.HasProperty(slot)) look2.SetColor(slot, Color.white);
        foreach (string slot in new[] { "_Texture1", "_Texture2", "_Texture3" })
            if (look2.HasProperty(slot)) look2.SetTexture(slot, Texture2D.blackTexture);
        SetFloat(look2, "_BaseTexAmount", 1f);
        SetFloat(look2, "_UseUV2", 0f);
        SetFloat(look2, "_INTERACTABLE", 1f);
        look2.EnableKeyword("_INTERACTABLE_ON");
        mr.sharedMaterial = look2;
        // One hull serves as the tool's only collider.
        Collider hull = fit.Hull(m);
        item.mainRenderer = mr;
        // An empty array, not null. The template's renderers outside the hands are gone.
        item.addtlRenderers = new Renderer[0];
        item.colliders = new[] { hull };
        if (icon != null) item.UIData.icon = icon;
        return true;
    }

    private static void SetFloat(Material sheet, string key, float value) { if (sheet.HasProperty(key)) sheet.SetFloat(key, value); }

    /// <summary>
    /// Index of the largest component, with ties going to x, then y. (1,3,3) gives 1.
    /// </summary>
    internal static int Longest(Vector3 v) => v.x >= v.y && v.x >= v.z ? 0 : v.y >= v.z ? 1 : 2;

    // True when the part is a hand or hangs under one, below the item's root.
    private static bool Hand(Transform part, Transform root)
    {
        // The walk stops at the root, so names above the item don't count.
        for (Transform t = part; t != null && t != root; t = t.parent)
            if (t.name == "Hand_R" || t.name == "Hand_L") return true;
        return false;
    }

    // Puts a hand at the given reach from the grip, keeping its own side; the height is the grip's.
    private static void Hug(Transform hand, Vector3 grip, float reach, Vector3 fallback)
    {
        if (hand == null) return;
        Vector3 away = hand.localPosition - grip;
        // Only the horizontal offset is kept, so the hand ends at the grip's height. With the hand
        // at (0.3,0.2,0), grip (0,0,0) and reach 0.1, the hand goes to (0.1,0,0).
        away.y = 0f;
        // A hand on the grip, or straight above or below it, has no side of its own and takes the
        // fallback.
        if (away.sqrMagnitude < 1e-06f) away = fallback;
        hand.localPosition = grip + away.normalized * reach;
    }
}
