using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent;

/// <summary>
/// Frozen luggage and loose items near the camera wear a client-local ice shell
/// while the freeze holds. Opening a frozen bag gives the local opener some cold,
/// and its shell shatters when it opens.
/// </summary>
internal static class FinalAscentShockFrostShell {
    private const string Tag = "[FinalAscent] Flash Freeze:";
    /// <summary>
    /// Seconds between sweeps.
    /// </summary>
    private const float Every    = 0.5f;
    private const float Range    = 120f;   // shell radius around the camera
    /// <summary>
    /// Scaled by ColdScale, then snapped. The log shows it times 100, so 0.10 that stays 0.10 logs
    /// +10.
    /// </summary>
    private const float OpenCold = 0.10f;  // grid-snapped on the spend
    /// <summary>
    /// At most 12 new shells per frame.
    /// </summary>
    private const int MostPerTick = 12;
    /// <summary>
    /// Seconds. 0.002 is 2 ms, turned into Stopwatch ticks below.
    /// </summary>
    private const double CoatBudget = 0.002;

    /// <summary>
    /// Each coated root with its shells. A destroyed root stays as a key until the next sweep.
    /// </summary>
    private static readonly Dictionary<Component, List<GameObject>> Worn = new();
    private static readonly HashSet<Component> Want = new();
    private static readonly List<Component> Drop = new();
    private static readonly List<MeshRenderer> Found = new();
    /// <summary>
    /// Squared distance to each root not yet worn, sorted nearest first. _dueAt is the next entry
    /// to coat.
    /// </summary>
    private static readonly List<KeyValuePair<float, Component>> Due = new();
    private static readonly Comparison<KeyValuePair<float, Component>> Nearer =
        (a, b) => a.Key.CompareTo(b.Key);
    private static readonly Stack<List<GameObject>> Spare = new();
    private static int _dueAt;
    // One shared material array per sub-mesh count for the current shell material,
    // rebuilt only when that material changes.
    private static UnityEngine.Material _shellSetsOf;
    /// <summary>
    /// Nine slots: counts 1 to 8 are shared, and slot 0 stays unused because the count is at least
    /// 1.
    /// </summary>
    private static readonly UnityEngine.Material[][] ShellSets = new UnityEngine.Material[9][];
    private static float _next;
    // Per-frame guard: the same bag's open is handled once a frame.
    private static int _castFrame = -1;
    private static Luggage _castOf;
    private static bool _listening;

    // -------------------------------------------------------------- events ---
    internal static void Listen() {
        if (_listening) return;
        _listening = true;
        FinalAscentShockFrost.PhaseChanged += (_, to) => {
            // Off removes every shell. Any other phase wakes the world tending.
            if (to == FrostPhase.Off) { Clear(); return; }
            FinalAscentShockFrostWorld.Wake();
        };
    }

    /// <summary>True for a closed bag that the freeze holds.</summary>
    internal static bool Frozen(Luggage one) {
        return one != null && !one.IsOpen && FinalAscentShockFrost.HoldsAt(one.Center());
    }

    // -------------------------------------------------------------- tending ---
    internal static void Tick() {
        bool sweep = UnityEngine.Time.time >= _next;
        // No sweep due and the due list is done, so there is nothing to do.
        if (!sweep && _dueAt >= Due.Count) return;
        // No coating during the thaw. Existing shells stay until Off clears them.
        if (FinalAscentShockFrost.Phase == FrostPhase.Thaw) return;
        // One frame's coat budget: the due list spreads over the next frames
        // instead of coating everything in one.
        long by = Stopwatch.GetTimestamp()
            + (long)(Stopwatch.Frequency * CoatBudget);
        if (sweep) _next = UnityEngine.Time.time + Every;

        UnityEngine.Material shell = FinalAscentShockFrost.ShellMaterial;
        UnityEngine.Camera cam = MainCamera.instance != null
            ? MainCamera.instance.GetComponent<UnityEngine.Camera>() : null;
        // Without a shell material or a camera, nothing is coated. A sweep skipped here still
        // waits a full Every.
        if (shell == null || cam == null) return;
        UnityEngine.Vector3 eye = cam.transform.position;
        float r2 = Range * Range;

        // Sweep = enumerate & de-own & free, once: the range filter lives HERE,
        // so the worn set can never grow past what this sweep admitted, and Tick
        // iterates the due list afterwards.
        if (sweep) Look(eye, r2);
        int lit = 0;
        while (_dueAt < Due.Count && lit < MostPerTick
                   && (lit == 0 || Stopwatch.GetTimestamp() < by)) {
            Component one = Due[_dueAt++].Value;
            // Skips a destroyed root, or one a sweep has coated since it was queued.
            if (one == null || Worn.ContainsKey(one)) continue;
            // Entries left from an earlier sweep are checked again, since they may have moved,
            // changed state or been picked up.
            if (!sweep && !Wanted(one, eye, r2)) continue;
            Wear(one, shell); lit++;
        }
        if (_dueAt >= Due.Count) { Due.Clear(); _dueAt = 0; }
    }

