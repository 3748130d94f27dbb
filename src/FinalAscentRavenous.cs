/*
 * Runs a hunger weather phase for the local scout and keeps its shared state in static fields. Run
 * starts or ends the phase on changes in the extreme state, while Tick recomputes the live and
 * hungry flags each frame and keeps other scouts shown as chickens. Starve turns elapsed time into
 * whole hunger steps. While the scout is hungry, the interaction patches route a finished hold on
 * a chicken into Bite, which sends an RPC to the victim's owner; the victim's Bitten checks the
 * eater, kills its own scout and broadcasts Eaten, and the eater becomes sated. The other patches
 * replace the pass-out logic in HandleLife and skip harmful effects of food the local scout holds.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    // "Ravenous" - the extreme weather for Food Frenzy.
    //
    //   1. Hunger builds up steadily, and nobody passes out: the pass-out value
    //      drains away instead of knocking the local scout down.
    //   2. Other living scouts look like chickens. Holding interact on one for a
    //      second bites them; the bitten scout dies if the eater is close, up and
    //      still alive. Eating ends hunger for the rest of the weather and adds
    //      a little curse.
    //   3. Getting through the weather without passing out or dying gives bonus
    //      stamina.
    internal static class FinalAscentRavenous
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Multiplier applied to the weather's own hunger rate when the weather reports one.
        /// </summary>
        private const float Faster = 2f;
        /// <summary>
        /// Hunger is applied only in chunks of this size, and Starve carries any remainder across
        /// frames.
        /// </summary>
        private const float HungerStep = 0.025f;
        /// <summary>
        /// Returned by More only while the scenery flag is set.
        /// </summary>
        private const float RainMore = 1.5f;
        private const float GrowMore = 1.3f;
        /// <summary>
        /// Hold time that the hold patch reports for an edible scout, replacing the normal interact
        /// time.
        /// </summary>
        internal const float EatHold = 1f;
        private const float EatCurse = 0.1f;
        /// <summary>
        /// Minimum time between two bites sent by this client.
        /// </summary>
        private const float BiteGap = 1f;
        /// <summary>
        /// Largest distance between the centres of eater and victim at which a bite still kills.
        /// </summary>
        private const float BiteReach = 8f;

        /// <summary>
        /// Marks a phase started by Run, so the start and End each happen once per transition.
        /// </summary>
        private static bool _on;
        /// <summary>
        /// Set at start; End leaves it set, and it is cleared by Clear while off or by Run during a
        /// non-extreme weather.
        /// </summary>
        private static bool _scenery;
        /// <summary>
        /// True in a frame only when the game is playing, the phase is on and the weather still
        /// runs extreme.
        /// </summary>
        private static bool _live;
        /// <summary>
        /// Gates every chicken, prompt and bite path; requires live, a living and awake local
        /// scout, and not yet sated.
        /// </summary>
        private static bool _hungry;
        /// <summary>
        /// Set once the local scout eats; it stops hunger and chickens until the next start resets
        /// it.
        /// </summary>
        private static bool _sated;
        /// <summary>
        /// Latched when the local scout is dead or passed out during a live frame, and it denies
        /// the bonus at End.
        /// </summary>
        private static bool _lost;
        /// <summary>
        /// Time.time before which Bite refuses to send.
        /// </summary>
        private static float _biteAgain;
        /// <summary>
        /// Hunger earned but not yet applied because it is smaller than one step.
        /// </summary>
        private static float _hungerBank;

        /// <summary>
        /// Found by reflection; if it is missing, Bitten returns early and never kills.
        /// </summary>
        private static readonly MethodInfo Die = AccessTools.Method(typeof(Character), "DieInstantly");
        /// <summary>
        /// Scouts this client turned into chickens, kept so they can be turned back.
        /// </summary>
        private static readonly HashSet<Character> _chickens = new HashSet<Character>();
        /// <summary>
        /// Scratch list reused so _chickens is never changed while it is being enumerated.
        /// </summary>
        private static readonly List<Character> _drop = new List<Character>();

        private static string Key
        {
            get { return "foodfrenzy"; }
        }

        private static float HungerRate
        {
            // With a hunger value from the weather, that value is doubled, so 0.03 gives 0.06 per
            // second. Without one, Pick chooses among four fixed rates.
            get
            {
                if (!FinalAscentWeatherApi.Has(Key, "hunger"))
                {
                    return FinalAscentFierce.Pick(Key, 0.05f, 0.0875f, 0.1f, 0.125f);
                }
                return FinalAscentFoodFrenzy.HungerNow * Faster;
            }
        }

        private static float Bonus
        {
            // Pick chooses among four values here; the last one is zero, and End then grants
            // nothing.
            get { return FinalAscentFierce.Pick(Key, 1f, 0.5f, 0.25f, 0f); }
        }

        internal static bool Live
        {
            get { return _live; }
        }

        internal static bool Hungry
        {
            get { return _hungry; }
        }

        internal static bool Scenery
        {
            get { return _scenery; }
        }

        internal static float More
        {
            get { return _scenery ? RainMore : 1f; }
        }

        internal static float GardenMore
        {
            get { return _scenery ? GrowMore : 1f; }
        }

        internal static void Starve(CharacterAfflictions book, float dt)
        {
            // Once sated, the bank is emptied so no stored hunger lands later.
            if (_sated)
            {
                _hungerBank = 0f;
                return;
            }
            // With a rate of 0.1 and dt 0.3, 0.03 is banked and floor(0.03/0.025) gives one step;
            // 0.025 is applied and 0.005 carries to the next call.
            _hungerBank += HungerRate * dt;
            int steps = Mathf.FloorToInt(_hungerBank / HungerStep);
            if (steps <= 0)
            {
                return;
            }
            _hungerBank -= steps * HungerStep;
            FinalAscentWeatherApi.AddStatus(Key, book, CharacterAfflictions.STATUSTYPE.Hunger, steps * HungerStep);
        }

        internal static void Run(bool on)
        {
            // Only transitions act: a start when the weather is extreme and the phase is not on,
            // and End when it stops being extreme while on.
            bool extreme = on && FinalAscentWeather.RunsExtreme(Key);
            if (on && !extreme)
            {
                _scenery = false;
            }
            // Every per-phase value is reset, so satiation, a loss or a bite cooldown from an
            // earlier phase can't carry over.
            if (extreme && !_on)
            {
                _on = true;
                _scenery = true;
                _sated = false;
                _lost = false;
                _biteAgain = 0f;
                _hungerBank = 0f;
                FinalAscentRavenousLook.Warm();
                Plugin.Log.LogInfo(string.Format("{0} Ravenous: {1:0.##} hunger/s, no passing out, scouts look like food.", Tag, HungerRate * 100f));
                return;
            }
            if (!extreme && _on)
            {
                _on = false;
                End();
            }
        }

        /// <summary>
        /// Clears the live and hungry flags before Release, so the BecomeHuman patch lets the
        /// chickens turn back. It then grants the bonus only to a local scout that is alive, awake,
        /// never lost during the phase and still in a run.
        /// </summary>
        private static void End()
        {
            _live = false;
            _hungry = false;
            Release();
            Character me = Character.localCharacter;
            float bonus = Bonus;
            if (me == null || me.data == null || me.data.dead || me.data.passedOut || _lost || !FinalAscentPlace.InRun())
            {
                Plugin.Log.LogInfo("[FinalAscent] Ravenous over - no stamina bonus (passed out, dead or not in a run).");
                return;
            }
            if (bonus <= 0f)
            {
                Plugin.Log.LogInfo("[FinalAscent] Ravenous over - survived, no stamina bonus on this level.");
                return;
            }
            float before = me.data.extraStamina;
            me.AddExtraStamina(bonus);
            // Reports the measured change in extraStamina rather than the requested bonus.
            FinalAscentWeatherApi.Gained(Key, me.data.extraStamina - before);
            Plugin.Log.LogInfo(string.Format("{0} Ravenous over - survived without passing out: +{1:0} bonus stamina.", Tag, bonus * 100f));
        }

        /// <summary>
        /// Drops the scenery only while the phase is off, so a running phase keeps it.
        /// </summary>
        internal static void Clear()
        {
            if (!_on)
            {
                _scenery = false;
            }
        }

        internal static void Tick(bool playing)
        {
            // Recomputed on every call, so hunger effects stop as soon as the weather stops being
            // extreme, even before Run ends the phase.
            _live = playing && _on && FinalAscentWeather.RunsExtreme(Key);
            Character me = Character.localCharacter;
            bool alive = me != null && me.data != null && !me.data.dead;
            // A loss is recorded only during live frames, so passing out outside the phase doesn't
            // cost the bonus.
            if (_live && me != null && me.data != null)
            {
                if (me.data.dead || me.data.passedOut || me.data.fullyPassedOut)
                {
                    _lost = true;
                }
            }
            // alive is checked before me.data.passedOut is read, so the && chain never reaches a
            // null me or data.
            _hungry = _live && alive && !_sated && !me.data.passedOut;
            // Also runs when not hungry but chickens remain, so those scouts get turned back.
            if (_hungry || _chickens.Count > 0)
            {
                Chickens(me);
            }
        }

        /// <summary>
        /// Works in two passes: it adds each edible other scout while hungry, then removes and
        /// reverts every tracked scout that is no longer edible, or all of them once hunger ends.
        /// </summary>
        private static void Chickens(Character me)
        {
            foreach (Character other in Character.AllCharacters)
            {
                if (other == null || other == me || other.refs == null || other.refs.customization == null
                    || !_hungry || !Food(other))
                {
                    continue;
                }
                // BecomeChicken is called only when isCannibalizable is off, but the scout is
                // tracked either way and later reverted.
                if (!other.refs.customization.isCannibalizable)
                {
                    other.refs.customization.BecomeChicken();
                }
                _chickens.Add(other);
            }

            _drop.Clear();
            foreach (Character one in _chickens)
            {
                if (one == null || !_hungry || !Food(one))
                {
                    _drop.Add(one);
                }
            }
            // Removal waits until after the scan, because changing a HashSet inside its own
            // foreach throws.
            foreach (Character one in _drop)
            {
                _chickens.Remove(one);
                if (one != null && one.refs != null && one.refs.customization != null)
                {
                    // A dropped scout is either not edible or hunger is off, so KeepsChicken is
                    // false and the patch lets this call through.
                    one.refs.customization.BecomeHuman();
                }
            }
        }

        /// <summary>
        /// Empties the set before reverting, using the scratch list; both End and Eaten clear
        /// _hungry first so the revert isn't blocked.
        /// </summary>
        private static void Release()
        {
            _drop.Clear();
            _drop.AddRange(_chickens);
            _chickens.Clear();
            foreach (Character one in _drop)
            {
                if (one != null && one.refs != null && one.refs.customization != null)
                {
                    one.refs.customization.BecomeHuman();
                }
            }
            _drop.Clear();
        }

        private static bool Food(Character one)
        {
            // Edible means another scout that is not local, not a bot, alive and not a skeleton.
            return one != null && !one.IsLocal && !one.isBot && one.data != null
                && !one.data.dead && !one.data.isSkeleton;
        }

        internal static bool KeepsChicken(Character one)
        {
            return _hungry && Food(one);
        }

        internal static void Bite(Character victim, Character me)
        {
            // Runs on the eater's client. Only the victim's owner receives the RPC, with the
            // eater's view ID, and that client decides the outcome in Bitten.
            if (!_hungry || me == null || !me.IsLocal || !Food(victim) || Time.time < _biteAgain)
            {
                return;
            }
            PhotonView victimView = victim.refs != null ? victim.refs.view : null;
            PhotonView myView = me.refs != null ? me.refs.view : null;
            if (!PhotonNetwork.InRoom || victimView == null || myView == null || victimView.Owner == null)
            {
                return;
            }
            // The cooldown starts only when the RPC is about to be sent, so a failed check doesn't
            // delay the next try.
            _biteAgain = Time.time + BiteGap;
            victimView.RPC("RPC_FinalAscentRavenousBite", victimView.Owner, new object[] { myView.ViewID });
            Plugin.Log.LogInfo("[FinalAscent] Ravenous: eating '" + victim.characterName + "'.");
        }

        internal static void Bitten(Character me, int eater)
        {
            // Runs on the victim's client, the only one that kills its own scout. It ignores bites
            // once the phase is over, while the scout is protected, or when the eater is missing,
            // down or beyond BiteReach.
            if (me == null || !me.IsLocal || me.data == null || me.data.dead || Die == null)
            {
                return;
            }
            if (!_on || !FinalAscentFoodFrenzy.Wanted)
            {
                Plugin.Log.LogInfo("[FinalAscent] Ravenous: a bite arrived after the weather - ignored.");
                return;
            }
            if (FinalAscentThunder.Shielded(me) || FinalAscentWeatherApi.Spares(me, Key))
            {
                Plugin.Log.LogInfo("[FinalAscent] Ravenous: bitten, but protected (invulnerable, rest or underwater) - survives.");
                return;
            }
            PhotonView view = PhotonView.Find(eater);
            Character biter = view != null ? view.GetComponent<Character>() : null;
            if (biter == null || biter == me || biter.data == null || biter.data.dead || biter.data.passedOut
                || biter.data.fullyPassedOut || Vector3.Distance(biter.Center, me.Center) > BiteReach)
            {
                Plugin.Log.LogInfo(string.Format("{0} Ravenous: bite by view {1} ignored (eater gone, down or too far).", Tag, eater));
                return;
            }
            // Position taken before dying, so the effects play where the victim stood.
            Vector3 at = me.Center;
            Plugin.Log.LogInfo("[FinalAscent] Ravenous: eaten by another scout - dead.");
            Die.Invoke(me, null);
            // Broadcast only if the kill took effect, so no one becomes sated from a failed kill.
            if (me.data.dead && me.refs != null && me.refs.view != null)
            {
                me.refs.view.RPC("RPC_FinalAscentRavenousEaten", RpcTarget.All, new object[] { eater, at });
            }
        }

        internal static void Eaten(Character victim, int eater, Vector3 at)
        {
            // Every client plays the effects at the victim's spot; only the client whose scout
            // owns the eater view ID goes on.
            FinalAscentFoodLook.Chomp(at);
            FinalAscentFoodLook.Puff(at);
            Character me = Character.localCharacter;
            if (me == null || me.refs == null || me.refs.view == null || me.refs.view.ViewID != eater
                || me.data == null || me.data.dead || me.refs.afflictions == null)
            {
                return;
            }
            _sated = true;
            // Hunger is cleared before Release so the BecomeHuman patch no longer blocks the
            // revert.
            _hungry = false;
            FinalAscentWeatherApi.Deed("x.foodfrenzy", 252, 1f);
            Release();
            // Removes one full unit of hunger, then adds the eating curse through the weather API,
            // logged as +10.
            me.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, 1f, false, false);
            FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Curse, EatCurse);
            Plugin.Log.LogInfo("[FinalAscent] Ravenous: ate '" + (victim != null ? victim.characterName : "?") + "' - sated, "
                + string.Format("curse +{0:0}.", EatCurse * 100f));
        }

        internal static bool Harmful(CharacterAfflictions.STATUSTYPE type)
        {
            // These types count as harmful for the food patches; anything not listed, Hunger
            // included, is never blocked.
            switch (type)
            {
                case CharacterAfflictions.STATUSTYPE.Injury:
                case CharacterAfflictions.STATUSTYPE.Cold:
                case CharacterAfflictions.STATUSTYPE.Poison:
                case CharacterAfflictions.STATUSTYPE.Crab:
                case CharacterAfflictions.STATUSTYPE.Curse:
                case CharacterAfflictions.STATUSTYPE.Drowsy:
                case CharacterAfflictions.STATUSTYPE.Hot:
                case CharacterAfflictions.STATUSTYPE.Thorns:
                case CharacterAfflictions.STATUSTYPE.Spores:
                case CharacterAfflictions.STATUSTYPE.Web:
                case (CharacterAfflictions.STATUSTYPE)13:
                    return true;
                default:
                    return false;
            }
        }

        internal static bool Gentle(ItemAction action)
        {
            // True only in a live frame, for an action on an item held by the local scout, when
            // the item's tags match the mask or it carries a hunger-restoring action.
            if (!_live || action == null)
            {
                return false;
            }
            Item item = action.GetComponent<Item>();
            Character holder = item != null ? item.holderCharacter : null;
            if (holder == null || !holder.IsLocal)
            {
                return false;
            }
            return ((int)item.itemTags & 14) != 0 || item.GetComponent<Action_RestoreHunger>() != null;
        }
    }

    [HarmonyPatch(typeof(Character), "HandleLife")]
    internal static class FinalAscentRavenousLife
    {
        static bool Prefix(Character __instance)
        {
            // Petrifying or skeleton scouts, remote scouts and non-live frames keep the original
            // HandleLife.
            if (!FinalAscentRavenous.Live || !__instance.IsLocal || __instance.data.shouldPetrify
                || __instance.data.isSkeleton)
            {
                return true;
            }
            // The original is skipped and the pass-out value drains at 0.2 per second, so 0.5
            // reaches zero in 2.5 seconds.
            __instance.data.passOutValue = Mathf.MoveTowards(
                __instance.data.passOutValue, 0f, Time.deltaTime / 5f);
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterCustomization), nameof(CharacterCustomization.BecomeHuman))]
    internal static class FinalAscentRavenousChicken
    {
        static bool Prefix(CharacterCustomization __instance)
        {
            // Blocks BecomeHuman on an edible scout while hungry, so other code can't undo the
            // chicken look; the revert paths clear hunger or edibility first.
            return !FinalAscentRavenous.Hungry
                || !FinalAscentRavenous.KeepsChicken(__instance.GetComponent<Character>());
        }
    }

    [HarmonyPatch(typeof(CharacterInteractible), nameof(CharacterInteractible.GetInteractTime))]
    internal static class FinalAscentRavenousHold
    {
        static void Postfix(CharacterInteractible __instance, ref float __result)
        {
            // The result is overridden after the original computes it, only for edible scouts
            // while hungry.
            if (FinalAscentRavenous.Hungry && FinalAscentRavenous.KeepsChicken(__instance.character))
            {
                __result = FinalAscentRavenous.EatHold;
            }
        }
    }

    [HarmonyPatch(typeof(CharacterInteractible), nameof(CharacterInteractible.GetInteractionText))]
    internal static class FinalAscentRavenousPrompt
    {
        static void Postfix(CharacterInteractible __instance, ref string __result)
        {
            Character one = __instance.character;
            // KeepsChicken has already checked data, and a scout carried by the local scout keeps
            // its original text.
            if (FinalAscentRavenous.Hungry && FinalAscentRavenous.KeepsChicken(one)
                && (one.data.carrier == null || one.data.carrier != Character.localCharacter))
            {
                __result = FinalAscentText.Get("weather.x.eat");
            }
        }
    }

    [HarmonyPatch(typeof(CharacterInteractible), nameof(CharacterInteractible.Interact_CastFinished))]
    internal static class FinalAscentRavenousBite
    {
        static bool Prefix(CharacterInteractible __instance, Character interactor)
        {
            // Other interactors and targets fall through to the normal finished interaction.
            if (!FinalAscentRavenous.Hungry || interactor == null || !interactor.IsLocal
                || !FinalAscentRavenous.KeepsChicken(__instance.character))
            {
                return true;
            }

            FinalAscentRavenous.Bite(__instance.character, interactor);
            return false;
        }
    }

    /*
     * While the weather runs, food held by the local scout does not hurt them:
     * harmful status changes and poison from it are skipped.
     */
    [HarmonyPatch(typeof(Action_ModifyStatus), nameof(Action_ModifyStatus.RunAction))]
    internal static class FinalAscentRavenousStatus
    {
        static bool Prefix(Action_ModifyStatus __instance)
        {
            // Only increases of harmful types are candidates; decreases and harmless types always
            // run.
            if (__instance.changeAmount <= 0f || !FinalAscentRavenous.Harmful(__instance.statusType))
            {
                return true;
            }
            return !FinalAscentRavenous.Gentle(__instance);
        }
    }

    [HarmonyPatch(typeof(Action_InflictPoison), nameof(Action_InflictPoison.RunAction))]
    internal static class FinalAscentRavenousVenom
    {
        static bool Prefix(Action_InflictPoison __instance)
        {
            // Poison from food the local scout holds is skipped completely.
            return !FinalAscentRavenous.Gentle(__instance);
        }
    }

    /*
     * Afflictions from such food are still applied directly, except poison over
     * time, which is spared.
     */
    [HarmonyPatch(typeof(Action_ApplyAffliction), nameof(Action_ApplyAffliction.RunAction))]
    internal static class FinalAscentRavenousAffliction
    {
        static bool Prefix(Action_ApplyAffliction __instance)
        {
            // For such food the original is always skipped; the afflictions it would add are
            // applied here instead.
            if (!FinalAscentRavenous.Gentle(__instance))
            {
                return true;
            }

            // Gentle has already found the item and its holder.
            CharacterAfflictions hit = __instance.GetComponent<Item>().holderCharacter.refs.afflictions;
            if (__instance.affliction == null || hit == null)
            {
                return false;
            }
            // Poison over time is left out for the main affliction and for every extra one.
            if (!(__instance.affliction is Affliction_PoisonOverTime))
            {
                hit.AddAffliction(__instance.affliction, false);
            }
            if (__instance.extraAfflictions != null)
            {
                foreach (Affliction one in __instance.extraAfflictions)
                {
                    if (one != null && !(one is Affliction_PoisonOverTime))
                    {
                        hit.AddAffliction(one, false);
                    }
                }
            }
            return false;
        }
    }
}
