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

[HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.NetworkInstantiate), typeof(InstantiateParameters), typeof(bool), typeof(bool))]
internal static class FinalAscentSizePlace
{
    internal const string Marker = "TFA.Size:";

    internal const float CannonLeast = 0.5f;

    internal static float Sized(string prefab, float size)
    {
        // This only ever raises a scout cannon's size to the floor. For example, 0.3 becomes 0.5
        // and 2.0 stays 2.0. Other prefabs pass through unchanged.
        if (!(size < CannonLeast) || prefab == null
            || prefab.IndexOf("ScoutCannon", StringComparison.OrdinalIgnoreCase) < 0) return size;
        return CannonLeast;
    }

    private static void Prefix(ref InstantiateParameters parameters, bool instantiateEvent)
    {
        // Only the placing call appends the marker. Calls with instantiateEvent set are skipped,
        // so received data keeps the single marker it was sent with.
        if (instantiateEvent) return;
        // Source above 0 comes from a source item and overrides the placeable list, except for
        // excluded prefabs, which get 1. Source below 0 sizes only placeable prefabs, by the local
        // character's wanted size. Source of exactly 0 gives 1.
        var want = Source > 0f ? Excluded(parameters.prefabName) ? 1f : Source
            : Source < 0f && Placed(parameters.prefabName)
                ? Sized(parameters.prefabName, FinalAscentSize.Wants(Character.localCharacter))
                : 1f;
        // A size of about 1 leaves the instantiation data untouched, so unsized spawns look
        // exactly as before.
        if (Mathf.Approximately(want, 1f)) return;
        var data = parameters.data;
        var n = data != null ? data.Length : 0;
        // The data is copied into an array one entry longer. Null data becomes a one-entry array
        // holding just the marker.
        var more = new object[n + 1];
        if (n > 0) Array.Copy(data, more, n);
        // The marker must stay the last entry, because Marked reads only data[^1]. The invariant
        // culture keeps the decimal point readable on every client. For example, 0.3333 is written
        // as "TFA.Size:0.333".
        more[n] = Marker + want.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        parameters.data = more;
    }

    private static readonly string[] Placeable =
    {
        "RopeDynamic", "RopeAnchor", "ChainShootable", "MagicBeanVine", "ClimbingSpikeHammered",
        "Flag_Planted_Checkpoint", "PortableStovetop_Placed", "ScoutCannon_Placed",
        "ShelfShroomSpawn", "BounceShroomSpawn", "CloudFungusPlaced",
    };

    /// <summary>
    /// These names are checked before Placeable and override any match there.
    /// </summary>
    private static readonly string[] Never = { "Helicopter", "Breakable" };

    /// <summary>
    /// A value of -1 means no source item. It is set only between the source Prefix and its
    /// Finalizer.
    /// </summary>
    internal static float Source = -1f;