    private static void Look(UnityEngine.Vector3 eye, float r2) {
        Want.Clear();
        // Loose frozen items and frozen bags within range.
        foreach (KeyValuePair<int, Item> it in FinalAscentShockFrostItems.Resolved) {
            Item item = it.Value;
            // Only items lying on the ground and active.
            if (item == null || item.itemState != ItemState.Ground || !item.gameObject.activeInHierarchy) continue;
            if ((item.transform.position - eye).sqrMagnitude > r2) continue;
            Want.Add(item);
        }
        foreach (Luggage bag in Luggage.ALL_LUGGAGE) {
            if (!Frozen(bag) || !bag.gameObject.activeInHierarchy) continue;
            if ((bag.transform.position - eye).sqrMagnitude > r2) continue;
            Want.Add(bag);
        }
        Drop.Clear();
        foreach (KeyValuePair<Component, List<GameObject>> w in Worn) {
            // A destroyed root is found by its key, so its shells come off too.
            if (w.Key == null || !Want.Contains(w.Key)) Drop.Add(w.Key);
        }
        // A separate pass, since Worn cannot change while it is enumerated.
        foreach (Component d in Drop) TakeOff(d);
        // the ones not worn yet, nearest first
        Due.Clear(); _dueAt = 0;
        foreach (Component key in Want) {
            if (Worn.ContainsKey(key)) continue;
            Due.Add(new KeyValuePair<float, Component>((key.transform.position - eye).sqrMagnitude, key));
        }
        if (Due.Count > 1) Due.Sort(Nearer);
    }

    private static bool Wanted(Component one, UnityEngine.Vector3 eye, float r2) {
        if (!one.gameObject.activeInHierarchy || (one.transform.position - eye).sqrMagnitude > r2) return false;
        if (one is Item item) {
            // The item must still be the one Resolved holds for its view ID.
            return item.itemState == ItemState.Ground && item.photonView != null
                && FinalAscentShockFrostItems.Resolved.TryGetValue(item.photonView.ViewID, out Item same)
                && same == item;
        }
        return one is Luggage bag && Frozen(bag);
    }

    private static void Wear(Component root, UnityEngine.Material shell) {
        List<GameObject> coats = Spare.Count > 0 ? Spare.Pop() : new List<GameObject>();
        // Inactive children are skipped. Found is cleared after use so the next call starts empty.
        root.GetComponentsInChildren(false, Found);
        foreach (MeshRenderer source in Found) {
            MeshFilter filter = source != null ? source.GetComponent<MeshFilter>() : null;
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            // Skips disabled and meshless renderers and our own FA_ objects, so shells are never
            // coated.
            if (mesh == null || !source.enabled || FinalAscentShockFrostIce.Ours(source.transform)) continue;
            coats.Add(Coat(source.transform, mesh, shell, source.gameObject.layer));
        }
        Found.Clear(); Worn[root] = coats;
    }

    internal static GameObject Coat(Transform parent, Mesh mesh, UnityEngine.Material shell, int layer) {
        GameObject coat = new("FA_Shell") { layer = layer };
        coat.transform.SetParent(parent, false);                 // local zero: the body's pose IS the shape
        coat.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = coat.AddComponent<MeshRenderer>();
        // shared per sub-mesh count: no allocation per coat
        renderer.sharedMaterials = Set(shell, Mathf.Max(1, mesh.subMeshCount));
        // Shells neither cast nor receive shadows.
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return coat;
    }

