using System;
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TrueFinalAscent;

#region The void is not cleared

/// <summary>
/// Every LevelGenStep can be asked to clean up through Clear().
///
/// While our stretch is being built, a step whose object belongs to the void
/// (or to a block we added ourselves) is not allowed to clear it.
///
/// Therefore we keep the guard UP for the whole build and let
/// exactly one step through:
/// our own Nadir step.
/// Every other clear attempt meets an empty hand.
/// </summary>
[HarmonyPatch]
internal static class FinalAscentVoidGuard
{
    private const string Tag = "[FinalAscent]";
    private static int _blocked;

    /// <summary>
    /// Clears the counter and the logged names and closes the Nadir gate, so a new build does not
    /// inherit counts or an open gate from the previous one.
    /// </summary>
    internal static void Reset()
    {
        _blocked = 0;
        Named.Clear();
        FinalAscentNadir.Gate(false);
    }

    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        // We guard the clear itself: every concrete step type that declares
        // its own Clear() is patched - Harmony does not restrict to one type.
        var standing = new List<System.Reflection.MethodBase>();
        var belongs = typeof(LevelGenStep);

        Type[] types;
        try
        {
            // GetTypes throws when a type in the assembly fails to load; the exception still
            // carries the types that did load, with null entries for the failed ones.
            types = belongs.Assembly.GetTypes();
        }
        catch (System.Reflection.ReflectionTypeLoadException loader_trouble)
        {
            types = loader_trouble.Types;
        }

        foreach (var type in types)
        {
            // Abstract types are skipped because the search looks only at methods the type
            // declares itself, and an abstract base has no instance of its own to guard.
            if (type == null || type.IsAbstract || !belongs.IsAssignableFrom(type))
                continue;

            try
            {
                // Only the Clear() the type declares itself, public or not.
                var book = type.GetMethod("Clear", AccessTools.allDeclared, null,
                                          Type.EmptyTypes, null);
                // A declared but abstract Clear has no body to patch, so it is left out.
                if (book != null && !book.IsAbstract)
                    standing.Add(book);
            }
            catch
            {
                // A step without its own Clear changes nothing.
            }
        }

        Plugin.Log.LogInfo($"{Tag} Guard in front of the void on {standing.Count} Clear implementations.");
        return standing;
    }

    /// <summary>
    /// Returning false skips the original Clear. Every condition that does not apply returns true,
    /// so outside the build, or when the mod is inactive, Clear runs unchanged.
    /// </summary>
    private static bool Prefix(LevelGenStep __instance)
    {
        if (__instance == null || !FinalAscentBuilder.Building
            || !FinalAscent.Active)
            return true;

        // The Nadir step is our own tool: it builds the climbing stretch,
        // it must not lose its own ground in front of it.
        if (FinalAscentNadir.Open)
            return true;

        // Whose tree this is, the container or the step identifies.
        if (!FinalAscentVoid.Owns(__instance.transform))
            return true;

        // Counts every blocked attempt, including repeats from the same step; Report prints this
        // total next to the number of distinct names.
        _blocked++;
        // Only the first six distinct step names are logged. The Count check comes first, so once
        // six names are stored no further names are added.
        if (Named.Count < 6 && Named.Add(__instance.name))
            Plugin.Detail($"{Tag}   Guard: '{__instance.name}' belongs to the void and is not cleared.");
        return false;   // void stays
    }

    internal static void Report()
    {
        if (_blocked == 0)
            return;

        Plugin.Log.LogInfo($"{Tag} Guard in front of the void: {_blocked} clear attempts blocked " +
                           $"({Named.Count} different steps). Without it the " +
                           $"Nadir climbing stretch would be lost.");
    }

    private static readonly HashSet<string> Named = new();
}

#endregion

#region The void sleeps during the build

internal static class FinalAscentVoid
{
    private const string Tag = "[FinalAscent]";

    private static GameObject _root;
    private static bool _was;
    private static bool _sleeping;

