using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// === TrueFinalAscent: the Meshy tools, held like the tools they are ===
// Patched as a Postfix: after every SetState the hull ignores the holder's own colliders only while the item is held,
// so a held tool never collides with the one carrying it, and once it is put down the collisions count again.
[HarmonyPatch(typeof(Item), nameof(Item.SetState))]
internal static class FinalAscentMeshyHold
{
    /// <summary>
    /// Each hull maps to the exact colliders it was set to ignore, so that same set is restored
    /// later even if the holder's colliders change.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Collider, Collider[]> Ignored = new System.Collections.Generic.Dictionary<Collider, Collider[]>();

    private static void Postfix(Item __instance, ItemState setState)
    {
        Collider[] cols = __instance.colliders;
        if (cols == null || cols.Length != 1 || cols[0] == null || !FinalAscentMeshyLook.Models.Contains(cols[0].gameObject.name)) return;
        Collider hull = cols[0];
        // Any earlier ignore is undone on every state change first, so a drop or a handover never
        // leaves old pairs ignored.
        if (Ignored.TryGetValue(hull, out Collider[] before)) { Set(hull, before, false); Ignored.Remove(hull); }
        Character holder = __instance.holderCharacter;
        if (setState != ItemState.Held || holder == null) return;
        // Unity objects destroyed with their scene compare equal to null. The dictionary is swept
        // only once it holds more than 16 entries.
        if (Ignored.Count > 16) { var gone = new System.Collections.Generic.List<Collider>(); foreach (Collider k in Ignored.Keys) if (k == null) gone.Add(k); foreach (Collider k in gone) Ignored.Remove(k); } // hulls that went away with their scene are dropped
        Collider[] others = holder.GetComponentsInChildren<Collider>(true);
        Set(hull, others, true);
        Ignored[hull] = others;
    }

    private static void Set(Collider hull, Collider[] others, bool ignore)
    {
        // Disabled colliders are skipped both when ignoring and when restoring.
        foreach (Collider c in others)
            if (c != null && c != hull && hull.enabled && c.enabled) Physics.IgnoreCollision(hull, c, ignore);
    }
}
