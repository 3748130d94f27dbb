using System;
using System.Collections.Generic;
using HarmonyLib;
using Peak.Afflictions;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Zorro.Core;
using Random = UnityEngine.Random;

namespace TrueFinalAscent;

/// <summary>The look of the food that falls: harmless copies of the game's foods, and the sounds they make.</summary>
///
/// Each copy keeps only its mesh and colliders; hand visuals, particles and the item's
/// own behaviours are stripped. Foods that fall get a rigidbody, the garden's foods only
/// lend their look. The copies wait in a hidden holder until they are spawned.
internal static class FinalAscentFoodLook
{
    private static readonly string[] Falling =
    {
        "Airplane Food", "Granola Bar", "TrailMix",
        "ScoutCookies", "ScoutCookies_Vanilla", "Marshmallow",
        "Glizzy", "Glizzy_CattailVariant", "Lollipop", "Lollipop_Evil",
        "Egg", "EggRaven", "EggTurkey", "FrogLegs",
        "Item_Honeycomb", "Item_Coconut_half",
        "Shroomberry_Blue", "Shroomberry_Green", "Shroomberry_Purple",
        "Shroomberry_Red", "Shroomberry_Yellow", "MedicinalRoot",
    };
    internal static readonly string[] Shrooms =
    {
        "Mushroom Chubby", "Mushroom Cluster", "Mushroom Cluster Poison",
        "Mushroom Glow", "Mushroom Lace", "Mushroom Lace Poison",
        "Mushroom Normie", "Mushroom Normie Poison",
    };

    private static readonly HashSet<string> Hearty =
    [
        "Airplane Food", "Item_Honeycomb", "ScoutCookies",
        "ScoutCookies_Vanilla", "Mushroom Cluster", "Mushroom Cluster Poison",
    ];

    /// <summary>Bush berries: like shrooms they don't fall, they only lend their look.</summary>
    internal static readonly string[] Berries =
    {
        "Apple Berry Green", "Apple Berry Red", "Apple Berry Yellow",
        "Clusterberry Black", "Clusterberry Red", "Clusterberry Yellow",
        "Kingberry Green", "Kingberry Purple", "Kingberry Yellow",
        "Winterberry Orange", "Winterberry Yellow",
    };

    internal const string Dynamite = "Dynamite";
    internal const string CureAll = "Cure-All";
    /// <summary>Bites to a Honeycomb, or any hearty food: two more than the rest.</summary>
    private const int HeartyBites = 3;

    // How high over the mountain food may appear.
    private const float HighLeast = 18f;
    private const float HighMost = 28f;
    /// <summary>Most a spawn may wander from where the men are.</summary>
    private const float Around = 20f;

    /// <summary>Low bounce, so the food lands and stays.</summary>
    private const float Springy = 0.15f;

    /// <summary>The placed explosion, kept whole: its own light, colour and debris.</summary>
    private static GameObject _blast;
    /// <summary>Cure-All's drink actions on their own, since its seed also carries the plastic bottle.</summary>
    private static List<ItemAction> _cure;
    /// <summary>What fell since the last report.</summary>
    private static int _fellBoom;
    private static int _fellCure;
    private static readonly Dictionary<int, GameObject> _fall = new();
    private static readonly List<byte> _fallKeys = new();
    private static readonly Dictionary<int, (SFX_Instance[] sounds, float velocity)> _fallImpact = new();
    /// <summary>Foods that poison, by name.</summary>
    private static readonly HashSet<string> _toxic = new();
    /// <summary>Whether each character is under cover, and when that was last looked at.</summary>
    private static readonly Dictionary<Character, (float at, bool under)> _roofs = new();
    private static readonly Dictionary<string, GameObject> _still = new();
    private static readonly List<AudioClip> _plops = new();
    private static readonly List<float> _plopVolume = new();
    private static readonly List<AudioClip> _chomps = new();
    private static readonly List<float> _chompPitch = new();
    private static readonly List<float> _chompVolume = new();
    private static List<(Item seed, bool fall)> _todo;
    /// <summary>The sound still to load: the plops are listed first, the bites after them.</summary>
    private static int _nextSound;
    private static bool _ready;