    private static bool Excluded(string? prefab)
    {
        // A null or empty name counts as excluded, so it is never placeable and a sourced spawn of
        // it gets 1.
        if (string.IsNullOrEmpty(prefab)) return true;
        foreach (var cut in Never)
            if (prefab!.IndexOf(cut, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    internal static bool IsPlaceable(string name)
    {
        return Placed(name);
    }

    private static bool Placed(string prefab)
    {
        if (Excluded(prefab)) return false;
        foreach (var match in Placeable)
            if (prefab.IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    internal static float Marked(PhotonView? view)
    {
        var data = view != null ? view.InstantiationData : null;
        var last = data != null && data.Length > 0 ? data[^1] as string : null;
        if (last == null || !last.StartsWith(Marker, StringComparison.Ordinal)) return 1f;
        // A parse failure or a size of 0.01 or less reads as 1, which every caller treats as
        // unsized.
        return float.TryParse(
                   last[Marker.Length..],
                   System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out var size)
               && size > 0.01f
            ? size
            : 1f;
    }
}

[HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.RegisterPhotonView))]
internal static class FinalAscentSizePlaceShrink
{
    private static void Postfix(PhotonView netView)
    {
        // Scene views that were not instantiated at runtime are never sized.
        var size = netView != null && netView.isRuntimeInstantiated
            ? FinalAscentSizePlace.Marked(netView)
            : 1f;
        if (Mathf.Approximately(size, 1f)) return;
        var thing = netView.transform.root;
        // A root holding several views must be scaled only once. A second pass would multiply the
        // scale again.
        if (thing.GetComponent<FinalAscentSizeThing>() != null) return;
        // A root that is not placeable is sized only while a size mode is active.
        if (!FinalAscentSizePlace.IsPlaceable(thing.name)
            && FinalAscentSize.Wanted == FinalAscentSize.Mode.None
            && FinalAscentSize.Special == FinalAscentSize.Mode.None) return;
        thing.gameObject.AddComponent<FinalAscentSizeThing>().Size = size;
        // This flag enables the stand check in FinalAscentMiniStand.
        FinalAscentSizeMark.Seen = true;
        // Chains scale their non-mesh children and then return early, so they skip the puff and
        // wire adjustments below.
        if (thing.name.IndexOf("ChainShootable", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // Scale the children instead of the root, leaving the mesh ones alone
            foreach (Transform child in thing)
            {
                if (child.name.IndexOf("Mesh", StringComparison.OrdinalIgnoreCase) < 0)
                    child.localScale *= size;
            }

            return;
        }

        // This multiplies the existing scale instead of replacing it. For example, a root at 1.2
        // with size 0.5 ends at 0.6.
        thing.localScale *= size;
        FinalAscentSizePuffs.On(thing).Apply(size, false);
        // World-space wires don't follow the scale: their width is scaled by hand.
        foreach (var wire in thing.GetComponentsInChildren<LineRenderer>(true))
            if (wire.useWorldSpace) wire.widthMultiplier *= size;
    }
}

// A cooking or broken placement says in .Update or .Break what item it is - catch that truth before the spawn.
[HarmonyPatch]
internal static class FinalAscentMiniSource
{
    /// <summary>
    /// The field is looked up by its name, "itemCooking".
    /// </summary>
    private static readonly AccessTools.FieldRef<AdditionalCookingBehavior, ItemCooking> CookingOf =
        AccessTools.FieldRefAccess<AdditionalCookingBehavior, ItemCooking>("itemCooking");

    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(MagicBean), "Update");
        yield return AccessTools.Method(typeof(ShelfShroom), "Break");
        yield return AccessTools.Method(typeof(CloudFungus), "Break");
        yield return AccessTools.Method(typeof(Breakable), "Break");
        yield return AccessTools.Method(typeof(CookingBehavior_ReplaceItem), "TriggerBehaviour");
    }

    /// <summary>
    /// Source holds the item's size while the original method runs. Any network instantiation made
    /// inside that method takes this size.
    /// </summary>
    private static void Prefix(object __instance)
    {
        Item? item = null;
        // The order of checks matters: an item component first, then a cooking behaviour, then any
        // component's Item.
        if (__instance is ItemComponent itemComp) item = itemComp.item;
        else if (__instance is AdditionalCookingBehavior cook)
        {
            var house = CookingOf(cook);
            item = house != null ? house.item : null;
        }
        else if (__instance is Component come) item = come.GetComponent<Item>();
        FinalAscentSizePlace.Source = FinalAscentSizeMark.SizeOf(item);
    }

    // A target may leave through an exception in one of these scene scripts - still back to 1
    private static Exception? Finalizer(Exception? __exception)
    {
        // Finalizer runs whether or not the target threw. Returning __exception rethrows it
        // unchanged.
        FinalAscentSizePlace.Source = -1f;
        return __exception;
    }
}

// A sized vine is built in the scaled world: its shader length and collider width follow the size.
[HarmonyPatch(typeof(JungleVine), nameof(JungleVine.ForceBuildVine))]
internal static class FinalAscentMiniChain
{
    private static void Postfix(JungleVine __instance, Vector3 from, Vector3 to)
    {
        if (__instance.GetComponentInParent<FinalAscentSizeThing>() == null) return;
        // For example, a 3 m span over a meshLength of 2 gives real 1.5. With size 0.5 that gives
        // metres 3, and the shader length scale stays at 1. Metres of 0.4 would give 0.8.
        var real = __instance.meshLength > 0.01f ? Vector3.Distance(from, to) / __instance.meshLength : 1f;
        var thing = __instance.GetComponentInParent<FinalAscentSizeThing>();
        // Dividing by the size gives the length the vine would have at full size.
        var metres = real / thing.Size;
        var draw = __instance.GetComponentInChildren<Renderer>();
        if (draw != null)
        {
            // Renderer.material gives this renderer its own material instance, so other vines are
            // not touched.
            draw.material.SetFloat("_LengthScale", metres < 0.5f ? metres * 2f : 1f);
        }

        foreach (var capsule in __instance.GetComponentsInChildren<CapsuleCollider>(true))
            capsule.radius *= thing.Size;
    }
}

/// <summary>Who may use a placement - a mini and a boulder leave each other's alone.</summary>
internal static class FinalAscentSizeUse
{
    /// <summary>The size a placement is told in - or its carrier's - 1 for everything else.</summary>
    internal static float Sized(Component? thing)
    {
        if (thing == null) return 1f;
        var who = thing.GetComponentInParent<FinalAscentSizeThing>();
        return who != null ? who.Size : 1f;
    }

    /// <summary>A mini touches a mini, a boulder a boulder: an unsized thing is every size's.</summary>
    internal static bool Allowed(Component? thing, Character who)
    {
        // Any special mode lifts every size restriction.
        if (FinalAscentSize.Special != FinalAscentSize.Mode.None) return true;
        var made = Sized(thing);
        var body = FinalAscentSizeBody.FactorOf(who);
        // An unsized thing and a thing of the body's own size are open to everyone.
        if (FinalAscentSizeMark.Same(made, 1f) || FinalAscentSizeMark.Same(made, body)) return true;
        // A full-size body may also use anything larger than 1. For example, body 1 with thing 2
        // is allowed, body 1 with thing 0.5 is refused, and body 0.5 with thing 2 is refused.
        return FinalAscentSizeMark.Same(body, 1f) && made > 1f;
    }

    internal static bool Refused(Component? thing, Character who)
    {
        // Only the local interactor is refused. Remote characters' interactions pass here.
        return thing != null && who != null && who.IsLocal && !Allowed(thing, who);
    }

    internal static bool Refused(Component thing)
    {
        return thing != null && !Allowed(thing, Character.localCharacter);
    }
}

/// <summary>
/// Each IsInteractible postfix hides the prompt, and the matching Interact prefix skips the
/// original when it returns false.
/// </summary>
[HarmonyPatch(typeof(RopeSegment), nameof(RopeSegment.IsInteractible))]
internal static class FinalAscentMiniRopePrompt
{
    private static void Postfix(RopeSegment __instance, Character interactor, ref bool __result)
    {
        __result = __result && !FinalAscentSizeUse.Refused(__instance, interactor);
    }
}

[HarmonyPatch(typeof(RopeSegment), nameof(RopeSegment.Interact))]
internal static class FinalAscentMiniRopeGrab
{
    private static bool Prefix(RopeSegment __instance, Character interactor)
    {
        return !FinalAscentSizeUse.Refused(__instance, interactor);
    }
}

[HarmonyPatch(typeof(JungleVine), nameof(JungleVine.IsInteractible))]
internal static class FinalAscentMiniVinePrompt
{
    private static void Postfix(JungleVine __instance, Character interactor, ref bool __result)
    {
        __result = __result && !FinalAscentSizeUse.Refused(__instance, interactor);
    }
}

[HarmonyPatch(typeof(JungleVine), nameof(JungleVine.Interact))]
internal static class FinalAscentMiniVineGrab
{
    private static bool Prefix(JungleVine __instance, Character interactor)
    {
        return !FinalAscentSizeUse.Refused(__instance, interactor);
    }
}

[HarmonyPatch(typeof(ClimbHandle), nameof(ClimbHandle.IsInteractible))]
internal static class FinalAscentMiniHandlePrompt
{
    private static void Postfix(ClimbHandle __instance, Character interactor, ref bool __result)
    {
        __result = __result && !FinalAscentSizeUse.Refused(__instance, interactor);
    }
}

[HarmonyPatch(typeof(ClimbHandle), nameof(ClimbHandle.Interact))]
internal static class FinalAscentMiniHandleGrab
{
    private static bool Prefix(ClimbHandle __instance, Character interactor)
    {
        return !FinalAscentSizeUse.Refused(__instance, interactor);
    }
}

[HarmonyPatch(typeof(Campfire), nameof(Campfire.IsInteractible))]
internal static class FinalAscentMiniStovePrompt
{
    private static void Postfix(Campfire __instance, Character interactor, ref bool __result)
    {
        __result = __result && !FinalAscentSizeUse.Refused(__instance, interactor);
    }
}

[HarmonyPatch(typeof(Campfire), nameof(Campfire.Interact))]
internal static class FinalAscentMiniStoveUse
{
    private static bool Prefix(Campfire __instance, Character interactor)
    {
        return !FinalAscentSizeUse.Refused(__instance, interactor);
    }
}

[HarmonyPatch(typeof(ScoutCannonFuse), nameof(ScoutCannonFuse.IsInteractible))]
internal static class FinalAscentMiniCannonPrompt
{
    private static void Postfix(ScoutCannonFuse __instance, Character interactor, ref bool __result)
    {
        __result = __result && !FinalAscentSizeUse.Refused(__instance, interactor);
    }
}

[HarmonyPatch(typeof(ScoutCannonFuse), nameof(ScoutCannonFuse.Interact))]
internal static class FinalAscentMiniCannonLight
{
    private static bool Prefix(ScoutCannonFuse __instance, Character interactor)
    {
        return !FinalAscentSizeUse.Refused(__instance, interactor);
    }
}

// A character stands only on placements of a size it may use.
[HarmonyPatch(typeof(CollisionModifier), nameof(CollisionModifier.CanStand))]
internal static class FinalAscentMiniStand
{
    private static void Postfix(CollisionModifier __instance, Character character, ref bool __result)
    {
        // Seen stays false until a sized placement registers, so sessions without any skip the
        // lookup. Allowed applies to any character here, not just the local one.
        if (!FinalAscentSizeMark.Seen) return;
        if (__result && character != null && !FinalAscentSizeUse.Allowed(__instance, character))
            __result = false;
    }
}

internal static class FinalAscentSizeWater
{
    private const float Counts = 0.5f;

    internal const float MegaSink = 3f;

    internal const float MegaMaxSink = 4f;

    private const float Catch = 0.45f;

    private const float RaisePace = 1.2f;

    private const float SkinEdge = 2.5f;

    private const float SkinThick = 0.4f;

    /// <summary>How far from the surface its own feet may be.</summary>
    private const float StandBand = 0.3f;

    /// <summary>
    /// The skin's centre sits 0.2 under the tracked top, and half of SkinThick is 0.2, so the box's
    /// upper face lies exactly on _skinTop.
    /// </summary>
    private const float FeetOver = 0.2f;

    private const float Above = 1.5f;

    private const float DryBand = 0.05f;

    private static GameObject? _skin;

    private static Rigidbody? _skinBody;

    /// <summary>
    /// RaycastNonAlloc returns at most four hits, and any further hits are ignored.
    /// </summary>
    private static readonly RaycastHit[] Probe = new RaycastHit[4];

    /// <summary>
    /// NaN means no skin is in use. Drop resets it to NaN.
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
        return Sinks(who) && who.refs != null && who.refs.ragdoll != null
               && FinalAscentFlood.Covers(Part(who, BodypartType.Hip));
    }

    internal static bool Floats(Character who)
    {
        return who != null && FinalAscentSizeBody.Any && FinalAscentSizeBody.Shrunk(who) >= Counts;
    }

    internal static bool OnSkin(Character who)
    {
        return who != null && who.IsLocal && _skin != null && _skin.activeSelf
               && Mathf.Abs(Feet(who) - _skinTop) < StandBand;
    }

    internal static bool Stands(Character who, float top)
    {
        if (!Floats(who) || who.data == null || who.refs == null
            || who.data.dead || who.data.passedOut || who.data.fullyPassedOut
            || who.data.isClimbing || who.data.isRopeClimbing || who.data.isVineClimbing
            || who.Center.y < top || FinalAscentBallBody.IsBall(who)) return false;
        var lowest = Feet(who);
        // For example, with a surface at 10, the feet must be between 9.7 and 10.2.
        return lowest > top - StandBand && lowest < top + FeetOver;
    }

    /// <summary>A kinematic floor held just under a mini's feet while it stands afloat in the
    /// flood; it melts when the feet leave the water.</summary>
    internal static void Skin(Character me, float top)
    {
        var live = me != null && me.data != null && me.input != null && me.refs != null
                   && !me.data.dead && !me.data.passedOut && !me.data.fullyPassedOut
                   && !float.IsNaN(top) && Floats(me) && !me.data.isCrouching
                   && !me.input.crouchIsPressed && !me.data.isClimbing
                   && !me.data.isRopeClimbing && !me.data.isVineClimbing;
        var feet = live ? Feet(me) : 0f;
        // With no skin in use yet, feet more than Catch under the surface cannot start one. Once
        // started, the skin drops when the feet rise more than Above over the surface or the hip
        // spot is no longer covered.
        if (live && ((float.IsNaN(_skinTop) && feet < top - Catch) || feet > top + Above || !Covered(me, top)))
            live = false;
        if (!live)
        {
            Drop();
            return;
        }

        if (_skin == null) Build();
        // On the first step the top starts at the surface or 0.02 under the feet, whichever is
        // lower, so the character is not popped upward. After that it moves toward the surface at
        // RaisePace per second of fixed time. At a 0.02 s step that is 0.024 per call.
        _skinTop = float.IsNaN(_skinTop) ? Mathf.Min(top, feet - 0.02f) : Mathf.MoveTowards(_skinTop, top, RaisePace * Time.fixedDeltaTime);
        var body = Part(me, BodypartType.Hip);
        var place = new Vector3(body.x, _skinTop - FeetOver, body.z);
        if (!_skin!.activeSelf)
        {
            // A moved rigidbody sweeps the hither bodies onward: it comes to life at the place
            _skin.transform.position = place;
            _skin.SetActive(true);
        }

        // MovePosition moves the kinematic body through the physics step rather than teleporting
        // it.
        _skinBody!.MovePosition(place);
    }

    internal static void Drop()
    {
        _skinTop = float.NaN;
        if (_skin != null && _skin.activeSelf) _skin.SetActive(false);
    }

    internal static bool Covered(Character me, float top)
    {
        var head = Part(me, BodypartType.Hip);
        var b = top - DryBand;
        if (!FinalAscentFlood.Covers(new Vector3(head.x, b, head.z))) return false;
        // Any ground between the hip and the surface line - other than the skin itself - is dry footing.
        var from = Mathf.Max(head.y, top) + 0.1f;
        var hits = Physics.RaycastNonAlloc(new Vector3(head.x, from, head.z), Vector3.down, Probe, from - b,
            HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < hits; i++)
        {
            // Any hit that is not the skin itself, including any hit while no skin exists, counts
            // as dry footing.
            if (_skin == null || Probe[i].collider == null || Probe[i].collider.gameObject != _skin) return false;
        }
        return true;
    }

    /// <summary>Its scaled feet' lower point - where the surface comes up onto the little man.</summary>
    internal static float Feet(Character me)
    {
        var l = Part(me, BodypartType.Foot_L).y;
        var r = Part(me, BodypartType.Foot_R).y;
        return Mathf.Min(l, r);
    }

    internal static Vector3 Part(Character me, BodypartType type)
    {
        // This falls back to the character's centre when the ragdoll or the part is missing.
        if (me.refs.ragdoll != null && me.refs.ragdoll.partDict.TryGetValue(type, out var part)
                                    && part != null)
            return part.transform.position;
        return me.Center;
    }

    // A layer characters collide with: Default, else Map.
    private static int SkinLayer()
    {
        var character = LayerMask.NameToLayer("Character");
        var floor = LayerMask.NameToLayer("Default");
        // Default is used only if the Character layer collides with it. Otherwise Map is used, and
        // layer 0 if Map is missing.
        if (character >= 0 && floor >= 0 && !Physics.GetIgnoreLayerCollision(character, floor))
            return floor;
        var map = LayerMask.NameToLayer("Map");
        Plugin.Log.LogWarning("[FinalAscent] Mini water skin: characters ignore Default - skin on Map.");
        return map >= 0 ? map : 0;
    }

    private static void Build()
    {
        _skin = new GameObject("FA_MiniWaterSkin");
        // The skin outlives scene loads, so the static reference stays usable.
        Object.DontDestroyOnLoad(_skin);
        _skin.layer = SkinLayer();
        _skin.AddComponent<BoxCollider>().size = new Vector3(SkinEdge, SkinThick, SkinEdge);
        _skinBody = _skin.AddComponent<Rigidbody>();
        _skinBody.isKinematic = true;
        _skinBody.useGravity = false;
        _skinBody.interpolation = RigidbodyInterpolation.None;
        // The skin is built inactive and is switched on only by Skin.
        _skin.SetActive(false);
    }
}

internal static class FinalAscentSizeWorld
{
    internal static bool Odd(Character who)
    {
        return who != null && (!Mathf.Approximately(FinalAscentSize.Wants(who), 1f)
                               || FinalAscentSizeBody.Any
                               && !Mathf.Approximately(FinalAscentSizeBody.FactorOf(who), 1f));
    }

