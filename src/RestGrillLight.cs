namespace TrueFinalAscent;

// ============================================================================
//  REST LIGHTING
//
//  Campfire hooks for the rest grill. Every decision is made by
//  FinalAscentRestGrill; these patches only ask it.
// ============================================================================

using HarmonyLib;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Skips the light RPC whenever the rest grill refuses it.
/// </summary>
[HarmonyPatch(typeof(Campfire), "Light_Rpc")]
internal static class FinalAscentRestGrillOnce
{
    /// <summary>
    /// Runs ahead of other prefixes on the light RPC, so the grill's refusal is checked first.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Campfire __instance) => !FinalAscentRestGrill.Refuse(__instance);
}

/// <summary>
/// Lets the rest grill adjust a campfire before and after its Awake.
/// </summary>
[HarmonyPatch(typeof(Campfire), "Awake")]
internal static class FinalAscentRestGrillCold
{
    /// <summary>
    /// Unforce runs before the original Awake and Hush after it, so Hush sees the campfire as Awake
    /// left it.
    /// </summary>
    private static void Prefix(Campfire __instance) =>
        FinalAscentRestGrill.Unforce(__instance);

    private static void Postfix(Campfire __instance) =>
        FinalAscentRestGrill.Hush(__instance);
}

/// <summary>Skips the vanilla cast when the rest grill lights the fire on its own.</summary>
[HarmonyPatch(typeof(Campfire), "Interact_CastFinished")]
internal static class FinalAscentRestGrillLight
{
    /// <summary>
    /// The original is skipped only when LightAlone reports true; otherwise the vanilla cast runs
    /// unchanged.
    /// </summary>
    private static bool Prefix(Campfire __instance) => !FinalAscentRestGrill.LightAlone(__instance);
}

/// <summary>An unlit rest grill shows the plain light prompt.</summary>
[HarmonyPatch(typeof(Campfire), nameof(Campfire.GetInteractionText))]
internal static class FinalAscentRestGrillPrompt
{
    private static void Postfix(Campfire __instance, ref string __result)
    {
        // Only an unlit rest grill is relabelled; lit fires and ordinary campfires keep the text
        // the original returned.
        if (__instance != null && __instance.state == Campfire.FireState.Unlit && FinalAscentRestGrill.Is(__instance))
            __result = LocalizedText.GetText("LIGHT");
    }
}

// ============================================================================
//  REST PAUSE
//
//  While the rest pause holds, the fog does not move or wait and no
//  rising field may start.
// ============================================================================

[HarmonyPatch(typeof(OrbFogHandler), "Move")]
internal static class FinalAscentRestFogMove
{
    /// <summary>
    /// Move and WaitToMove are both held, so the fog neither advances nor counts down its wait
    /// during a rest.
    /// </summary>
    private static bool Prefix() => !FinalAscentRestPause.Paused;
}

[HarmonyPatch(typeof(OrbFogHandler), "WaitToMove")]
internal static class FinalAscentRestFogWait
{
    private static bool Prefix() => !FinalAscentRestPause.Paused;
}

[HarmonyPatch(typeof(LavaRising), "ReadyToStart")]
internal static class FinalAscentRestRiseReady
{
    /// <summary>
    /// This only ever turns a ready field into not ready; once the pause lifts, the original's
    /// answer stands again.
    /// </summary>
    private static void Postfix(ref bool __result)
    {
        if (__result && FinalAscentRestPause.Paused) __result = false;
    }
}

