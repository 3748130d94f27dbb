using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// While the field holds, the level's ropes wear their anti materials and
/// their loose links are lifted, and rope spools are switched to anti rope.
/// Everything is put back by <see cref="Restore"/>.
/// </summary>
internal static class FinalAscentAntiRopes
{
    private static readonly System.Collections.Generic.List<Turned> _turned = new System.Collections.Generic.List<Turned>();
    private static readonly System.Collections.Generic.List<RopeSpool> _spools = new System.Collections.Generic.List<RopeSpool>();

    /// <summary>A turned rope: its loose links, and its skins with their
    /// materials as found.</summary>
    private sealed class Turned
    {
        internal Rope Line;
        internal readonly System.Collections.Generic.List<Rigidbody> Links = new System.Collections.Generic.List<Rigidbody>();
        internal readonly System.Collections.Generic.List<Renderer> Skins = new System.Collections.Generic.List<Renderer>();
        internal readonly System.Collections.Generic.List<Material[]> Was = new System.Collections.Generic.List<Material[]>();
    }

    /// <summary>
    /// Turns every rope that is neither antigravity already nor turned: each
    /// of its skins' materials is swapped for the anti material of the same
    /// name where one exists, and its loose links are kept for the lift.
    /// </summary>
    internal static void SweepRopes()
    {
        Rope[] found = Object.FindObjectsByType<Rope>(FindObjectsSortMode.None);
        for (int i = 0; i < found.Length; i++)
        {
            Rope one = found[i];
            // Ropes already antigravity are skipped, and Known keeps a rope from being turned
            // twice, which would record anti materials as the originals.
            if (one == null || one.antigrav || Known(one)) continue;
            Turn(one);
        }
    }

    private static bool Known(Rope who)
    {
        for (int i = 0; i < _turned.Count; i++)
            if (_turned[i].Line == who) return true;
        return false;
    }

    private static void Turn(Rope one)
    {
        Turned turn = new Turned { Line = one };

        foreach (Renderer skin in one.GetComponentsInChildren<Renderer>(true))
        {
            if (skin == null) continue;
            Material[] present = skin.sharedMaterials;
            // Starts as a copy so slots without an anti counterpart keep their material.
            Material[] anti = new Material[present.Length];
            bool any = false;
            for (int i = 0; i < present.Length; i++)
            {
                anti[i] = present[i];
                if (present[i] == null) continue;
                Material cut = FinalAscentLarder.ByName(Bare(present[i].name) + "Anti");
                if (cut != null) { anti[i] = cut; any = true; }
            }
            // Skins with no swap are not recorded, so Restore never touches them.
            if (!any) continue;
            turn.Skins.Add(skin);
            turn.Was.Add(present);
            skin.sharedMaterials = anti;
        }

        foreach (Rigidbody rb in one.GetComponentsInChildren<Rigidbody>(true))
        {
            // Kinematic links are left alone, since forces have no effect on them.
            if (rb != null && !rb.isKinematic) turn.Links.Add(rb);
        }

        _turned.Add(turn);
    }

    /// <summary>The material's name without the " (Instance)" suffix Unity
    /// appends.</summary>
    private static string Bare(string name)
    {
        const string instance = " (Instance)";
        int cut = name.IndexOf(instance);
        // A result of 0 or -1 means no suffix before the name, so the name is used whole.
        if (cut <= 0) return name;
        return name.Substring(0, cut);
    }

    internal static void SweepSpools()
    {
        var all = Item.ALL_ITEMS;
        for (int i = 0; i < all.Count; i++)
        {
            Item one = all[i];
            // Inactive items are skipped, and a spool already anti rope was not switched here and
            // is left as is in Restore.
            if (one == null || !one.gameObject.activeInHierarchy) continue;
            if (!one.TryGetComponent(out RopeSpool spool)) continue;
            if (spool.isAntiRope || _spools.Contains(spool)) continue;
            // Remembered so the flag can be turned back off in Restore.
            spool.isAntiRope = true;
            _spools.Add(spool);
        }
    }

    /// <summary>How hard a link's upward speed is pulled toward the rope's
    /// rise, and the most that pull may reach either way.</summary>
    private const float Ease = 1.6f;
    private const float MaxA = 12f;

    /// <summary>Lifts every loose link of the ropes this client owns: each
    /// gets <paramref name="up"/> plus a pull of its upward speed toward
    /// <see cref="FinalAscentAntigrav.RopeRise"/>, all scaled by
    /// <paramref name="pull"/>. Links the game has destroyed are dropped.</summary>
    internal static void Carry(Vector3 up, float pull)
    {
        float top = FinalAscentAntigrav.RopeRise;
        for (int i = 0; i < _turned.Count; i++)
        {
            Turned turn = _turned[i];
            // Only the owner of a rope's view pushes its links, so the links are not forced by
            // every client.
            if (turn.Line == null || turn.Line.photonView == null || !turn.Line.photonView.IsMine) continue;
            // Walks backwards so removing a destroyed link does not skip the next one.
            for (int j = turn.Links.Count - 1; j >= 0; j--)
            {
                Rigidbody gone = turn.Links[j];
                // Unity null for links the game has destroyed.
                if (gone == null) { turn.Links.RemoveAt(j); continue; }
                if (gone.isKinematic) continue;
                // At 1.6 per unit of speed gap: a link 5 under the rise gets 8 upward; the clamp
                // stops at 12 either way.
                float rise = (top - gone.linearVelocity.y) * Ease;
                rise = Mathf.Clamp(rise, -MaxA, MaxA);
                gone.AddForce((up + Vector3.up * rise) * pull, ForceMode.Acceleration);
            }
        }
    }

    /// <summary>
    /// Puts the ropes' skins back as found and turns the spools back to
    /// ordinary rope.
    /// </summary>
    internal static void Restore()
    {
        for (int i = 0; i < _turned.Count; i++)
        {
            Turned turn = _turned[i];
            for (int j = 0; j < turn.Skins.Count; j++)
                if (turn.Skins[j] != null) turn.Skins[j].sharedMaterials = turn.Was[j];
        }
        // Turned ropes are forgotten even if destroyed, so a later sweep starts fresh.
        _turned.Clear();
        for (int i = 0; i < _spools.Count; i++)
            if (_spools[i] != null) _spools[i].isAntiRope = false;
        _spools.Clear();
    }
}
