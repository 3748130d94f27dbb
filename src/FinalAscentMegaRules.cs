/*
 * Gives grown characters their own rules through shared helpers and Harmony patches on game
 * methods. FinalAscentMegaRules holds tuning numbers, a growth blend, camera shakes and two depth
 * counters; the landing and blast patches raise a counter around the game's fall-damage checks and
 * explosions, and the AddStatus prefix reads it to tell where a status came from. Other patches
 * block stings, condor swoops, gliding and climb jumps for grown characters, double their bridge
 * weight, empty rescue hooks they cast and charge extra jump stamina. FinalAscentMegaHold.Tick
 * lets a grown local character snap undersized holds.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// Shared tuning and helpers for grown (Mega) characters.
    internal static class FinalAscentMegaRules
    {
        internal const float Speed = 2.0f, Jump = 2.0f, Fall = 1.5f, Effort = 1.15f;
        internal const float JumpCosts = 0.35f, Climb = 1.15f, Regen = 0.5f;
        internal const float Tumble = 0.2f;
        internal const float Hurt = 1.5f, Half = 0.5f, Firm = 1f / 3f;
        internal const float Quake = 10f;

        /// <summary>
        /// Depth counters rather than flags, so overlapping calls each add and remove one; above
        /// zero means inside a plain blast or inside a fall-damage check.
        /// </summary>
        internal static int Blasting, Landing;

        /// <summary>
        /// Returns 0 whenever no sized body exists, otherwise FinalAscentSizeBody.Grown; callers
        /// treat a value above 0.5 as grown enough to lose climb jumps and pay jump stamina.
        /// </summary>
        internal static float Blend(Character who)
        {
            if (!FinalAscentSizeBody.Any) return 0f;
            return FinalAscentSizeBody.Grown(who);
        }

        /// <summary>
        /// True for a Mega-sized character or, when sized bodies exist, any body whose factor
        /// exceeds 1.
        /// </summary>
        internal static bool Is(Character who) => FinalAscentSize.Mega(who)
                                                  || (FinalAscentSizeBody.Any && FinalAscentSizeBody.FactorOf(who) > 1f);

        internal static void Step(Character who, Vector3 at)
        {
            // Shake strength scales with the blend, so at blend 0 both shakes have zero strength.
            float scale = Blend(who);
            if (GamefeelHandler.instance == null || Character.localCharacter == null) return;
            // The grown local player feels a small shake from their own steps; other viewers feel
            // a stronger, wider one.
            if (who == Character.localCharacter)
                GamefeelHandler.instance.AddPerlinShakeProximity(at, 1.2f * scale, 0.22f, Quake, 5f);
            else if (!Is(Character.localCharacter))
            {
                // Others feel a grown body's steps unless they are grown themselves.
                GamefeelHandler.instance.AddPerlinShakeProximity(at, 3f * scale, 0.3f, 8f, 14f);
            }
        }

        internal static void Stomp(Character who, float drop)
        {
            // Drops shorter than Quake (10) cause no shake.
            if (GamefeelHandler.instance == null || drop < Quake) return;
            // Example: a 20-unit drop at full blend gives clamp(2, 1, 3) = 2, so strength 48;
            // drops of 30 or more cap at 72.
            float scale = Mathf.Clamp(drop / Quake, 1f, 3f) * Blend(who);
            GamefeelHandler.instance.AddPerlinShakeProximity(who.Center, 24f * scale, 0.5f, 9f, 45f);
        }
    }

    /// Grown characters pay extra stamina for each jump.
    [HarmonyPatch(typeof(CharacterMovement), "JumpRpc")]
    internal static class FinalAscentMegaJumpCost
    {
        /// <summary>
        /// Built once from the private UseStamina method and reused; if the method is not found, no
        /// extra cost is charged.
        /// </summary>
        private static System.Func<Character, float, bool, bool, bool> _use;

        private static void Postfix(CharacterMovement __instance, bool isPalJump)
        {
            Character who = __instance.GetComponent<Character>();
            // Only the local owner pays, pal jumps cost nothing extra, and the blend must exceed
            // 0.5.
            if (isPalJump || who == null || !who.IsLocal || FinalAscentMegaRules.Blend(who) <= 0.5f) return;
            if (_use == null)
            {
                var method = AccessTools.Method(typeof(Character), "UseStamina");
                if (method == null) return;
                _use = AccessTools.MethodDelegate<System.Func<Character, float, bool, bool, bool>>(method);
            }
            // JumpCosts (0.35) is divided by the character's stamina cost factor; with a factor of
            // 1.4 the call charges 0.25.
            _use(who, FinalAscentMegaRules.JumpCosts / FinalAscentSizeStamina.Costs(who), true, true);
        }
    }

    /// Grown characters cannot climb-jump off a handhold.
    [HarmonyPatch(typeof(CharacterClimbing), "RPCA_ClimbJump")]
    internal static class FinalAscentMegaNoDash
    {
        private static bool Prefix(CharacterClimbing __instance)
        {
            Character who = __instance.GetComponent<Character>();
            // Returning false skips the game's climb-jump RPC for characters blended above 0.5; a
            // missing Character lets it run.
            return who == null || FinalAscentMegaRules.Blend(who) <= 0.5f;
        }
    }

    [HarmonyPatch(typeof(CharacterClimbing), "Update")]
    internal static class FinalAscentMegaNoDashPress
    {
        /// <summary>
        /// Cached accessor to the private flag the climbing component keeps for sprint presses
        /// since the climb began.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<CharacterClimbing, bool> Pressed = HarmonyLib.AccessTools.FieldRefAccess<CharacterClimbing, bool>("sprintHasBeenPressedSinceClimb");

        private static void Postfix(CharacterClimbing __instance)
        {
            if (!FinalAscentSizeBody.Any) return;
            Character who = __instance.GetComponent<Character>();
            // Cleared after every Update, so the flag never stays set across frames for a
            // character blended above 0.5.
            if (who != null && FinalAscentMegaRules.Blend(who) > 0.5f) Pressed(__instance) = false;
        }
    }

    /// Grown characters ignore blast damage, take more from landings (and tumble), and less from mild afflictions.
    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
    internal static class FinalAscentMegaSkin
    {
        private static readonly CharacterAfflictions.STATUSTYPE[] Mild =
        {
            CharacterAfflictions.STATUSTYPE.Poison, CharacterAfflictions.STATUSTYPE.Spores, CharacterAfflictions.STATUSTYPE.Thorns,
            CharacterAfflictions.STATUSTYPE.Drowsy, CharacterAfflictions.STATUSTYPE.Cold, CharacterAfflictions.STATUSTYPE.Hot
        };

        /// <summary>
        /// Order matters: a blast in progress wins over everything, then landing injury, then the
        /// mild list; characters at blend 0 pass through untouched.
        /// </summary>
        private static bool Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, ref float amount, ref bool __result)
        {
            float grown = FinalAscentMegaRules.Blend(__instance.character);
            if (grown <= 0f) return true;
            if (FinalAscentMegaRules.Blasting > 0)
            {
                // The status is refused and the original AddStatus is skipped, so a plain
                // explosion adds nothing.
                __result = false;
                return false;
            }
            if (statusType == CharacterAfflictions.STATUSTYPE.Injury && FinalAscentMegaRules.Landing > 0)
            {
                // At full blend an injury of 0.2 becomes 0.3; at blend 0.5 it becomes 0.25.
                amount *= Mathf.Lerp(1f, FinalAscentMegaRules.Hurt, grown);
                // Tumble sees the already raised amount.
                Tumble(__instance.character, amount);
                return true;
            }
            for (int i = 0; i < Mild.Length; i++)
            {
                if (Mild[i] == statusType)
                {
                    // Example: at blend 1 a Cold amount of 0.1 becomes 0.05.
                    amount *= Mathf.Lerp(1f, FinalAscentMegaRules.Half, grown);
                    break;
                }
            }
            return true;
        }

        private static void Tumble(Character who, float hurt)
        {
            // Only the local character sends the fall, and only for injuries above Tumble (0.2).
            if (who == null || !who.IsLocal || hurt <= FinalAscentMegaRules.Tumble || who.refs == null || who.refs.view == null) return;
            // The fall length is six times the injury, held between 1.5 and 5; an injury of 0.3
            // gives 1.8.
            who.refs.view.RPC("RPCA_Fall", RpcTarget.All, Mathf.Clamp(hurt * 6f, 1.5f, 5f), 0f);
        }
    }

    /// While this depth is non-zero, any injury added is the landing's own damage.
    [HarmonyPatch]
    internal static class FinalAscentMegaLanding
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Both the walking and the climbing fall-damage checks are wrapped.
            yield return AccessTools.Method(typeof(CharacterMovement), "CheckFallDamage");
            yield return AccessTools.Method(typeof(CharacterClimbing), "CheckFallDamage");
        }

        private static void Prefix() => FinalAscentMegaRules.Landing++;
        /// <summary>
        /// Finalizer runs even when the check throws, so Landing always returns to its earlier
        /// depth; returning the exception unchanged lets it propagate.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            FinalAscentMegaRules.Landing--;
            return __exception;
        }
    }

    /// Grown characters shrug off the damage of plain explosions.
    [HarmonyPatch(typeof(AOE), "Explode")]
    internal static class FinalAscentMegaBlast
    {
        /// A blast that only injures and carries no other affliction.
        private static bool Boom(AOE what) => what != null && (!(what.statusAmount > 0f) || what.statusType == CharacterAfflictions.STATUSTYPE.Injury) && !what.hasAffliction;

        private static void Prefix(AOE __instance, out bool __state)
        {
            // The decision is stored in __state so the finalizer undoes exactly the increment this
            // prefix made.
            __state = Boom(__instance);
            if (__state) FinalAscentMegaRules.Blasting++;
        }
        private static System.Exception Finalizer(bool __state, System.Exception __exception)
        {
            if (__state) FinalAscentMegaRules.Blasting--;
            return __exception;
        }
    }

    /// Scorpions cannot sting grown characters.
    [HarmonyPatch(typeof(Scorpion), "InflictAttack")]
    internal static class FinalAscentMegaSting
    {
        /// <summary>
        /// Returning false skips the sting for any grown target.
        /// </summary>
        private static bool Prefix(Character character) => !FinalAscentMegaRules.Is(character);
    }

    /// A grown character counts twice on a breakable bridge.
    [HarmonyPatch(typeof(BreakableBridge), "FixedUpdate")]
    internal static class FinalAscentMegaWeight
    {
        /// <summary>
        /// Accessor to the bridge's private per-character dictionary.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<BreakableBridge, System.Collections.Generic.Dictionary<Character, float>> OnIt = HarmonyLib.AccessTools.FieldRefAccess<BreakableBridge, System.Collections.Generic.Dictionary<Character, float>>("peopleOnBridgeDict");

        private static void Postfix(BreakableBridge __instance)
        {
            if (!FinalAscentSizeBody.Any || __instance.peopleOnBridge <= 0) return;
            int count = 0;
            // Only entries whose value is under 0.25 are counted, and grown characters add 2; one
            // grown and one normal character give 3.
            foreach (System.Collections.Generic.KeyValuePair<Character, float> step in OnIt(__instance))
                if (step.Value < 0.25f) count += FinalAscentMegaRules.Is(step.Key) ? 2 : 1;
            // Overwrites the game's own count after its FixedUpdate; skipped when nobody is on the
            // bridge or no sized body exists.
            __instance.peopleOnBridge = count;
        }
    }

    /// Condors cannot swoop on grown characters.
    [HarmonyPatch(typeof(Condor), "Swoop")]
    internal static class FinalAscentMegaUnliftable
    {
        /// <summary>
        /// Returning false skips the swoop for any grown target.
        /// </summary>
        private static bool Prefix(Character character) => !FinalAscentMegaRules.Is(character);
    }

    /// Grown characters cannot glide.
    [HarmonyPatch(typeof(Glider), "FixedUpdate")]
    internal static class FinalAscentMegaGlider
    {
        private static bool Prefix(Glider __instance)
        {
            if (__instance.item == null || __instance.item.holderCharacter == null || !FinalAscentMegaRules.Is(__instance.item.holderCharacter)) return true;
            // The glider's FixedUpdate is skipped entirely, so sprint blocking and the looping
            // sound are switched off here instead.
            __instance.item.blocksSprint = false;
            if (__instance.sfxLoop != null) __instance.sfxLoop.SetActive(false);
            return false;
        }
    }

    /// A rescue hook cast by a grown character is used up at once.
    [HarmonyPatch(typeof(RescueHook), "OnPrimaryFinishedCast")]
    internal static class FinalAscentMegaClaw
    {
        private static void Postfix(RescueHook __instance)
        {
            // Only the owner of the hook's PhotonView writes the uses.
            if (__instance.item == null || !FinalAscentMegaRules.Is(__instance.item.holderCharacter) || !__instance.item.photonView.IsMine) return;
            OptionableIntItemData uses = __instance.item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
            // Leaves zero uses after a cast by a grown holder.
            if (uses != null && uses.HasData) uses.Value = 0;
        }
    }

    /// Grown characters can snap holds too small for them, or the shelf shroom they stand on.
    internal static class FinalAscentMegaHold
    {
        /// Chance per check that an undersized hold gives way.
        private const float Chance = 0.15f;

        /// Root name of the shelf shrooms a grown character can break by standing on them.
        internal const string Shelf = "ShelfShroom";

        /// <summary>
        /// Time before which Tick does nothing, which limits checks to one per second.
        /// </summary>
        private static float _next;

        internal static void Tick()
        {
            Character me = Character.localCharacter;
            if (me == null || !FinalAscentMegaRules.Is(me) || Time.time < _next) return;
            _next = Time.time + 1f;

            Component point = Hanging(me) ?? Standing(me);
            // A hold counts as undersized when its size is more than 0.01 below the character's
            // factor; a hold sized 1 under a character of factor 2 qualifies.
            if (point == null || FinalAscentSizeUse.Sized(point) >= FinalAscentSizeBody.FactorOf(me) - 0.01f) return;
            // At 0.15 per one-second check, a character staying on an undersized hold snaps it
            // after about 6.7 seconds on average.
            if (Random.value >= Chance) return;

            Photon.Pun.PhotonView holder = point.GetComponentInParent<Photon.Pun.PhotonView>();
            if (holder == null || me.refs == null || me.refs.view == null) return;
            // Skips a hold whose snap is already going.
            FinalAscentSizeSnap already = holder.GetComponent<FinalAscentSizeSnap>();
            if (already != null && already.Going) return;

            // Vines, climb handles and non-helicopter ropes are reported to the badge tracker;
            // shelf shrooms are not.
            if (point is JungleVine || point is ClimbHandle || (point is Rope rope && !rope.isHelicopterRope))
                FinalAscentBadgeMoves.Snapping(holder.ViewID);
            // The snap RPC goes to all clients with the view ID of the nearest PhotonView above
            // the hold.
            me.refs.view.RPC("RPC_FinalAscentSnap", Photon.Pun.RpcTarget.All, holder.ViewID);
            FinalAscentWeatherHarm.Deed(FinalAscentWeatherHarm.Now(), 210, 1f);
        }

        private static Component Hanging(Character me)
        {
            // Checks rope first, then vine, then a climb handle that is not a pickaxe.
            if (me.data.isRopeClimbing && me.data.heldRope != null) return me.data.heldRope;
            if (me.data.isVineClimbing && me.data.heldVine != null) return me.data.heldVine;
            ClimbHandle handle = me.data.currentClimbHandle;
            return handle != null && !handle.isPickaxe ? handle : null;
        }

        /// Ray down from the hip onto terrain and map; only shelf shrooms count.
        private static Component Standing(Character me)
        {
            if (!me.data.isGrounded || me.refs == null || me.refs.ragdoll == null) return null;
            Vector3 hip = me.refs.ragdoll.partDict[BodypartType.Hip].Rig.position;
            // The ray length is the target hip height plus 0.4, so it only reaches ground just
            // under the character.
            RaycastHit hit = HelperFunctions.LineCheck(hip, hip + Vector3.down * (me.data.targetHipHeight + 0.4f), HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
            if (hit.transform == null) return null;

            Transform root = hit.transform.root;
            // Matches any root whose name contains ShelfShroom, ignoring case; the returned
            // collider serves as the point whose size and PhotonView Tick checks.
            if (root.name.IndexOf(Shelf, System.StringComparison.OrdinalIgnoreCase) < 0) return null;
            return root.GetComponentInChildren<Collider>();
        }
    }
}
