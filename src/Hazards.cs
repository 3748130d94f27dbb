using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// -- Things that look up *whose* a collider is. --

// Every listed hazard looks up the character behind what it hit with GetComponentInParent<Character>.
// Those calls are rewritten to the mod's own lookup, so a ball's colliders answer with their owner.
[HarmonyPatch]
internal static class FinalAscentBallOwnerOf
{
    /// <summary>
    /// Found() is used by both Prepare and TargetMethods, so it caches the list and the lookup runs
    /// once.
    /// </summary>
    private const string Tag = "[FinalAscent]";
    private static List<MethodBase> _found;
    private static int _done;

    // The table is built on the first call.
    private static List<MethodBase> Found()
    {
        if (_found != null) return _found;
        _found = new List<MethodBase>();
        Add(typeof(ShakyRock), "OnCollisionEnter");          // falling boulders
        Add(typeof(ShakyRock), "OnCollisionStay");           // landed boulders
        Add(typeof(ShakyIcicleIce), "OnCollisionEnter");     // ice columns
        Add(typeof(ShakyIcicleIce), "OnCollisionStay");
        Add(typeof(TumbleWeed), "OnCollisionEnter");         // knock-backs
        Add(typeof(Bonkable), "Bonk");
        Add(typeof(Breakable), "Break");
        Add(typeof(WaterfallTrigger), "OnTriggerStay");                // the falls
        Add(typeof(Action_RaycastDart), "FireDart");                // darts
        Add(typeof(GiantTreeAchievementZone), "OnTriggerEnter");
        return _found;
    }

    private static void Add(Type type, string name)
    {
        // A method missing from this game build only costs its own patch.
        MethodInfo method = null;
        // An overload makes GetMethod throw AmbiguousMatchException; that name is then skipped and
        // logged like a missing one.
        try { method = type.GetMethod(name, AccessTools.allDeclared); }
        catch (AmbiguousMatchException) { }   // an overloaded name is no match.
        if (method != null) _found.Add(method);
        else Plugin.Log.LogWarning($"{Tag} Cactus mode: {type.Name}.{name} missing - balls not recognized there.");
    }
    private static bool Prepare()
    {
        // Prepare fails when either OwnerOf overload is missing, so the swap below never writes a
        // null operand.
        return OfThing != null && OfPart != null && Found().Count > 0;
    }
    private static IEnumerable<MethodBase> TargetMethods() { return Found(); }

    private static readonly MethodInfo OfThing = AccessTools.Method(typeof(FinalAscentBallRules), nameof(FinalAscentBallRules.OwnerOf), new[] { typeof(GameObject) });
    private static readonly MethodInfo OfPart = AccessTools.Method(typeof(FinalAscentBallRules), nameof(FinalAscentBallRules.OwnerOf), new[] { typeof(Component) });

    // One summary line once the last method has been rewritten, not one per method.
    private static readonly StringBuilder Summary = new StringBuilder();
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, MethodBase original)
    {
        var codes = new List<CodeInstruction>(code);
        int hits = 0;
        foreach (var one in codes)
        {
            // Only the call itself is swapped; the receiver already on the stack becomes the argument.
            if (one.opcode != OpCodes.Callvirt && one.opcode != OpCodes.Call) continue;
            MethodInfo m = one.operand as MethodInfo;
            // Only the parameterless generic GetComponentInParent<Character> is matched; other
            // type arguments and overloads are left alone.
            if (m == null || m.Name != "GetComponentInParent" || !m.IsGenericMethod || m.GetParameters().Length != 0
                || m.GetGenericArguments()[0] != typeof(Character)) continue;
            // The overload is chosen by declaring type, so a GameObject receiver and a Component
            // receiver each reach the OwnerOf taking that type.
            MethodInfo repl = m.DeclaringType == typeof(GameObject) ? OfThing
                : m.DeclaringType == typeof(Component) ? OfPart : null;
            if (repl == null) continue;
            // OwnerOf is static, so the opcode becomes Call even where the original was Callvirt.
            one.opcode = OpCodes.Call;
            one.operand = repl;
            hits++;
        }
        string what = original != null ? $"{original.DeclaringType.Name}.{original.Name}" : "?";
        if (hits == 0) Plugin.Log.LogWarning($"{Tag} Cactus mode: {what} looks up the character differently - balls not recognized there.");
        Summary.Append(Summary.Length > 0 ? ", " : "").Append(what).Append(' ').Append(hits).Append('x');
        // The summary is logged when _done reaches the number of targets. A target that is never
        // transpiled means the line never appears.
        if (++_done == Found().Count)
            Plugin.Log.LogInfo($"{Tag} Cactus mode: hazards recognize balls - {Summary}.");
        return codes;
    }
}

