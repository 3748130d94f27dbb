/*
 * Scales physics contacts, reaches, forces, stamina costs and climb speeds by a character's size.
 * Each frame, Tick records which rigidbodies belong to sized bodies and which belong to loose
 * ground items. The physics contact hook then reads those two tables to change how heavy an item
 * feels to the body touching it. The Harmony prefixes take each value's stored original from
 * FinalAscentSizeKeep.Of, write a scaled copy for the patched call, and let the Finalizer write
 * the original back through Known, even if the call throws. The transpilers insert one multiply
 * after a single constant or field read, and leave the method untouched unless exactly one match
 * is found.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;

namespace TrueFinalAscent
{
    // ============================================================================
    //  THE CONTACT SOLVER. Where a sized body touches a loose item, the item's
    //  mass is scaled by (body size / item size) cubed, clamped to 0.001..27.
    //  Nothing is changed at size 1.
    // ============================================================================
    internal static class FinalAscentSizeHeavy
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Set when any loose ground item is outside 0.7..1.5 in size. This keeps Tick filling the
        /// body table even when no sized body exists, because a size-1 body against a size-0.5 item
        /// still gives a factor of 8.
        /// </summary>
        private static bool _oddThings;
        /// <summary>
        /// Guards Install so Modify is subscribed to each physics event only once.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Time.time at which the item table is next rebuilt. Tick moves it 0.1 s ahead on each
        /// rebuild.
        /// </summary>
        private static float _nextThings;
        /// <summary>
        /// Never reset, not even by ForgetScene, so Tell logs at most once while the process runs.
        /// </summary>
        private static bool _told;

        // Rigidbody id -> size of the body it belongs to. Filled every frame.
        private static readonly Dictionary<int, float> _minis = new Dictionary<int, float>();

        // Characters whose colliders report modifiable contacts.
        private static readonly HashSet<int> _watched = new HashSet<int>();

        // Rigidbody id -> size of a loose item on the ground.
        private static readonly Dictionary<int, float> _things = new Dictionary<int, float>();

        /// <summary>
        /// Only the item side is cleared here: _minis is rebuilt on every Tick anyway, and watched
        /// characters are unwatched by Forget.
        /// </summary>
        internal static void ForgetScene() { _oddThings = false; _things.Clear(); }

        /// <summary>
        /// Both the normal and the CCD event are hooked, so contacts found by continuous collision
        /// detection are scaled the same way.
        /// </summary>
        internal static void Install()
        {
            if (_hooked) return;
            _hooked = true;
            Physics.ContactModifyEvent += Modify;
            Physics.ContactModifyEventCCD += Modify;
        }

        /// <summary>
        /// The true argument includes inactive children. Only colliders with hasModifiableContacts
        /// set produce pairs for Modify, so on=false switches a character out of the solver
        /// entirely.
        /// </summary>
        internal static void Watch(Character who, bool on)
        {
            if (who == null) return;
            foreach (Collider collider in who.GetComponentsInChildren<Collider>(true))
                collider.hasModifiableContacts = on;
        }

        /// <summary>
        /// Order matters: the body table is emptied, the item table is refreshed if due, and then
        /// either everything is unwatched or each character's rigidbodies are re-entered. Modify
        /// sees only what this call wrote.
        /// </summary>
        internal static void Tick()
        {
            // Emptied every call, so a character who left, or an item no longer held, keeps no
            // stale size.
            if (_minis.Count > 0) _minis.Clear();

            if (FinalAscentSizeBody.Any || FinalAscentSizeMark.Seen)
            {
                if (Time.time >= _nextThings)
                {
                    _nextThings = Time.time + 0.1f;
                    Things();
                }
            }

            // With no sized body and no odd-sized item there is nothing to scale. Contact
            // modification is switched off on all characters, and _minis stays empty.
            if (!FinalAscentSizeBody.Any && !_oddThings)
            {
                if (_watched.Count > 0) Forget();
                return;
            }

            List<Character> all = Character.AllCharacters;
            for (int i = 0; i < all.Count; i++)
            {
                Character who = all[i];
                float size = FinalAscentSizeBody.FactorOf(who);
                // Characters without a ragdoll are skipped entirely, so their contacts are never
                // modified.
                if (who.refs == null || who.refs.ragdoll == null) continue;

                // HashSet.Add is true only the first time an instance id is seen, so Watch runs
                // once per character until Forget clears the set.
                if (_watched.Add(who.GetInstanceID())) Watch(who, true);

                List<Bodypart> parts = who.refs.ragdoll.partList;
                for (int p = 0; p < parts.Count; p++)
                {
                    if (parts[p] != null && parts[p].Rig != null)
                        _minis[parts[p].Rig.GetInstanceID()] = size;
                }

                // The held item's rigidbody is entered with the holder's size, so a loose item
                // struck with a held tool is scaled as if the body itself touched it. Its
                // colliders are switched on for modifiable contacts here because Watch only covers
                // the character's own children.
                Item held = who.data != null ? who.data.currentItem : null;
                if (held != null && held.rig != null)
                {
                    _minis[held.rig.GetInstanceID()] = size;
                    Collider[] colliders = held.colliders;
                    for (int c = 0; colliders != null && c < colliders.Length; c++)
                    {
                        if (colliders[c] != null && !colliders[c].hasModifiableContacts)
                            colliders[c].hasModifiableContacts = true;
                    }
                }
                Tell(parts, size);
            }
        }

        private static void Forget()
        {
            List<Character> all = Character.AllCharacters;
            for (int i = 0; i < all.Count; i++)
                Watch(all[i], false);
            _watched.Clear();
        }

        /// <summary>
        /// Rebuilds the loose-item table from scratch. Only items on the ground with a
        /// non-kinematic rigidbody count. Size is read from the x axis of the world scale alone.
        /// </summary>
        private static void Things()
        {
            _things.Clear();
            _oddThings = false;
            List<Item> all = Item.ALL_ITEMS;
            for (int i = 0; i < all.Count; i++)
            {
                Item item = all[i];
                if (item == null || item.itemState != ItemState.Ground || item.rig == null || item.rig.isKinematic)
                    continue;
                float size = item.transform.lossyScale.x;
                _things[item.rig.GetInstanceID()] = size;
                // For example, sizes 0.5 and 2 set the flag, while 1.2 does not. It stays set for
                // the whole rebuild once any one item trips it.
                _oddThings |= size < 0.7f || size > 1.5f;
            }
        }

        // Logs once, for the first body at a third of full size or less.
        private static void Tell(List<Bodypart> parts, float size)
        {
            // The 0.301 threshold lets a size of exactly 0.3 pass despite float error.
            if (_told || size > 0.301f) return;
            _told = true;
            float bodyMass = 0f;
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i] != null && parts[i].Rig != null)
                    bodyMass += parts[i].Rig.mass;
            }
            // Heavier returns the item's inverse-mass factor, so its reciprocal is the apparent
            // weight. At size 0.3: 0.3³ = 0.027, 1/0.027 ≈ 37, so 5 kg reads as about 185 kg.
            float weight = 1f / Heavier(size, 1f);
            Plugin.Log.LogInfo($"{Tag} Mini: normal-sized items weigh {weight:0}x as much for Minis - " +
                               $"5 kg counts as {5f * weight:0} kg; the body itself weighs {bodyMass:0} kg.");
        }

        /// <summary>
        /// Returns the factor applied to the item's inverse mass and inertia: (body size / item
        /// size) cubed. A smaller factor makes the item act heavier. Body 0.5 against item 1 gives
        /// 0.125 (eight times heavier). Body 4 against item 1 gives 64, clamped to 27. Item sizes
        /// below 0.01 count as 0.01, so a zero scale cannot divide by zero.
        /// </summary>
        private static float Heavier(float mine, float size)
        {
            float ratio = mine / Mathf.Max(size, 0.01f);
            // Ratios within a thousandth of 1 snap to exactly 1, so Modify skips writing mass
            // properties for them.
            if (ratio > 0.999f && ratio < 1.001f) return 1f;
            return Mathf.Clamp(ratio * ratio * ratio, 0.001f, 27f);
        }

        /// <summary>
        /// For each contact pair, checks whether one side is a sized-body rigidbody and the other a
        /// loose-item rigidbody. Only the item side's inverse mass and inertia are scaled, and the
        /// body side stays at 1. Pairs where neither, or only one, side appears in the tables are
        /// left untouched, and so are pairs between two body parts.
        /// </summary>
        private static void Modify(PhysicsScene scene, NativeArray<ModifiableContactPair> pairs)
        {
            for (int i = 0; i < pairs.Length; i++)
            {
                ModifiableContactPair pair = pairs[i];
                int body = pair.bodyInstanceID;
                int other = pair.otherBodyInstanceID;
                float mine, size;
                // The body can be reported as either side of the pair. This branch handles the
                // body as bodyInstanceID; the next branch mirrors it with the sides swapped.
                if (_minis.TryGetValue(body, out mine) && _things.TryGetValue(other, out size))
                {
                    float scale = Heavier(mine, size);
                    if (!Mathf.Approximately(scale, 1f))
                    {
                        pair.massProperties = new ModifiableMassProperties
                        {
                            inverseMassScale = 1f,
                            inverseInertiaScale = 1f,
                            otherInverseMassScale = scale,
                            otherInverseInertiaScale = scale,
                        };
                    }
                }
                else if (_minis.TryGetValue(other, out mine) && _things.TryGetValue(body, out size))
                {
                    float scale = Heavier(mine, size);
                    if (!Mathf.Approximately(scale, 1f))
                    {
                        pair.massProperties = new ModifiableMassProperties
                        {
                            inverseMassScale = scale,
                            inverseInertiaScale = scale,
                            otherInverseMassScale = 1f,
                            otherInverseInertiaScale = 1f,
                        };
                    }
                }
            }
        }
    }

    /// <summary>
    /// Scales the local player's interaction raycast distance and sweep area by their reach. This
    /// is skipped at reach 1 and while a local ball body exists.
    /// </summary>
    [HarmonyPatch(typeof(Interaction), "DoInteractableRaycasts")]
    internal static class FinalAscentMiniInteract
    {
        static void Prefix(Interaction __instance, ref float overrideDistance)
        {
            float range = FinalAscentSizeRange.LocalReach();
            if (Mathf.Approximately(range, 1f) || FinalAscentBallBody.Local != null) return;

            // Widened here, restored in the Finalizer.
            float[] keep = FinalAscentSizeKeep<Interaction>.Of(__instance, i => new float[] { i.area });
            // -1 means "use the component's own distance". For example, distance 3 at reach 0.5
            // becomes 1.5. The parameter is local to this call, so only area needs restoring.
            overrideDistance = (overrideDistance == -1f ? __instance.distance : overrideDistance) * range;
            __instance.area = keep[0] * range;
        }

        static Exception Finalizer(Interaction __instance, Exception __exception)
        {
            // The Finalizer runs whether or not the original threw. Returning __exception
            // unchanged rethrows it, or returns null when there was none.
            if (FinalAscentSizeKeep<Interaction>.Known(__instance, out float[] k)) __instance.area = k[0];
            return __exception;
        }
    }

    /// <summary>
    /// Scales the grabbing character's extended reach during Reach, and its fixed four-metre
    /// helping-hand distance through the transpiler.
    /// </summary>
    [HarmonyPatch(typeof(CharacterGrabbing), "Reach")]
    internal static class FinalAscentMiniHelpingHand
    {
        private const string Tag = "[FinalAscent]";

        static void Prefix(CharacterGrabbing __instance)
        {
            float range = FinalAscentSizeRange.Reach(__instance.GetComponent<Character>());
            if (Mathf.Approximately(range, 1f)) return;
            float[] keep = FinalAscentSizeKeep<CharacterGrabbing>.Of(__instance, g => new float[] { g.extendReachDistance });
            __instance.extendReachDistance = keep[0] * range;
        }

        static Exception Finalizer(CharacterGrabbing __instance, Exception __exception)
        {
            if (FinalAscentSizeKeep<CharacterGrabbing>.Known(__instance, out float[] k)) __instance.extendReachDistance = k[0];
            return __exception;
        }

        // The helping hand's four metres, scaled by the grabber's size. The
        // constant must occur exactly once; otherwise the method stays as it is.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            List<CodeInstruction> instructions = new List<CodeInstruction>(code);
            MethodInfo arm = AccessTools.Method(typeof(FinalAscentMiniHelpingHand), nameof(Arm));
            List<CodeInstruction> replaced = new List<CodeInstruction>(instructions.Count + 2);
            int hits = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                replaced.Add(instruction);
                // After the ldc.r4 4, this is pushed and Arm is called. Arm consumes the 4 and the
                // instance and leaves 4 × reach on the stack, so at reach 0.5 the code sees 2.
                if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float meters && meters == 4f)
                {
                    hits++;
                    replaced.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    replaced.Add(new CodeInstruction(OpCodes.Call, arm));
                }
            }
            // Zero or several matches return the untouched list, so an unexpected method body is
            // never half-patched.
            if (hits != 1)
            {
                Plugin.Log.LogWarning($"{Tag} Mini: the helping hand's four metres occur {hits}x, expected " +
                                      "exactly once - its reach stays full.");
                return instructions;
            }
            return replaced;
        }

        internal static float Arm(float meters, CharacterGrabbing grab)
            => meters * FinalAscentSizeRange.Reach(grab != null ? grab.GetComponent<Character>() : null);
    }

    /// <summary>
    /// Uses the local player's reach, not the shooter's holder. The rope length is therefore scaled
    /// only for the local player's own checks.
    /// </summary>
    [HarmonyPatch(typeof(RopeShooter), "WillAttach")]
    internal static class FinalAscentMiniRopeCannon
    {
        static void Prefix(RopeShooter __instance)
        {
            float range = FinalAscentSizeRange.LocalReach();
            if (!Mathf.Approximately(range, 1f))
            {
                float[] keep = FinalAscentSizeKeep<RopeShooter>.Of(__instance, s => new float[] { s.maxLength });
                __instance.maxLength = keep[0] * range;
            }
        }

        static Exception Finalizer(RopeShooter __instance, Exception __exception)
        {
            if (FinalAscentSizeKeep<RopeShooter>.Known(__instance, out float[] k))
                __instance.maxLength = k[0];
            return __exception;
        }
    }

    /// <summary>
    /// Same scheme as the rope cannon, for the vine shooter's maximum attach length.
    /// </summary>
    [HarmonyPatch(typeof(VineShooter), "WillAttach")]
    internal static class FinalAscentMiniChainReach
    {
        static void Prefix(VineShooter __instance)
        {
            float range = FinalAscentSizeRange.LocalReach();
            if (!Mathf.Approximately(range, 1f))
            {
                float[] keep = FinalAscentSizeKeep<VineShooter>.Of(__instance, s => new float[] { s.maxLength });
                __instance.maxLength = keep[0] * range;
            }
        }

        static Exception Finalizer(VineShooter __instance, Exception __exception)
        {
            if (FinalAscentSizeKeep<VineShooter>.Known(__instance, out float[] k))
                __instance.maxLength = k[0];
            return __exception;
        }
    }

    // ============================================================================
    //  THE VINE, FIRED BY A SIZED HOLDER. The game's own firing, with its drop,
    //  start height and ground probe scaled by the holder's size.
    // ============================================================================
    [HarmonyPatch(typeof(VineShooter), "OnPrimaryFinishedCast")]
    internal static class FinalAscentMiniChainFire
    {
        /// <summary>
        /// A reference to the private uses-reducing action, so the replacement firing can spend a
        /// use like the game does.
        /// </summary>
        private static readonly AccessTools.FieldRef<VineShooter, Action_ReduceUses> Uses = AccessTools.FieldRefAccess<VineShooter, Action_ReduceUses>("actionReduceUses");
        /// <summary>
        /// Looked up by name. It is invoked only when both it and GameUtils.instance exist.
        /// </summary>
        private static readonly MethodInfo Placed = AccessTools.Method(typeof(GameUtils), "IncrementPermanentItemsPlaced");

        /// <summary>
        /// Returning true lets the game's own firing run unchanged at reach 1, or when the camera
        /// or prefab is missing. Any other path replaces the original entirely and returns false,
        /// including when the target is out of reach.
        /// </summary>
        static bool Prefix(VineShooter __instance)
        {
            float range = FinalAscentSizeRange.Of(__instance.holderCharacter);
            if (Mathf.Approximately(range, 1f) ||
                MainCamera.instance == null || __instance.vinePrefab == null)
                return true;

            RaycastHit hit;
            // WillAttach is itself patched, so the maximum length used here is already scaled by
            // the local player's reach.
            if (!__instance.WillAttach(out hit))
                return false;
            if (__instance.disableOnFire != null)
                __instance.disableOnFire.SetActive(value: false);
            JungleVine vine = __instance.vinePrefab.GetComponent<JungleVine>();
            Vector2 drop = new Vector2(vine.minDown, vine.maxDown) * range;
            Transform view = MainCamera.instance.transform;
            // Up to ten tries with the sag band moving from full to none. With minDown 2, maxDown
            // 4 and range 0.5, try 0 draws sag in 1..2, and try 9 has band (0,0) so sag is 0. The
            // first path CheckVinePath accepts is built. If all ten fail, nothing is fired and no
            // use is spent.
            for (int i = 0; i < 10; i++)
            {
                Vector2 band = Vector2.Lerp(drop, Vector2.zero, (float)i / 9f);
                float down = -UnityEngine.Random.Range(band.x, band.y);
                Vector3 start = view.position - Vector3.up * (0.2f * range);
                RaycastHit ground;
                // Probes straight down from range metres ahead of the camera, up to 4 × range, on
                // terrain only. A hit moves the start to 1.5 × range above the ground instead of
                // 0.2 × range below the eye.
                if (UnityEngine.Physics.Raycast(view.position + view.forward * range, Vector3.down, out ground, 4f * range, HelperFunctions.terrainMapMask))
                {
                    start = ground.point + Vector3.up * (1.5f * range);
                }
                Vector3 mid;
                if (!JungleVine.CheckVinePath(start, hit.point, down, out mid))
                {
                    continue;
                }
                // The RPC is buffered, so players who join later also build the vine with the same
                // start, end, sag and midpoint.
                PhotonNetwork.Instantiate(__instance.vinePrefab.name, start, Quaternion.identity, 0, null).GetComponent<JungleVine>().photonView.RPC("ForceBuildVine_RPC", RpcTarget.AllBuffered, new object[]
                {
                    start,
                    hit.point,
                    down,
                    mid
                });
                Action_ReduceUses self = Uses(__instance);
                if (self != null)
                    self.RunAction();
                if (Placed != null && GameUtils.instance != null)
                    Placed.Invoke(GameUtils.instance, null);
                // Stops after the first built vine, so one use is spent per successful shot.
                break;
            }
            return false;
        }
    }

    // ============================================================================
    //  THE RESCUE HOOK'S AIM. Its ranges scale with the holder's reach, plus
    //  the ball body's eye offset; restored in the Finalizer.
    // ============================================================================
    [HarmonyPatch(typeof(RescueHook), "GetHit")]
    internal static class FinalAscentMiniClawAim
    {
        /// <summary>
        /// The early return needs both reach 1 and no eye offset. Either one alone still rewrites
        /// the aim values, for example range 10 at reach 0.5 with eye offset 0.3 gives 5.3.
        /// </summary>
        static void Prefix(RescueHook __instance)
        {
            float range = FinalAscentSizeRange.Reach(__instance.holderCharacter);
            if (Mathf.Approximately(range, 1f) && FinalAscentBallBody.EyeBackOf(__instance.holderCharacter) <= 0f) return;

            // The stored array holds all ten values that Read takes, shared with
            // FinalAscentMiniClawPull. Indices 0..2 are aim values and 3..9 are pull values, and
            // Restore puts every one back.
            float[] keep = FinalAscentSizeKeep<RescueHook>.Of(__instance, Read);
            __instance.range              = keep[0] * range + FinalAscentBallBody.EyeBackOf(__instance.holderCharacter);
            __instance.rangeDownward      = keep[1] * range + FinalAscentBallBody.EyeBackOf(__instance.holderCharacter);
            __instance.minRaycastDistance = keep[2] * range + FinalAscentBallBody.EyeBackOf(__instance.holderCharacter);
        }

        static Exception Finalizer(RescueHook __instance, Exception __exception)
        {
            Restore(__instance);
            return __exception;
        }

        internal static float[] Read(RescueHook h) => new float[] {
            h.range, h.rangeDownward, h.minRaycastDistance,
            h.stopPullDistance, h.stopPullFriendDistance, h.maxLiftDistance,
            h.launchForce, h.liftForce, h.dragForce, h.liftDragForce,
        };

        /// <summary>
        /// Shared by both hook Finalizers. It writes all ten originals back and returns the real
        /// pull-strength curve, so neither patch leaves scaled values behind.
        /// </summary>
        internal static void Restore(RescueHook h)
        {
            if (!FinalAscentSizeKeep<RescueHook>.Known(h, out float[] k)) return;
            h.range                  = k[0];
            h.rangeDownward          = k[1];
            h.minRaycastDistance     = k[2];
            h.stopPullDistance       = k[3];
            h.stopPullFriendDistance = k[4];
            h.maxLiftDistance        = k[5];
            h.launchForce            = k[6];
            h.liftForce              = k[7];
            h.dragForce              = k[8];
            h.liftDragForce          = k[9];
            FinalAscentMiniClawPull.Unstretch(h);
        }
    }

    // ============================================================================
    //  THE RESCUE HOOK'S PULL. While pulling, the pulled body is handed to
    //  FinalAscentSizeBody.Hook. Distances, forces and the strength curve's
    //  timing scale with the holder's reach; restored in the Finalizer.
    // ============================================================================
    [HarmonyPatch(typeof(RescueHook), "FixedUpdate")]
    internal static class FinalAscentMiniClawPull
    {
        private static readonly AccessTools.FieldRef<RescueHook, bool> FPulling = AccessTools.FieldRefAccess<RescueHook, bool>("isPulling");
        private static readonly AccessTools.FieldRef<RescueHook, Character> FTarget = AccessTools.FieldRefAccess<RescueHook, Character>("targetPlayer");

        /// <summary>
        /// Real is the hook's own curve and Stretched a cached time-scaled copy. For is the factor
        /// that copy was built for.
        /// </summary>
        private sealed class Curves { internal AnimationCurve Real, Stretched; internal float For; }

        /// <summary>
        /// Keyed weakly on the hook, so an entry goes away with its hook and never keeps it alive.
        /// </summary>
        private static readonly ConditionalWeakTable<RescueHook, Curves> _curves = new ConditionalWeakTable<RescueHook, Curves>();

        static void Prefix(RescueHook __instance)
        {
            Character carrier = __instance.holderCharacter;

            // This runs before the reach check, so the pulled body (or the holder, when there is
            // no target) goes to Hook on every pulling step even at reach 1.
            if (FinalAscentSizeBody.Any && FPulling(__instance))
            {
                Character target = FTarget(__instance);
                FinalAscentSizeBody.Hook(target != null ? target : carrier);
            }

            float range = FinalAscentSizeRange.Reach(carrier);
            if (Mathf.Approximately(range, 1f)) return;
            float[] keep = FinalAscentSizeKeep<RescueHook>.Of(__instance, FinalAscentMiniClawAim.Read);
            // Only indices 3..9 are scaled here. The aim values 0..2 are scaled by
            // FinalAscentMiniClawAim during GetHit.
            __instance.stopPullDistance       = keep[3] * range;
            __instance.stopPullFriendDistance = keep[4] * range;
            __instance.maxLiftDistance        = keep[5] * range;
            __instance.launchForce            = keep[6] * range;
            __instance.liftForce              = keep[7] * range;
            __instance.dragForce              = keep[8] * range;
            __instance.liftDragForce          = keep[9] * range;
            Stretch(__instance, range);
        }

        static Exception Finalizer(RescueHook __instance, Exception __exception)
        {
            FinalAscentMiniClawAim.Restore(__instance);
            return __exception;
        }

        /// <summary>
        /// Times are multiplied by f and tangents divided by f, so the curve keeps its heights and
        /// shape over a span f times as long. At f = 2, a key at 0.5 with slope 4 moves to 1.0 with
        /// slope 2. The copy is rebuilt only when f changes.
        /// </summary>
        private static void Stretch(RescueHook hook, float f)
        {
            if (hook.pulLStrengthCurve == null) return;

            Curves curves;
            if (!_curves.TryGetValue(hook, out curves))
            {
                curves = new Curves { Real = hook.pulLStrengthCurve };
                _curves.Add(hook, curves);
            }
            if (curves.Stretched == null || !Mathf.Approximately(curves.For, f))
            {
                // AnimationCurve.keys returns a copy, so editing it leaves the real curve
                // unaltered.
                Keyframe[] keys = curves.Real.keys;
                for (int i = 0; i < keys.Length; i++)
                {
                    keys[i].time        *= f;
                    keys[i].inTangent   /= f;
                    keys[i].outTangent  /= f;
                }
                curves.Stretched = new AnimationCurve(keys)
                {
                    preWrapMode  = curves.Real.preWrapMode,
                    postWrapMode = curves.Real.postWrapMode,
                };
                curves.For = f;
            }
            hook.pulLStrengthCurve = curves.Stretched;
        }

        internal static void Unstretch(RescueHook hook)
        {
            if (_curves.TryGetValue(hook, out Curves curves))
                hook.pulLStrengthCurve = curves.Real;
        }
    }

    // ============================================================================
    //  CLIMB SPEED. Larger bodies climb up to 15% faster as they grow; smaller
    //  bodies climb at their size, and on a rope no faster than its own size.
    // ============================================================================
    internal static class FinalAscentMiniClimbSpeed
    {
        private const string Tag = "[FinalAscent]";
        private static readonly AccessTools.FieldRef<CharacterVineClimbing, Character> VineWho = AccessTools.FieldRefAccess<CharacterVineClimbing, Character>("character");
        private static readonly AccessTools.FieldRef<CharacterRopeHandling, Character> RopeWho = AccessTools.FieldRefAccess<CharacterRopeHandling, Character>("character");

        /// <summary>
        /// Used by the vine-climbing transpiler: it takes the loaded climbSpeedMod and returns it
        /// scaled by the climber's pace.
        /// </summary>
        internal static float VineSpeed(float mod, CharacterVineClimbing climber)
            => mod * Pace(VineWho(climber));

        /// <summary>
        /// Sizes at or below 1, and NaN, return the size itself, so a size-0.5 body climbs at half
        /// speed. Larger bodies move from 1 toward 1.15 by Grown, which Lerp clamps to 0..1, so
        /// they never exceed 1.15.
        /// </summary>
        internal static float Pace(Character who)
        {
            float size = FinalAscentSizeRange.Of(who);
            if (!(size > 1f)) return size;
            return Mathf.Lerp(1f, 1.15f, FinalAscentSizeBody.Grown(who));
        }

        /// <summary>
        /// Larger bodies use Pace, and size exactly 1 keeps the game's value. Smaller bodies get
        /// size divided by the rope's scale, capped at 1. A 0.5 body climbs a normal rope at 0.5,
        /// but climbs a 0.5 or 0.25 rope at full speed.
        /// </summary>
        internal static float RopeSpeed(float mod, CharacterRopeHandling climber)
        {
            Character who = RopeWho(climber);
            float size = FinalAscentSizeRange.Of(who);
            if (size > 1f) return mod * Pace(who);
            if (size >= 1f) return mod;
            Rope rope = who.data.heldRope;
            float ropeSize = rope != null ? rope.transform.lossyScale.x : 1f;
            return mod * Mathf.Min(1f, size / Mathf.Max(ropeSize, 0.01f));
        }

        // Multiplies the single read of climbSpeedMod in a method by one of the
        // speed methods above, or leaves the method as it is.
        internal static List<CodeInstruction> After(IEnumerable<CodeInstruction> code, Type owner, string method)
        {
            List<CodeInstruction> instructions = new List<CodeInstruction>(code);
            FieldInfo speedField = AccessTools.Field(owner, "climbSpeedMod");
            // The speed method is looked up in this class, then in FinalAscentMegaWallSpeed, which
            // is where WallSpeed lives.
            MethodInfo speed = typeof(FinalAscentMiniClimbSpeed).GetMethod(method, AccessTools.all)
                               ?? typeof(FinalAscentMegaWallSpeed).GetMethod(method, AccessTools.all);
            int hits = 0;
            // All reads are counted before any edit, so the method is rewritten only when exactly
            // one read exists.
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.LoadsField(speedField)) hits++;
            }
            if (hits != 1 || speed == null)
            {
                Plugin.Log.LogWarning($"{Tag} Mini: climbSpeedMod in {owner.Name} {hits}x instead of once - climb speed there stays full.");
                return instructions;
            }
            List<CodeInstruction> replaced = new List<CodeInstruction>(instructions.Count + 2);
            foreach (CodeInstruction instruction in instructions)
            {
                replaced.Add(instruction);
                if (instruction.LoadsField(speedField))
                {
                    // The inserted call takes the loaded speed and the instance (this) and pushes
                    // the scaled speed, so the method's own arithmetic continues with it.
                    replaced.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    replaced.Add(new CodeInstruction(OpCodes.Call, speed));
                }
            }
            return replaced;
        }
    }

    [HarmonyPatch(typeof(CharacterVineClimbing), "FixedUpdate")]
    internal static class FinalAscentMiniVineSpeed
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            => FinalAscentMiniClimbSpeed.After(code, typeof(CharacterVineClimbing), "VineSpeed");
    }

    [HarmonyPatch(typeof(CharacterRopeHandling), "Update")]
    internal static class FinalAscentMiniRopeSpeed
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            => FinalAscentMiniClimbSpeed.After(code, typeof(CharacterRopeHandling), "RopeSpeed");
    }

    /// <summary>
    /// Walls speed up only larger bodies. Smaller bodies keep the game's wall-climb speed here.
    /// </summary>
    [HarmonyPatch(typeof(CharacterClimbing), "GetRequestedPostition")]
    internal static class FinalAscentMegaWallSpeed
    {
        private static readonly AccessTools.FieldRef<CharacterClimbing, Character> Who = AccessTools.FieldRefAccess<CharacterClimbing, Character>("character");

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            => FinalAscentMiniClimbSpeed.After(code, typeof(CharacterClimbing), "WallSpeed");

        internal static float WallSpeed(float mod, CharacterClimbing climber)
        {
            Character who = Who(climber);
            if (!(FinalAscentSizeRange.Of(who) > 1f)) return mod;
            return mod * Mathf.Lerp(1f, 1.15f, FinalAscentSizeBody.Grown(who));
        }
    }

    // ============================================================================
    //  THE GLIDER. A shrunk holder spends down to a fifth of the stamina; the
    //  forward soaring force scales with reach.
    // ============================================================================
    [HarmonyPatch(typeof(Glider), "FixedUpdate")]
    internal static class FinalAscentMiniGlider
    {
        /// <summary>
        /// The lowest fraction of the stamina cost, reached at full shrink.
        /// </summary>
        internal const float Stamina = 0.2f;

        /// <summary>
        /// Nothing changes at reach 1, even when Shrunk is nonzero. Otherwise cost moves from 1
        /// toward 0.2 by Shrunk, clamped by Lerp. Shrunk 0.5 gives 0.6, so a stamUse of 0.1 becomes
        /// 0.06. Forward soaring force scales by reach instead.
        /// </summary>
        static void Prefix(Glider __instance)
        {
            Character holder = __instance.item != null ? __instance.item.holderCharacter : null;
            float range = FinalAscentSizeRange.Reach(holder);
            if (Mathf.Approximately(range, 1f)) return;
            float shrunk = FinalAscentSizeBody.Shrunk(holder);
            float[] keep = FinalAscentSizeKeep<Glider>.Of(__instance, g => new float[] { g.stamUse, g.extraOpeningCost, g.soarForwardForce });
            float cost = Mathf.Lerp(1f, Stamina, shrunk);
            __instance.stamUse = keep[0] * cost;
            __instance.extraOpeningCost = keep[1] * cost;
            __instance.soarForwardForce = keep[2] * range;
        }

        static Exception Finalizer(Glider __instance, Exception __exception)
        {
            if (FinalAscentSizeKeep<Glider>.Known(__instance, out float[] k))
            {
                __instance.stamUse = k[0];
                __instance.extraOpeningCost = k[1];
                __instance.soarForwardForce = k[2];
            }
            return __exception;
        }
    }

    // The dart's distance and collision size scale with the holder's reach.
    [HarmonyPatch(typeof(Action_RaycastDart), "RunAction")]
    internal static class FinalAscentMiniBlowgun
    {
        /// <summary>
        /// The item is a field of the base action class, read through a reference to it.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemActionBase, Item> ItemOf = AccessTools.FieldRefAccess<ItemActionBase, Item>("item");

        static void Prefix(Action_RaycastDart __instance)
        {
            Item item = ItemOf(__instance);
            float range = FinalAscentSizeRange.Reach(item != null ? item.holderCharacter : null);
            if (Mathf.Approximately(range, 1f)) return;
            float[] keep = FinalAscentSizeKeep<Action_RaycastDart>.Of(__instance, d => new float[] { d.maxDistance, d.dartCollisionSize });
            __instance.maxDistance = keep[0] * range;
            __instance.dartCollisionSize = keep[1] * range;
        }

        static Exception Finalizer(Action_RaycastDart __instance, Exception __exception)
        {
            if (FinalAscentSizeKeep<Action_RaycastDart>.Known(__instance, out float[] k))
            {
                __instance.maxDistance = k[0];
                __instance.dartCollisionSize = k[1];
            }
            return __exception;
        }
    }

    // Marks a preview object scaled to its placer's size.
    internal sealed class FinalAscentSizePreview : MonoBehaviour
    {
        /// <summary>
        /// The size this preview was last fitted to. It stays 1 until Fit sets it.
        /// </summary>
        internal float Size = 1f;

        /// <summary>
        /// Scales the preview from the reference transform's local scale, not its own, so repeated
        /// calls do not compound. A reference of (1,1,1) at size 0.5 gives (0.5,0.5,0.5). The
        /// marker component is added once and reused.
        /// </summary>
        internal static void Fit(GameObject preview, Transform prefab, float size)
        {
            if (preview == null || prefab == null) return;
            preview.transform.localScale = prefab.localScale * size;
            FinalAscentSizePreview mark = preview.GetComponent<FinalAscentSizePreview>();
            if (mark == null)
                mark = preview.AddComponent<FinalAscentSizePreview>();
            mark.Size = size;
        }
    }

    // ============================================================================
    //  THE ROPE ANCHOR. While held, its anchor distances scale with the holder's
    //  reach, and its placement preview with the holder's size.
    // ============================================================================
    [HarmonyPatch(typeof(RopeTier), "Update")]
    internal static class FinalAscentMiniRopeAnchor
    {
        /// <summary>
        /// __state carries the holder's size to the Postfix. It stays 1 when the item is not held
        /// or reach is 1, and then the Postfix does nothing. Distances scale by reach, the preview
        /// by size.
        /// </summary>
        static void Prefix(RopeTier __instance, out float __state)
        {
            __state = 1f;
            if (__instance.item == null || __instance.item.itemState != ItemState.Held) return;
            float range = FinalAscentSizeRange.Reach(__instance.holderCharacter);
            if (Mathf.Approximately(range, 1f)) return;
            __state = FinalAscentSizeRange.Of(__instance.holderCharacter);
            float[] keep = FinalAscentSizeKeep<RopeTier>.Of(__instance, t => new float[] { t.maxAnchorGhostDistance, t.maxAnchorDistance });
            __instance.maxAnchorGhostDistance = keep[0] * range;
            __instance.maxAnchorDistance = keep[1] * range;
        }

        /// <summary>
        /// The Postfix runs after the original Update, and only when that Update returns normally.
        /// It rescales the anchor object against the anchor preview's local scale. The Finalizer
        /// then restores the distances.
        /// </summary>
        static void Postfix(RopeTier __instance, float __state)
        {
            if (!Mathf.Approximately(__state, 1f) && __instance.ropeAnchor != null && __instance.anchorPreview != null)
                FinalAscentSizePreview.Fit(__instance.ropeAnchor.gameObject, __instance.anchorPreview.transform, __state);
        }

        static Exception Finalizer(RopeTier __instance, Exception __exception)
        {
            if (FinalAscentSizeKeep<RopeTier>.Known(__instance, out float[] k))
            {
                __instance.maxAnchorGhostDistance = k[0];
                __instance.maxAnchorDistance = k[1];
            }
            return __exception;
        }
    }
}