    internal static byte BoomKey => (byte)Falling.Length;
    internal static byte CureKey => (byte)(Falling.Length + 1);
    /// <summary>Whether anything fell for this run's band to hold at all.</summary>
    internal static bool Ready => _ready && _fall.Count > 0;
    /// <summary>A copy of a garden food's look, or null until the copies are ready.</summary>
    internal static GameObject Still(string name) => _ready && _still.TryGetValue(name, out var look) ? look : null;
    internal static bool StillReady => _ready;
    /// <summary>Words for a food being eaten.</summary>
    internal static string EatText() => FinalAscentText.Get("food.eat");
    private static Transform _attic;
    private static PhysicsMaterial _rubber;

    /// <summary>
    /// Called once per pass until Ready: the first pass only builds the to-do list, each later pass
    /// copies one seed, then one sound per pass, so the work is spread out instead of landing in a
    /// single frame.
    /// </summary>
    internal static void Prepare()
    {
        if (_ready) return;

        // A null list means the database hasn't been read yet; an empty list means it was read and
        // every copy is made. The two states must stay apart, or the database would be read again.
        if (_todo == null)
        {
            _todo = [];
            try
            {
                var db = SingletonAsset<ItemDatabase>.Instance;
                // One seed per kind: a lookup may carry the same item's prefab twice.
                Dictionary<string, Item> seeds = new();
                if (db != null && db.itemLookup != null)
                    foreach (var entry in db.itemLookup)
                        if (entry.Value != null && entry.Value.gameObject != null
                            && !seeds.ContainsKey(entry.Value.gameObject.name)) seeds[entry.Value.gameObject.name] = entry.Value;

                Item seed;
                foreach (var name in Falling)
                    if (seeds.TryGetValue(name, out seed)) _todo.Add((seed, true));
                foreach (var name in Shrooms)
                    if (seeds.TryGetValue(name, out seed)) _todo.Add((seed, false));
                foreach (var name in Berries)
                    if (seeds.TryGetValue(name, out seed)) _todo.Add((seed, false));
                if (seeds.TryGetValue(Dynamite, out seed))
                {
                    // Dynamite is queued twice: once as a falling copy under BoomKey and once as a
                    // garden look, and BoomReady needs both.
                    _todo.Add((seed, true));
                    _todo.Add((seed, false));
                }
                if (seeds.TryGetValue(CureAll, out seed)) _todo.Add((seed, true));
            }
            catch (Exception ex)
            {
                FinalAscentFoodFrenzy.Warn($"the item database could not be read ({ex.Message}).");
            }
            // Returning here leaves the first copy for the next pass, even when the list came out
            // empty or the read failed.
            return;
        }

        if (_todo.Count > 0)
        {
            // Taken from the end, so the list is consumed in reverse order; the order only matters
            // for which copies exist partway through.
            var (seed, fall) = _todo[^1];
            _todo.RemoveAt(_todo.Count - 1);

            var look = Hollow(seed, fall);
            if (Toxic(seed)) _toxic.Add(seed.gameObject.name);
            if (seed.gameObject.name == Dynamite && _blast == null) Blast(seed);
            if (seed.gameObject.name == CureAll && _cure == null) Drinks(seed);
            if (look != null)
            {
                if (fall)
                {
                    var special = seed.gameObject.name is Dynamite or CureAll;
                    // Ordinary foods are keyed by their index in Falling, so dynamite and Cure-All
                    // take the two keys just past it. For example, with 22 falling names, BoomKey
                    // is 22 and CureKey is 23. Keys go over the wire as bytes, so Falling must
                    // stay under 254 names.
                    var at = seed.gameObject.name == Dynamite ? BoomKey
                        : seed.gameObject.name == CureAll ? CureKey
                        : Array.IndexOf(Falling, seed.gameObject.name);
                    _fall[at] = look;
                    // Dynamite and Cure-All are kept out of _fallKeys, so AnyFall never picks
                    // them; they are only dropped on purpose.
                    if (!special) _fallKeys.Add((byte)at);
                    // What hitting the ground makes, kept whole, by the seed's own sound behaviour.
                    var impact = seed.GetComponentInChildren<ItemImpactSFX>(true);
                    if (impact != null && impact.impact != null && impact.impact.Length != 0)
                        _fallImpact[at] = (impact.impact, impact.velMult);
                }
                else _still[seed.gameObject.name] = look;
            }
            return;
        }

        // One clip each pass, like the rest.
        if (_nextSound < Plops.Length + Chomps.Length)
        {
            var plop = _nextSound < Plops.Length;
            var clip = FinalAscentLarder.Sound((plop ? Plops[_nextSound].name : Chomps[_nextSound - Plops.Length].name));
            if (clip != null)
            {
                if (plop) { _plops.Add(clip); _plopVolume.Add(Plops[_nextSound].volume); }
                else
                {
                    // Made louder in the clip itself, since a source's volume goes no higher than 1.
                    var gain = Chomps[_nextSound - Plops.Length].gain;
                    var boosted = gain > 1f ? Louder(clip, gain) : clip;
                    _chomps.Add(boosted);
                    _chompPitch.Add(Chomps[_nextSound - Plops.Length].pitch);
                    // A boosted clip already carries its gain, so it plays at 1. An unboosted one
                    // has a gain of 1 or less, which can be used as the volume directly. For
                    // example, 5.2 gives a boosted clip played at 1, while 0.49 leaves the clip as
                    // it is and plays it at 0.49.
                    _chompVolume.Add(boosted != clip ? 1f : gain);
                }
            }
            _nextSound++;
            return;
        }

        // Ready is reached even if nothing was found; Ready also requires at least one falling
        // copy, so spawning stays off in that case.
        _ready = true;
        FinalAscentFoodFrenzy.Note($"{_fall.Count} rain foods ({_fallImpact.Count} with impact sound), {_still.Count} garden foods, "
            + $"{_chomps.Count} chomps, {_plops.Count} plops ready; dynamite {(BoomReady ? "present" : "missing")}, "
            + $"Cure-All {(CureReady ? "present" : "missing")}"
            + (_blast != null ? " with blast" : "") + "; toxic: " + string.Join(", ", _toxic) + ".");
    }