    internal static bool Tiny(Character who)
    {
        if (who == null) return false;
        var wanted = FinalAscentSize.Wants(who);
        // This is true if either the wanted size or the current body factor is below 1.
        if (wanted < 1f && !Mathf.Approximately(wanted, 1f)) return true;
        var body = FinalAscentSizeBody.Any ? FinalAscentSizeBody.FactorOf(who) : 1f;
        return body < 1f && !Mathf.Approximately(body, 1f);
    }

    internal static bool Barred(Character who)
    {
        // Characters of an odd size cannot open luggage or chests unless a special mode is active.
        return Odd(who) && FinalAscentSize.Special == FinalAscentSize.Mode.None;
    }

    internal static bool Smaller(Character who, Character? than)
    {
        if (who == null || than == null || !FinalAscentSizeBody.Any) return false;
        // A 0.05 margin applies. For example, 0.96 against 1.0 is not smaller, but 0.9 against 1.0
        // is.
        return FinalAscentSizeBody.FactorOf(who) < FinalAscentSizeBody.FactorOf(than) - 0.05f;
    }
}

[HarmonyPatch(typeof(BreakableBridge), "OnBridgeCollision")]
internal static class FinalAscentMiniBridge
{
    private static readonly AccessTools.FieldRef<BreakableBridge, bool> Breaking =
        AccessTools.FieldRefAccess<BreakableBridge, bool>("isBreaking");