// The lava measures from Character.Center. In Heat and DoEffects that read is repointed at the
// mod's own LavaCenter, which takes the same character as its argument.
[HarmonyPatch]
internal static class FinalAscentBallLava
{
    private const string Tag = "[FinalAscent]";
    private static readonly MethodInfo Middle = AccessTools.PropertyGetter(typeof(Character), nameof(Character.Center));
    private static readonly MethodInfo Probe = AccessTools.Method(typeof(FinalAscentBallRules), nameof(FinalAscentBallRules.LavaCenter));
    private static bool Prepare()
    {
        return Middle != null && Probe != null && Targets().Count > 0;
    }
    private static IEnumerable<MethodBase> TargetMethods() { return Targets(); }
    private static List<MethodBase> Targets()
    {
        var found = new List<MethodBase>();
        foreach (string name in new[] { "Heat", "DoEffects" })
        {
            // Only the parameterless overloads are taken, so an overload with arguments cannot
            // make the lookup ambiguous.
            MethodInfo one = typeof(Lava).GetMethod(name, AccessTools.allDeclared,
                null, Type.EmptyTypes, null);
            if (one != null) found.Add(one);
        }
        return found;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, MethodBase original)
    {
        var codes = new List<CodeInstruction>(code);
        int swapped = 0;
        foreach (var one in codes)
        {
            if (one.opcode != OpCodes.Callvirt && one.opcode != OpCodes.Call) continue;
            MethodInfo m = one.operand as MethodInfo;
            // Calls to any other method are left alone.
            if (m != null && m == Middle)
            {
                one.opcode = OpCodes.Call;   // the instance receiver becomes the first static argument, unchanged
                one.operand = Probe;
                swapped++;
            }
        }
        // Zero swaps means that method still measures from Character.Center, and a warning is
        // logged.
        if (swapped == 0) Plugin.Log.LogWarning($"{Tag} Cactus mode: Lava.{(original != null ? original.Name : "?")} measures differently - balls count from the center there.");
        return codes;
    }
}

// A rigidbody the game does not know as a body part, but which belongs to the character's ball,
// counts as the torso.
[HarmonyPatch(typeof(Character), nameof(Character.GetPartType))]
internal static class FinalAscentBallGrabbable
{
    private static void Postfix(Character __instance, Rigidbody rigidbody, ref BodypartType __result)
    {
        // The cast (BodypartType)(-1) is the "not a body part" answer; any other result is left as
        // is.
        if (__result != (BodypartType)(-1)) return;   // something already answered differently - never contradicted.
        FinalAscentBallBody ball = FinalAscentBallBody.Rolled(__instance);
        if (ball != null && ball.Owns(rigidbody)) __result = BodypartType.Torso;
    }
}

// The waterfall ignores the colliders of remote balls.
[HarmonyPatch(typeof(WaterfallTrigger), "OnTriggerStay")]
internal static class FinalAscentBallWaterfall
{
    private static bool Prefix(Collider other)
    {
        // Only colliders of remote balls are skipped; a null collider and the local ball still
        // reach the game's trigger.
        return other == null || !FinalAscentBallBody.AnyRolling || !FinalAscentBallBody.Remote(other.attachedRigidbody);
    }
}

// Tick triggers ignore balls.
[HarmonyPatch(typeof(TickTrigger), "OnTriggerEnter")]
internal static class FinalAscentBallNoTick
{
    private static bool Prefix(Collider other)
    {
        // Non-characters and characters that are not balls go on to the game's tick logic.
        return !FinalAscentBallBody.AnyRolling || !CharacterRagdoll.TryGetCharacterFromCollider(other, out Character character)
            || !FinalAscentBallRules.Ball(character);
    }
}

// -- Whoever is spectating the ball. --

[HarmonyPatch(typeof(Character), nameof(Character.GetSpectatePosition))]
internal static class FinalAscentBallSpectate
{
    private static void Postfix(Character __instance, ref Vector3 __result)
    {
        FinalAscentBallBody held = FinalAscentBallBody.Rolled(__instance);
        // A dead character keeps the game's spectate position, not the ball's center.
        if (held != null && !__instance.data.dead) __result = held.Middle;
    }
}

// The camera is handed to the ball after the game has placed it.
[HarmonyPatch(typeof(MainCameraMovement), nameof(MainCameraMovement.CharacterCam))]
internal static class FinalAscentBallCamera
{
    private static void Postfix(MainCameraMovement __instance)
    {
        FinalAscentBallBody.Camera(__instance);
    }
}

// -- The name tag and its range. --

// A player's name tag sits at the ball's tag spot while they are rolling.
[HarmonyPatch(typeof(UIPlayerNames), "UpdateName")]
internal static class FinalAscentBallName
{
    private static void Prefix(UIPlayerNames __instance, int index, ref Vector3 position)
    {
        // An index outside the name array leaves the position as the game computed it.
        if (!FinalAscentBallBody.AnyRolling || __instance.playerNameText == null
            || index < 0 || index >= __instance.playerNameText.Length) return;
        PlayerName tag = __instance.playerNameText[index];
        FinalAscentBallBody held = FinalAscentBallBody.Rolled(tag != null && tag.characterInteractable != null
            ? tag.characterInteractable.character : null);
        if (held != null) position = held.TagSpot;
    }
}

// While the local player rolls, the eye sits further back, so names are visible that much further.
[HarmonyPatch(typeof(IsLookedAt), "Update")]
internal static class FinalAscentBallNameRange
{
    /// <summary>
    /// __state is zero unless the distance was changed, so the finalizer only restores what this
    /// prefix raised.
    /// </summary>
    private static void Prefix(IsLookedAt __instance, out float __state)
    {
        __state = 0f;
        if (FinalAscentBallBody.Local != null)
        {
            __state = __instance.visibleDistance;
            __instance.visibleDistance = __state + FinalAscentBallBody.EyeBack;
        }
    }
    private static Exception Finalizer(IsLookedAt __instance, float __state, Exception __exception)
    {
        // A visibleDistance of zero or below is stored as a zero-or-less __state, which the
        // finalizer then never restores.
        if (__state > 0f) __instance.visibleDistance = __state;
        return __exception;
    }
}
