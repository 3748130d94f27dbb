using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace TrueFinalAscent;

/// <summary>
/// Remote characters are smoothed toward their synced positions within these limits, so a shrunk
/// body that keeps the full 0.3 and 0.6 m band would drift by more than its own height.
/// </summary>
[HarmonyPatch(typeof(CharacterSyncer), "InterpolateRigPositions")]
internal static class FinalAscentMiniSyncBand
{
    // the two interpolation limits (0.3 and 0.6) are scaled with the synced character's size
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
        FinalAscentSizeIL.After(code, (l, i) =>
                (FinalAscentSizeIL.Loads(l, i, 0.3f) && FinalAscentSizeIL.Loads(l, i + 1, 0.6f))
                || (FinalAscentSizeIL.Loads(l, i, 0.6f) && FinalAscentSizeIL.Loads(l, i - 1, 0.3f)),
            2, OpCodes.Ldarg_0, typeof(FinalAscentMiniSyncBand), nameof(Band), "height sync of remote players");

    private static readonly AccessTools.FieldRef<CharacterSyncer, Character> Who =
        AccessTools.FieldRefAccess<CharacterSyncer, Character>("m_character");

    /// <summary>
    /// A size of 0.5 turns the 0.6 m limit into 0.3 m. A grown body widens the band in the same
    /// proportion.
    /// </summary>
    internal static float Band(float meters, CharacterSyncer syncer) =>
        meters * FinalAscentSizeRange.Of(Who(syncer));
}

// the lava's reach test and its knockback are scaled with the local player's size
[HarmonyPatch(typeof(Lava), "DoEffects")]
internal static class FinalAscentMiniLava
{
    /// <summary>
    /// The inner pass scales the 0.5 that is directly followed by a subtraction. The outer pass
    /// scales the 80 knockback. Both take the lava instance as the extra argument.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
        FinalAscentSizeIL.After(FinalAscentSizeIL.After(code,
            (l, i) => FinalAscentSizeIL.Loads(l, i, 0.5f) && i + 1 < l.Count && l[i + 1].opcode == OpCodes.Sub,
            1, OpCodes.Ldarg_0, typeof(FinalAscentMiniLava), nameof(Scale), "Lava-Beruehrung"),
            (l, i) => FinalAscentSizeIL.Loads(l, i, 80f),
            1, OpCodes.Ldarg_0, typeof(FinalAscentMiniLava), nameof(Scale), "Lava-Rueckstoss");

    /// <summary>
    /// The lava argument only fits the call shape the IL expects; the size always comes from the
    /// local player.
    /// </summary>
    internal static float Scale(float value, Lava lava) => value * FinalAscentSizeRange.Local();
}


// the wind's force is scaled by how hard the character's size lets it be pushed
[HarmonyPatch(typeof(WindChillZone), "AddWindForceToCharacter")]
internal static class FinalAscentMiniWind
{
    /// <summary>
    /// The multiplier comes in by reference, so the original method runs with the reduced or
    /// increased push.
    /// </summary>
    private static void Prefix(Character character, ref float mult) => mult *= FinalAscentSizeRange.Push(character);
}

// the skeleton left on death is sized like the character and posed like its ragdoll
[HarmonyPatch(typeof(Character), "SpawnSkeletonOnDeath")]
internal static class FinalAscentMiniSkeleton
{
    /// <summary>
    /// At size 1 or when petrifying, the original spawn runs unchanged. Returning false replaces it
    /// with the sized, posed copy.
    /// </summary>
    private static bool Prefix(Character __instance)
    {
        float k = FinalAscentSizeRange.Of(__instance);
        if (Mathf.Approximately(k, 1f) || __instance.data.shouldPetrify) return true;
        GameObject prefab = Resources.Load("Skeleton") as GameObject;
        if (prefab == null) return true;
        // the copy is instantiated from the deactivated prefab, so it only becomes active once scaled and posed
        bool was = prefab.activeSelf;
        // Unity's Awake and OnEnable on the copy wait until it is activated. By then the scale and
        // the pose have already been set.
        prefab.SetActive(false);
        GameObject skeleton;
        try { skeleton = UnityEngine.Object.Instantiate(prefab); }
        finally { prefab.SetActive(was); }
        // A size of 0.5 on a prefab scaled 1 gives a skeleton scaled 0.5.
        skeleton.transform.localScale = prefab.transform.localScale * k;
        Skelleton s = skeleton.GetComponent<Skelleton>();
        if (s != null) s.SetCharacter(__instance);
        Dictionary<BodypartType, Bodypart> dict = __instance.refs.ragdoll.partDict;
        // Inactive children are included so that every part is seen. Only active parts with a live
        // ragdoll counterpart are moved onto it.
        foreach (Bodypart p in skeleton.GetComponentsInChildren<Bodypart>(true))
            if (p.gameObject.activeSelf && dict.TryGetValue(p.partType, out Bodypart b) && b != null)
                p.transform.SetPositionAndRotation(b.transform.position, b.transform.rotation);
        // The copy comes back to the prefab's own active state, so an inactive prefab yields an
        // inactive skeleton.
        skeleton.SetActive(was);
        return false;
    }
}