    private static bool Prefix(BreakableBridge __instance, Character character)
    {
        // Tiny characters never run the bridge collision. The local one still writes its touch
        // stamp unless the bridge is already breaking.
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
        return !FinalAscentSizeWorld.Barred(interactor);
    }
}

[HarmonyPatch(typeof(CharacterGrabbing), nameof(CharacterGrabbing.TargetCanBeHelped), typeof(Character), typeof(Character))]
internal static class FinalAscentMiniNoHand
{
    private static void Postfix(Character target, Character helper, ref bool __result)
    {
        if (__result && FinalAscentSizeWorld.Smaller(helper, target)) __result = false;
    }
}

[HarmonyPatch(typeof(CharacterInteractible), nameof(CharacterInteractible.IsPrimaryInteractible))]
internal static class FinalAscentMiniNoCarryPrompt
{
    private static void Postfix(CharacterInteractible __instance, Character interactor, ref bool __result)
    {
        var who = __instance.character;
        // The prompt stays for a cannibalizable target, or for one the interactor already carries.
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
        // A smaller character cannot start carrying a larger one.
        return !FinalAscentSizeWorld.Smaller(__instance.GetComponent<Character>(), target);
    }
}

internal static class FinalAscentSizeIL
{
    private const string Tag = "[FinalAscent]";