// Hunger does not rise while the rest pause holds.
[HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
internal static class FinalAscentRestHunger
{
    private static bool Prefix(CharacterAfflictions.STATUSTYPE statusType, float amount, ref bool __result)
    {
        // Only a positive hunger amount is dropped, so eating still lowers hunger, and other
        // statuses always reach the original. __result false reports the status as not added.
        if (statusType == CharacterAfflictions.STATUSTYPE.Hunger && amount > 0f && FinalAscentModLog.Natural > 0
            && FinalAscentRestPause.Paused) { __result = false; return false; }
        return true;
    }
}

// ============================================================================
//  REST PAUSE — THE COLD, THE STORMS, THE CLOCKS
//
//  The wind-chill zone, the mesa sun, the tornadoes and the monsters
//  are held or spare the resting players.
// ============================================================================

internal static class FinalAscentRestWeatherGates
{
    // A gate that throws logs once and stays off from then on. Each
    // hook owns its gate, so one failing gate leaves the others alone.
    private static readonly System.Collections.Generic.HashSet<string> Broken = new();

    /// <summary>
    /// A broken gate answers "not paused", so its hook falls back to vanilla behaviour instead of
    /// holding the hazard.
    /// </summary>
    internal static bool Paused(string gate)
    {
        if (Broken.Contains(gate)) return false;
        try { return FinalAscentRestPause.Paused; }
        catch (System.Exception ex) { Broke(gate, ex); return false; }
    }

    /// <summary>
    /// Same fallback: a broken gate spares nobody.
    /// </summary>
    internal static bool Spares(string gate, Character who)
    {
        if (Broken.Contains(gate)) return false;
        try { return FinalAscentRestPause.Spares(who); }
        catch (System.Exception ex) { Broke(gate, ex); return false; }
    }

    internal static bool IsBroken(string gate) => Broken.Contains(gate);

    internal static void Broke(string gate, System.Exception ex)
    {
        // HashSet.Add is false for a gate already listed, so each gate warns once however often it
        // fails.
        if (Broken.Add(gate))
            Plugin.Log.LogWarning($"[FinalAscent] Rest pause gate '{gate}' failed and stays off: {ex.Message}");
    }
}

/// <summary>
/// The empty class attribute lets each method below name its own target.
/// </summary>
[HarmonyPatch]
internal static class FinalAscentRestZone
{
    // The zone's clock only stops while the wind is not blowing.
    [HarmonyPatch(typeof(WindChillZone), "HandleTime")]
    [HarmonyPrefix, HarmonyPriority(Priority.Last)]
    private static bool Clock(WindChillZone __instance)
        => __instance.windActive || !FinalAscentRestWeatherGates.Paused("zone clock");

    // A spared player gets no chill and no wind factor.
    [HarmonyPatch(typeof(WindChillZone), "ApplyStatus")]
    [HarmonyPrefix, HarmonyPriority(Priority.Last)]
    private static bool Status(WindChillZone __instance, Character character)
    {
        // When the character is not spared, or the gate is broken, the original applies chill as
        // usual.
        if (!FinalAscentRestWeatherGates.Spares("zone status", character)) return true;
        // The original is skipped for this character, so the wind factor is cleared here instead
        // of keeping its last value.
        __instance.windPlayerFactor = 0f;
        return false;
    }

    /// <summary>
    /// Unlike Shove, this holds the whole zone's FixedUpdate for everyone while the pause holds.
    /// </summary>
    [HarmonyPatch(typeof(WindChillZone), "FixedUpdate")]
    [HarmonyPrefix, HarmonyPriority(Priority.Last)]
    private static bool Push() => !FinalAscentRestWeatherGates.Paused("zone push");

    [HarmonyPatch(typeof(WindChillZone), "AddWindForceToCharacter")]
    [HarmonyPrefix, HarmonyPriority(Priority.Last)]
    private static bool Shove(Character character) => !FinalAscentRestWeatherGates.Spares("zone shove", character);
}

/// <summary>
/// Mesa heat: <c>HotSun.Update</c> is skipped while the local player is spared.
/// </summary>
[HarmonyPatch(typeof(HotSun), "Update")]
internal static class FinalAscentRestMesaSun
{
    /// <summary>
    /// Priority.Last lets other prefixes on these weather methods run before the pause decides.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static bool Prefix() => !FinalAscentRestWeatherGates.Spares("mesa sun", Character.localCharacter);
}

/// <summary>
/// No tornado spawns while the rest pause holds.
/// </summary>
[HarmonyPatch(typeof(TornadoSpawner), "Update")]
internal static class FinalAscentRestTornado
{
    [HarmonyPriority(Priority.Last)]
    private static bool Prefix() => !FinalAscentRestWeatherGates.Paused("tornado spawn");
}

/// <summary>
/// Spared characters are added to the tornado's ignore list for one
/// <c>Tornado.FixedUpdate</c> and taken off again afterwards.
/// </summary>
[HarmonyPatch(typeof(Tornado), "FixedUpdate")]
internal static class FinalAscentRestTornadoPull
{
    private const string Gate = "tornado pull";

    private static AccessTools.FieldRef<Tornado, System.Collections.Generic.List<Character>>? _ignored;

    // What this call added to the ignore list; always back to empty.
    private static readonly System.Collections.Generic.List<Character> Added = new();

    /// <summary>
    /// Prefix and Finalizer share one static list. Unity runs FixedUpdate calls one at a time on
    /// the main thread, so each tornado's entries are removed before the next prefix clears the
    /// list.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(Tornado __instance)
    {
        // Cleared first, so entries from an earlier call are never removed from this tornado's
        // list.
        Added.Clear();
        if (__instance == null || !FinalAscentRestPause.Any || FinalAscentRestWeatherGates.IsBroken(Gate))
            return;
        try
        {
            _ignored ??= AccessTools.FieldRefAccess<Tornado, System.Collections.Generic.List<Character>>("ignoredCharacters");
            var list = _ignored(__instance);
            if (list == null) return;
            var all = Character.AllCharacters;
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                // Characters the tornado already ignores are not recorded. The finalizer then
                // removes only what this call added, and the game's own entries stay.
                if (c == null || list.Contains(c)) continue;
                if (!FinalAscentRestPause.Spares(c)) continue;
                list.Add(c);
                Added.Add(c);
            }
        }
        catch (System.Exception ex) { FinalAscentRestWeatherGates.Broke(Gate, ex); }
    }

    private static System.Exception? Finalizer(Tornado __instance, System.Exception? __exception)
    {
        // The added entries are removed whether FixedUpdate returned or threw.
        if (Added.Count > 0)
        {
            try
            {
                // _ignored is always set when Added holds entries, because entries are only added
                // after the lookup succeeded.
                var list = _ignored!(__instance);
                for (int i = 0; i < Added.Count; i++)
                    list?.Remove(Added[i]);
            }
            catch (System.Exception ex) { FinalAscentRestWeatherGates.Broke(Gate, ex); }
            // Cleared even when removal threw, so the next call starts empty.
            Added.Clear();
        }
        // Returning the caught exception passes it on unchanged; returning null would swallow it.
        return __exception;
    }
}

