/*
 * Applies size-dependent world rules to characters. Grown characters count as sinking in flood
 * water, while shrunk ones can stand afloat on one shared kinematic box that is held under their
 * feet and torn down when they leave the water. Tiny or odd-sized characters are kept from
 * breaking bridges, opening luggage and respawn chests, helping, or carrying larger ones. An IL
 * helper rescales constants inside the climb-handle code. The box and its surface height are
 * static state shared by Skin, Drop, OnSkin and Covered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace TrueFinalAscent;

internal static class FinalAscentSizeWater
{
    /// <summary>
    /// Fraction of grown or shrunk size at which sinking or floating starts to apply.
    /// </summary>
    private const float Counts = 0.5f;

    internal const float MegaSink = 3f;

    internal const float MegaMaxSink = 4f;

    /// <summary>
    /// While no skin is held, feet lower than this under the surface are too deep to be caught.
    /// </summary>
    private const float Catch = 0.45f;

    /// <summary>
    /// Metres per second the skin top moves toward the surface; with a 0.02 s step that is 0.024 m.
    /// </summary>
    private const float RaisePace = 1.2f;

    private const float SkinEdge = 2.5f;

    /// <summary>
    /// With the box centre FeetOver (0.2) below the skin top, this 0.4 thickness puts the box's
    /// upper face exactly at _skinTop.
    /// </summary>
    private const float SkinThick = 0.4f;

    /// <summary>How far from the surface its own feet may be.</summary>
    private const float StandBand = 0.3f;

    private const float FeetOver = 0.2f;

    /// <summary>
    /// Feet more than this above the surface release the skin.
    /// </summary>
    private const float Above = 1.5f;

    /// <summary>
    /// Covered checks water this far under the surface line.
    /// </summary>
    private const float DryBand = 0.05f;

    /// <summary>
    /// One skin shared by all calls, built lazily and kept across scene loads.
    /// </summary>
    private static GameObject? _skin;

    private static Rigidbody? _skinBody;

    /// <summary>
    /// Reused buffer: RaycastNonAlloc reports at most four hits per cast.
    /// </summary>
    private static readonly RaycastHit[] Probe = new RaycastHit[4];

    /// <summary>
    /// NaN means no skin is held, so the next Skin call starts from scratch.
    /// </summary>
    private static float _skinTop = float.NaN;

    internal static bool Sinks(Character who)
    {
        return who != null && FinalAscentSizeBody.Any
                           && FinalAscentSizeBody.Grown(who) >= Counts;
    }

    /// <summary>Waist-deep only: the hip must be under water.</summary>
    internal static bool Wades(Character who)
    {
        // Needs the ragdoll, because Part would otherwise fall back to the body centre.
        return Sinks(who) && who.refs != null && who.refs.ragdoll != null
               && FinalAscentFlood.Covers(Part(who, BodypartType.Hip));
    }

    internal static bool Floats(Character who)
    {
        return who != null && FinalAscentSizeBody.Any && FinalAscentSizeBody.Shrunk(who) >= Counts;
    }

    internal static bool OnSkin(Character who)
    {
        // Only the local character can be on the skin, since only it drives the skin.
        return who != null && who.IsLocal && _skin != null && _skin.activeSelf
               && Mathf.Abs(Feet(who) - _skinTop) < StandBand;
    }

    internal static bool Stands(Character who, float top)
    {
        // The body centre must also be above the surface line, so a mini already under water never
        // counts as standing.
        if (!Floats(who) || who.data == null || who.refs == null
            || who.data.dead || who.data.passedOut || who.data.fullyPassedOut
            || who.data.isClimbing || who.data.isRopeClimbing || who.data.isVineClimbing
            || who.Center.y < top || FinalAscentBallBody.IsBall(who)) return false;
        var lowest = Feet(who);
        // Example: with top 10 the lowest foot must lie between 9.7 and 10.2.
        return lowest > top - StandBand && lowest < top + FeetOver;
    }

    /// <summary>A kinematic floor held just under a mini's feet while it stands afloat in the
    /// flood; it melts when the feet leave the water.</summary>
    internal static void Skin(Character me, float top)
    {
        // Crouching or holding crouch counts as not live, which drops the skin and lets the mini
        // sink through.
        var live = me != null && me.data != null && me.input != null && me.refs != null
                   && !me.data.dead && !me.data.passedOut && !me.data.fullyPassedOut
                   && !float.IsNaN(top) && Floats(me) && !me.data.isCrouching
                   && !me.input.crouchIsPressed && !me.data.isClimbing
                   && !me.data.isRopeClimbing && !me.data.isVineClimbing;
        var feet = live ? Feet(me) : 0f;
        // The Catch test only runs before a skin exists, so a held skin is not lost when the feet
        // dip lower. It is released once the feet rise past Above or the water under the hip is no
        // longer open.
        if (live && ((float.IsNaN(_skinTop) && feet < top - Catch) || feet > top + Above || !Covered(me, top)))
            live = false;
        if (!live)
        {
            Drop();
            return;
        }

        if (_skin == null) Build();
        // The first frame starts at the surface or 2 cm under the feet, whichever is lower, so the
        // box never pops up through them. Example: top 10 and feet 9.9 give 9.88, and from there
        // it rises 0.024 per 0.02 s step.
        _skinTop = float.IsNaN(_skinTop) ? Mathf.Min(top, feet - 0.02f) : Mathf.MoveTowards(_skinTop, top, RaisePace * Time.fixedDeltaTime);
        var body = Part(me, BodypartType.Hip);
        // The box is centred under the hip horizontally, one FeetOver below the top so its face
        // sits on _skinTop.
        var place = new Vector3(body.x, _skinTop - FeetOver, body.z);
        if (!_skin!.activeSelf)
        {
            // A moved rigidbody sweeps the hither bodies onward: it comes to life at the place
            _skin.transform.position = place;
            _skin.SetActive(true);
        }

        // MovePosition lets the kinematic body travel during the physics step instead of
        // teleporting.
        _skinBody!.MovePosition(place);
    }

    internal static void Drop()
    {
        // Clearing the height also re-arms the Catch test for the next Skin call.
        _skinTop = float.NaN;
        if (_skin != null && _skin.activeSelf) _skin.SetActive(false);
    }

    internal static bool Covered(Character me, float top)
    {
        var head = Part(me, BodypartType.Hip);
        var b = top - DryBand;
        // The flood must cover the point DryBand under the surface, straight under the hip.
        if (!FinalAscentFlood.Covers(new Vector3(head.x, b, head.z))) return false;
        // Any ground between the hip and the surface line - other than the skin itself - is dry footing.
        var from = Mathf.Max(head.y, top) + 0.1f;
        var hits = Physics.RaycastNonAlloc(new Vector3(head.x, from, head.z), Vector3.down, Probe, from - b,
            HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < hits; i++)
        {
            // Any hit that is not the skin means solid ground; if the skin was never built, every
            // hit fails.
            if (_skin == null || Probe[i].collider == null || Probe[i].collider.gameObject != _skin) return false;
        }
        return true;
    }

    /// <summary>Its scaled feet' lower point - where the surface comes up onto the little man.</summary>
    internal static float Feet(Character me)
    {
        // The lower of the two feet is the one that meets the surface first.
        var l = Part(me, BodypartType.Foot_L).y;
        var r = Part(me, BodypartType.Foot_R).y;
        return Mathf.Min(l, r);
    }

    internal static Vector3 Part(Character me, BodypartType type)
    {
        // Requires me.refs; without a ragdoll or that part, the body centre stands in.
        if (me.refs.ragdoll != null && me.refs.ragdoll.partDict.TryGetValue(type, out var part)
                                    && part != null)
            return part.transform.position;
        return me.Center;
    }

    // A layer characters collide with: Default, else Map.
    private static int SkinLayer()
    {
        // Default is used when characters collide with it, otherwise Map, and layer 0 when Map is
        // missing; each fallback logs a warning.
        var character = LayerMask.NameToLayer("Character");
        var floor = LayerMask.NameToLayer("Default");
        if (character >= 0 && floor >= 0 && !Physics.GetIgnoreLayerCollision(character, floor))
            return floor;
        var map = LayerMask.NameToLayer("Map");
        Plugin.Log.LogWarning("[FinalAscent] Mini water skin: characters ignore Default - skin on Map.");
        return map >= 0 ? map : 0;
    }

    private static void Build()
    {
        // The skin starts inactive; Skin places it before the first activation.
        _skin = new GameObject("FA_MiniWaterSkin");
        Object.DontDestroyOnLoad(_skin);
        _skin.layer = SkinLayer();
        _skin.AddComponent<BoxCollider>().size = new Vector3(SkinEdge, SkinThick, SkinEdge);
        _skinBody = _skin.AddComponent<Rigidbody>();
        // Kinematic and without gravity, the box moves only through MovePosition or a direct
        // placement.
        _skinBody.isKinematic = true;
        _skinBody.useGravity = false;
        _skinBody.interpolation = RigidbodyInterpolation.None;
        _skin.SetActive(false);
    }
}

internal static class FinalAscentSizeWorld
{
    internal static bool Odd(Character who)
    {
        // Odd if the requested size is not 1, or, when any body is scaled, its current factor is
        // not 1.
        return who != null && (!Mathf.Approximately(FinalAscentSize.Wants(who), 1f)
                               || FinalAscentSizeBody.Any
                               && !Mathf.Approximately(FinalAscentSizeBody.FactorOf(who), 1f));
    }

    internal static bool Tiny(Character who)
    {
        if (who == null) return false;
        var wanted = FinalAscentSize.Wants(who);
        // The requested size is checked first, then the actual body. Example: a request of 1 while
        // the body is still at 0.6 counts as tiny.
        if (wanted < 1f && !Mathf.Approximately(wanted, 1f)) return true;
        var body = FinalAscentSizeBody.Any ? FinalAscentSizeBody.FactorOf(who) : 1f;
        return body < 1f && !Mathf.Approximately(body, 1f);
    }

    internal static bool Barred(Character who)
    {
        // Odd sizes are barred only while no special size mode is on.
        return Odd(who) && FinalAscentSize.Special == FinalAscentSize.Mode.None;
    }

    internal static bool Smaller(Character who, Character? than)
    {
        if (who == null || than == null || !FinalAscentSizeBody.Any) return false;
        // A 0.05 margin: 0.97 against 1.0 is not smaller, but 0.9 is.
        return FinalAscentSizeBody.FactorOf(who) < FinalAscentSizeBody.FactorOf(than) - 0.05f;
    }
}

[HarmonyPatch(typeof(BreakableBridge), "OnBridgeCollision")]
internal static class FinalAscentMiniBridge
{
    /// <summary>
    /// Direct access to the bridge's private isBreaking flag.
    /// </summary>
    private static readonly AccessTools.FieldRef<BreakableBridge, bool> Breaking =
        AccessTools.FieldRefAccess<BreakableBridge, bool>("isBreaking");

    private static bool Prefix(BreakableBridge __instance, Character character)
    {
        // A non-tiny character runs the original collision. For a tiny one the original is
        // skipped, and only the local touch stamp is set while the bridge is not already breaking.
        if (!FinalAscentSizeWorld.Tiny(character)) return true;
        if (character == Character.localCharacter && !Breaking(__instance))
            __instance.localTouchStamp = Time.time;
        return false;
    }
}

[HarmonyPatch]
internal static class FinalAscentMiniLuggagePrompt
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Luggage), nameof(Luggage.IsInteractible));
        yield return AccessTools.Method(typeof(RespawnChest), nameof(RespawnChest.IsInteractible));
    }

    private static void Postfix(Character interactor, ref bool __result)
    {
        // Only turns an allowed interaction off; it never enables one.
        if (__result && FinalAscentSizeWorld.Barred(interactor)) __result = false;
    }
}

[HarmonyPatch]
internal static class FinalAscentMiniLuggageOpen
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Luggage), "Interact_CastFinished");
        yield return AccessTools.Method(typeof(LuggageCursed), "Interact_CastFinished");
        yield return AccessTools.Method(typeof(RespawnChest), "Interact_CastFinished");
    }

    private static bool Prefix(Character interactor)
    {
        // Returning false skips the cast-finished handler, so a barred character gets no result.
        return !FinalAscentSizeWorld.Barred(interactor);
    }
}

[HarmonyPatch(typeof(CharacterGrabbing), nameof(CharacterGrabbing.TargetCanBeHelped), typeof(Character), typeof(Character))]
internal static class FinalAscentMiniNoHand
{
    private static void Postfix(Character target, Character helper, ref bool __result)
    {
        // A helper smaller than the target cannot give it a hand.
        if (__result && FinalAscentSizeWorld.Smaller(helper, target)) __result = false;
    }
}

[HarmonyPatch(typeof(CharacterInteractible), nameof(CharacterInteractible.IsPrimaryInteractible))]
internal static class FinalAscentMiniNoCarryPrompt
{
    private static void Postfix(CharacterInteractible __instance, Character interactor, ref bool __result)
    {
        var who = __instance.character;
        // The prompt stays if the target is cannibalizable or already carried by this interactor.
        // It reads who.refs and who.data without null checks.
        if (__result && who != null && FinalAscentSizeWorld.Smaller(interactor, who)
                     && !who.refs.customization.isCannibalizable && who.data.carrier != interactor)
            __result = false;
    }
}

[HarmonyPatch(typeof(CharacterCarrying), nameof(CharacterCarrying.StartCarry))]
internal static class FinalAscentMiniNoCarry
{
    private static bool Prefix(CharacterCarrying __instance, Character target)
    {
        // Skips StartCarry when the carrier is smaller than its target.
        return !FinalAscentSizeWorld.Smaller(__instance.GetComponent<Character>(), target);
    }
}

internal static class FinalAscentSizeIL
{
    private const string Tag = "[FinalAscent]";

    internal static bool Loads(List<CodeInstruction> list, int i, float value)
    {
        // Bounds-checked, so a negative index from a caller's i - 2 is simply no match.
        if (i < 0 || i >= list.Count || list[i].opcode != System.Reflection.Emit.OpCodes.Ldc_R4
            || !(list[i].operand is float f)) return false;
        return Mathf.Abs(f - value) < 0.00001f;
    }

    internal static bool Stores(CodeInstruction one)
    {
        var op = one.opcode;
        // Matches every stloc form, short and long.
        return op == System.Reflection.Emit.OpCodes.Stloc_0 || op == System.Reflection.Emit.OpCodes.Stloc_1
                                                            || op == System.Reflection.Emit.OpCodes.Stloc_2
                                                            || op == System.Reflection.Emit.OpCodes
                                                                .Stloc_3
                                                            || op == System.Reflection.Emit.OpCodes.Stloc_S
                                                            || op == System.Reflection.Emit.OpCodes.Stloc;
    }

    /// <summary>Insert a call after each of the method's matched spots - it receives the
    /// value before it plus the given argument and answers with its converted twin - or a
    /// warning and no change, when the spots are not found the expected number of times.</summary>
    internal static List<CodeInstruction> After(IEnumerable<CodeInstruction> code,
        Func<List<CodeInstruction>, int, bool> match, int expected,
        System.Reflection.Emit.OpCode arg, Type owner, string method, string what)
    {
        var list = new List<CodeInstruction>(code);
        var convert = AccessTools.Method(owner, method);
        var spots = new List<int>();
        for (var i = 0; i < list.Count; i++)
        {
            // All spots are collected before any insertion, so the matcher sees unmodified code.
            if (match(list, i)) spots.Add(i);
        }
        // A wrong count or a missing converter leaves the method unchanged.
        if (spots.Count != expected || convert == null)
        {
            Plugin.Log.LogWarning(Tag + " Mini: " + what + " - found " + spots.Count + "x instead of "
                                  + expected + "x, stays at full size.");
            return list;
        }
        // Inserting back to front keeps earlier indices valid. Example: spots 5 and 9 get their
        // pairs at 10 first, then at 6.
        for (var j = spots.Count - 1; j >= 0; j--)
        {
            var at = spots[j] + 1;
            list.Insert(at, new CodeInstruction(arg));
            list.Insert(at + 1, new CodeInstruction(System.Reflection.Emit.OpCodes.Call, convert));
        }
        return list;
    }
}

[HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.HandleClimbHandle))]
internal static class FinalAscentMiniHandleHang
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        // The matched Newobj must come straight after loads of -0.7 and -0.3. Ldarg_0 passes the
        // CharacterClimbing instance as Hang's second argument.
        return FinalAscentSizeIL.After(code, (l, i) => l[i].opcode == System.Reflection.Emit.OpCodes.Newobj
                                                       && FinalAscentSizeIL.Loads(l, i - 2, -0.7f) && FinalAscentSizeIL.Loads(l, i - 1, -0.3f), 1, System.Reflection.Emit.OpCodes.Ldarg_0, typeof(FinalAscentMiniHandleHang), nameof(Hang), "hang point on the spike");
    }

    /// <summary>The hang offset shrinks with the body, relative to the spike's own scale.</summary>
    internal static Vector3 Hang(Vector3 offset, CharacterClimbing climbing)
    {
        var who = climbing.GetComponent<Character>();
        var from = FinalAscentSizeRange.Of(who);
        if (Mathf.Approximately(from, 1f) || who.data.currentClimbHandle == null) return offset;
        // Spike scale is floored at 0.01 to avoid division by zero. Example: size 0.5 on a spike
        // of scale 1 halves the offset, while a spike of scale 0.25 gives min(1, 2) = 1 and leaves
        // it unchanged.
        var spike = Mathf.Max(who.data.currentClimbHandle.transform.lossyScale.x, 0.01f);
        return offset * Mathf.Min(1f, from / spike);
    }
}

[HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.HandlePos))]
internal static class FinalAscentMiniHandleDrop
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        // Exactly one load of 1.5 is expected; its value then passes through Drop.
        return FinalAscentSizeIL.After(code, (l, i) => FinalAscentSizeIL.Loads(l, i, 1.5f), 1, System.Reflection.Emit.OpCodes.Ldarg_0, typeof(FinalAscentMiniHandleDrop), nameof(Drop), "body target under the spike");
    }

    internal static float Drop(float meters, CharacterClimbing climbing)
    {
        // Example: a size factor of 0.5 turns 1.5 metres into 0.75.
        return meters * FinalAscentSizeRange.Of(climbing.GetComponent<Character>());
    }
}
