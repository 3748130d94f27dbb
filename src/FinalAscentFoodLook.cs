/*
 * Builds, a step at a time, hidden template copies of the game's food items and the sounds used
 * when food rains down, and then serves them to the rest of the food feature. Prepare is called
 * again and again: the first call lists the matching items from the item database, each later call
 * turns one item into a template, then one sound is loaded per call, and the last call marks
 * everything ready. Rain templates are keyed by a byte look so Spawn can place host-chosen copies
 * with their spin, while still templates are found by item name. The same shared dictionaries and
 * lists are then read by the sound, blast, cure and placement helpers.
 */
using System;
using System.Collections.Generic;
using Peak.Afflictions;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal static class FinalAscentFoodLook
    {
        /// <summary>
        /// Look keys 0 to Falling.Length - 1 are positions in Falling, so dynamite takes the first
        /// key past the list; with the current 22 names BoomKey is 22 and CureKey is 23.
        /// </summary>
        internal static byte BoomKey { get { return (byte)Falling.Length; } }
        internal static byte CureKey { get { return (byte)(Falling.Length + 1); } }
        /// <summary>
        /// Finishing preparation is not enough here: at least one rain template must also exist,
        /// because Spawn and AnyFall draw only from _fall and _fallKeys.
        /// </summary>
        internal static bool Ready { get { return _ready && _fall.Count > 0; } }

        /// <summary>
        /// Gives back null until Prepare has finished, and for any name that has no still template.
        /// </summary>
        internal static UnityEngine.GameObject Still(string name)
        {
            UnityEngine.GameObject look;
            return _ready && _still.TryGetValue(name, out look) ? look : null;
        }
        /// <summary>
        /// Unlike Ready, this only says that preparation finished, even if no rain template was
        /// made.
        /// </summary>
        internal static bool StillReady { get { return _ready; } }
        internal static string EatText() { return FinalAscentText.Get("food.eat"); }

        /// <summary>
        /// Each call does a single unit of work and returns, so the full setup is spread over many
        /// calls: one call to list the items, one per listed item, then ten for the sounds, then
        /// one to finish. It returns at once after _ready is set.
        /// </summary>
        internal static void Prepare()
        {
            if (_ready)
            {
                return;
            }
            // A null _todo means this is the first call, so the work queue is built now and the
            // method returns without making any template.
            if (_todo == null)
            {
                _todo = new List<(Item, bool)>();
                try
                {
                    ItemDatabase database = SingletonAsset<ItemDatabase>.Instance;
                    // Several database entries can share one object name; the first one met is
                    // kept, so each name stands for a single item.
                    Dictionary<string, Item> byName = new Dictionary<string, Item>();
                    if (database != null && database.itemLookup != null)
                    {
                        foreach (KeyValuePair<ushort, Item> entry in database.itemLookup)
                        {
                            if (entry.Value != null && entry.Value.gameObject != null && !byName.ContainsKey(entry.Value.gameObject.name))
                            {
                                byName[entry.Value.gameObject.name] = entry.Value;
                            }
                        }
                    }
                    Item found;
                    // Rain items are queued as true, while mushrooms and berries are queued as
                    // false and only ever become still templates. Names missing from the database
                    // are skipped.
                    foreach (string name in Falling)
                    {
                        if (byName.TryGetValue(name, out found))
                        {
                            _todo.Add((found, true));
                        }
                    }
                    foreach (string name in Shrooms)
                    {
                        if (byName.TryGetValue(name, out found))
                        {
                            _todo.Add((found, false));
                        }
                    }
                    foreach (string name in Berries)
                    {
                        if (byName.TryGetValue(name, out found))
                        {
                            _todo.Add((found, false));
                        }
                    }
                    // Dynamite is queued twice, once to rain and once as a still template, because
                    // BoomReady needs both copies.
                    if (byName.TryGetValue(Dynamite, out found))
                    {
                        _todo.Add((found, true));
                        _todo.Add((found, false));
                    }
                    if (byName.TryGetValue(CureAll, out found))
                    {
                        _todo.Add((found, true));
                    }
                }
                catch (Exception error)
                {
                    // Whatever was queued before the error stays in _todo and is still worked
                    // through by the next calls.
                    FinalAscentFoodFrenzy.Warn("the item database could not be read (" + error.Message + ").");
                }
                return;
            }
            if (_todo.Count > 0)
            {
                // Items are taken from the end of the queue, so Cure-All is handled first and then
                // the dynamite still copy, before the rest in reverse order.
                var (item, fall) = _todo[_todo.Count - 1];
                _todo.RemoveAt(_todo.Count - 1);
                // The template is made before the checks below; a failed copy still lets the
                // toxic, blast and drink data be taken from the item itself.
                UnityEngine.GameObject look = Hollow(item, fall);
                if (Toxic(item))
                {
                    _toxic.Add(item.gameObject.name);
                }
                // Both dynamite entries reach this line, but the null check makes the explosion
                // copy only on the first of them.
                if (item.gameObject.name == Dynamite && _blast == null)
                {
                    Blast(item);
                }
                if (item.gameObject.name == CureAll && _cure == null)
                {
                    Drinks(item);
                }
                if (look != null)
                {
                    if (fall)
                    {
                        string name = item.gameObject.name;
                        // Dynamite and Cure-All get their own keys and are left out of _fallKeys,
                        // so AnyFall never picks them at random.
                        bool alone = name == Dynamite || name == CureAll;
                        // For other names the key is the position in Falling; for example, "Egg"
                        // is at index 10, so its template is stored under key 10.
                        int key = name == Dynamite ? BoomKey : (name == CureAll ? CureKey : Array.IndexOf(Falling, name));
                        _fall[key] = look;
                        if (!alone)
                        {
                            _fallKeys.Add((byte)key);
                        }
                        // The item's own landing sound is copied here together with its velocity
                        // factor, so Impact can play it later for this look key.
                        ItemImpactSFX impact = item.GetComponentInChildren<ItemImpactSFX>(true);
                        if (impact != null && impact.impact != null && impact.impact.Length > 0)
                        {
                            _fallImpact[key] = (impact.impact, impact.velMult);
                        }
                    }
                    else
                    {
                        // Still templates are keyed by name, so a second copy under the same name
                        // replaces the first.
                        _still[item.gameObject.name] = look;
                    }
                }
                return;
            }
            // This is one step per sound, covering the 3 Plops and then the 7 Chomps. Step 4, for
            // example, is Chomps[1].
            const int sounds = 10;
            if (_nextSound < sounds)
            {
                int sound = _nextSound++;
                // A clip that cannot be found is simply left out, so the plop and chomp lists can
                // end up shorter than the tables they come from.
                bool plop = sound < Plops.Length;
                UnityEngine.AudioClip clip = FinalAscentLarder.Sound(plop ? Plops[sound].name : Chomps[sound - Plops.Length].name);
                if (clip != null)
                {
                    if (plop)
                    {
                        _plops.Add(clip);
                        _plopVolume.Add(Plops[sound].volume);
                    }
                    else
                    {
                        (_, float pitch, float loud) = Chomps[sound - Plops.Length];
                        // Only gains above 1 make a boosted copy of the clip; a gain of 1 or less
                        // is kept to be used as the play volume.
                        UnityEngine.AudioClip heard = loud > 1f ? Louder(clip, loud) : clip;
                        _chomps.Add(heard);
                        _chompPitch.Add(pitch);
                        // A boosted copy already carries its gain and plays at volume 1. If the
                        // clip was reused unchanged (a gain of 0.49, or a boost that failed), the
                        // gain itself becomes the play volume.
                        _chompVolume.Add(ReferenceEquals(heard, clip) ? loud : 1f);
                    }
                }
                return;
            }
            // From here on every later call returns at the top, so the summary below is logged
            // only once.
            _ready = true;
            FinalAscentFoodFrenzy.Note(string.Format(
                "{0} rain foods ({1} with impact sound), {2} garden foods, ",
                _fall.Count,
                _fallImpact.Count,
                _still.Count)
                + string.Format(
                "{0} chomps, {1} plops ready; dynamite {2}, Cure-All {3}",
                _chomps.Count,
                _plops.Count,
                BoomReady ? "present" : "missing",
                CureReady ? "present" : "missing")
                + (_blast != null ? " with blast" : "")
                + "; toxic: "
                + string.Join(", ", _toxic)
                + ".");
        }

        /// <summary>
        /// Makes an inert copy of an item that is just a body with colliders: its hand visuals,
        /// particles and every script are removed. A rain copy (fall true) keeps solid bouncy
        /// colliders and a falling rigidbody; a still copy gets trigger colliders and no rigidbody.
        /// Null is returned if the item cannot be copied.
        /// </summary>
        internal static UnityEngine.GameObject Hollow(Item seed, bool fall)
        {
            UnityEngine.GameObject look;
            try
            {
                // The copy is placed under the inactive attic, so it stays out of the active scene
                // until a copy of it is spawned.
                look = UnityEngine.Object.Instantiate(seed.gameObject, Attic(), false);
            }
            catch (Exception error)
            {
                FinalAscentFoodFrenzy.Warn("'" + seed.gameObject.name + "' not copied (" + error.Message + ").");
                return null;
            }
            look.name = seed.gameObject.name;
            // Whole child objects are destroyed here, not just the components, so any held-item
            // visuals and effects vanish together with their meshes.
            foreach (HandVisual visual in look.GetComponentsInChildren<HandVisual>(true))
            {
                if (visual != null)
                {
                    UnityEngine.Object.DestroyImmediate(visual.gameObject);
                }
            }
            foreach (UnityEngine.ParticleSystem particles in look.GetComponentsInChildren<UnityEngine.ParticleSystem>(true))
            {
                if (particles != null)
                {
                    UnityEngine.Object.DestroyImmediate(particles.gameObject);
                }
            }
            // A behaviour that another component still depends on can survive a pass. Up to three
            // passes retry it once the components depending on it are gone, and any failure inside
            // a pass is ignored.
            for (int pass = 0; pass < 3; pass++)
            {
                UnityEngine.MonoBehaviour[] behaviours = look.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true);
                if (behaviours.Length == 0)
                {
                    break;
                }
                foreach (UnityEngine.MonoBehaviour one in behaviours)
                {
                    if (one == null)
                    {
                        continue;
                    }
                    try
                    {
                        UnityEngine.Object.DestroyImmediate(one);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            foreach (UnityEngine.Collider collider in look.GetComponentsInChildren<UnityEngine.Collider>(true))
            {
                if (collider == null)
                {
                    continue;
                }
                // Concave mesh colliders are switched to convex, since a moving rigidbody and a
                // trigger can both only use convex mesh colliders.
                UnityEngine.MeshCollider mesh = collider as UnityEngine.MeshCollider;
                if (mesh != null && !mesh.convex)
                {
                    mesh.convex = true;
                }
                collider.enabled = true;
                // Rain copies collide for real; still copies only sense overlaps.
                collider.isTrigger = !fall;
                collider.sharedMaterial = fall ? Rubber() : null;
            }
            UnityEngine.Rigidbody body = look.GetComponent<UnityEngine.Rigidbody>();
            if (fall)
            {
                if (body == null)
                {
                    body = look.AddComponent<UnityEngine.Rigidbody>();
                }
                body.isKinematic = false;
                body.useGravity = true;
                body.interpolation = UnityEngine.RigidbodyInterpolation.Interpolate;
                // The rigidbody ignores character, ghost and hazard layers, so falling food passes
                // through players instead of pushing them.
                body.excludeLayers = Blind();
            }
            else if (body != null)
            {
                // Still copies must stay put, so any rigidbody they came with is removed.
                UnityEngine.Object.DestroyImmediate(body);
            }
            return look;
        }

        /// <summary>
        /// These are the layers a falling body ignores, by name; a name that does not exist adds
        /// nothing to the mask.
        /// </summary>
        private static UnityEngine.LayerMask Blind()
        {
            return UnityEngine.LayerMask.GetMask("Character", "OnlyCollideWithCharacter", "GhostCharacter", "Hazard");
        }

        /// <summary>
        /// One physics material is shared by every rain copy. It is made on first use and kept
        /// across scene loads; with Maximum combine, the bounce against any surface is at least
        /// Springy.
        /// </summary>
        private static UnityEngine.PhysicsMaterial Rubber()
        {
            if (_rubber == null)
            {
                _rubber = new UnityEngine.PhysicsMaterial("FA_Food")
                {
                    bounciness = Springy,
                    bounceCombine = UnityEngine.PhysicsMaterialCombine.Maximum,
                    dynamicFriction = 0.4f,
                    staticFriction = 0.4f
                };
                UnityEngine.Object.DontDestroyOnLoad(_rubber);
            }
            return _rubber;
        }

        /// <summary>
        /// An inactive holder that survives scene loads; templates and the blast copy are kept
        /// under it so they never run in the scene themselves.
        /// </summary>
        private static UnityEngine.Transform Attic()
        {
            if (_attic == null)
            {
                UnityEngine.GameObject holder = new UnityEngine.GameObject("FA_FoodStencils");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                _attic = holder.transform;
            }
            return _attic;
        }

        /// <summary>
        /// Picks evenly among the Falling kinds that got a template. Dynamite and Cure-All are
        /// never chosen, and the list must not be empty.
        /// </summary>
        internal static byte AnyFall()
        {
            return _fallKeys[UnityEngine.Random.Range(0, _fallKeys.Count)];
        }

        /// <summary>
        /// Fed dynamite needs both its rain copy and its still copy.
        /// </summary>
        internal static bool BoomReady { get { return _fall.ContainsKey(BoomKey) && _still.ContainsKey(Dynamite); } }
        internal static bool CureReady { get { return _fall.ContainsKey(CureKey); } }

        internal static bool IsCure(string name) { return name == CureAll; }

        /// <summary>
        /// Names in Hearty take three bites, and every other name takes one.
        /// </summary>
        internal static int BitesOf(string name)
        {
            return Hearty.Contains(name) ? HeartyBites : 1;
        }

        /// <summary>
        /// Reports the fallen counts kept by Spawn, clears them, and adds the garden's dynamite
        /// figure, so each call covers only the time since the last one.
        /// </summary>
        internal static string Counted()
        {
            string line = string.Format("Fallen: {0} dynamite, {1} Cure-All; grown: {2} dynamite.", _fellBoom, _fellCure, FinalAscentFoodGarden.TakeBooms());
            _fellBoom = 0;
            _fellCure = 0;
            return line;
        }

        /// <summary>
        /// Keeps the Cure-All's item actions that fire when it is finished or eaten, so Sip can
        /// later run those same effects without the item being used.
        /// </summary>
        private static void Drinks(Item seed)
        {
            _cure = new List<ItemAction>();
            List<string> found = new List<string>();
            foreach (ItemAction action in seed.GetComponents<ItemAction>())
            {
                if (action == null)
                {
                    continue;
                }
                // Only actions on the item's root object are looked at; actions on child objects
                // are not collected.
                if (action.OnCastFinished || action.OnConsumed)
                {
                    _cure.Add(action);
                    found.Add(action.GetType().Name);
                }
            }
            FinalAscentFoodFrenzy.Note("Cure-All sip: " + (found.Count > 0 ? string.Join(", ", found) : "no actions") + ".");
        }

        /// <summary>Works the seed's own consume actions on a character.</summary>
        internal static void Sip(Character who, bool gentle = false)
        {
            // Nothing happens before Cure-All has been prepared, or when the character has no
            // afflictions to work on.
            if (_cure == null || who == null || who.refs == null || who.refs.afflictions == null)
            {
                return;
            }
            CharacterAfflictions body = who.refs.afflictions;
            // In gentle or harmless mode, the effects that would raise a status or add poison over
            // time are skipped, while cures, hunger, stamina and afflictions still apply.
            bool bad = gentle || FinalAscentWeatherApi.Harmless("foodfrenzy");
            foreach (ItemAction action in _cure)
            {
                if (action is Action_ClearAllStatus clear)
                {
                    ClearAll(body, clear);
                    continue;
                }
                if (action is Action_ModifyStatus modify)
                {
                    // Actions marked for skeletons apply only to characters that are skeletons.
                    if (modify.ifSkeleton && !who.data.isSkeleton)
                    {
                        continue;
                    }
                    // A negative change lowers the status by its size; for example, -0.3 on Poison
                    // first clears the poison afflictions and then subtracts 0.3.
                    if (modify.changeAmount < 0f)
                    {
                        if (modify.statusType == CharacterAfflictions.STATUSTYPE.Poison)
                        {
                            body.ClearPoisonAfflictions();
                        }
                        body.SubtractStatus(modify.statusType, UnityEngine.Mathf.Abs(modify.changeAmount));
                    }
                    else if (!bad)
                    {
                        body.AddStatus(modify.statusType, modify.changeAmount);
                    }
                    continue;
                }
                // Restoring hunger is done by lowering the Hunger status by the action's amount.
                if (action is Action_RestoreHunger food)
                {
                    body.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, food.restorationAmount);
                    continue;
                }
                if (action is Action_GiveExtraStamina stamina)
                {
                    who.AddExtraStamina(stamina.amount);
                    continue;
                }
                // Each affliction is copied before it is added, so the shared template on the item
                // is never changed.
                if (action is Action_ApplyAffliction inflict)
                {
                    if (inflict.affliction != null)
                    {
                        body.AddAffliction(inflict.affliction.Copy());
                    }
                    if (inflict.extraAfflictions != null)
                    {
                        foreach (Affliction extra in inflict.extraAfflictions)
                        {
                            if (extra != null)
                            {
                                body.AddAffliction(extra.Copy());
                            }
                        }
                    }
                    continue;
                }
                // This check comes last, because every earlier branch ends with continue; poison
                // is left out entirely when bad is set.
                if (action is Action_InflictPoison poison && !bad)
                {
                    body.AddAffliction(new Affliction_PoisonOverTime(poison.inflictionTime, poison.delay, poison.poisonPerSecond));
                }
            }
        }

        /// <summary>
        /// Each status kind still allowed is lowered by 5, which is used here as a clear-all
        /// amount.
        /// </summary>
        private static void ClearAll(CharacterAfflictions body, Action_ClearAllStatus clear)
        {
            // Each index from 0 to the number of names minus 1 is cast to a status kind, so this
            // relies on the enum values running from 0 without gaps.
            int kinds = Enum.GetNames(typeof(CharacterAfflictions.STATUSTYPE)).Length;
            for (int i = 0; i < kinds; i++)
            {
                CharacterAfflictions.STATUSTYPE kind = (CharacterAfflictions.STATUSTYPE)i;
                // These four kinds are never cleared here, whatever the action says.
                if (kind == CharacterAfflictions.STATUSTYPE.Weight || kind == CharacterAfflictions.STATUSTYPE.Drowsy || kind == CharacterAfflictions.STATUSTYPE.Thorns || kind == CharacterAfflictions.STATUSTYPE.FreezeTimer)
                {
                    continue;
                }
                if (clear.excludeCurse && kind == CharacterAfflictions.STATUSTYPE.Curse)
                {
                    continue;
                }
                if (clear.otherExclusions != null && clear.otherExclusions.Contains(kind))
                {
                    continue;
                }
                body.SubtractStatus(kind, 5f);
            }
        }

        internal static bool IsBoom(string name) { return name == Dynamite; }
        internal static bool IsToxic(string name) { return _toxic.Contains(name); }

        /// <summary>
        /// Marks an item as toxic when any of its child actions would harm with poison: poison over
        /// time with a positive rate and duration, a rise in the Poison status, or an added
        /// poison-over-time affliction.
        /// </summary>
        private static bool Toxic(Item seed)
        {
            foreach (Action_InflictPoison poison in seed.GetComponentsInChildren<Action_InflictPoison>(true))
            {
                if (poison.poisonPerSecond > 0f && poison.inflictionTime > 0f)
                {
                    return true;
                }
            }
            foreach (Action_ModifyStatus status in seed.GetComponentsInChildren<Action_ModifyStatus>(true))
            {
                if (status.statusType == CharacterAfflictions.STATUSTYPE.Poison && status.changeAmount > 0f)
                {
                    return true;
                }
            }
            foreach (Action_ApplyAffliction inflict in seed.GetComponentsInChildren<Action_ApplyAffliction>(true))
            {
                if (inflict.affliction is Affliction_PoisonOverTime)
                {
                    return true;
                }
                if (inflict.extraAfflictions != null
                    && Array.Exists(inflict.extraAfflictions, extra => extra is Affliction_PoisonOverTime))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Copies the dynamite's explosion without its damage areas.</summary>
        private static void Blast(Item seed)
        {
            // Without a Dynamite component or explosion prefab, _blast stays null, and Boom falls
            // back to Puff.
            Dynamite dynamite = seed.GetComponent<Dynamite>();
            if (dynamite == null || dynamite.explosionPrefab == null)
            {
                FinalAscentFoodFrenzy.Warn("Dynamite without explosion - fed dynamite only fizzles out.");
                return;
            }
            // The copy sits under the inactive attic, and its AOE components are removed, so later
            // copies of it show the explosion without dealing its area effect.
            _blast = UnityEngine.Object.Instantiate(dynamite.explosionPrefab, Attic(), false);
            _blast.name = "FA_FoodBlast";
            foreach (AOE hurt in _blast.GetComponentsInChildren<AOE>(true))
            {
                UnityEngine.Object.DestroyImmediate(hurt);
            }
        }

        /// <summary>Sets off the copied blast at a spot, or a puff if there is none.</summary>
        internal static void Boom(UnityEngine.Vector3 at)
        {
            // A puff stands in when no blast copy exists.
            if (_blast == null)
            {
                Puff(at);
                return;
            }
            // Every call makes a new copy at the spot with no rotation; this method does not
            // remove it later.
            UnityEngine.GameObject boom = UnityEngine.Object.Instantiate(_blast, at, UnityEngine.Quaternion.identity);
            boom.name = _blast.name;
            FinalAscentFlood.OverWaterAll(boom);
        }

        /// <summary>Picks a free spot above and around a position to drop food from.</summary>
        internal static bool Aim(UnityEngine.Vector3 over, out UnityEngine.Vector3 at)
        {
            // The spot is random within a flat disc of radius Around (20) around the position.
            UnityEngine.Vector2 spot = UnityEngine.Random.insideUnitCircle * Around;
            UnityEngine.Vector3 sky = new UnityEngine.Vector3(over.x + spot.x, over.y, over.z + spot.y);
            // The drop height is a random value from 18 to 28, passed to the roof helper, which
            // returns the offset that is actually used.
            at = sky + UnityEngine.Vector3.up * FinalAscentShroomRain.UnderRoof(sky, UnityEngine.Random.Range(HighLeast, HighMost));
            // When both the base and the raised spot are in tide water, the drop height is
            // replaced by 8 to 14. The spot is then rejected if terrain lies on the line between
            // the two.
            bool wet = FinalAscentFlood.TideWet(over);
            if (wet && FinalAscentFlood.TideWet(at))
            {
                at = sky + UnityEngine.Vector3.up * UnityEngine.Random.Range(DeepLeast, DeepMost);
                if (UnityEngine.Physics.Linecast(over, at, HelperFunctions.terrainMapMask, UnityEngine.QueryTriggerInteraction.Ignore))
                {
                    return false;
                }
            }
            // The spot fails if terrain lies within 0.4 of it, or if Drowns finds no place to
            // breathe there.
            return !UnityEngine.Physics.CheckSphere(at, 0.4f, HelperFunctions.terrainMapMask, UnityEngine.QueryTriggerInteraction.Ignore)
                && !Drowns(at, wet);
        }

        /// <summary>A spot whose water would cover it with no place to breathe is no place to spawn in.</summary>
        private static bool Drowns(UnityEngine.Vector3 at, bool swims)
        {
            // A NaN level means there is no water at this spot, so nothing can drown there.
            float level = FinalAscentFlood.LevelAt(at);
            if (float.IsNaN(level))
            {
                return false;
            }
            // A spot under the water line is allowed only where the tide counts it as wet.
            if (at.y <= level)
            {
                return !FinalAscentFlood.TideWet(at);
            }
            // The ray reaches 1000 below the water level. Finding no ground at all within that
            // range counts as drowning.
            if (!UnityEngine.Physics.Raycast(at, UnityEngine.Vector3.down, out UnityEngine.RaycastHit hit, at.y - level + 1000f, HelperFunctions.terrainMapMask, UnityEngine.QueryTriggerInteraction.Ignore))
            {
                return true;
            }
            // It drowns when water covers the ground below and that ground is not tide-wet, or
            // when the drop started dry and the water is deeper than WadeMost. For example, a
            // level of 100 over ground at 80 is 20 deep, which is more than 15.
            return FinalAscentFlood.Covers(hit.point) && (!FinalAscentFlood.TideWet(hit.point) || (!swims && level - hit.point.y > WadeMost));
        }

        /// <summary>Whether at least four of five upward rays around the body hit a ceiling; never at the airport.</summary>
        internal static bool Sheltered(Character who)
        {
            // The airport never counts as sheltered.
            if (FinalAscentPlace.AtAirport())
            {
                return false;
            }
            // A result younger than 0.5 seconds is reused, so the five raycasts run at most about
            // twice a second for each character.
            if (_roofs.TryGetValue(who, out (float at, bool under) cached) && UnityEngine.Time.time - cached.at < 0.5f)
            {
                return cached.under;
            }
            // Rays start 1.2 above the body's center. Spot 0 is right there; spots 1 to 4 are 3
            // out along forward turned by 90, 180, 270 and 360 degrees, which makes the four
            // sides.
            UnityEngine.Vector3 up = who.Center + UnityEngine.Vector3.up * 1.2f;
            int hit = 0;
            for (int spot = 0; spot < 5; spot++)
            {
                UnityEngine.Vector3 start = spot == 0
                    ? up
                    : up + UnityEngine.Quaternion.Euler(0f, 90f * spot, 0f) * UnityEngine.Vector3.forward * 3f;
                if (UnityEngine.Physics.Raycast(start, UnityEngine.Vector3.up, 40f, HelperFunctions.terrainMapMask, UnityEngine.QueryTriggerInteraction.Ignore))
                {
                    hit += 1;
                }
            }
            // Four of the five rays must hit terrain within 40 upward, so one open side is still
            // sheltered but two are not.
            bool under = hit >= 4;
            // The whole cache is emptied once it holds more than 64 characters, so it cannot keep
            // growing with characters that are gone.
            if (_roofs.Count > 64)
            {
                _roofs.Clear();
            }
            _roofs[who] = (UnityEngine.Time.time, under);
            return under;
        }

        /// <summary>Spawns the food rained in by the host.</summary>
        internal static void Spawn(float[] spots, byte[] looks, int[] ids, int[] items = null)
        {
            // Nothing is spawned until enough rain templates are ready, while the frenzy is
            // closed, or when any required array is missing.
            FinalAscentFoodFrenzy.Ensure();
            if (!Ready || FinalAscentFoodFrenzy.Closed || spots == null || looks == null || ids == null)
            {
                return;
            }
            // Each food uses 10 floats: a position (3), a rotation quaternion (4) and a spin (3).
            // For example, 25 floats with 3 looks and 3 ids give 2 foods.
            int count = UnityEngine.Mathf.Min(spots.Length / 10, UnityEngine.Mathf.Min(looks.Length, ids.Length));
            for (int i = 0; i < count; i++)
            {
                // A non-negative entry in items asks for a template from the ravenous set instead.
                // If that gives nothing, the look key is used again and the item is reset to -1.
                int item = items != null && i < items.Length ? items[i] : -1;
                UnityEngine.GameObject seed = item >= 0 ? FinalAscentRavenousLook.Fall(item) : null;
                if (seed == null)
                {
                    item = -1;
                    if (!_fall.TryGetValue(looks[i], out seed))
                    {
                        continue;
                    }
                }
                // This is where this food's group of 10 floats begins in spots.
                int at = i * 10;
                UnityEngine.GameObject food = UnityEngine.Object.Instantiate(
                    seed,
                    new UnityEngine.Vector3(spots[at], spots[at + 1], spots[at + 2]),
                    new UnityEngine.Quaternion(spots[at + 3], spots[at + 4], spots[at + 5], spots[at + 6]));
                food.name = seed.name;
                FinalAscentFood script = food.AddComponent<FinalAscentFood>();
                script.Item = item;
                script.Rain(ids[i], looks[i]);
                // Dynamite and Cure-All that fall are counted for Counted.
                if (looks[i] == BoomKey)
                {
                    _fellBoom++;
                }
                else if (looks[i] == CureKey)
                {
                    _fellCure++;
                }
                // The food is switched on only after its script has been given its look and id.
                food.SetActive(true);
                // The spin is read from the last three floats of the group.
                UnityEngine.Rigidbody body = food.GetComponent<UnityEngine.Rigidbody>();
                if (body != null)
                {
                    body.angularVelocity = new UnityEngine.Vector3(spots[at + 7], spots[at + 8], spots[at + 9]);
                }
            }
        }

        /// <summary>Plays this kind's own item impact sound on a hard enough landing. True if it played.</summary>
        internal static bool Impact(byte look, UnityEngine.Vector3 where, float speedSqr)
        {
            // The landing must pass 4 after the item's velocity factor is applied; with a factor
            // of 1, that means a speed above 2. Nothing plays without the sound player and the
            // main camera.
            if (!_fallImpact.TryGetValue(look, out (SFX_Instance[] sounds, float mult) one) || speedSqr * one.mult <= 4f || SFX_Player.instance == null || MainCamera.instance == null)
            {
                return false;
            }
            foreach (SFX_Instance sound in one.sounds)
            {
                if (sound != null)
                {
                    sound.Play(where);
                }
            }
            return true;
        }

        /// <summary>A soft plop for a landing nearby - at most one every 0.06s, since a rain lands in a crowd.</summary>
        internal static void Plop(UnityEngine.Vector3 where, bool bush)
        {
            // Any call made before _quiet is dropped silently, not queued for later.
            if (_plops.Count == 0 || UnityEngine.Time.time < _quiet)
            {
                return;
            }
            _quiet = UnityEngine.Time.time + PlopEvery;
            int pick = UnityEngine.Random.Range(0, _plops.Count);
            UnityEngine.AudioSource voice = Voice(where);
            // Landings in a bush play lower, at three quarters of the random pitch.
            voice.pitch = UnityEngine.Random.Range(0.9f, 1.2f) * (bush ? 0.75f : 1f);
            voice.PlayOneShot(_plops[pick], _plopVolume[pick]);
        }

        /// <summary>An eating sound at the spot where food is caught.</summary>
        internal static void Chomp(UnityEngine.Vector3 where)
        {
            if (_chomps.Count == 0)
            {
                return;
            }
            // The same index picks the clip, its pitch and its volume, which stay in step because
            // Prepare adds to all three lists together.
            int pick = UnityEngine.Random.Range(0, _chomps.Count);
            UnityEngine.AudioSource voice = Voice(where);
            // The stored pitch is varied by up to 5% either way; the volume is 90% of the stored
            // volume.
            voice.pitch = _chompPitch[pick] * UnityEngine.Random.Range(0.95f, 1.05f);
            voice.PlayOneShot(_chomps[pick], 0.9f * _chompVolume[pick]);
        }

        /// <summary>A copy with every sample multiplied and clipped back into range.</summary>
        private static UnityEngine.AudioClip Louder(UnityEngine.AudioClip clip, float gain)
        {
            // Sample data cannot be read from a clip that is not loaded, so it is loaded first. If
            // it is still not ready, the original clip is returned.
            if (clip.loadState != UnityEngine.AudioDataLoadState.Loaded)
            {
                clip.LoadAudioData();
            }
            // The channels are interleaved, so the buffer holds samples times channels floats.
            float[] data = new float[clip.samples * clip.channels];
            if (clip.loadState != UnityEngine.AudioDataLoadState.Loaded || data.Length == 0 || !clip.GetData(data, 0))
            {
                return clip;
            }
            for (int i = 0; i < data.Length; i++)
            {
                // For example, a sample of 0.3 with gain 5.2 becomes 1.56 and is clipped to 1.
                data[i] = UnityEngine.Mathf.Clamp(data[i] * gain, -1f, 1f);
            }
            // The copy keeps the name, length, channels and rate of the original and is not
            // streamed.
            UnityEngine.AudioClip copy = UnityEngine.AudioClip.Create(clip.name, clip.samples, clip.channels, clip.frequency, false);
            copy.SetData(data, 0);
            return copy;
        }

        /// <summary>Ten shared voices take turns moving to wherever the next sound plays.</summary>
        private static UnityEngine.AudioSource Voice(UnityEngine.Vector3 where)
        {
            // The voices are made on first use and kept across scene loads: 3D sources that fade
            // linearly from 2 to 40 and play through the game's sound bus.
            if (_ring == null)
            {
                UnityEngine.GameObject holder = new UnityEngine.GameObject("FA_FoodVoices");
                UnityEngine.Object.DontDestroyOnLoad(holder);
                _ring = new UnityEngine.AudioSource[Voices];
                for (int i = 0; i < _ring.Length; i++)
                {
                    UnityEngine.GameObject body = new UnityEngine.GameObject("Voice" + i);
                    body.transform.SetParent(holder.transform, false);
                    UnityEngine.AudioSource voice = body.AddComponent<UnityEngine.AudioSource>();
                    voice.playOnAwake = false;
                    voice.spatialBlend = 1f;
                    voice.minDistance = 2f;
                    voice.maxDistance = 40f;
                    voice.rolloffMode = UnityEngine.AudioRolloffMode.Linear;
                    voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
                    _ring[i] = voice;
                }
            }
            // Voices are handed out in turn, so the eleventh sound reuses the first voice; if that
            // voice is still playing, its sound moves to the new spot.
            UnityEngine.AudioSource source = _ring[_turn];
            _turn = (_turn + 1) % _ring.Length;
            source.transform.position = where;
            return source;
        }

        /// <summary>
        /// Emits PuffSpots (14) particles at once from the shared system, spread over its small
        /// sphere shape around the given spot.
        /// </summary>
        internal static void Puff(UnityEngine.Vector3 at)
        {
            if (_puff == null)
            {
                BuildPuff();
            }
            UnityEngine.ParticleSystem.EmitParams emit = new UnityEngine.ParticleSystem.EmitParams();
            emit.position = at;
            emit.applyShapeToPosition = true;
            _puff.Emit(emit, PuffSpots);
        }

        /// <summary>
        /// Builds one shared puff system that survives scene loads. It has no steady emission, so
        /// only Puff adds particles, and its particles live in world space so they stay where they
        /// were emitted.
        /// </summary>
        private static void BuildPuff()
        {
            UnityEngine.GameObject holder = new UnityEngine.GameObject("FA_FoodPuff");
            UnityEngine.Object.DontDestroyOnLoad(holder);
            _puff = holder.AddComponent<UnityEngine.ParticleSystem>();
            _puff.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);
            UnityEngine.ParticleSystem.MainModule main = _puff.main;
            main.startLifetime = new UnityEngine.ParticleSystem.MinMaxCurve(0.35f, 0.6f);
            main.startSpeed = new UnityEngine.ParticleSystem.MinMaxCurve(0.6f, 1.8f);
            main.startSize = new UnityEngine.ParticleSystem.MinMaxCurve(0.12f, 0.28f);
            main.startColor = new UnityEngine.Color(1f, 1f, 1f, 0.9f);
            // A small negative gravity makes the puffs drift slowly upward.
            main.gravityModifier = new UnityEngine.ParticleSystem.MinMaxCurve(-0.05f);
            main.maxParticles = 800;
            main.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;
            UnityEngine.ParticleSystem.EmissionModule emission = _puff.emission;
            emission.enabled = true;
            emission.rateOverTime = new UnityEngine.ParticleSystem.MinMaxCurve(0f);
            UnityEngine.ParticleSystem.ShapeModule shape = _puff.shape;
            shape.enabled = true;
            shape.shapeType = UnityEngine.ParticleSystemShapeType.Sphere;
            shape.radius = 0.1f;
            UnityEngine.ParticleSystem.SizeOverLifetimeModule size = _puff.sizeOverLifetime;
            size.enabled = true;
            // Each particle grows from 0.6 to 1.4 times its start size over its life.
            size.size = new UnityEngine.ParticleSystem.MinMaxCurve(1f, UnityEngine.AnimationCurve.Linear(0f, 0.6f, 1f, 1.4f));
            UnityEngine.ParticleSystem.ColorOverLifetimeModule colour = _puff.colorOverLifetime;
            colour.enabled = true;
            UnityEngine.Gradient fade = new UnityEngine.Gradient();
            // The colour stays white while its alpha fades from 0.9 to 0 over each particle's
            // life.
            fade.SetKeys(
                new[] { new UnityEngine.GradientColorKey(UnityEngine.Color.white, 0f), new UnityEngine.GradientColorKey(UnityEngine.Color.white, 1f) },
                new[] { new UnityEngine.GradientAlphaKey(0.9f, 0f), new UnityEngine.GradientAlphaKey(0f, 1f) });
            colour.color = fade;
            UnityEngine.ParticleSystemRenderer look = holder.GetComponent<UnityEngine.ParticleSystemRenderer>();
            look.renderMode = UnityEngine.ParticleSystemRenderMode.Billboard;
            look.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            look.receiveShadows = false;
            look.sharedMaterial = FinalAscentGrit.Cloth();
            FinalAscentFlood.OverWater(look, true);
            _puff.Play();
        }

        /// <summary>
        /// A rain look key is a position in this list, so reordering it changes what a key means to
        /// Spawn. It must stay at 254 names or fewer so that CureKey, its length plus 1, still fits
        /// in a byte.
        /// </summary>
        private static readonly string[] Falling =
        {
            "Airplane Food", "Granola Bar", "TrailMix", "ScoutCookies",
            "ScoutCookies_Vanilla", "Marshmallow", "Glizzy", "Glizzy_CattailVariant",
            "Lollipop", "Lollipop_Evil", "Egg", "EggRaven",
            "EggTurkey", "FrogLegs", "Item_Honeycomb", "Item_Coconut_half",
            "Shroomberry_Blue", "Shroomberry_Green", "Shroomberry_Purple", "Shroomberry_Red",
            "Shroomberry_Yellow", "MedicinalRoot"
        };

        /// <summary>
        /// Mushrooms are only ever prepared as still templates, never as rain.
        /// </summary>
        internal static readonly string[] Shrooms =
        {
            "Mushroom Chubby", "Mushroom Cluster", "Mushroom Cluster Poison", "Mushroom Glow",
            "Mushroom Lace", "Mushroom Lace Poison", "Mushroom Normie", "Mushroom Normie Poison"
        };
        /// <summary>
        /// Names listed here take HeartyBites bites in BitesOf; all other foods take one.
        /// </summary>
        private static readonly HashSet<string> Hearty = new HashSet<string> { "Airplane Food", "Item_Honeycomb", "ScoutCookies", "ScoutCookies_Vanilla", "Mushroom Cluster", "Mushroom Cluster Poison" };
        /// <summary>
        /// Berries are only ever prepared as still templates, never as rain.
        /// </summary>
        internal static readonly string[] Berries =
        {
            "Apple Berry Green", "Apple Berry Red", "Apple Berry Yellow", "Clusterberry Black",
            "Clusterberry Red", "Clusterberry Yellow", "Kingberry Green", "Kingberry Purple",
            "Kingberry Yellow", "Winterberry Orange", "Winterberry Yellow"
        };

        /// <summary>A plop is one of the little cartoon notes already sounding; the volume evens how loud each lands on its own.</summary>
        private static readonly (string name, float volume)[] Plops =
        {
            ("Au_CartoonWobble7", 0.037f),
            ("Au_Cartoon_Wobble1", 0.63f),
            ("Au_Cartoon_Wobble2", 0.5f)
        };

        /// <summary>The pitch each chomp plays at and its gain; a gain above 1 makes a louder copy of the clip.</summary>
        private static readonly (string name, float pitch, float loud)[] Chomps =
        {
            ("Au_Eat_2_2", 1.00f, 5.2f),
            ("Au_Eat_2_3", 1.00f, 1.64f),
            ("Au_Eat_2_4", 1.00f, 1.8f),
            ("Au_Eat_2_5", 1.00f, 1.27f),
            ("venus fly trap EAT", 1.25f, 0.49f),
            ("Au_Heal_Hunger Basic", 1.00f, 0.25f),
            ("Au_Heal_Hunger Good", 1.00f, 0.41f)
        };
        internal const string Dynamite = "Dynamite";
        internal const string CureAll = "Cure-All";
        private const int HeartyBites = 3;
        /// <summary>
        /// These bounds set the normal drop height range used by Aim.
        /// </summary>
        private const float HighLeast = 18f;
        private const float HighMost = 28f;
        private const float Around = 20f;
        /// <summary>
        /// These bounds set the lower drop height used when both the base and the drop spot are in
        /// tide water.
        /// </summary>
        private const float DeepLeast = 8f;
        private const float DeepMost = 14f;
        /// <summary>
        /// Water deeper than this counts as drowning for a drop that started on dry ground.
        /// </summary>
        private const float WadeMost = 15f;
        private const float Springy = 0.15f;
        private const float PlopEvery = 0.06f;
        private const int PuffSpots = 14;
        private const int Voices = 10;

        /// <summary>
        /// Rain templates keyed by look key: Falling positions, BoomKey and CureKey.
        /// </summary>
        private static readonly Dictionary<int, UnityEngine.GameObject> _fall = new Dictionary<int, UnityEngine.GameObject>();
        /// <summary>
        /// The keys AnyFall may choose from; dynamite and Cure-All are never added.
        /// </summary>
        private static readonly List<byte> _fallKeys = new List<byte>();
        /// <summary>
        /// The item's own landing sounds and velocity factor for each look key; kinds without
        /// impact sounds have no entry.
        /// </summary>
        private static readonly Dictionary<int, (SFX_Instance[] sounds, float mult)> _fallImpact = new Dictionary<int, (SFX_Instance[], float)>();
        private static readonly HashSet<string> _toxic = new HashSet<string>();
        /// <summary>
        /// The last shelter result for each character, together with the time it was taken.
        /// </summary>
        private static readonly Dictionary<Character, (float at, bool under)> _roofs = new Dictionary<Character, (float, bool)>();
        private static readonly Dictionary<string, UnityEngine.GameObject> _still = new Dictionary<string, UnityEngine.GameObject>();
        private static UnityEngine.GameObject _blast;
        /// <summary>
        /// This stays null until Cure-All is prepared, and Sip does nothing while it is null.
        /// </summary>
        private static List<ItemAction> _cure;
        private static int _fellBoom;
        private static int _fellCure;
        /// <summary>
        /// This stays null until the first Prepare call, then acts as the queue of items still to
        /// turn into templates.
        /// </summary>
        private static List<(Item, bool)> _todo;
        /// <summary>
        /// The next sound step from 0 to 9; Prepare is ready once it reaches 10.
        /// </summary>
        private static int _nextSound;
        private static bool _ready;
        /// <summary>
        /// The attic is made on first use by Attic.
        /// </summary>
        private static UnityEngine.Transform _attic;
        private static UnityEngine.PhysicsMaterial _rubber;
        private static readonly List<UnityEngine.AudioClip> _plops = new List<UnityEngine.AudioClip>();
        private static readonly List<float> _plopVolume = new List<float>();
        private static readonly List<UnityEngine.AudioClip> _chomps = new List<UnityEngine.AudioClip>();
        private static readonly List<float> _chompPitch = new List<float>();
        private static readonly List<float> _chompVolume = new List<float>();
        private static UnityEngine.AudioSource[] _ring;
        /// <summary>
        /// The index of the voice to hand out next; it wraps at Voices.
        /// </summary>
        private static int _turn;
        /// <summary>
        /// The time before which plops are ignored, moved ahead by PlopEvery each time a plop
        /// plays.
        /// </summary>
        private static float _quiet;
        private static UnityEngine.ParticleSystem _puff;
    }
}