    internal static bool Loads(List<CodeInstruction> list, int i, float value)
    {
        // Only an Ldc_R4 with a float operand can match, within 0.00001.
        if (i < 0 || i >= list.Count || list[i].opcode != System.Reflection.Emit.OpCodes.Ldc_R4
            || !(list[i].operand is float f)) return false;
        return Mathf.Abs(f - value) < 0.00001f;
    }

    internal static bool Stores(CodeInstruction one)
    {
        var op = one.opcode;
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
            if (match(list, i)) spots.Add(i);
        }
        // If the count differs or the converter is missing, the game code stays unchanged.
        if (spots.Count != expected || convert == null)
        {
            Plugin.Log.LogWarning(Tag + " Mini: " + what + " - found " + spots.Count + "x instead of "
                                  + expected + "x, stays at full size.");
            return list;
        }
        // Inserting back to front keeps the earlier spot indices valid. Each spot gains the
        // argument load and a call that takes the value and the argument and returns the converted
        // value.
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
        // This matches the Vector3 constructor fed by -0.7 and -0.3, and it must match exactly
        // once.
        return FinalAscentSizeIL.After(code, (l, i) => l[i].opcode == System.Reflection.Emit.OpCodes.Newobj
                                                       && FinalAscentSizeIL.Loads(l, i - 2, -0.7f) && FinalAscentSizeIL.Loads(l, i - 1, -0.3f), 1, System.Reflection.Emit.OpCodes.Ldarg_0, typeof(FinalAscentMiniHandleHang), nameof(Hang), "hang point on the spike");
    }