// for a scaled local player the peel's trigger distance and the needed speed scale with him
[HarmonyPatch(typeof(BananaPeel), "Update")]
internal static class FinalAscentMiniBanana
{
    private static readonly AccessTools.FieldRef<BananaPeel, Item> ItemOf =
        AccessTools.FieldRefAccess<BananaPeel, Item>("item");
    private static readonly AccessTools.FieldRef<BananaPeel, float> Counter =
        AccessTools.FieldRefAccess<BananaPeel, float>("counter");

    /// <summary>
    /// This replaces the whole update for a scaled local player, so it has to repeat the original
    /// guards itself: no item, or an item not lying on the ground, does nothing.
    /// </summary>
    private static bool Prefix(BananaPeel __instance)
    {
        Character local = Character.localCharacter;
        float k = FinalAscentSizeRange.Of(local);
        if (Mathf.Approximately(k, 1f)) return true;
        Item item = ItemOf(__instance);
        if (item == null) return false;
        if (item.itemState != ItemState.Ground) return false;
        ref float n = ref Counter(__instance);
        n += Time.deltaTime;
        // The peel rearms after 3 s. At size 0.5 the player must come within 0.5 m and move at
        // 0.75 m/s or faster.
        if (n >= 3f && Vector3.Distance(local.Center, __instance.transform.position) <= k
            && local.data.isGrounded && local.data.avarageVelocity.magnitude >= 1.5f * k)
        {
            // Resetting before the RPC keeps one trigger to each 3 s window.
            n = 0f;
            __instance.GetComponent<PhotonView>().RPC("RPCA_TriggerBanana", RpcTarget.All, local.refs.view.ViewID);
        }
        return false;
    }
}

// the slip's launch forces are scaled with the slipping player's size
[HarmonyPatch(typeof(BananaPeel), "RPCA_TriggerBanana")]
internal static class FinalAscentMiniBananaFlight
{
    /// <summary>
    /// Every load of 200, 1500 or -300 is scaled. The 4 is the count of expected matches. The first
    /// argument, the view ID, tells whose size to use.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
        FinalAscentSizeIL.After(code, (l, i) =>
                FinalAscentSizeIL.Loads(l, i, 200f) || FinalAscentSizeIL.Loads(l, i, 1500f)
                || FinalAscentSizeIL.Loads(l, i, -300f),
            4, OpCodes.Ldarg_1, typeof(FinalAscentMiniBananaFlight), nameof(Kick), "Bananen-Wurf");

    /// <summary>
    /// An unknown or missing view gives no character, and the size then comes from a null
    /// character.
    /// </summary>
    internal static float Kick(float push, int viewID)
    {
        PhotonView view = PhotonView.Find(viewID);
        Character who = view != null ? view.GetComponent<Character>() : null;
        return push * FinalAscentSizeRange.Of(who);
    }
}


// the catch range of the cannon: a cannon scaled under 1 only catches what is close around it
[HarmonyPatch(typeof(ScoutCannon), "FixedUpdate")]
internal static class FinalAscentMiniCannonGrab
{
    // the 1 m range stored into a local is scaled with the cannon's own scale, capped at full size
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
        FinalAscentSizeIL.After(code, (l, i) => FinalAscentSizeIL.Loads(l, i, 1f) && i + 1 < l.Count
                && FinalAscentSizeIL.Stores(l[i + 1]),
            1, OpCodes.Ldarg_0, typeof(FinalAscentMiniCannonGrab), nameof(Size), "cannon grab range");