    // One array per sub-mesh count for the current shell material; any other
    // material or a larger count gets an array of its own.
    private static UnityEngine.Material[] Set(UnityEngine.Material shell, int count) {
        // Shared only for the current shell material and counts below nine.
        bool pooled = shell != null && shell == FinalAscentShockFrost.ShellMaterial && count < ShellSets.Length;
        if (pooled && shell != _shellSetsOf) {
            // The material changed, so every array made for the old one is dropped.
            Array.Clear(ShellSets, 0, ShellSets.Length);
            _shellSetsOf = shell;
        }
        UnityEngine.Material[] hit = pooled ? ShellSets[count] : null;
        if (hit != null) return hit;
        hit = new UnityEngine.Material[count];
        for (int i = 0; i < hit.Length; i++) hit[i] = shell;
        if (pooled) ShellSets[count] = hit;
        return hit;
    }

    private static void TakeOff(Component root) {
        if (!Worn.TryGetValue(root, out List<GameObject> coats)) return;
        // Destroy also returns the list to Spare.
        Destroy(coats);
        Worn.Remove(root);
    }

    private static void Clear() {
        foreach (List<GameObject> coats in Worn.Values) Destroy(coats);
        Worn.Clear(); Due.Clear(); _dueAt = 0;
    }

    private static void Destroy(List<GameObject> coats) {
        foreach (GameObject coat in coats) {
            if (coat != null) UnityEngine.Object.Destroy(coat);
        }
        coats.Clear(); Spare.Push(coats);   // the lists are reused
    }

    // ------------------------------------------------------------- cast / open ---
    /// <summary>
    /// Before the stock cast finishes: a local opener of a frozen bag, not spared
    /// by the freeze, takes some cold.
    /// </summary>
    internal static void Opening(Luggage bag, Character who) {
        if (_castFrame == UnityEngine.Time.frameCount && _castOf == bag) return;
        _castFrame = UnityEngine.Time.frameCount; _castOf = bag;

        // Only a local opener of a frozen bag, while the freeze is effective and not sparing them,
        // with afflictions to take the cold.
        if (who == null || !who.IsLocal || !Frozen(bag)
                || !FinalAscentShockFrost.Effective || FinalAscentShockFrost.Spared(who)
                || who.refs?.afflictions == null) return;
        float spend = FinalAscentShockFrost.Grid(OpenCold * FinalAscentShockFrost.ColdScale);
        FinalAscentWeatherApi.Inflict("shockfrost", who.refs.afflictions, CharacterAfflictions.STATUSTYPE.Cold, spend);
        Plugin.Log.LogInfo($"{Tag} frozen luggage opened: +{spend * 100f:0} cold.");
    }

    /// <summary>A frozen bag has opened: the shatter sound, and its shell comes off.</summary>
    internal static void Opened(Luggage bag) {
        FinalAscentShockFrostAudio.Shatter(bag.Center());
        TakeOff(bag);
    }
}

/// <summary>
/// Runs the frozen-luggage cold before the stock and the cursed luggage finish
/// their open cast.
/// </summary>
[HarmonyPatch]
internal static class FinalAscentShockFrostLuggageCast {
    private static IEnumerable<MethodBase> TargetMethods() {
        MethodBase stock = AccessTools.Method(typeof(Luggage), "Interact_CastFinished");
        MethodBase cursed = AccessTools.DeclaredMethod(typeof(LuggageCursed), "Interact_CastFinished");
        // a missing one is skipped instead of throwing
        if (stock != null) yield return stock;
        if (cursed != null) yield return cursed;
    }

    private static void Prefix(Luggage __instance, Character interactor) {
        FinalAscentShockFrostShell.Opening(__instance, interactor);
    }
}

/// <summary>A frozen bag that opens with its items shatters its shell. Unfrozen bags pay nothing.</summary>
[HarmonyPatch(typeof(Luggage), "OpenLuggageRPC")]
internal static class FinalAscentShockFrostLuggageOpen {
    private static void Prefix(Luggage __instance, bool spawnItems, out bool __state) {
        // Read before the RPC, since once the bag is open Frozen turns false.
        __state = spawnItems && FinalAscentShockFrostShell.Frozen(__instance);
    }

    private static void Postfix(Luggage __instance, bool __state) {
        if (__state) FinalAscentShockFrostShell.Opened(__instance);
    }
}