    /// <summary>The hang offset shrinks with the body, relative to the spike's own scale.</summary>
    internal static Vector3 Hang(Vector3 offset, CharacterClimbing climbing)
    {
        var who = climbing.GetComponent<Character>();
        var from = FinalAscentSizeRange.Of(who);
        if (Mathf.Approximately(from, 1f) || who.data.currentClimbHandle == null) return offset;
        // The spike scale is floored at 0.01 to avoid dividing by zero.
        var spike = Mathf.Max(who.data.currentClimbHandle.transform.lossyScale.x, 0.01f);
        // For example, body 0.5 on a spike of scale 1 halves the offset. On a spike of scale 0.5
        // the factor is min(1, 1) = 1, since the spike is already scaled.
        return offset * Mathf.Min(1f, from / spike);
    }
}

[HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.HandlePos))]
internal static class FinalAscentMiniHandleDrop
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        return FinalAscentSizeIL.After(code, (l, i) => FinalAscentSizeIL.Loads(l, i, 1.5f), 1, System.Reflection.Emit.OpCodes.Ldarg_0, typeof(FinalAscentMiniHandleDrop), nameof(Drop), "body target under the spike");
    }

    internal static float Drop(float meters, CharacterClimbing climbing)
    {
        // For example, with a body size of 0.5 the 1.5 constant becomes 0.75.
        return meters * FinalAscentSizeRange.Of(climbing.GetComponent<Character>());
    }
}