    /// <summary>
    /// The cannon's x scale alone sets the range, and grown cannons keep the authored range: at 0.4
    /// scale, 1 m becomes 0.4 m.
    /// </summary>
    internal static float Size(float meters, ScoutCannon cannon) => meters * Mathf.Min(1f, cannon.transform.lossyScale.x);
}

// the 0.75 m ranges used when launching players follow the cannon's scale too
[HarmonyPatch(typeof(ScoutCannon), "LaunchPlayers")]
internal static class FinalAscentMiniCannonShot
{
    /// <summary>
    /// Two loads of 0.75 are expected. Each is scaled through the grab patch's helper with the
    /// cannon as argument.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
        FinalAscentSizeIL.After(code, (l, i) => FinalAscentSizeIL.Loads(l, i, 0.75f), 2,
            OpCodes.Ldarg_0, typeof(FinalAscentMiniCannonGrab), nameof(FinalAscentMiniCannonGrab.Size), "cannon shot range");
}

// the range used when launching items follows the cannon's scale
[HarmonyPatch(typeof(ScoutCannon), "LaunchItems")]
internal static class FinalAscentMiniCannonItems
{
    /// <summary>
    /// Every plain load of 1 is taken here as the item range, and one match is expected.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
        FinalAscentSizeIL.After(code, (l, i) => FinalAscentSizeIL.Loads(l, i, 1f), 1,
            OpCodes.Ldarg_0, typeof(FinalAscentMiniCannonGrab), nameof(FinalAscentMiniCannonGrab.Size), "cannon item range");
}

// the spectate camera's offset is pulled in for a scaled target
[HarmonyPatch(typeof(MainCameraMovement), "Spectate")]
internal static class FinalAscentMiniSpectate
{
    // a player rolling in a ball is measured by the ball's scale
    private static void Postfix(MainCameraMovement __instance)
    {
        Character spec = MainCameraMovement.specCharacter;
        FinalAscentBallBody body = FinalAscentBallBody.Rolled(spec);
        float k = body != null ? body.Scale : FinalAscentSizeRange.Of(spec);
        if (Mathf.Approximately(k, 1f)) return;
        if (Character.localCharacter == null) return;
        Vector3 zoom = new Vector3(0f, 0.5f, -1f * Character.localCharacter.data.spectateZoom);
        // This runs after the original placement and pulls the camera toward the target by (1 - k)
        // of its zoom offset. At k = 0.5 the camera ends half as far back.
        __instance.transform.position -= __instance.transform.TransformDirection(zoom) * (1f - k);
    }
}

// the spectating ghost is sized like its owner wants to be and follows a scaled target at a scaled distance
[HarmonyPatch(typeof(PlayerGhost), "Update")]
internal static class FinalAscentMiniGhost
{
    private static bool _touched;

    /// <summary>
    /// This clears the latch, so a new scene goes back to leaving ghosts alone until a body is
    /// resized.
    /// </summary>
    internal static void ForgetScene() => _touched = false;

    private static bool Prefix(PlayerGhost __instance)
    {
        // until any body has been resized nothing is done; after that the ghost keeps being handled
        Character target = __instance.m_target;
        if (target == null) return true;
        // Once any body has been resized, ghosts are kept handled even after every size returns to
        // normal, so a resized ghost gets its scale reset.
        if (!_touched && !FinalAscentSizeBody.Any) return true;
        _touched = true;
        float normal = FinalAscentSize.Wants(__instance.m_owner);
        // The authored scale is recorded once for each ghost. Without this, multiplying the live
        // scale every frame would compound.
        float[] v = FinalAscentSizeKeep<PlayerGhost>.Of(__instance,
            g => new[] { g.transform.localScale.x });
        __instance.transform.localScale = Vector3.one * (v[0] * normal);
        float k = FinalAscentSizeRange.Of(target);
        // At a normal-sized target, the original update still does the following after the scale
        // is set.
        if (Mathf.Approximately(k, 1f)) return true;
        Vector3 desired = target.Center
            - __instance.m_owner.data.spectateZoom * k * __instance.m_owner.data.lookDirection
            + 0.5f * k * Vector3.up;
        __instance.transform.position = Vector3.Lerp(__instance.transform.position, desired, Time.deltaTime * 3f);
        Quaternion look = Quaternion.LookRotation(MainCamera.instance.transform.position
            - __instance.transform.position);
        __instance.transform.rotation = Quaternion.Slerp(__instance.transform.rotation, look, Time.deltaTime * 5f);
        return false;
    }
}