    internal static GameObject Find()
    {
        // The first root found is cached. A destroyed root compares equal to null under Unity's
        // rules, so the search runs again after a scene change.
        if (_root != null)
            return _root;

        // Inactive objects are included because the void may be switched off when this is asked;
        // the first non-null VoidBiome wins.
        foreach (var biome in Object.FindObjectsByType<VoidBiome>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (biome != null)
            {
                _root = biome.gameObject;
                return _root;
            }

        // Fallback: the container under MapHandler, whose name contains VOID.
        var handler = Zorro.Core.Singleton<MapHandler>.Instance;
        if (handler != null)
            for (var i = 0; i < handler.transform.childCount; i++)
            {
                var child = handler.transform.GetChild(i);
                // The name match ignores case and takes the first direct child of MapHandler whose
                // name contains VOID; deeper descendants are not searched.
                if (child.name.IndexOf("VOID", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                _root = child.gameObject;
                return _root;
            }

        return null;
    }

    /// <summary>Blocks we added ourselves.</summary>
    private static readonly HashSet<Transform> Blocks = new();

    internal static void AddBlock(GameObject root)
    {
        if (root != null)
            Blocks.Add(root.transform);
    }

    internal static void ForgetBlocks() => Blocks.Clear();

    /// <summary>Whether an object (or its container) belongs to the void of this stretch.</summary>
    internal static bool Owns(Transform leaf)
    {
        if (leaf == null)
            return false;

        var vessel       = Find();
        var knows_blocks = Blocks.Count > 0;

        // Walks from the leaf up to the scene root, so any descendant of the void or of an added
        // block counts as owned.
        for (var current = leaf; current != null; current = current.parent)
        {
            if (vessel != null && current.gameObject == vessel)
                return true;

            if (knows_blocks && Blocks.Contains(current))
                return true;
        }

        return false;
    }

    internal static void Sleep()
    {
        // Reset first, so Wake does nothing unless this call really switched the void off.
        _sleeping = false;

        var vessel = Find();
        if (vessel == null)
        {
            Plugin.Log.LogInfo($"{Tag} No void in the scene - nothing to switch off.");
            return;
        }

        // Remembers the earlier state so Wake restores it, not simply true.
        _was = vessel.activeSelf;
        Report("before the build", vessel);

        if (!_was)
        {
            Plugin.Log.LogInfo($"{Tag} The void was already off - it never blocked the rays.");
            return;
        }

        vessel.SetActive(false);
        _sleeping = true;

        Plugin.Log.LogInfo($"{Tag} The void sleeps during the build. " +
                           "Its colliders no longer block the spawners; after the build it is restored " +
                           "to its previous state.");
    }

    internal static void Wake()
    {
        // Wake only acts after a Sleep that deactivated the void, so calling it twice or without
        // Sleep changes nothing.
        if (!_sleeping || _root == null)
            return;

        _root.SetActive(_was);
        _sleeping = false;

        Plugin.Log.LogInfo($"{Tag} The void is back to {(_was ? "on" : "off")} - as before the build.");
        Report("after the build", _root);
    }

    /// <summary>Where the void is - and whether it sits on the beach.</summary>
    internal static void Report(string when, GameObject root = null)
    {
        root ??= Find();
        if (root == null)
            return;

        var renderers = root.GetComponentsInChildren<Renderer>(true);
        var alive     = 0;
        var found     = false;
        // A default Bounds is centred at the origin with zero size; the first renderer replaces it
        // so that the origin is not pulled into the encapsulated box.
        var area      = new Bounds();

        foreach (var rend in renderers)
        {
            if (rend == null)
                continue;

            if (rend.enabled && rend.gameObject.activeInHierarchy)
                alive++;

            if (!found)
            {
                area  = rend.bounds;
                found = true;
            }
            else
                area.Encapsulate(rend.bounds);
        }

        var colliders = 0;
        foreach (var col in root.GetComponentsInChildren<Collider>(true))
            if (col != null && col.enabled && col.gameObject.activeInHierarchy)
                colliders++;

        Plugin.Log.LogInfo($"{Tag} The void ({when}): " +
                           $"'{root.name}', {(root.activeInHierarchy ? "IN THE WORLD" : "off")}, " +
                           $"{renderers.Length} renderers, {alive} of them visible, {colliders} active colliders.");

        if (!found)
            return;

        Plugin.Log.LogInfo($"{Tag}   It extends from " +
                           $"({area.min.x:F0} / {area.min.y:F0} / {area.min.z:F0}) " +
                           $"to ({area.max.x:F0} / {area.max.y:F0} / {area.max.z:F0}).");

        // Does the void overlap the beach? Then we see it there.
        var shore = ShoreBounds();
        // A zero-size result means no shore renderer was found, so no overlap is reported.
        if (shore.size != Vector3.zero && area.Intersects(shore))
            Plugin.Log.LogWarning($"{Tag}   IT IS INSIDE THE BEACH: the beach extends from " +
                                  $"({shore.min.x:F0} / {shore.min.y:F0} / {shore.min.z:F0}) to " +
                                  $"({shore.max.x:F0} / {shore.max.y:F0} / {shore.max.z:F0}) - " +
                                  $"the two boxes overlap.");
    }

    private static Bounds ShoreBounds()
    {
        var parts = new List<Renderer>();
        foreach (var biome in Object.FindObjectsByType<Biome>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (biome != null && biome.biomeType == Biome.BiomeType.Shore)
                parts.AddRange(biome.GetComponentsInChildren<Renderer>(true));

        var area  = new Bounds();
        var found = false;

        foreach (var rend in parts)
        {
            if (rend == null)
                continue;

            if (!found)
            {
                area  = rend.bounds;
                found = true;
            }
            else
                area.Encapsulate(rend.bounds);
        }

        // Returns default, which has zero size, when no shore exists; the caller relies on that
        // zero size.
        return found ? area : default;
    }
}


/// <summary>
/// Things created over the network at runtime.
///
/// The objects themselves do NOT disappear during the build.
/// We only take out what hurts: the colliders and the movement,
/// and give both back afterwards.
/// </summary>
internal static class FinalAscentGuests
{
    private const string Tag = "[FinalAscent]";

    internal static void Sleep()
    {
        // Both lists are emptied before they are filled, so a second Sleep without Wake loses the
        // earlier entries and those components stay off.
        _disabled.Clear();
        _paused.Clear();

        var counted = 0;

        foreach (var view in Photon.Pun.PhotonNetwork.PhotonViewCollection)
        {
            // Only objects spawned over the network at runtime are affected; views placed in the
            // scene keep their physics.
            if (view == null || !view.isRuntimeInstantiated || view.gameObject == null)
                continue;
            counted++;

            foreach (var collider in view.GetComponentsInChildren<Collider>(true))
                if (collider != null && collider.enabled)
                {
                    collider.enabled = false;
                    _disabled.Add(collider);
                }

            foreach (var body in view.GetComponentsInChildren<Rigidbody>(true))
                if (body != null && !body.isKinematic)
                {
                    body.isKinematic = true;
                    _paused.Add(body);
                }
        }

        Plugin.Log.LogInfo($"{Tag} {counted} network-created things taken out of the ray path: " +
                           $"{_disabled.Count} colliders off, {_paused.Count} bodies paused. The " +
                           "objects themselves stay on - only their physicality is paused.");
    }

    internal static void Wake()
    {
        var back = 0;

        // Components destroyed during the build appear as null and are skipped.
        foreach (var collider in _disabled)
            if (collider != null)
            {
                collider.enabled = true;
                back++;
            }

        foreach (var body in _paused)
            if (body != null)
                body.isKinematic = false;

        _disabled.Clear();
        _paused.Clear();

        if (back > 0)
            Plugin.Log.LogInfo($"{Tag} {back} colliders of the network things are back on.");
    }

    private static readonly List<Collider> _disabled = new();
    private static readonly List<Rigidbody> _paused = new();
}

#endregion