[HarmonyPatch(typeof(CharacterSyncer), "InterpolateRigPositions")]
internal static class FinalAscentMiniSyncBand
{
    /// <summary>
    /// The field is looked up by its name, "m_character".
    /// </summary>
    private static readonly AccessTools.FieldRef<CharacterSyncer, Character> Who =
        AccessTools.FieldRefAccess<CharacterSyncer, Character>("m_character");

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        // This matches the 0.3 and the 0.6 that follows it, both of them and exactly twice. With
        // size 0.5 they become 0.15 and 0.3.
        return FinalAscentSizeIL.After(code, (l, i) => (FinalAscentSizeIL.Loads(l, i, 0.3f) && FinalAscentSizeIL.Loads(l, i + 1, 0.6f)) || (FinalAscentSizeIL.Loads(l, i, 0.6f) && FinalAscentSizeIL.Loads(l, i - 1, 0.3f)), 2, System.Reflection.Emit.OpCodes.Ldarg_0, typeof(FinalAscentMiniSyncBand), nameof(Band), "height sync of remote players");
    }

    /// <summary>The synced height band scales with the remote player's size.</summary>
    internal static float Band(float meters, CharacterSyncer syncer)
    {
        return meters * FinalAscentSizeRange.Of(Who(syncer));
    }
}
