using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;


/// <summary>
/// One-shot fuse on a bomb shroom. Once it has burst it never bursts again, and every later touch
/// or ignite does nothing.
/// </summary>
internal sealed class FinalAscentBombFuse : MonoBehaviour
{
    internal TriggerEvent Wick;
    internal bool Api;
    internal int Id;
    private bool _spent;

    /// <summary>
    /// Raised only while Burst runs Wick.Trigger, so the relay lets that one call through instead
    /// of sending it back into Ignite.
    /// </summary>
    internal static bool Firing;
    internal bool Spent => _spent;

    private void OnTriggerEnter(Collider other)
    {
        // Only solid colliders can set the fuse off. While the frost holds, touches are ignored.
        if (_spent || other == null || other.isTrigger || FinalAscentShockFrost.Holds)
        {
            return;
        }

        if (!CharacterRagdoll.TryGetCharacterFromCollider(other, out var character))
        {
            return;
        }

        // Only one client acts on each character's touch: the local client for its own character,
        // otherwise the owner of the character's view.
        if (character == null || character.data == null || character.data.dead || !Decides(character))
        {
            return;
        }

        if (FinalAscentSizeWorld.Tiny(character)
            || FinalAscentWeatherApi.Spares(character, "poison")
            || FinalAscentWeatherApi.UnderWater(character))
        {
            return;
        }

        // Burst returns false once the fuse is spent, so blame and Told run only for the touch
        // that blew it.
        if (!Burst())
        {
            return;
        }

        // Only the touched player's own client records the blame or deed.
        if (character.IsLocal)
        {
            if (Api)
            {
                FinalAscentWeatherApi.Blame("poison", 5f);
            }
            else
            {
                FinalAscentWeatherApi.Deed("poison", 202, 1f);
            }
        }

        FinalAscentShroomBombs.Told(Id);
    }

    // The local character always decides; another character only where this
    // client owns its view.
    private static bool Decides(Character who)
    {
        if (who.IsLocal)
        {
            return true;
        }

        var view = who.refs != null ? who.refs.view : null;
        return view != null && view.IsMine;
    }

    /// <summary>
    /// Detonate this fuse now, unless the frost holds.
    /// </summary>
    internal void Ignite()
    {
        if (FinalAscentShockFrost.Holds)
        {
            return;
        }

        if (Burst())
        {
            FinalAscentShroomBombs.Told(Id);
        }
    }

    /// <summary>Blow the fuse once, through its trigger event.</summary>
    internal bool Burst()
    {
        if (_spent || Wick == null || GameUtils.instance == null)
        {
            return false;
        }

        // Spent is set before the trigger runs, so a trigger call made during the burst cannot
        // blow it twice. If Trigger throws, the fuse still counts as spent and Burst returns true.
        _spent = true;
        Firing = true;
        try
        {
            Wick.Trigger();
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Bomb shroom '{name}' did not ignite: {error.Message}");
        }
        finally
        {
            // Cleared even on failure. Otherwise the relay would let every later trigger on a
            // fused shroom through unrouted.
            Firing = false;
        }

        return true;
    }
}

/// <summary>
///  Routes trigger calls on fused shrooms through their fuse, so each one
///  blows only once.
/// </summary>
[HarmonyPatch]
internal static class FinalAscentBombRelay
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(TriggerEvent), "Trigger");
        yield return AccessTools.Method(typeof(TriggerEvent), "TriggerEntered");
    }

    // The fuse's own trigger passes; any other trigger on a fused shroom
    // ignites the fuse instead.
    private static bool Prefix(TriggerEvent __instance)
    {
        if (FinalAscentBombFuse.Firing)
        {
            return true;
        }

        var fuse = __instance.GetComponent<FinalAscentBombFuse>();
        if (fuse == null)
        {
            return true;
        }

        fuse.Ignite();
        // Skips the original trigger. Ignite does nothing for a spent fuse, so repeated calls blow
        // it at most once.
        return false;
    }
}

/// <summary>
///  Item hits on a fused shroom count only for items this client owns; while
///  the frost holds, frost trap shrooms ignore item hits.
/// </summary>
[HarmonyPatch(typeof(EventOnItemCollision), "OnCollisionEnter")]
internal static class FinalAscentBombItemHit
{
    private static bool Prefix(EventOnItemCollision __instance, Collision collision)
    {
        if (FinalAscentShockFrost.Holds && FinalAscentShockFrostTraps.ShroomAt(__instance.transform))
        {
            return false;
        }

        // Item hits count only when a fuse sits on the shroom or above it.
        if (collision == null || __instance.GetComponentInParent<FinalAscentBombFuse>() == null)
        {
            return true;
        }

        // Only the client owning the item counts its hit. Hits from non-items are dropped.
        var item = collision.gameObject != null ? collision.gameObject.GetComponentInParent<Item>() : null;
        return item != null && item.photonView != null && item.photonView.IsMine;
    }
}

/// <summary>
///  Network calls for the bomb shrooms: sowing, removal and bursting.
/// </summary>
public class FinalAscentBombSync : MonoBehaviour
{
    [PunRPC]
    public void RPC_FinalAscentBombs(float[] spots, byte[] kinds, int first, int stage)
    {
        FinalAscentShroomBombs.Sow(spots, kinds, first, stage);
    }

    [PunRPC]
    public void RPC_FinalAscentBombsGone(int[] ids)
    {
        FinalAscentShroomBombs.Uproot(ids);
    }

    [PunRPC]
    public void RPC_FinalAscentBombPop(int id)
    {
        FinalAscentShroomBombs.Burst(id);
    }
}

[HarmonyPatch(typeof(Character), "Awake")]
internal static class FinalAscentBombAttach
{
    private static void Postfix(Character __instance)
    {
        var view = __instance.GetComponentInParent<PhotonView>();
        if (view == null || view.GetComponent<FinalAscentBombSync>() != null)
        {
            return;
        }

        // PUN caches RPC targets per view. Refreshing lets the RPCs on the newly added component
        // be found.
        view.gameObject.AddComponent<FinalAscentBombSync>();
        view.RefreshRpcMonoBehaviourCache();
    }
}