    /// <summary>A harmless copy of the seed's look, kept apart from the gameplay.</summary>
    private static GameObject Hollow(Item seed, bool fall)
    {
        GameObject look;
        // Parented to the inactive attic, so the copy never wakes or runs while it waits.
        try { look = UnityEngine.Object.Instantiate(seed.gameObject, Attic(), false); }
        catch (Exception ex)
        {
            FinalAscentFoodFrenzy.Warn($"'{seed.gameObject.name}' not copied ({ex.Message}).");
            return null;
        }
        look.name = seed.gameObject.name;

        // DestroyImmediate is used, not Destroy, so the removed parts are gone before the
        // following GetComponentsInChildren calls see them.
        foreach (var hand in look.GetComponentsInChildren<HandVisual>(true))
            if (hand != null) UnityEngine.Object.DestroyImmediate(hand.gameObject);
        foreach (var particle in look.GetComponentsInChildren<ParticleSystem>(true))
            if (particle != null) UnityEngine.Object.DestroyImmediate(particle.gameObject);
        // Several passes, since some behaviours can only go once others are gone.
        for (var pass = 0; pass < 3; pass++)
        {
            var behaviours = look.GetComponentsInChildren<MonoBehaviour>(true);
            if (behaviours.Length == 0) break;
            foreach (var behaviour in behaviours)
                if (behaviour != null) try { UnityEngine.Object.DestroyImmediate(behaviour); } catch (Exception) { }
        }
        foreach (var collider in look.GetComponentsInChildren<Collider>(true))
        {
            if (collider == null) continue;
            // A non-kinematic rigidbody needs convex mesh colliders, so each one is made convex
            // here.
            if (collider is MeshCollider mesh && !mesh.convex) mesh.convex = true;
            collider.enabled = true;
            collider.isTrigger = !fall; // what falls lands; the garden's foods are just for the look
            collider.sharedMaterial = fall ? Rubber() : null;
        }

        var body = look.GetComponent<Rigidbody>();
        if (fall)
        {
            if (body == null) body = look.AddComponent<Rigidbody>();
            body.isKinematic = false;
            body.useGravity = true;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            // Men and ghosts alike: dew falls through them to the ground.
            body.excludeLayers = Blind();
        }
        else if (body != null) UnityEngine.Object.DestroyImmediate(body);
        return look;
    }

