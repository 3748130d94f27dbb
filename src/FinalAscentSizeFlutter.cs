using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// A small body holding jump in the air flutters: the fall is caught on the first frame, fall damage is capped while
/// held, the held item is dropped, and stamina drains for as long as the hold lasts. Only locally - the drain is
/// stamina the bearer spends, so their client decides it and broadcasts the state.
/// </summary>
internal static class FinalAscentSizeFlutter
{
    // stamina per second while held
    internal const float Cost = 0.14f;
    internal const float Rise = 0.22f;
    private const float FadeIn = 0.12f;
    private const float FadeOut = 0.45f;
    private static float _fade;

    /// <summary>Seconds off the ground before a hold can start.</summary>
    internal const float After = 0.25f;

    // how much of the fall's sink remains the instant the hold bites
    private const float Catch = 0.15f;

    private static bool _on;
    private static bool _caught;
    private static System.Func<Character, float, bool, bool, bool> _use;

    /// <summary>How far the flutter has faded in, 0..1.</summary>
    internal static float Lift => _fade;

    /// <summary>Whether the local character is fluttering.</summary>
    internal static bool On => _on;

    /// <summary>
    /// ENSURES: a hold is started or released, its stamina cost is drawn, and on change the bearer's client
    ///          broadcasts its state
    /// </summary>
    internal static void Tick()
    {
        var me = Character.localCharacter;
        // Leaving the air, or losing the conditions, re-arms the catch for the next airtime.
        if (me == null || !Holds(me)) _caught = false;
        var wanted = me != null && me.input != null && me.input.jumpIsPressed
            && (_on ? Holds(me) : Airborne(me));
        // The cost per fixed step is 0.14 * 0.02 = 0.0028 at a 50 Hz physics rate.
        if (wanted && !Spend(me, Cost * Time.fixedDeltaTime)) wanted = false;
        // the fade-out still costs its share; without the stamina it ends at once
        if (!wanted && _fade > 0f && me != null && Holds(me) && !Spend(me, Cost * _fade * Time.fixedDeltaTime)) _fade = 0f;
        // The fade takes 0.12 s to come in and 0.45 s to go out, moving per fixed step.
        _fade = Mathf.MoveTowards(_fade, wanted ? 1f : 0f, Time.fixedDeltaTime / (wanted ? FadeIn : FadeOut));
        // The RPC is sent only when the state changes; while it holds, only the fall cap is
        // renewed.
        if (wanted == _on)
        {
            if (_on)
            {
                Keep(me);
                if (FinalAscentWeatherTally.ShroomTime())
                    FinalAscentWeatherApi.Deed("shroomrain", 211, Time.fixedDeltaTime);
            }
            return;
        }
        _on = wanted;
        if (_on) Begin(me);
        Tell(me, _on);
    }

    // ENSURES: true only if the stamina was drawn through the game's UseStamina
    private static bool Spend(Character me, float cost)
    {
        if (_use == null)
        {
            var method = HarmonyLib.AccessTools.Method(typeof(Character), "UseStamina");
            if (method == null) return false;
            // The call binds once and reuses the delegate; if the method is missing, every spend
            // fails and the flutter never starts.
            _use = HarmonyLib.AccessTools.MethodDelegate<System.Func<Character, float, bool, bool, bool>>(method, null, true);
        }
        return _use(me, cost, true, false);
    }

    // ENSURES: the first hold of an airtime catches the downward speed of every body part; the fall damage cap is
    // set and the held item dropped
    private static void Begin(Character me)
    {
        if (me == null || me.refs == null || me.refs.ragdoll == null) return;
        // The catch fires once per airtime, so re-pressing jump can't brake the fall again and
        // again.
        if (!_caught)
        {
            _caught = true;
            foreach (var part in me.refs.ragdoll.partList)
            {
                if (part == null || part.Rig == null) continue;
                var velocity = part.Rig.linearVelocity;
                if (velocity.y < 0f)
                {
                    velocity.y *= Catch;
                    part.Rig.linearVelocity = velocity;
                }
            }
        }
        Keep(me);
        Hands(me);
    }

    /// <summary>
    /// ENSURES: the fall damage cap is reasserted for as long as the hold lasts
    /// </summary>
    private static void Keep(Character me)
    {
        if (me != null && me.refs != null && me.refs.movement != null)
            me.refs.movement.CapFallDamage(0f, 2f);
    }

    /// <summary>
    /// REQUIRES: the held item can be dropped
    /// ENSURES: the selected item is dropped for everyone and the hand is emptied; a backpack is dropped still,
    ///          slightly above where it was
    /// </summary>
    private static void Hands(Character me)
    {
        var items = me.refs != null ? me.refs.items : null;
        var held = me.data.currentItem;
        if (items == null || held == null || !items.currentSelectedSlot.IsSome) return;
        if (held.UIData == null || !held.UIData.canDrop) return;
        var slot = me.player != null ? me.player.GetItemSlot(items.currentSelectedSlot.Value) : null;
        if (slot == null) return;
        var at = held.transform.position;
        var pull = held.rig != null ? held.rig.linearVelocity : Vector3.zero;
        if (held is Backpack)
        {
            pull = Vector3.zero;
            // A backpack is set down with no velocity, lifted by After (0.25) units.
            at += After * Vector3.up;
        }
        items.photonView.RPC("DropItemRpc", RpcTarget.All, 0f, items.currentSelectedSlot.Value, at, pull,
            held.transform.rotation, slot.data, false);
        // The hand is emptied locally after the drop RPC goes to everyone.
        items.EquipSlot(Zorro.Core.Optionable<byte>.None);
    }

    // ENSURES: every client learns whether this character flutters
    private static void Tell(Character me, bool on)
    {
        if (me != null && me.refs != null && me.refs.view != null)
            me.refs.view.RPC("RPC_FinalAscentFlutter", RpcTarget.All, on);
    }

    internal static bool Airborne(Character me) =>
        Holds(me) && me.data.sinceGrounded > After;

    // a small body, in the air, free and conscious, outside the flood
    private static bool Holds(Character me) =>
        me != null && FinalAscentSizeBeasts.Small(me) && !me.data.isGrounded
        && !me.data.isClimbingAnything && !me.data.isCarried && !me.data.fullyPassedOut
        && !me.data.dead && me.data.currentClimbHandle == null
        && !FinalAscentFlood.Covers(me.Center);

    // ENSURES: true if the character could start a flutter now
    internal static bool Offer(Character me) => Airborne(me) && (me.infiniteStam || me.GetTotalStamina() > 0.02f);
}