/// <summary>
/// A mob does not attack a spared target, unless the blood moon summoned it.
/// </summary>
[HarmonyPatch(typeof(Mob), "Attacking")]
internal static class FinalAscentRestMobAttack
{
    private static AccessTools.FieldRef<Mob, Character>? _target;

    [HarmonyPriority(Priority.Last)]
    private static bool Prefix(Mob __instance)
    {
        // With nobody spared, or the gate broken, the attack runs as vanilla. Every failure below
        // also returns true and leaves the attack on.
        if (__instance == null || !FinalAscentRestPause.Any || FinalAscentRestWeatherGates.IsBroken("mob attack"))
            return true;
        Character? target;
        try
        {
            // The private target field is looked up once and cached for all mobs.
            _target ??= AccessTools.FieldRefAccess<Mob, Character>("_targetChar");
            target = _target(__instance);
        }
        catch (System.Exception ex) { FinalAscentRestWeatherGates.Broke("mob attack", ex); return true; }
        if (!FinalAscentRestWeatherGates.Spares("mob attack", target)) return true;
        // Our own summons keep attacking.
        try { return FinalAscentBloodMoon.Summoned(__instance.photonView); }
        catch (System.Exception ex) { FinalAscentRestWeatherGates.Broke("mob attack", ex); return true; }
    }
}

/// <summary>
/// A zombie's bite collider ignores a spared character, unless the zombie
/// was summoned by the blood moon or raised by the spore cloud.
/// </summary>
[HarmonyPatch(typeof(MushroomZombieBiteCollider), "OnTriggerEnter")]
internal static class FinalAscentRestZombieBite
{
    [HarmonyPriority(Priority.Last)]
    private static bool Prefix(MushroomZombieBiteCollider __instance, Collider other)
    {
        Character? target = null;
        // Any failure in the lookup lets the bite through and switches this gate off.
        try
        {
            if (other != null && FinalAscentRestPause.Any && !FinalAscentRestWeatherGates.IsBroken("zombie bite")
                && !FinalAscentRestPause.Paused)
                CharacterRagdoll.TryGetCharacterFromCollider(other, out target);
        }
        catch (System.Exception ex) { FinalAscentRestWeatherGates.Broke("zombie bite", ex); return true; }
        if (!FinalAscentRestWeatherGates.Spares("zombie bite", target)) return true;
        try
        {
            var zombie = __instance != null ? __instance.parentZombie : null;
            return zombie == null ||
                FinalAscentBloodMoon.Summoned(zombie.photonView) || FinalAscentSporeCloud.Raised(zombie.photonView);
        }
        catch (System.Exception ex) { FinalAscentRestWeatherGates.Broke("zombie bite", ex); return true; }
    }
}