// the balloons' head offset is scaled with the character's size
[HarmonyPatch(typeof(CharacterBalloons), "FixedUpdate")]
internal static class FinalAscentMiniBalloonKnot
{
    private static readonly AccessTools.FieldRef<CharacterBalloons, Character> Who =
        AccessTools.FieldRefAccess<CharacterBalloons, Character>("character");

    // scaled for the method, the authored value is put back afterwards
    private static void Prefix(CharacterBalloons __instance)
    {
        // A null character is treated as size 1 by this check, or the method runs with the
        // authored offset.
        float k = FinalAscentSizeRange.Of(Who(__instance));
        if (Mathf.Approximately(k, 1f)) return;
        __instance.headOffset = FinalAscentSizeKeep<CharacterBalloons>.Of(__instance,
            b => new[] { b.headOffset })[0] * k;
    }

    /// <summary>
    /// A finalizer runs even if FixedUpdate throws, so the authored offset is always restored and a
    /// scaled offset never persists and compounds.
    /// </summary>
    private static Exception Finalizer(CharacterBalloons __instance, Exception __exception)
    {
        if (FinalAscentSizeKeep<CharacterBalloons>.Known(__instance, out float[] v)) __instance.headOffset = v[0];
        return __exception;
    }
}

[HarmonyPatch]
internal static class FinalAscentMiniKick
{
    private static MethodBase _routine;

    private static bool Prepare()
    {
        // Prepare can be called more than once. The routine found the first time is reused.
        if (_routine != null) return true;
        _routine = FindRoutine(typeof(CharacterGrabbing));
        if (_routine == null)
            Plugin.Log.LogWarning("[FinalAscent] Mini: kick routine not found - kicks stay at full strength.");
        // Returning false tells Harmony to skip this patch, so kicks stay at full strength.
        return _routine != null;
    }

    /// <summary>
    /// This depth-first search finds the first nested type whose name contains KickRoutine and
    /// returns its MoveNext.
    /// </summary>
    private static MethodBase FindRoutine(Type owner)
    {
        foreach (Type nested in owner.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (nested.Name.IndexOf("KickRoutine", StringComparison.Ordinal) >= 0)
                return AccessTools.Method(nested, "MoveNext");
            MethodBase deeper = FindRoutine(nested);
            if (deeper != null) return deeper;
        }
        return null;
    }

    private static MethodBase TargetMethod() => _routine;

    // before each load of the three kick values the grabbing instance is duplicated, so that
    // Small can scale the loaded value with that instance's character size
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        List<CodeInstruction> list = new List<CodeInstruction>(code);
        MethodInfo cut = AccessTools.Method(typeof(FinalAscentMiniKick), nameof(Small));
        FieldInfo[] kick =
        {
            AccessTools.Field(typeof(CharacterGrabbing), "kickDistance"),
            AccessTools.Field(typeof(CharacterGrabbing), "kickRange"),
            AccessTools.Field(typeof(CharacterGrabbing), "kickForce"),
        };
        List<int> at = new List<int>();
        for (int i = 0; i < list.Count; i++)
            foreach (FieldInfo f in kick)
                if (f != null && list[i].LoadsField(f)) { at.Add(i); break; }
        // The patch is applied only if exactly three matching loads are found. Any other count
        // leaves the IL untouched.
        if (at.Count != kick.Length || cut == null)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Mini: kick contains {at.Count} of the three values" +
                " - stays at full strength.");
            return list;
        }
        // Going backwards keeps the earlier recorded indices valid while instructions are inserted
        // after them.
        for (int j = at.Count - 1; j >= 0; j--)
        {
            // The stack was the instance; it is now instance, instance, field value. The call
            // consumes the instance copy and the value and leaves the scaled value for the
            // original code.
            list.Insert(at[j] + 1, new CodeInstruction(OpCodes.Call, cut));
            list.Insert(at[j], new CodeInstruction(OpCodes.Dup));
        }
        return list;
    }

    /// <summary>
    /// The argument order has to match the stack order: the duplicated instance first, then the
    /// loaded field.
    /// </summary>
    internal static float Small(CharacterGrabbing grabbing, float value) =>
        value * FinalAscentSizeRange.Of(grabbing != null ? grabbing.GetComponent<Character>() : null);
}
