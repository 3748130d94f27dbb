using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace TrueFinalAscent
{
    // A size travels with the item, in its instance data. The transform, the
    // rigidbody's mass properties and the effects are fitted from the character
    // that holds it, or from the mark while it lies on the ground.

    internal static class FinalAscentSizeMark
    {
        internal const DataEntryKey Key = (DataEntryKey)183;

        internal static bool Seen;

        /// <summary>
        /// A missing entry means normal size. A float at or below 0.01 is treated as 1, so a zero
        /// scale never reaches a transform, and a true bool flag reads as 0.3.
        /// </summary>
        internal static float Has(ItemInstanceData data)
        {
            if (data == null || data.data == null || !data.data.TryGetValue(Key, out DataEntryValue value))
            {
                return 1f;
            }
            if (value is FloatItemData size)
            {
                return size.Value > 0.01f ? size.Value : 1f;
            }
            return value is BoolItemData flag && flag.Value ? 0.3f : 1f;
        }

        internal static void Set(ItemInstanceData data, float size)
        {
            if (data == null || data.data == null)
            {
                return;
            }
            // At normal size the key is removed and not stored, so unsized items carry no extra
            // data.
            if (Mathf.Approximately(size, 1f))
            {
                data.data.Remove(Key);
                return;
            }
            FloatItemData value = new FloatItemData { Value = size };
            value.Init();
            data.data[Key] = value;
            // Seen never goes back to false, so once any mark exists, ground items and trackers
            // are checked from then on.
            Seen = true;
        }

        internal static float Sized(Item item)
        {
            if (item == null)
            {
                return 1f;
            }
            FinalAscentSizeThing thing = item.GetComponentInParent<FinalAscentSizeThing>();
            // A FinalAscentSizeThing above the item takes priority over the mark in its data.
            return thing != null ? thing.Size : Has(item.data);
        }

        internal static bool Odd(Item item)
        {
            return !Mathf.Approximately(Sized(item), 1f);
        }

        internal static bool Same(float a, float b)
        {
            return Step(a) == Step(b);
        }

        private static int Step(float size)
        {
            // Sizes fall into three steps: below 0.7, from 0.7 to 1.5, and above 1.5. Same
            // compares the steps, so 0.8 and 1.4 count as the same.
            if (size < 0.7f)
            {
                return -1;
            }
            return size > 1.5f ? 1 : 0;
        }

        internal static float Marks(Character who)
        {
            // A dead character leaves no mark, so items it drops lie at normal size.
            if (who == null || who.data.dead)
            {
                return 1f;
            }
            return FinalAscentSize.Wants(who);
        }

        internal static float Sized(BackpackReference backpack)
        {
            if (!backpack.exists)
            {
                return 1f;
            }
            if (backpack.type == BackpackReference.BackpackType.Item)
            {
                return SizeOf(backpack.view.GetComponent<Item>());
            }
            return FinalAscentSizeBody.FactorOf(backpack.view.GetComponent<Character>());
        }

        internal static void Fit(Item item, float scale)
        {
            item.transform.localScale = Vector3.one * scale;
            if (item.rig != null)
            {
                // The mass properties are recalculated so that centre of mass and inertia fit the
                // new scale.
                item.rig.ResetCenterOfMass();
                item.rig.ResetInertiaTensor();
            }
            // Passing false leaves the root to be scaled by the line above; only the item's
            // separate particle transforms are scaled here.
            FinalAscentSizePuffs.On(item.transform).Apply(scale, false);
        }

        internal static float SizeOf(Item item)
        {
            if (item == null)
            {
                return 1f;
            }
            if (item.itemState == ItemState.Held)
            {
                return FinalAscentSizeBody.FactorOf(item.holderCharacter);
            }
            if (item.itemState != ItemState.Ground)
            {
                return 1f;
            }
            return Sized(item);
        }
    }

    /// <summary>Fits the item on every state change: held, on the ground, and in a bag.</summary>
    [HarmonyPatch(typeof(Item), nameof(Item.SetState))]
    internal static class FinalAscentMiniHeld
    {
        private static void Postfix(Item __instance, ItemState setState, Character character)
        {
            if (setState == ItemState.Held)
            {
                float size = FinalAscentSizeBody.FactorOf(character);
                if (!Mathf.Approximately(size, 1f))
                {
                    FinalAscentSizeMark.Fit(__instance, size);
                }
            }
            else if (setState == ItemState.Ground && FinalAscentSizeMark.Seen)
            {
                // Back on the ground: the item takes the size of its mark again.
                float size = FinalAscentSizeMark.Sized(__instance);
                if (!Mathf.Approximately(size, 1f))
                {
                    FinalAscentSizeMark.Fit(__instance, size);
                }
            }
            else if (setState == ItemState.InBag && __instance.backpackReference.IsSome)
            {
                float size = FinalAscentSizeMark.Sized(__instance.backpackReference.Value.Item2);
                if (!Mathf.Approximately(size, 1f))
                {
                    // An item in a bag is shown at half size, further scaled by the bag's own
                    // size.
                    __instance.transform.localScale = Vector3.one * (0.5f * size);
                }
            }
        }
    }

    /// <summary>The item is fitted to the holder before it is attached to the hand.</summary>
    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.AttachItem))]
    internal static class FinalAscentMiniGrip
    {
        private static void Prefix(CharacterItems __instance, Item item)
        {
            float size = item != null
                ? FinalAscentSizeBody.FactorOf(__instance.GetComponent<Character>())
                : 1f;
            if (!Mathf.Approximately(size, 1f))
            {
                // Fitting happens before attachment, so the joints are built against the scaled
                // transform.
                FinalAscentSizeMark.Fit(item, size);

                // and what reads them first: the grip is placed and steered
                // from the character's joints. The rigidbodies refresh their
                // own, but a joint also reads the anchor over its own body's.
                Physics.SyncTransforms();
            }
        }
    }

    /// <summary>The left hand rests at a marker under the item: its position is
    /// scaled by the item's size relative to the holder's.</summary>
    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.GetItemPosLeft))]
    internal static class FinalAscentMiniLeftHand
    {
        private static void Postfix(CharacterItems __instance, Item item, ref Vector3 __result)
        {
            if (!FinalAscentSizeBody.Any || item == null)
            {
                return;
            }

            Character who = __instance.GetComponent<Character>();
            float size = FinalAscentSizeBody.FactorOf(who);
            Transform marker = item.transform.Find("Hand_L");
            if (Mathf.Approximately(size, 1f) || marker == null)
            {
                return;
            }

            __result = who.refs.animationItemTransform.TransformPoint(
                Vector3.Scale(marker.localPosition, item.transform.lossyScale / size));
        }
    }

    /// <summary>A smaller holder holds its item with a force divided by its size
    /// (at most tenfold), restored after the call.</summary>
    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.HoldItem))]
    internal static class FinalAscentMiniHoldSpring
    {
        /// <summary>
        /// NaN in the state means the force was not changed, so the finalizer leaves it alone.
        /// </summary>
        private static void Prefix(CharacterItems __instance, out float __state)
        {
            __state = float.NaN;

            if (!FinalAscentSizeBody.Any)
            {
                return;
            }
            float size = FinalAscentSizeBody.FactorOf(__instance.GetComponent<Character>());
            if (size >= 1f || Mathf.Approximately(size, 1f))
            {
                return;
            }

            __state = __instance.holdForce;
            // The size is floored at 0.1, so the force is at most ten times larger. For example, a
            // size of 0.5 doubles it.
            __instance.holdForce = __state / Mathf.Max(size, 0.1f);
        }

        private static System.Exception Finalizer(CharacterItems __instance, float __state,
                                                  System.Exception __exception)
        {
            if (!float.IsNaN(__state))
            {
                __instance.holdForce = __state;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(CharacterAnimations), "ConfigureIK")]
    internal static class FinalAscentSizeReachHand
    {
        // While reaching out with an empty hand, the right hand's IK target is
        // placed ahead of the head, scaled by the character's size.

        private static readonly Vector3 Ahead = new Vector3(0.15f, -0.1f, 1.5f);
        private static readonly AccessTools.FieldRef<CharacterAnimations, Character> Who =
            AccessTools.FieldRefAccess<CharacterAnimations, Character>("character");

        private static void Postfix(CharacterAnimations __instance)
        {
            if (!FinalAscentSizeBody.Any)
            {
                return;
            }
            Character owner = Who(__instance);
            if (owner == null || owner.refs == null || owner.refs.IKHandTargetRight == null
                || owner.data.currentItem != null || owner.data.isCrouching
                || !owner.data.isReaching || owner.data.sinceGrabFriend <= 0.5f)
            {
                return;
            }

            float size = FinalAscentSizeBody.FactorOf(owner);
            if (Mathf.Approximately(size, 1f))
            {
                return;
            }

            owner.refs.IKHandTargetRight.position = owner.refs.animationHeadTransform.position
                + owner.refs.animationLookTransform.TransformDirection(Ahead * size);
        }
    }

    /// <summary>The mark goes onto the dropped item's data as it leaves the holder.</summary>
    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.DropItemRpc))]
    internal static class FinalAscentMiniDrop
    {
        private static void Prefix(CharacterItems __instance, ItemInstanceData itemInstanceData)
        {
            // A drop at normal size removes any previous mark, because Set deletes the key at 1.
            FinalAscentSizeMark.Set(itemInstanceData, FinalAscentSizeMark.Marks(__instance.GetComponent<Character>()));
        }
    }

    /// <summary>An item loses its mark when it is picked up into a slot.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.AddItem), new[] { typeof(ushort), typeof(ItemInstanceData), typeof(ItemSlot) },
        new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out })]
    internal static class FinalAscentMiniPickedUp
    {
        private static void Prefix(ItemInstanceData instanceData)
        {
            // The mark is cleared when the item enters a slot, so a held item takes its size from
            // the holder and not from the data.
            if (!Mathf.Approximately(FinalAscentSizeMark.Has(instanceData), 1f))
            {
                FinalAscentSizeMark.Set(instanceData, 1f);
            }
        }
    }

    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.DropItemFromSlotRPC))]
    internal static class FinalAscentMiniDropSlot
    {
        private static void Prefix(CharacterItems __instance, byte slotID)
        {
            Character owner = __instance.GetComponent<Character>();
            ItemSlot slot = owner != null && owner.player != null ? owner.player.GetItemSlot(slotID) : null;
            if (slot != null)
            {
                // The item dropped from the slot carries the owner's mark.
                FinalAscentSizeMark.Set(slot.data, FinalAscentSizeMark.Marks(owner));
            }
        }
    }

    // Brings every sized item lying on the ground back to normal size, growing
    // it over a short time while it stays on the ground.

    internal static class FinalAscentSizeRestore
    {
        private static float _since;

        internal static void Begin()
        {
            // Any growth still under way is dropped, and every lying item then restarts from its
            // stored size.
            Growing.Clear();
            foreach (Item item in Item.ALL_ITEMS)
            {
                if (item == null || item.itemState != ItemState.Ground)
                {
                    continue;
                }

                if (item.GetComponentInParent<FinalAscentSizeThing>() is FinalAscentSizeThing thing)
                {
                    if (FinalAscentSizePlace.IsPlaceable(thing.name))
                    {
                        continue; // a placeable keeps its size
                    }
                    float keep = thing.Size;
                    // Size and mark are reset to 1 at once, so later reads see normal size. Only
                    // the visible growth is animated.
                    thing.Size = 1f;

                    if (!Mathf.Approximately(keep, 1f))
                    {
                        Growing.Add(new System.Collections.Generic.KeyValuePair<Item, float>(item, keep));
                    }
                }
                else
                {
                    float keep = FinalAscentSizeMark.Has(item.data);
                    FinalAscentSizeMark.Set(item.data, 1f);
                    if (!Mathf.Approximately(keep, 1f))
                    {
                        Growing.Add(new System.Collections.Generic.KeyValuePair<Item, float>(item, keep));
                    }
                }
            }
            _since = 0f;

            if (Growing.Count > 0)
            {
                Plugin.Log.LogInfo($"[FinalAscent] Size: {Growing.Count} lying "
                                   + "items back to normal.");
            }
        }

        /// <summary>The items shown inside a backpack grow with it.</summary>
        private static void Packed(Item item, float size)
        {
            // BackpackVisuals and not BackpackData on the object: this one
            // sits on the copy that is spawned from the network object.
            BackpackVisuals view = item.GetComponent<BackpackVisuals>();
            if (view == null)
            {
                return;
            }
            foreach (System.Collections.Generic.KeyValuePair<byte, Item> held in view.spawnedVisualItems)
            {
                if (held.Value != null && held.Value.itemState == ItemState.InBag)
                {
                    held.Value.transform.localScale = Vector3.one * (0.5f * size);
                }
            }
        }

        /// <summary>Grows the items back over 1.2 seconds; an item that leaves
        /// the ground is dropped from the list.</summary>
        internal static void Tick()
        {
            if (Growing.Count == 0)
            {
                return;
            }

            _since += Time.deltaTime;
            // t runs from 0 to 1 over 1.2 seconds, and every item shares the same clock from
            // Begin.
            float t = Mathf.Clamp01(_since / 1.2f);
            // The loop runs backwards, so items can be removed while iterating.
            for (int n = Growing.Count - 1; n >= 0; n--)
            {
                Item item = Growing[n].Key;
                if (item == null || item.itemState != ItemState.Ground)
                {
                    Growing.RemoveAt(n);
                    continue;
                }
                float size = Mathf.Lerp(Growing[n].Value, 1f, t);
                FinalAscentSizeMark.Fit(item, size);
                // The bag's visible contents follow the growth at the same half-size ratio used
                // for bags.
                Packed(item, size);
            }
            if (t >= 1f)
            {
                Growing.Clear();
            }
        }

        private static readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Item, float>>
            Growing = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Item, float>>();
    }
}
