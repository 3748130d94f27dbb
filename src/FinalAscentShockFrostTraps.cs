/*
 * Keeps contact traps, tumbleweeds, shaky rocks and icicles, and petrify decals still for as long
 * as a freeze hold lasts, then gives everything back when it ends. Phase events mark the start and
 * end of a hold: the start resets the counters and queues a decal scan and an optional census, and
 * the end calls Release. Cold and IsTrap judge a modifier through Judge, and IsTrap caches each
 * verdict by instance ID. Tick must be called regularly, since it drives the decal scan, the lead
 * scan, the census steps and the decal rechecks. HoldWeed, HoldRock and HoldIce record original
 * state in Weeds and Rocks, which WeedFree, RockFree and Release read to restore it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace TrueFinalAscent;

// While Flash Freeze holds, every contact modifier is judged; a trap outside a thaw does nothing.
// Tumbleweeds and shaky rocks/icicles are held still, and petrify decals in the hold are dimmed.
internal static class FinalAscentShockFrostTraps
{
    /// <summary>
    /// Trap tests a range of this enum, so it relies on declaration order: Thorn through Petrify
    /// count as traps and every kind after Petrify does not.
    /// </summary>
    private enum Why
    {
        None, Thorn, Cactus, Sticky, FlyTrap, Harm, Extra, Bounce, Petrify, Bridge, Antlion, Sandstone, Body,
        Campfire,
    }

    /// <summary>
    /// Indexed by (int)Why in the census, so it must keep the same order and the same count
    /// (fourteen) as Why.
    /// </summary>
    private static readonly string[] WhyNames =
    {
        "plain", "thorn", "cactus", "sticky", "flytrap", "harm", "extra", "bounce", "petrify", "bridge",
        "antlion", "sandstone", "body", "campfire",
    };

    private const string Tag = "[FinalAscent] Flash Freeze:";
    /// <summary>
    /// Makes Listen idempotent, so the event handlers are subscribed at most once.
    /// </summary>
    private static bool _listening;
    private static bool _holding;
    private static bool _patchesTold;
    /// <summary>
    /// Reset when a hold starts and reported by Release: contacts refused by Cold, how many of
    /// those were petrify modifiers, and climb prefixes skipped through Locked.
    /// </summary>
    private static int _blocked, _stones, _locked;

    // The verdict is kept while holding, so a modifier is judged once per hold.
    private static readonly Dictionary<int, bool> Verdicts = new Dictionary<int, bool>();

    // What was held during the freeze, with what to give back on release.
    private static readonly Dictionary<TumbleWeed, bool> Weeds = new Dictionary<TumbleWeed, bool>();
    /// <summary>
    /// Keyed by MonoBehaviour because it holds both ShakyRock and ShakyIcicleIce; an entry exists
    /// only once Hold has changed something.
    /// </summary>
    private static readonly Dictionary<MonoBehaviour, Shake> Rocks = new Dictionary<MonoBehaviour, Shake>();

    /// <summary>
    /// Quiet means the shake amount was zeroed and Amount holds the value to restore; Held means
    /// the body was made kinematic in mid-fall.
    /// </summary>
    private sealed class Shake
    {
        public bool Quiet;
        public float Amount;
        public bool Held;
    }

    // Private fields, fetched once.
    private static readonly AccessTools.FieldRef<TumbleWeed, Rigidbody> WeedRig =
        FinalAscentShockFrost.SafeRef<TumbleWeed, Rigidbody>("rig");
    /// <summary>
    /// HoldRock, HoldIce, WeedFree and Release test these refs for null before using them.
    /// </summary>
    private static readonly AccessTools.FieldRef<ShakyRock, bool> RockShaking =
        FinalAscentShockFrost.SafeRef<ShakyRock, bool>("isShaking");
    private static readonly AccessTools.FieldRef<ShakyRock, bool> RockFalling =
        FinalAscentShockFrost.SafeRef<ShakyRock, bool>("isFalling");
    private static readonly AccessTools.FieldRef<ShakyRock, bool> RockFinished =
        FinalAscentShockFrost.SafeRef<ShakyRock, bool>("isFinished");
    private static readonly AccessTools.FieldRef<ShakyRock, Rigidbody> RockRig =
        FinalAscentShockFrost.SafeRef<ShakyRock, Rigidbody>("rig");
    private static readonly AccessTools.FieldRef<ShakyIcicleIce, bool> IceShaking =
        FinalAscentShockFrost.SafeRef<ShakyIcicleIce, bool>("isShaking");
    private static readonly AccessTools.FieldRef<ShakyIcicleIce, bool> IceFalling =
        FinalAscentShockFrost.SafeRef<ShakyIcicleIce, bool>("isFalling");
    private static readonly AccessTools.FieldRef<ShakyIcicleIce, bool> IceFractured =
        FinalAscentShockFrost.SafeRef<ShakyIcicleIce, bool>("isFractured");
    private static readonly AccessTools.FieldRef<ShakyIcicleIce, Rigidbody> IceRig =
        FinalAscentShockFrost.SafeRef<ShakyIcicleIce, Rigidbody>("rig");

    // -1 when no census is running, otherwise the next step.
    private static int _census = -1;
    /// <summary>
    /// Filled by census steps 1 to 9 (step 0 tallies modifiers), so the census has ten steps in
    /// all.
    /// </summary>
    private static readonly int[] CensusCounts = new int[9];

    internal static void Listen()
    {
        if (_listening)
        {
            return;
        }

        _listening = true;
        FinalAscentShockFrost.PhaseChanged += OnPhase;
        // When preparing turns on, a lead scan is wanted only if the kept decal list is stale. It
        // must wait DecalShelfWait (5 s) for a calm frame, and a _decalTry of zero allows the
        // first attempt at once.
        FinalAscentShockFrost.Preparing += on =>
        {
            _decalLead = on && !DecalsCurrent();
            _decalWaitUntil = Time.time + DecalShelfWait;
            _decalTry = 0f;
        };
        FinalAscentShockFrostHazards.Listen();
        FinalAscentShockFrostCreatures.Listen();
    }

    /// <summary>
    /// The _holding flag detects edges, so phase changes inside one hold don't reset the counters
    /// or queue a second scan. A census starts at step 0 only when Plugin.Diagnosing is set.
    /// </summary>
    private static void OnPhase(FrostPhase from, FrostPhase to)
    {
        if (FinalAscentShockFrost.Holds && !_holding)
        {
            _holding = true;
            _blocked = _stones = _locked = 0;
            _decalScan = true;
            _census = Plugin.Diagnosing ? 0 : -1;
        }
        else if (!FinalAscentShockFrost.Holds && _holding)
        {
            _holding = false;
            Release();
        }

        // Verdicts are cleared only on Off, so a verdict cached in one hold can serve later holds
        // until the frost turns off.
        if (to == FrostPhase.Off)
        {
            Verdicts.Clear();
            LightDecals("off");
            FinalAscentShockFrostGloom.Reset();
        }
    }

    /// <summary>
    /// Each call runs at most one of the three scan jobs, in priority order: the hold scan, then
    /// the lead scan, then a census step. The census also needs a spare scene scan and reports its
    /// use through Took.
    /// </summary>
    internal static void Tick()
    {
        if (_decalScan && _holding)
        {
            HoldDecals();
        }
        else if (_decalLead && !_holding)
        {
            LeadDecals();
        }
        else if (_census >= 0 && _holding && FinalAscentSceneScan.Spare)
        {
            Census();
            FinalAscentSceneScan.Took();
        }

        // Held decals are rechecked at most once per DecalEvery, because the hold area can move
        // over them.
        if (_holding && Decals.Count > 0 && Time.time >= _nextDecalCheck)
        {
            _nextDecalCheck = Time.time + DecalEvery;
            CheckDecals();
        }
    }

    internal static void Locked()
    {
        _locked++;
    }

    /// <summary>
    /// Compared as an ordinal prefix of the shared material's name.
    /// </summary>
    private const string DecalMaterial = "M_VFX_PetrifyDecal";

    // A real decal's part is its own, small; a casing with many renderers in it almost certainly isn't.
    private const int DecalRootKids = 12;
    /// <summary>
    /// Seconds between decal rechecks during a hold.
    /// </summary>
    private const float DecalEvery = 1f;

    // One scan per hold; once there are decals, they are rechecked on their own clock.
    private static bool _decalScan;

    // Outside a hold, the scan may be done ahead of it.
    private static bool _decalLead;
    /// <summary>
    /// _decalsKnown turns true only when FindDecals finishes, so a scan that throws leaves the list
    /// marked stale.
    /// </summary>
    private static float _nextDecalCheck;
    private static bool _decalsKnown;

    // Without the fire shelf, a lead scan waits a while and for a calm frame.
    private const float DecalShelfWait = 5f;
    /// <summary>
    /// Without the shelf, a lead attempt comes at most every 0.25 s and needs a frame whose
    /// unscaled delta is under 0.03 s.
    /// </summary>
    private const float DecalTryEvery = 0.25f;
    private const float DecalCalm = 0.03f;
    private static float _decalWaitUntil;
    private static float _decalTry;

    // The petrify decals: the decal-material meshes of each petrify modifier's own small part.
    private sealed class Decal { public MeshRenderer Skin; public Vector3 At; public bool Dark; public bool Ours; }
    /// <summary>
    /// In Decal, At is the point tested against the hold and Dark means this code forced the
    /// renderer off. Ours means the renderer was not already forced off when taken, so a renderer
    /// hidden by something else is never touched.
    /// </summary>
    private static readonly List<Decal> Decals = new List<Decal>();
    /// <summary>
    /// Instance IDs of the parts already searched, so several petrify modifiers sharing one part
    /// cause a single search.
    /// </summary>
    private static readonly HashSet<int> DecalRoots = new HashSet<int>();
    /// <summary>
    /// The scene handle and build generation from the last find; DecalsCurrent compares them to the
    /// current values.
    /// </summary>
    private static int _decalScene = -1;
    private static int _decalBuild = -1;
    private static string _decalsHow = "";
    /// <summary>
    /// A shared buffer: FromShelf fills it, and FindDecals either uses that fill or replaces it
    /// with a scene-wide search, then clears it.
    /// </summary>
    private static readonly List<CollisionModifier> DecalMods = new List<CollisionModifier>();

    /// <summary>
    /// A kept list counts as current only if it was found in this build generation, in the active
    /// scene, and none of its renderers has been destroyed. An empty list that was found still
    /// counts as current.
    /// </summary>
    private static bool DecalsCurrent()
    {
        if (!_decalsKnown || _decalBuild != FinalAscentSegments.BuildGeneration ||
            _decalScene != (int)SceneManager.GetActiveScene().handle)
        {
            return false;
        }

        for (int i = 0; i < Decals.Count; i++)
        {
            // A stored decal renderer found dead proves its section has been replaced or unloaded.
            if (Decals[i].Skin == null)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Order of preference: the kept list, then the fire shelf, then a scene-wide search. A search
    /// is allowed only when a spare scene scan is available; otherwise _decalScan stays set and the
    /// next Tick retries.
    /// </summary>
    private static void HoldDecals()
    {
        bool kept = DecalsCurrent();
        bool shelved = !kept && FromShelf();
        if (!kept && !shelved && !FinalAscentSceneScan.Spare)
        {
            return;
        }

        // The flags are cleared before the work, so a scan that throws is not retried every frame.
        _decalScan = false;
        _decalLead = false;
        try
        {
            if (!kept)
            {
                FindDecals(shelved ? "searched now, fire shelf" : "searched now", shelved);
                if (!shelved)
                {
                    FinalAscentSceneScan.Took();
                }
            }

            // Runs for a kept list too, because Ours and the positions have to be refreshed each
            // hold.
            TakeDecals();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{Tag} petrify decal scan failed: {e.Message}");
        }
    }

    /// <summary>
    /// A lead scan only builds the list. Ours stays false until a hold's HoldDecals reuses the list
    /// through TakeDecals, so nothing is dimmed outside a hold.
    /// </summary>
    private static void LeadDecals()
    {
        if (DecalsCurrent())
        {
            _decalLead = false;
            return;
        }

        float now = Time.time;
        if (now < _decalTry)
        {
            return;
        }

        // The next attempt is scheduled before any test, so a failed or deferred attempt still
        // waits 0.25 s.
        _decalTry = now + DecalTryEvery;
        // A shelf result skips the wait, the calm-frame test and the scene-scan budget, because no
        // scene-wide search happens.
        bool shelved = FromShelf();
        if (!shelved)
        {
            if (now < _decalWaitUntil || !FinalAscentSceneScan.Spare ||
                Time.unscaledDeltaTime >= DecalCalm)
            {
                return;
            }
        }

        _decalLead = false;
        try
        {
            FindDecals(shelved ? "found in the lead, fire shelf" : "found in the lead", shelved);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{Tag} petrify decal scan failed: {e.Message}");
        }

        if (!shelved)
        {
            FinalAscentSceneScan.Took();
        }
    }

    // The fire shelf's modifiers, when it has them, stand in for a scene-wide search.
    private static bool FromShelf()
    {
        // The buffer is emptied first, and emptied again on a throw, so FindDecals never sees a
        // partial fill.
        DecalMods.Clear();
        try
        {
            return FinalAscentShockFrostFire.Shelved(DecalMods);
        }
        catch (Exception)
        {
            DecalMods.Clear();
            return false;
        }
    }

    /// <summary>
    /// A renderer is taken only if it is alive and not already forced off. Its point is the bounds
    /// center while enabled, or else the transform position.
    /// </summary>
    private static void TakeDecals()
    {
        int count = 0;
        foreach (Decal d in Decals)
        {
            MeshRenderer skin = d.Skin;
            d.Ours = skin != null && !skin.forceRenderingOff;
            if (d.Ours)
            {
                d.At = skin.enabled ? skin.bounds.center : skin.transform.position;
                count++;
            }
        }

        int now = CheckDecals();
        if (count > 0)
        {
            // One line per scene, not a per-decal play-by-play at the scan's own pace.
            Plugin.Log.LogInfo($"{Tag} {count} petrify decal(s) found, {now} dimmed ({_decalsHow}).");
        }

        // A later reuse of the same list is then logged under "kept list".
        _decalsHow = "kept list";
    }

    // shelved == true: the shelf's modifiers are already in DecalMods; otherwise every modifier in the scene is taken.
    private static void FindDecals(string how, bool shelved)
    {
        // Decals dimmed from the old list are relit before that list is dropped, so no renderer is
        // left forced off.
        _decalsHow = how;
        LightDecals("rescan");
        Decals.Clear();
        DecalRoots.Clear();
        _decalsKnown = false;
        var seen = new HashSet<int>();
        var skins = new List<MeshRenderer>();
        if (!shelved)
        {
            DecalMods.Clear();
            DecalMods.AddRange(Object.FindObjectsByType<CollisionModifier>(
                FindObjectsInactive.Include, FindObjectsSortMode.None));
        }
        foreach (CollisionModifier p in DecalMods)
        {
            if (p == null || !p.applyPetrify)
            {
                continue;
            }

            Transform root = p.transform;
            // The search root climbs at most two levels, and only while the parent has at most 12
            // children. For example, a modifier whose parent has 5 children and whose grandparent
            // has 40 stops at the parent.
            for (int up = 0; up < 2 && root.parent != null && root.parent.childCount <= DecalRootKids; up++)
            {
                root = root.parent;
            }

            // A part reached through a second petrify modifier is skipped.
            if (!DecalRoots.Add(root.GetInstanceID()))
            {
                continue;
            }

            root.GetComponentsInChildren(true, skins);
            foreach (MeshRenderer skin in skins)
            {
                Material material = skin.sharedMaterial;
                // The seen set stops a renderer from being added twice when one searched root lies
                // inside another.
                if (material == null || !material.name.StartsWith(DecalMaterial, StringComparison.Ordinal) ||
                    !seen.Add(skin.GetInstanceID()))
                {
                    continue;
                }

                Decals.Add(new Decal
                {
                    Skin = skin,
                    At = skin.enabled ? skin.bounds.center : skin.transform.position,
                });
            }
        }

        // Cleared so the buffer doesn't keep references to modifiers between scans.
        DecalMods.Clear();
        _decalScene = (int)SceneManager.GetActiveScene().handle;
        _decalBuild = FinalAscentSegments.BuildGeneration;
        _decalsKnown = true;
    }

    // Returns how many were dimmed this pass, for the log line that says so once per scene.
    private static int CheckDecals()
    {
        // Dims an owned, live decal whose point the hold covers, unless it is already dark or was
        // forced off elsewhere. It relights one of ours that the hold no longer covers, and counts
        // only the newly dimmed.
        int now = 0;

        foreach (Decal d in Decals)
        {
            if (d.Skin == null || !d.Ours)
            {
                continue;
            }

            // For example, a decal dimmed while under the hold is relit on the next one-second
            // check after the hold stops covering its point.
            bool lit = FinalAscentShockFrost.HoldsAt(d.At);
            if (lit && !d.Dark && !d.Skin.forceRenderingOff)
            {
                d.Skin.forceRenderingOff = true;
                d.Dark = true;
                now++;
            }
            else if (!lit && d.Dark)
            {
                d.Skin.forceRenderingOff = false;
                d.Dark = false;
            }
        }

        return now;
    }

    // Returns how many decals were lit; only the "off" case logs it here.
    private static int LightDecals(string why)
    {
        // Every decal stops being marked Dark, but only renderers still forced off are switched
        // back on and counted.
        int now = 0;
        foreach (Decal d in Decals)
        {
            if (!d.Dark)
            {
                continue;
            }

            d.Dark = false;
            if (d.Skin != null && d.Skin.forceRenderingOff)
            {
                d.Skin.forceRenderingOff = false;
                now++;
            }
        }

        if (now > 0 && why == "off")
        {
            Plugin.Log.LogInfo($"{Tag} {now} petrify decal(s) lit ({why}).");
        }

        return now;
    }

    internal static bool Cold(CollisionModifier mod)
    {
        return mod != null && Cold(mod, mod.transform.position);
    }

    // A petrify is judged where the contact was; anything else where the modifier sits.
    internal static bool Cold(CollisionModifier mod, Vector3 at)
    {
        // Silenced modifiers are refused wherever they are; other traps are refused outside a
        // thaw. Each refusal adds to the counters, so every blocked Collide call is counted.
        if (!FinalAscentShockFrost.Holds || mod == null)
        {
            return false;
        }

        if (FinalAscentShockFrost.Silenced.Contains(mod) ||
            (IsTrap(mod) && !FinalAscentShockFrost.InThaw(mod.applyPetrify ? at : mod.transform.position)))
        {
            _blocked++;
            if (mod.applyPetrify)
            {
                _stones++;
            }

            return true;
        }

        return false;
    }

    // Only the kinds from thorn to petrify are traps.
    private static bool Trap(Why why) => why >= Why.Thorn && why <= Why.Petrify;

    /// <summary>
    /// Cold sources are never traps and are never cached. A verdict is stored only while the freeze
    /// holds, so outside a hold Judge runs on every call.
    /// </summary>
    internal static bool IsTrap(CollisionModifier mod)
    {
        if (mod == null || FinalAscentShockFrost.ColdSources.Contains(mod))
        {
            return false;
        }

        int id = mod.GetInstanceID();
        if (Verdicts.TryGetValue(id, out bool known))
        {
            return known;
        }

        bool trap = Trap(Judge(mod));
        if (FinalAscentShockFrost.Holds)
        {
            Verdicts[id] = trap;
        }

        return trap;
    }

    /// <summary>
    /// The first match wins. Anything owned by a character, bridge, antlion, sandstone climb or
    /// campfire is ruled out before any trap test. The thorn tag and the plant or sticky owners are
    /// traps even when applyEffects is off. For example, a modifier with effects on, no petrify,
    /// zero damage, no extra mods, knockback 5 and a bounce animator is judged Bounce, which is a
    /// trap.
    /// </summary>
    private static Why Judge(CollisionModifier mod)
    {
        if (mod.GetComponentInParent<Character>() != null)
        {
            return Why.Body;
        }

        if (mod.GetComponentInParent<BreakableBridge>() != null)
        {
            return Why.Bridge;
        }

        if (mod.GetComponentInParent<Antlion>() != null)
        {
            return Why.Antlion;
        }

        if (mod.GetComponentInParent<SandStoneClimb>() != null)
        {
            return Why.Sandstone;
        }

        if (mod.GetComponentInParent<Campfire>() != null)
        {
            return Why.Campfire;
        }

        if (mod.CompareTag("Thorn"))
        {
            return Why.Thorn;
        }

        if (mod.GetComponentInParent<StickyCactus>() != null || mod.GetComponentInParent<CactusBall>() != null)
        {
            return Why.Cactus;
        }

        if (mod.GetComponentInParent<FakeItemSticky>() != null)
        {
            return Why.Sticky;
        }

        if (mod.GetComponentInParent<VenusFlyTrap>() != null)
        {
            return Why.FlyTrap;
        }

        if (!mod.applyEffects)
        {
            return Why.None;
        }

        if (mod.applyPetrify)
        {
            return Why.Petrify;
        }

        // Any nonzero damage counts here, negative included.
        if (mod.damage != 0f)
        {
            return Why.Harm;
        }

        if (mod.additionalMods != null && mod.additionalMods.Count > 0)
        {
            return Why.Extra;
        }

        if (mod.knockback > 0f &&
            (mod.bounceAnimator != null || mod.GetComponent<MushroomBounceBadgeTracker>() != null))
        {
            return Why.Bounce;
        }

        return Why.None;
    }

    // Whether this transform or one of its two nearest parents is a shroom.
    internal static bool ShroomAt(Transform at)
    {
        // Checks the transform, its parent and its grandparent, and stops early at a null.
        for (int step = 0; step < 3 && at != null; step++, at = at.parent)
        {
            if (FinalAscentShroomBombs.IsShroom(at.gameObject))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The original isKinematic is recorded only on the first hold, so a second call can't
    /// overwrite it with the forced true. A weed whose body can't be read is not held.
    /// </summary>
    internal static void HoldWeed(TumbleWeed weed)
    {
        if (weed == null || Weeds.ContainsKey(weed))
        {
            return;
        }

        Rigidbody rig = WeedRig != null ? WeedRig(weed) : null;
        if (rig == null)
        {
            return;
        }

        Weeds[weed] = rig.isKinematic;
        rig.isKinematic = true;
    }

    /// <summary>
    /// Returns true whenever the weed is in a thaw, even if it was never held. In that case only
    /// the unhide call runs.
    /// </summary>
    internal static bool WeedFree(TumbleWeed weed)
    {
        if (!FinalAscentShockFrost.InThaw(weed.transform.position))
        {
            return false;
        }

        if (Weeds.TryGetValue(weed, out bool was))
        {
            Rigidbody rig = WeedRig != null ? WeedRig(weed) : null;
            if (rig != null)
            {
                rig.isKinematic = was;
            }

            Weeds.Remove(weed);
        }

        FinalAscentShockFrostHazards.UnhideWeed(weed);
        return true;
    }

    /// <summary>
    /// Like WeedFree: returns false outside a thaw, and restores and forgets the recorded state
    /// only if one exists.
    /// </summary>
    internal static bool RockFree(MonoBehaviour one)
    {
        if (!FinalAscentShockFrost.InThaw(one.transform.position))
        {
            return false;
        }

        if (Rocks.TryGetValue(one, out Shake state))
        {
            FreeRock(one, state);
            Rocks.Remove(one);
        }

        return true;
    }

    /// <summary>
    /// A rock counts as falling only until it is finished. Its amount field is passed by ref, so
    /// Hold can zero it in place.
    /// </summary>
    internal static void HoldRock(ShakyRock rock)
    {
        if (RockShaking == null || RockFalling == null || RockFinished == null || RockRig == null)
        {
            return;
        }

        Hold(rock, RockShaking(rock), RockFalling(rock) && !RockFinished(rock), RockRig(rock), ref rock.amount);
    }

    internal static void HoldIce(ShakyIcicleIce ice)
    {
        if (IceShaking == null || IceFalling == null || IceFractured == null || IceRig == null)
        {
            return;
        }

        Hold(ice, IceShaking(ice), IceFalling(ice) && !IceFractured(ice), IceRig(ice), ref ice.amount);
    }

    // A shaking one goes quiet, a falling one is held in the air; both are remembered for release.
    private static void Hold(MonoBehaviour rock, bool shaking, bool falling, Rigidbody rig, ref float amount)
    {
        // The amount is saved only when the rock is not already quiet, so a repeat call can't
        // store the zero it wrote. A fall is held only while the body is still non-kinematic.
        Rocks.TryGetValue(rock, out Shake state);
        if (shaking && (state == null || !state.Quiet))
        {
            state = state ?? new Shake();
            state.Quiet = true;
            state.Amount = amount;
            amount = 0f;
        }

        if (falling && rig != null && !rig.isKinematic)
        {
            state = state ?? new Shake();
            state.Held = true;
            rig.isKinematic = true;
        }

        if (state != null)
        {
            Rocks[rock] = state;
        }
    }

    // One census step per spare scene scan; the counts are logged at the last step.
    private static void Census()
    {
        // A step that throws ends the census for the rest of this hold, and its counts are never
        // logged.
        try
        {
            switch (_census)
            {
                case 0:
                    TellPatches();
                    CensusModifiers();
                    break;
                case 1:
                    CensusCounts[0] = Count<SwingingAxe>();
                    break;
                case 2:
                    CensusCounts[1] = Count<Peak.MovingSawBlade>();
                    break;
                case 3:
                    CensusCounts[2] = Count<Peak.SpikeRoller>();
                    break;
                case 4:
                    CensusCounts[3] = Count<Peak.SpikeTrap>();
                    break;
                case 5:
                    CensusCounts[4] = Count<ArrowShooter>();
                    break;
                case 6:
                    CensusCounts[5] = Count<TumbleWeed>();
                    break;
                case 7:
                    CensusCounts[6] = Count<ShakyRock>();
                    break;
                case 8:
                    CensusCounts[7] = Count<ShakyIcicleIce>();
                    break;
                case 9:
                    CensusCounts[8] = Count<SlipperyJellyfish>();
                    int[] c = CensusCounts;
                    Plugin.Log.LogInfo(
                        $"{Tag} traps locked: {c[0]} axes, {c[1]} saws, {c[2]} rollers, {c[3]} spike traps, " +
                        $"{c[4]} arrow shooters, {c[5]} tumbleweeds, {c[6]} shaky rocks, {c[7]} icicles, {c[8]} jellyfish.");
                    break;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{Tag} trap census failed: {e.Message}");
            _census = -1;
            return;
        }

        // Steps run 0 to 9; after step 9 the census stops until the next hold.
        if (_census < 9)
        {
            _census++;
        }
        else
        {
            _census = -1;
        }
    }

    /// <summary>
    /// This overload leaves out inactive objects, unlike the decal search.
    /// </summary>
    private static int Count<T>() where T : Object =>
        Object.FindObjectsByType<T>(FindObjectsSortMode.None).Length;

    // Every modifier in the scene with its verdict, grouped by where it sits;
    // each distinct outcome is told once per session.
    private static void CensusModifiers()
    {
        // The locked flag repeats the trap test without the thaw check: a cold source is left, and
        // a silenced modifier or a trap kind is locked. Outcomes are tallied per place as "where,
        // then description, then count".
        CollisionModifier[] mods = Object.FindObjectsByType<CollisionModifier>(FindObjectsSortMode.None);
        var tally = new Dictionary<string, Dictionary<string, int>>();
        int locked = 0;
        foreach (CollisionModifier p in mods)
        {
            if (p == null)
            {
                continue;
            }

            Why why = Judge(p);
            bool silenced = FinalAscentShockFrost.Silenced.Contains(p);
            bool cold = FinalAscentShockFrost.ColdSources.Contains(p);
            bool trap = !cold && (silenced || Trap(why));
            locked += trap ? 1 : 0;

            string what = (trap ? "locked" : "left") + " " + WhyNames[(int)why] +
                          (silenced ? " silenced" : "") +
                          $"{(cold ? " coldsource" : "")} '{FinalAscentNames.Plain(p.name)}' dmg {p.damage:0.###} " +
                          $"{p.statusType}{(p.applyEffects ? "" : " noeffects")}, extra {p.additionalMods?.Count ?? 0}, " +
                          $"kb {p.knockback:0.#}{Delegates(p)}";
            string where = Biome(p.transform);
            if (!tally.TryGetValue(where, out var reasons))
            {
                reasons = new Dictionary<string, int>();
                tally[where] = reasons;
            }

            reasons.TryGetValue(what, out int n);
            reasons[what] = n + 1;
        }

        // One line per place, holding only the outcomes not told before.
        var sb = new StringBuilder();
        foreach (var group in tally)
        {
            sb.Length = 0;
            foreach (var kind in group.Value)
            {
                // Told lasts for the whole session and is keyed by place and outcome, so a later
                // census prints only new lines. The count shown is the one from the census that
                // first saw that outcome.
                if (Told.Add(group.Key + "|" + kind.Key))
                {
                    sb.Append("\n  ").Append(kind.Value).Append("x ").Append(kind.Key);
                }
            }

            if (sb.Length > 0)
            {
                Plugin.Log.LogInfo($"{Tag} contact modifiers in '{group.Key}':{sb}");
            }
        }

        // The summary line is logged on every census, even when no new outcomes were printed.
        Plugin.Log.LogInfo($"{Tag} {locked} of {mods.Length} contact modifiers locked.");
    }

    // What a modifier will call besides its own effect, named by each callee's class.
    private static string Delegates(CollisionModifier p)
    {
        // Each subscriber is named by its method's declaring type, or "?" when there is none.
        if (p.onCollide == null)
        {
            return "";
        }

        var sb = new StringBuilder(", onCollide");
        foreach (Delegate d in p.onCollide.GetInvocationList())
        {
            sb.Append(' ').Append(d.Method.DeclaringType != null ? d.Method.DeclaringType.Name : "?");
        }

        return sb.ToString();
    }

    // The root and its direct child name the place.
    private static string Biome(Transform at)
    {
        // Walks up until the parent is the root and returns "root/child". For example,
        // World/Alpine/Rocks/Spike gives "World/Alpine", and a root object gives just its own
        // name.
        Transform t = at;
        while (t.parent != null && t.parent.parent != null)
        {
            t = t.parent;
        }

        return t.parent != null ? $"{t.parent.name}/{t.name}" : t.name;
    }

    private static readonly HashSet<string> Told = new HashSet<string>();

    // One line, once per session, naming the patches on both contact paths.
    private static void TellPatches()
    {
        // Logged once per session, on the first census step of any hold.
        if (_patchesTold)
        {
            return;
        }

        _patchesTold = true;
        Plugin.Log.LogInfo(
            $"{Tag} {PatchList(AccessTools.Method(typeof(CollisionModifier), nameof(CollisionModifier.Collide)))}; " +
            $"{PatchList(AccessTools.Method(typeof(ClimbModifierSurface), nameof(ClimbModifierSurface.OnClimb)))}.");
    }

    /// <summary>
    /// Lists the prefixes with their priorities, then the finalizers; postfixes are not shown, and
    /// a method with no patch info is reported as unpatched.
    /// </summary>
    private static string PatchList(MethodBase target)
    {
        HarmonyLib.Patches info = target != null ? Harmony.GetPatchInfo(target) : null;
        if (info == null)
        {
            return $"{(target != null ? target.Name : "?")} unpatched";
        }

        var sb = new StringBuilder($"{target.DeclaringType.Name}.{target.Name} prefixes");
        foreach (HarmonyLib.Patch patch in info.Prefixes)
        {
            sb.Append(' ').Append(patch.PatchMethod.DeclaringType.Name).Append('(').Append(patch.priority).Append(')');
        }

        sb.Append(", finalizers");
        foreach (HarmonyLib.Patch patch in info.Finalizers)
        {
            sb.Append(' ').Append(patch.PatchMethod.DeclaringType.Name);
        }

        return sb.ToString();
    }

    // Everything held during the freeze is given back here.
    private static void Release()
    {
        // Only weeds with a live body are restored and counted, and only live rocks and icicles
        // are counted. Stopping the census and the decal scan here keeps Tick from working on a
        // finished hold.
        int weeds = 0;
        foreach (KeyValuePair<TumbleWeed, bool> kept in Weeds)
        {
            Rigidbody rig = kept.Key != null && WeedRig != null ? WeedRig(kept.Key) : null;
            if (rig != null)
            {
                rig.isKinematic = kept.Value;
                weeds++;
            }
        }

        Weeds.Clear();

        int rocks = 0;
        foreach (KeyValuePair<MonoBehaviour, Shake> kept in Rocks)
        {
            if (kept.Key == null)
            {
                continue;
            }

            rocks++;
            FreeRock(kept.Key, kept.Value);
        }

        Rocks.Clear();
        _census = -1;
        _decalScan = false;
        int lockedOnOff = LightDecals("thaw");
        Plugin.Log.LogInfo(
            $"{Tag} traps thawed - {_blocked} contacts ({_stones} petrify calls) and {_locked} trap calls " +
            $"held back, {weeds} tumbleweeds and {rocks} shaky rocks/icicles released, {lockedOnOff} petrify decals lit, " +
            $"Bouncing {FinalAscentSizeBeasts.Bouncing}.");
    }

    /// <summary>
    /// The amount is restored only if it was zeroed. A held body gets gravity on and kinematic off
    /// so that its fall resumes.
    /// </summary>
    private static void FreeRock(MonoBehaviour one, Shake state)
    {
        ShakyRock rock = one as ShakyRock;
        ShakyIcicleIce ice = one as ShakyIcicleIce;
        if (state.Quiet)
        {
            if (rock != null)
            {
                rock.amount = state.Amount;
            }
            else if (ice != null)
            {
                ice.amount = state.Amount;
            }
        }

        Rigidbody body = rock != null && RockRig != null ? RockRig(rock)
            : ice != null && IceRig != null ? IceRig(ice)
            : null;
        if (state.Held && body != null)
        {
            body.useGravity = true;
            body.isKinematic = false;
        }
    }
}