    /// <summary>What dew falls through: the men, their ghosts and hazards.</summary>
    private static LayerMask Blind() => LayerMask.GetMask("Character", "OnlyCollideWithCharacter", "GhostCharacter", "Hazard");

    private static PhysicsMaterial Rubber()
    {
        if (_rubber == null)
        {
            // Combine by the larger bounciness, so the ground's own can't take it away.
            _rubber = new PhysicsMaterial("FA_Food") { bounciness = Springy, bounceCombine = PhysicsMaterialCombine.Maximum, dynamicFriction = 0.4f, staticFriction = 0.4f };
            UnityEngine.Object.DontDestroyOnLoad(_rubber);
        }
        return _rubber;
    }

    private static Transform Attic()
    {
        if (_attic == null)
        {
            var attic = new GameObject("FA_FoodStencils");
            attic.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(attic);
            _attic = attic.transform;
        }
        return _attic;
    }

    /// <summary>Any rain food but dynamite and Cure-All.</summary>
    internal static byte AnyFall() => _fallKeys[Random.Range(0, _fallKeys.Count)];
    internal static bool BoomReady => _fall.ContainsKey(BoomKey) && _still.ContainsKey(Dynamite);
    internal static bool CureReady => _fall.ContainsKey(CureKey);
    internal static bool IsCure(string name) => name == CureAll;

    /// <summary>Bites before the food is gone: hearty foods take three, everything else one.</summary>
    internal static int BitesOf(string name) => Hearty.Contains(name) ? HeartyBites : 1;

    /// <summary>What fell so far, for the report, and a restart for the next one.</summary>
    internal static string Counted()
    {
        var report = $"Fallen: {_fellBoom} dynamite, {_fellCure} Cure-All; grown: {FinalAscentFoodGarden.TakeBooms()} dynamite.";
        _fellBoom = 0;
        _fellCure = 0;
        return report;
    }

    /// <summary>Keeps the seed's actions that run once the drink is done.</summary>
    private static void Drinks(Item seed)
    {
        _cure = new List<ItemAction>();
        var names = new List<string>();
        foreach (var action in seed.GetComponents<ItemAction>())
        {
            // Only actions that run when the drink finishes or is consumed are kept; any others on
            // the seed are dropped.
            if (action == null || !(action.OnCastFinished || action.OnConsumed)) continue;
            _cure.Add(action);
            names.Add(action.GetType().Name);
        }
        FinalAscentFoodFrenzy.Note("Cure-All sip: " + (names.Count > 0 ? string.Join(", ", names) : "no actions") + ".");
    }

    /// <summary>What drinking Cure-All does, without the bottle in hand.</summary>
    internal static void Sip(Character who)
    {
        if (_cure == null || who == null || who.refs == null || who.refs.afflictions == null) return;
        var body = who.refs.afflictions;
        var quiet = FinalAscentWeatherApi.Harmless("foodfrenzy");
        foreach (var action in _cure)
            switch (action)
            {
                case Action_ClearAllStatus clear:
                    ClearAll(body, clear);
                    break;
                case Action_ModifyStatus change:
                    // This action applies only to skeletons, so anyone else skips it.
                    if (change.ifSkeleton && !who.data.isSkeleton) break;
                    if (change.changeAmount < 0f)
                    {
                        // Lowering the poison level alone leaves its afflictions running.
                        if (change.statusType == CharacterAfflictions.STATUSTYPE.Poison) body.ClearPoisonAfflictions();
                        body.SubtractStatus(change.statusType, Mathf.Abs(change.changeAmount));
                    }
                    // Harm is added only when the band isn't set harmless.
                    else if (!quiet) body.AddStatus(change.statusType, change.changeAmount);
                    break;
                case Action_RestoreHunger hunger:
                    body.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, hunger.restorationAmount);
                    break;
                case Action_GiveExtraStamina stamina:
                    who.AddExtraStamina(stamina.amount);
                    break;
                case Action_ApplyAffliction apply:
                    // Each affliction is copied, so the prefab's own instance is never handed to a
                    // character and changed there.
                    if (apply.affliction != null) body.AddAffliction(apply.affliction.Copy());
                    if (apply.extraAfflictions != null)
                        foreach (var extra in apply.extraAfflictions)
                            if (extra != null) body.AddAffliction(extra.Copy());
                    break;
                case Action_InflictPoison poison:
                    if (!quiet) body.AddAffliction(new Affliction_PoisonOverTime(poison.inflictionTime, poison.delay, poison.poisonPerSecond));
                    break;
            }
    }

    /// <summary>Cure-All's own "clear all things", written out: the real action needs the character's held item.</summary>
    private static void ClearAll(CharacterAfflictions body, Action_ClearAllStatus clear)
    {
        // This relies on the status values running 0..n-1 in order, as the cast from the loop
        // index assumes.
        var kinds = Enum.GetNames(typeof(CharacterAfflictions.STATUSTYPE)).Length;
        for (var i = 0; i < kinds; i++)
        {
            var kind = (CharacterAfflictions.STATUSTYPE)i;
            // Some kinds are left as they are.
            if (kind is CharacterAfflictions.STATUSTYPE.Weight or CharacterAfflictions.STATUSTYPE.Thorns
                or CharacterAfflictions.STATUSTYPE.Spores or CharacterAfflictions.STATUSTYPE.Web) continue;
            if (clear.excludeCurse && kind == CharacterAfflictions.STATUSTYPE.Curse) continue;
            if (clear.otherExclusions != null && clear.otherExclusions.Contains(kind)) continue;
            // A 5 is subtracted from each kind, meant to cover its whole range.
            body.SubtractStatus(kind, 5f);
        }
    }

    /// <summary>Whether the food is dynamite.</summary>
    internal static bool IsBoom(string name) => name == Dynamite;

    internal static bool IsToxic(string name) => _toxic.Contains(name);

    /// <summary>Whether the seed's own chewing poisons anyone who takes a bite: poison built up, or any means of it.</summary>
    private static bool Toxic(Item seed)
    {
        foreach (var poison in seed.GetComponentsInChildren<Action_InflictPoison>(true))
            if (poison.poisonPerSecond > 0f && poison.inflictionTime > 0f) return true;
        foreach (var change in seed.GetComponentsInChildren<Action_ModifyStatus>(true))
            if (change.statusType == CharacterAfflictions.STATUSTYPE.Poison && change.changeAmount > 0f) return true;
        foreach (var apply in seed.GetComponentsInChildren<Action_ApplyAffliction>(true))
        {
            if (apply.affliction is Affliction_PoisonOverTime) return true;
            if (apply.extraAfflictions != null && Array.Exists(apply.extraAfflictions, extra => extra is Affliction_PoisonOverTime)) return true;
        }
        return false;
    }

    /// <summary>The stencil's explosion, kept whole from the prefab the seed points at.</summary>
    private static void Blast(Item seed)
    {
        var dynamite = seed.GetComponent<Dynamite>();
        if (dynamite == null || dynamite.explosionPrefab == null)
        {
            FinalAscentFoodFrenzy.Warn("Dynamite without explosion - fed dynamite only fizzles out.");
            return;
        }
        // The AOE it carries would knock and hurt anyone who came close once this copy is in the scene.
        _blast = UnityEngine.Object.Instantiate(dynamite.explosionPrefab, Attic(), false);
        _blast.name = "FA_FoodBlast";
        foreach (var aoe in _blast.GetComponentsInChildren<AOE>(true))
            UnityEngine.Object.DestroyImmediate(aoe);
    }

    /// <summary>Where a heart spawns an explosion: the placed one, or a bare puff if none was made.</summary>
    internal static void Boom(Vector3 at)
    {
        if (_blast == null) { Puff(at); return; }
        var shot = UnityEngine.Object.Instantiate(_blast, at, Quaternion.identity);
        shot.name = _blast.name;
    }

    /// <summary>Where the spawning will aim: a point above terrain near the men, or none.</summary>
    internal static bool Aim(Vector3 over, out Vector3 at)
    {
        var offset = UnityEngine.Random.insideUnitCircle * Around;
        var on = new Vector3(over.x + offset.x, over.y, over.z + offset.y);
        // UnderRoof may lower the height so the spawn point stays beneath any overhang above the
        // chosen spot.
        at = on + Vector3.up * FinalAscentShroomRain.UnderRoof(on, UnityEngine.Random.Range(HighLeast, HighMost));
        // A point that sits inside terrain is refused, so the caller aims again rather than
        // dropping food inside rock.
        return !Physics.CheckSphere(at, 0.4f, (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>Whether the land above someone is roofed: rays straight up from above them and from four points around,
    /// and the answer kept for half a second per character.</summary>
    internal static bool Sheltered(Character who)
    {
        // At the airport nobody counts as sheltered.
        if (FinalAscentPlace.AtAirport()) return false;
        // The cache means five raycasts run at most once every half second per character.
        if (_roofs.TryGetValue(who, out var pooled) && Time.time - pooled.at < 0.5f) return pooled.under;
        var watch = who.Center + Vector3.up * 1.2f;
        var roofed = 0;
        for (var i = 0; i < 5; i++)
        {
            // Besides the point straight above, four points sit 3 units away at 90, 180, 270 and
            // 360 degrees, which gives five rays in all.
            var origin = i == 0 ? watch : watch + Quaternion.Euler(0f, 90f * i, 0f) * Vector3.forward * 3f;
            if (Physics.Raycast(origin, Vector3.up, 40f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) roofed++;
        }
        // Most rays, not one: something small over the head shouldn't keep them dry.
        var under = roofed >= 4;
        // The cache is cleared whole once it passes 64 entries, which keeps characters that have
        // left from piling up.
        if (_roofs.Count > 64) _roofs.Clear();
        _roofs[who] = (Time.time, under);
        return under;
    }

    /// <summary>Puts a copy of each falling food where the spots say, with its id and the spin it fell with.</summary>
    internal static void Spawn(float[] spots, byte[] looks, int[] ids)
    {
        FinalAscentFoodFrenzy.Ensure();
        if (!Ready || FinalAscentFoodFrenzy.Closed || spots == null || looks == null || ids == null) return;
        // Each spawn takes 10 floats: position (3), rotation quaternion (4) and angular velocity
        // (3). The count is limited by the shortest of the three arrays, so extra entries are
        // ignored.
        var count = Mathf.Min(spots.Length / 10, Mathf.Min(looks.Length, ids.Length));
        for (var i = 0; i < count; i++)
        {
            // A key whose copy never loaded here is skipped, so the rest still spawn.
            if (!_fall.TryGetValue(looks[i], out var look)) continue;
            var place = i * 10;
            var instance = UnityEngine.Object.Instantiate(look,
                new Vector3(spots[place], spots[place + 1], spots[place + 2]),
                new Quaternion(spots[place + 3], spots[place + 4], spots[place + 5], spots[place + 6]));
            instance.name = look.name;
            instance.AddComponent<FinalAscentFood>().Rain(ids[i], looks[i]);
            if (looks[i] == BoomKey) _fellBoom++;
            else if (looks[i] == CureKey) _fellCure++;
            // Activated only after Rain has set the id, so the new component's wake-up sees its
            // data.
            instance.SetActive(true);
            // The spin it fell with.
            var body = instance.GetComponent<Rigidbody>();
            // The spin is set after activation, since the rigidbody only simulates once it is
            // active.
            if (body != null) body.angularVelocity = new Vector3(spots[place + 7], spots[place + 8], spots[place + 9]);
        }
    }

    /// <summary>Makes the impact sound a food has on its own, by how fast it hit.</summary>
    internal static bool Impact(byte look, Vector3 where, float speedSqr)
    {
        // The seed's velMult scales the squared speed; anything at 4 or below stays silent. For
        // example, a multiplier of 0.1 needs a squared speed above 40.
        if (!_fallImpact.TryGetValue(look, out var impact) || speedSqr * impact.velocity <= 4f) return false;
        // Bail out when the player or camera is missing, as before a scene is fully up.
        if (SFX_Player.instance == null || MainCamera.instance == null) return false;
        foreach (var sound in impact.sounds)
            if (sound != null) sound.Play(where);
        return true;
    }

    private static float _quiet;

    /// <summary>Least time between two plops.</summary>
    private const float Gobble = 0.06f;
    /// <summary>Voices playing at once, each where its sound began.</summary>
    private const int Voices = 10;
    /// <summary>Heard out to here.</summary>
    private const float Far = 40f;

    /// <summary>A soft plop where a food lands, lower when it falls from a bush.</summary>
    internal static void Plop(Vector3 where, bool bush)
    {
        // Plops closer together than Gobble are dropped, so a shower of landings doesn't stack up
        // into noise.
        if (_plops.Count == 0 || Time.time < _quiet) return;
        _quiet = Time.time + Gobble;
        var pick = Random.Range(0, _plops.Count);
        var voice = Voice(where);
        voice.pitch = Random.Range(0.9f, 1.2f) * (bush ? 0.75f : 1f);
        voice.PlayOneShot(_plops[pick], _plopVolume[pick]);
    }

    /// <summary>A bite, at its own pitch with a little wobble.</summary>
    internal static void Chomp(Vector3 where)
    {
        if (_chomps.Count == 0) return;
        var pick = Random.Range(0, _chomps.Count);
        var voice = Voice(where);
        voice.pitch = _chompPitch[pick] * Random.Range(0.95f, 1.05f);
        voice.PlayOneShot(_chomps[pick], 0.9f * _chompVolume[pick]);
    }

    private static readonly (string name, float volume)[] Plops =
    {
        ("Au_CartoonWobble7", 0.037f),
        ("Au_Cartoon_Wobble1", 0.63f),
        ("Au_Cartoon_Wobble2", 0.5f),
    };

    /// <summary>Bite sounds, each with its pitch and gain.</summary>
    private static readonly (string name, float pitch, float gain)[] Chomps =
    {
        ("Au_Eat_2_2", 1f, 5.2f),
        ("Au_Eat_2_3", 1f, 1.64f),
        ("Au_Eat_2_4", 1f, 1.8f),
        ("Au_Eat_2_5", 1f, 1.27f),
        ("venus fly trap EAT", 1.25f, 0.49f),
        ("Au_Heal_Hunger Basic", 1f, 0.25f),
        ("Au_Heal_Hunger Good", 1f, 0.41f),
    };

    /// <summary>The same clip again, boosted in the clip itself: applying a volume above 1 to a source doesn't amplify it.</summary>
    private static AudioClip Louder(AudioClip clip, float gain)
    {
        if (clip.loadState != AudioDataLoadState.Loaded) clip.LoadAudioData();
        var data = new float[clip.samples * clip.channels];
        // If the data can't be read, the plain clip comes back, and its gain above 1 is then used
        // as a volume that can only go as high as 1.
        if (clip.loadState != AudioDataLoadState.Loaded || data.Length == 0 || !clip.GetData(data, 0)) return clip;
        // The samples are clamped to ±1, so a large gain clips the loudest parts rather than
        // wrapping them.
        for (var i = 0; i < data.Length; i++) data[i] = Mathf.Clamp(data[i] * gain, -1f, 1f);
        // A non-streamed copy is made; the original clip is left as it is.
        var louder = AudioClip.Create(clip.name, clip.samples, clip.channels, clip.frequency, false);
        louder.SetData(data, 0);
        return louder;
    }

    private static AudioSource[] _ring;
    private static int _turn;

    private static AudioSource Voice(Vector3 where)
    {
        if (_ring == null)
        {
            var holder = new GameObject("FA_FoodVoices");
            UnityEngine.Object.DontDestroyOnLoad(holder);
            _ring = new AudioSource[Voices];
            for (var i = 0; i < _ring.Length; i++)
            {
                var shadow = new GameObject("Voice" + i);
                shadow.transform.SetParent(holder.transform, false);
                var voice = shadow.AddComponent<AudioSource>();
                voice.playOnAwake = false;
                voice.spatialBlend = 1f;
                voice.minDistance = 2f;
                voice.maxDistance = Far;
                voice.rolloffMode = AudioRolloffMode.Linear;
                voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
                _ring[i] = voice;
            }
        }
        // The ten voices are used in turn; an eleventh sound takes over the oldest voice, which
        // moves to the new spot while its earlier one-shot may still be playing.
        var chosen = _ring[_turn];
        _turn = (_turn + 1) % _ring.Length;
        // The voice plays where its sound is.
        chosen.transform.position = where;
        return chosen;
    }

    /// <summary>A small puff of smoke where something went off.</summary>
    internal static void Puff(Vector3 at)
    {
        if (_puff == null) BuildPuff();
        var emit = new ParticleSystem.EmitParams { position = at, applyShapeToPosition = true };
        // The puff is never moved; each burst is emitted at the given world position in world
        // space.
        _puff.Emit(emit, 14);
    }

    /// <summary>One particle system shared by every puff.</summary>
    private static ParticleSystem _puff;

    /// <summary>Particles only: no lights or audio.</summary>
    private static void BuildPuff()
    {
        var shadow = new GameObject("FA_FoodPuff");
        UnityEngine.Object.DontDestroyOnLoad(shadow);
        _puff = shadow.AddComponent<ParticleSystem>();
        // The system is stopped and cleared first, since a newly added system may start playing at
        // once; it is played again at the end, with a rate of zero, so only Emit produces
        // particles.
        _puff.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = _puff.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.8f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.28f);
        main.startColor = new Color(1f, 1f, 1f, 0.9f);
        // A slight rise, as smoke does.
        main.gravityModifier = -0.05f;
        main.maxParticles = 800;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.playOnAwake = false;
        var emission = _puff.emission;
        emission.enabled = true; emission.rateOverTime = 0f;
        var shape = _puff.shape;
        shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.1f;
        var grow = _puff.sizeOverLifetime;
        grow.enabled = true;
        grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.4f));
        var fade = _puff.colorOverLifetime;
        fade.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                         new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
        fade.color = gradient;
        var renderer = shadow.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.sharedMaterial = FinalAscentGrit.Cloth();
        _puff.Play();
    }
}
