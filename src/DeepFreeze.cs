/*
 * Runs the deep freeze each tick and through Harmony patches on game methods. When
 * FinalAscentShockFrost.Deep is false, Tick restores every material value it changed and drops any
 * queued item. When Deep is true, Tick installs the driver and logs once, raises or caps the frost
 * material values, and destroys an item that Refuse queued on an earlier frame. The patches block
 * natural cold decay through Locked, run Thaw after the status update, send item use through
 * Refuse, and call Slick while Tumble has set Slicked. Off logs the totals and clears the static
 * state that these paths share.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    /// <summary>
    /// DEEP FREEZE: cold no longer wears off naturally (unless the perma
    /// thaw runs), a held destroyable item shatters when used, fallen
    /// characters slide on ice, and the frost materials are held at
    /// thicker values while it lasts.
    /// </summary>
    internal static class FinalAscentDeepFreeze
    {
        private const string Tag = "[FinalAscent] Deep Freeze:";
        /// <summary>
        /// Mean ragdoll speed in metres per second below which a fallen character counts as still
        /// and no longer slides.
        /// </summary>
        private const float StillMps = 0.6f;
        /// <summary>
        /// Seconds after a tumble starts during which it can still slide. Later ticks return no
        /// distance and send no more falls.
        /// </summary>
        private const float TumbleMost = 12f;
        /// <summary>
        /// A new fall RPC is sent only while the character's fallSeconds is below this value, so a
        /// character already down is not knocked again.
        /// </summary>
        private const float KeepDown = 0.6f;
        /// <summary>
        /// Minimum seconds between two fall RPCs during one slide.
        /// </summary>
        private const float KeepEvery = 0.5f;
        /// <summary>
        /// Static and dynamic friction of the body ice material. The Minimum combine makes the
        /// lower of the two touching frictions win.
        /// </summary>
        private const float BodyFriction = 0.04f;
        /// <summary>
        /// Floors for the sheet and shell properties, raised by Dress through AtLeast.
        /// </summary>
        private const float SheetHaze = 0.88f;
        private const float SheetMurk = 0.9f;
        private const float ShellCover = 0.97f;
        private const float ShellThick = 0.045f;

        /// <summary>
        /// A ceiling, not a floor: Dress lowers _SceneKeep to at most this value through AtMost.
        /// </summary>
        private const float WorldSceneKeep = 0.1f;

        private const float WorldRime = 0.6f;

        private const float WorldHoar = 0.6f;
        private const float WorldVeins = 0.6f;
        private const float WorldEdge = 1.0f;

        private const float WorldGlaze = 1.0f;

        /// <summary>
        /// Share of the heat reduction rate used for the thaw. At 0.5, cold drains at half that
        /// rate.
        /// </summary>
        private const float ThawShare = 0.5f;
        /// <summary>
        /// Cold removed per SubtractStatus call. Example: with rate 1 and a 0.02 s frame, the bank
        /// gains 0.01 a frame, so one step is removed about every third frame.
        /// </summary>
        private const float Step = 0.025f;

        /// <summary>
        /// Run totals reported by Off and reset there.
        /// </summary>
        private static int _shattered;

        private static int _tumbles;
        private static float _tumbleMetres;

        // Shatter on use: the item is captured when the use starts and
        // destroyed on a later tick.
        private static Item _doomed;
        /// <summary>
        /// The frame on which the item was queued. Tick destroys it only when frameCount has moved
        /// past this, so never on the same frame the use was refused.
        /// </summary>
        private static int _doomedFrame;

        /// <summary>
        /// Set by Tumble to the character now sliding and cleared when the slide ends. The ragdoll
        /// FixedUpdate patch reads it.
        /// </summary>
        internal static Character Slicked;
        private static bool _tumbling;
        /// <summary>
        /// Time the current tumble began, measured against TumbleMost.
        /// </summary>
        private static float _tumbleAt;

        /// <summary>
        /// Earliest time the next fall RPC may be sent.
        /// </summary>
        private static float _nextKeep;
        /// <summary>
        /// The body material is created once. The collider list is cached for _bodyOf and rebuilt
        /// when another character slides.
        /// </summary>
        private static PhysicsMaterial _bodyMat;
        private static Character _bodyOf;
        private static readonly List<Collider> Body = new List<Collider>();
        /// <summary>
        /// One entry per changed material property, holding its value from before the first change.
        /// Undress writes these values back and empties the list.
        /// </summary>
        private static readonly List<Kept> Dressed = new List<Kept>();

        /// <summary>
        /// True only inside Thaw's removal loop. The cold lock prefix reads it so the thaw's own
        /// removals still pass.
        /// </summary>
        internal static bool Thawing;
        private static float _thawBank;

        internal static float ColdFactor
        {
            get { return FinalAscentFierce.Pick("shockfrost", 1.25f, 1.5f, 1.5f, 1.25f); }
        }

        internal static void Tick()
        {
            // With the deep freeze off, the material values go back to their originals and the
            // queued item is dropped, so it is not destroyed later.
            if (!FinalAscentShockFrost.Deep)
            {
                if (Dressed.Count > 0) Undress();
                _doomed = null;
                return;
            }
            // Runs on the first deep tick only: the driver is installed and the settings are
            // logged. Off clears _logged so the next freeze logs again.
            if (!_logged)
            {
                _logged = true;
                FinalAscentDeepFreezeDriver.Install();
                string cure = FinalAscentDeepFreeze.PermaThaw
                    ? "cold wears off at " + Mathf.RoundToInt(ThawShare * 100f) + " % of heat's rate when none is added (perma)"
                    : "no natural cold decay";
                Plugin.Log.LogInfo(Tag + " on - cold x" + ColdFactor.ToString("0.##")
                    + ", " + cure + ", held items shatter on use, "
                    + "fallen figures slide, thick ice, kicks shatter props, cold knock-outs shatter.");
            }
            // Runs every tick so the values are reasserted. Set writes only when a value actually
            // differs.
            Dress();
            if (_doomed != null && Time.frameCount > _doomedFrame)
            {
                // The field is cleared before Shatter, so each captured item is handled at most
                // once, even if Shatter returns early.
                Item doomed = _doomed;
                _doomed = null;
                Shatter(doomed);
            }
        }

        /// <summary>Logs the run's totals and resets.</summary>
        internal static void Off()
        {
            // Logs only when the freeze was logged as on during this run.
            if (_logged) Plugin.Log.LogInfo(Tag + " off - " + _shattered + " held item(s) shattered, " + _tumbles + " slide(s) after falls "
                + "(" + _tumbleMetres.ToString("0.#") + " m).");
            Undress();
            _logged = false;
            _shattered = _tumbles = 0;
            _tumbleMetres = 0f;
            _doomed = null;
            Slicked = null;
            _tumbling = false;
        }

        // -- the standing frost --------------------------------------------

        /// <summary>The cold lock: the local, living character's natural
        /// cold decay is blocked while the freeze bites.</summary>
        internal static bool Locked(CharacterAfflictions who)
        {
            // The lock applies only to a living, local character that is not spared, and only
            // while the frost is both deep and effective.
            if (!FinalAscentShockFrost.Deep || !FinalAscentShockFrost.Effective || who == null) return false;
            Character c = who.character;
            return c != null && c.IsLocal && c.data != null && !c.data.dead && !FinalAscentWeatherApi.Spares(c, "shockfrost");
        }

        /// <summary>True when the perma key runs the freeze at extreme:
        /// cold then wears off at a share of the heat reduction rate.</summary>
        internal static bool PermaThaw
        {
            get { return FinalAscentPerma.Is("shockfrost") && FinalAscentWeather.RunsExtreme("shockfrost"); }
        }

        /// <summary>Removes cold in fixed steps at a share of the given rate,
        /// once no cold has been added for the reduction cooldown.</summary>
        internal static void Thaw(CharacterAfflictions aff, float rate)
        {
            Character c = aff.character;
            // Any failing condition empties the bank, so partial progress never carries over. Cold
            // added within the last hotReductionCooldown seconds also holds the thaw back.
            if (!PermaThaw || !FinalAscentShockFrost.Deep || !FinalAscentShockFrost.Effective
                || c == null || !c.IsLocal || c.data == null || c.data.dead
                || aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold) <= 0f
                || Time.time - aff.LastAddedStatus(CharacterAfflictions.STATUSTYPE.Cold) <= aff.hotReductionCooldown)
            {
                _thawBank = 0f;
                return;
            }
            // The bank collects the thaw, which is removed only in whole steps below.
            _thawBank += rate * ThawShare * Time.deltaTime;
            if (_thawBank < Step) return;
            // Thawing is set before the subtraction loop so the cold lock prefix does not block
            // these removals. The finally block clears it even if SubtractStatus throws.
            Thawing = true;
            try
            {
                while (_thawBank >= Step)
                {
                    _thawBank -= Step;
                    aff.SubtractStatus(CharacterAfflictions.STATUSTYPE.Cold, Step, false, true);
                }
            }
            finally { Thawing = false; }
        }

        // -- shatter on use ------------------------------------------------

        /// <summary>The use is refused when the cold holds this character's
        /// destroyable held item; the item shatters on a later tick.</summary>
        internal static bool Refuse(Item item)
        {
            // Returning true refuses the use. Every false return lets the game's use run normally.
            if (!FinalAscentShockFrost.Deep || !FinalAscentShockFrost.Effective || item == null) return false;
            Character holder = item.holderCharacter;
            if (holder == null || !holder.IsLocal || holder.data == null || holder.data.currentItem != item
                || !Brittle(item) || FinalAscentWeatherApi.Spares(holder, "shockfrost")) return false;
            // A holder standing in a thaw zone or at a lit point keeps the item usable.
            if (FinalAscentShockFrost.InThaw(holder.Center, 0f) || FinalAscentShockFrostThaw.LitAt(holder.Center)) return false;
            // A repeated use of an item already queued keeps its first frame, so repeated refusals
            // do not push the destruction back.
            if (_doomed != item)
            {
                _doomed = item;
                _doomedFrame = Time.frameCount;
            }
            return true;
        }

        /// <summary>A breakable item that is no mob item, lantern or safe
        /// zone.</summary>
        private static bool Brittle(Item item)
        {
            return FinalAscentShockFrostItems.Breakable(item)
                && !(item is MobItem) && item.GetComponent<Lantern>() == null && item.GetComponent<Peak.GloomSafeZone>() == null;
        }

        /// <summary>Empties the held slot, destroys the item and raises the
        /// shatter, synced when possible.</summary>
        private static void Shatter(Item item)
        {
            // The checks run again because the holder, slot or held item may have changed between
            // the refusal and this tick.
            if (item == null) return;
            Character holder = item.holderCharacter;
            if (holder == null || !holder.IsLocal || holder.data == null || holder.data.currentItem != item || holder.refs?.items == null) return;
            CharacterItems items = holder.refs.items;
            Optionable<byte> slot = items.currentSelectedSlot;
            if (!slot.IsSome || holder.player == null) return;

            // Position, ID and name are read before the slot is emptied, because the shatter
            // effect and the log still need them.
            Vector3 pos = item.Center();
            ushort itemState = item.itemID;
            string name = item.name;

            holder.player.EmptySlot(slot, true);
            // Slot 250 is cleared with a destroy RPC sent to all clients. Any other slot is
            // unequipped locally.
            if (slot.Value == 250) holder.refs.view.RPC("DestroyHeldItemRpc", RpcTarget.All);
            else items.EquipSlot(Optionable<byte>.None);

            // When the synced send is not made, the shatter effect and the deed are raised locally
            // instead.
            if (!FinalAscentShockFrostSync.Send(holder.refs.view, pos, itemState, true))
            {
                FinalAscentShockFrost.RaiseShatter(pos, itemState);
                FinalAscentWeatherApi.Deed("shockfrost", 241, 1f);
            }

            _shattered++;
            Plugin.Log.LogInfo(Tag + " held '" + name + "' shattered on use (slot " + slot.Value + ").");
        }

        // -- slide after falls ---------------------------------------------

        /// <summary>The metres slid this tick while a fallen character
        /// slides on the ice, zero otherwise.</summary>
        internal static float Tumble(Character me, CharacterData d, float dt)
        {
            // A slide needs ragdoll control below 0.9 (the SheetMurk value), no climbing or being
            // carried, and none of the exemptions: spared, in a thaw zone, galaxy, spike boots, or
            // ball body.
            bool tumbling = FinalAscentShockFrost.Deep && FinalAscentShockFrost.Effective && me.refs.ragdoll != null && !d.dead
                && d.currentRagdollControll < SheetMurk
                && !d.isClimbing && !d.isRopeClimbing && !d.isVineClimbing && !d.isCarried
                && !FinalAscentWeatherApi.Spares(me, "shockfrost") && !FinalAscentShockFrost.InThaw(me.Center, 0f)
                && !FinalAscentShockFrostGalaxy.Active && !FinalAscentSpikeBoots.Worn(me) && !FinalAscentBallBody.IsBall(me);
            // When a slide ends, the flags are cleared once. Later non-sliding ticks only return
            // 0.
            if (!tumbling)
            {
                if (_tumbling)
                {
                    _tumbling = false;
                    Slicked = null;
                }
                return 0f;
            }
            // The first sliding tick stamps the start time and counts one tumble.
            if (!_tumbling)
            {
                _tumbling = true;
                _tumbleAt = Time.time;
                _tumbles++;
            }
            Slicked = me;
            // Example: a mean part speed of 2 metres per second passes StillMps, which is 0.6.
            float mps = Mean(me.refs.ragdoll.partList).magnitude * CharacterStats.unitsToMeters;
            // Example: at 2 metres per second, 5 s into a tumble it slides. At 13 s it does not,
            // because TumbleMost is 12.
            bool slides = mps >= StillMps && Time.time - _tumbleAt < TumbleMost;
            // While sliding and not passed out, a fall RPC is resent at most every 0.5 s to keep
            // the character down.
            if (slides && !d.passedOut && !d.fullyPassedOut && d.fallSeconds < KeepDown && Time.time >= _nextKeep)
            {
                _nextKeep = Time.time + KeepEvery;
                me.refs.view.RPC("RPCA_Fall", RpcTarget.All, 1.1f, 0f);
            }
            // Distance counts only while the character was grounded within the last 0.2 s.
            // Example: 3 metres per second over a 0.02 s tick gives 0.06 m.
            if (!slides || d.sinceGrounded > 0.2f) return 0f;
            float m = mps * dt;
            _tumbleMetres += m;
            return m;
        }

        /// <summary>
        /// Averages the velocity of the ragdoll parts, skipping null and kinematic bodies. With no
        /// usable part it returns zero, so the character reads as still.
        /// </summary>
        private static Vector3 Mean(List<Bodypart> parts)
        {
            Vector3 v = Vector3.zero;
            int n = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                Rigidbody r = parts[i] != null ? parts[i].Rig : null;
                if (r == null || r.isKinematic) continue;
                v += r.linearVelocity;
                n++;
            }
            return n > 0 ? v / n : Vector3.zero;
        }

        /// <summary>Puts the low-friction ice material on the sliding
        /// character's own body colliders.</summary>
        internal static void Slick(CharacterRagdoll rag, Character who)
        {
            // Does nothing unless this ragdoll's character is the one Tumble marked as sliding.
            if (Slicked == null || Slicked != who || rag == null) return;
            // The collider list is rebuilt when the sliding character changes or the list is
            // empty. Triggers and colliders that map to another character are left out.
            if (_bodyOf != who || Body.Count == 0)
            {
                _bodyOf = who;
                Body.Clear();
                Collider[] cols = rag.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < cols.Length; i++)
                {
                    if (cols[i] == null || cols[i].isTrigger) continue;
                    if (CharacterRagdoll.TryGetCharacterFromCollider(cols[i], out Character owner) && owner == who) Body.Add(cols[i]);
                }
            }
            // A single material instance is shared by all body colliders and kept for later
            // slides.
            if (_bodyMat == null)
            {
                _bodyMat = new PhysicsMaterial("FA_DeepFreezeBody")
                {
                    dynamicFriction = BodyFriction,
                    staticFriction = BodyFriction,
                    bounciness = 0f,
                    frictionCombine = PhysicsMaterialCombine.Minimum,
                    bounceCombine = PhysicsMaterialCombine.Average
                };
            }
            for (int i = 0; i < Body.Count; i++)
            {
                // The material is applied again on every call.
                if (Body[i] != null) Body[i].sharedMaterial = _bodyMat;
            }
        }

        // -- the world lock ------------------------------------------------

        private static readonly Vector2 SheetClear = new Vector2(0.93f, 0.99f);
        private static readonly int ClearId = Shader.PropertyToID("_Clear");
        private static readonly int HazeId = Shader.PropertyToID("_Haze");
        private static readonly int MurkId = Shader.PropertyToID("_Murk");
        private static readonly int CoverId = Shader.PropertyToID("_Cover");
        private static readonly int ThickId = Shader.PropertyToID("_Thick");

        private static readonly int SceneKeepId = Shader.PropertyToID("_SceneKeep");
        private static readonly int RimeCoverId = Shader.PropertyToID("_RimeCover");
        private static readonly int HoarId = Shader.PropertyToID("_Hoar");
        private static readonly int VeinsId = Shader.PropertyToID("_Veins");
        private static readonly int EdgeFrostId = Shader.PropertyToID("_EdgeFrost");
        private static readonly int GlazeId = Shader.PropertyToID("_Glaze");
        /// <summary>
        /// One recorded property. Vector chooses between the vector and float get and set calls
        /// used on restore.
        /// </summary>
        private struct Kept
        {
            internal Material Mat;
            internal int Id;
            internal Vector4 Was;
            internal bool Vector;
        }

        private static bool _logged;

        /// <summary>
        /// Sheet _Clear is treated as a vector: x and y rise to at least 0.93 and 0.99, and z and w
        /// stay as they were. Example: (0.5, 1, z, w) becomes (0.93, 1, z, w).
        /// </summary>
        private static void Dress()
        {
            Material sheet = FinalAscentShockFrost.SheetMaterial;
            if (sheet != null && sheet.HasProperty(ClearId))
            {
                Vector4 was = Original(sheet, ClearId, true);
                Set(sheet, ClearId, new Vector4(Mathf.Max(was.x, SheetClear.x), Mathf.Max(was.y, SheetClear.y), was.z, was.w), true);
            }
            AtLeast(sheet, HazeId, SheetHaze);
            AtLeast(sheet, MurkId, SheetMurk);
            Material shell = FinalAscentShockFrost.ShellMaterial;
            AtLeast(shell, CoverId, ShellCover);
            AtLeast(shell, ThickId, ShellThick);
            Material world = FinalAscentShockFrostLook.WorldMaterial;
            AtMost(world, SceneKeepId, WorldSceneKeep);
            AtLeast(world, RimeCoverId, WorldRime);
            AtLeast(world, HoarId, WorldHoar);
            AtLeast(world, VeinsId, WorldVeins);
            AtLeast(world, EdgeFrostId, WorldEdge);
            AtLeast(world, GlazeId, WorldGlaze);
        }

        /// <summary>
        /// Compares against the recorded original, not the current value. Example: an original of
        /// 0.3 with a floor of 0.6 is set to 0.6, while an original of 0.8 stays 0.8.
        /// </summary>
        private static void AtLeast(Material mat, int id, float least)
        {
            if (mat != null && mat.HasProperty(id))
            {
                Set(mat, id, new Vector4(Mathf.Max(Original(mat, id, false).x, least), 0f, 0f, 0f), false);
            }
        }

        /// <summary>
        /// The ceiling counterpart of AtLeast, used for _SceneKeep. Example: an original of 0.5
        /// becomes 0.1.
        /// </summary>
        private static void AtMost(Material mat, int id, float most)
        {
            if (mat != null && mat.HasProperty(id))
            {
                Set(mat, id, new Vector4(Mathf.Min(Original(mat, id, false).x, most), 0f, 0f, 0f), false);
            }
        }

        // The value a material property had before the first change,
        // recorded once for the restore.
        private static Vector4 Original(Material mat, int id, bool vector)
        {
            // Finds an earlier record by material and property. Otherwise it reads the current
            // value, records it, and returns it.
            for (int i = 0; i < Dressed.Count; i++)
            {
                if (Dressed[i].Mat == mat && Dressed[i].Id == id) return Dressed[i].Was;
            }
            Vector4 was = vector ? mat.GetVector(id) : new Vector4(mat.GetFloat(id), 0f, 0f, 0f);
            Dressed.Add(new Kept { Mat = mat, Id = id, Was = was, Vector = vector });
            return was;
        }

        /// <summary>
        /// Writes only when the value differs, using an approximate compare for floats.
        /// </summary>
        private static void Set(Material mat, int id, Vector4 value, bool vector)
        {
            if (vector)
            {
                if (mat.GetVector(id) != value) mat.SetVector(id, value);
            }
            else if (!Mathf.Approximately(mat.GetFloat(id), value.x))
            {
                mat.SetFloat(id, value.x);
            }
        }

        /// <summary>
        /// Skips destroyed materials. The list is cleared so the next Dress records fresh
        /// originals.
        /// </summary>
        private static void Undress()
        {
            for (int i = 0; i < Dressed.Count; i++)
            {
                Kept k = Dressed[i];
                if (k.Mat == null) continue;
                if (k.Vector) k.Mat.SetVector(k.Id, k.Was);
                else k.Mat.SetFloat(k.Id, k.Was.x);
            }
            Dressed.Clear();
        }
    }

    /// <summary>
    /// The deep-freeze cold lock: natural cold decay is skipped while the
    /// lock holds, except for the thaw's own removals.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAfflictions), "SubtractStatus")]
    internal static class FinalAscentDeepFreezeColdLock
    {
        /// <summary>
        /// Returning false skips SubtractStatus. Only natural cold decay on a locked character is
        /// skipped, and never the thaw's own removals.
        /// </summary>
        private static bool Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, bool decreasedNaturally)
        {
            return statusType != CharacterAfflictions.STATUSTYPE.Cold || !decreasedNaturally
                || FinalAscentDeepFreeze.Thawing || !FinalAscentDeepFreeze.Locked(__instance);
        }
    }

    /// <summary>
    /// The thaw: after the game's status update, the local character's
    /// cold is reduced at a share of the heat reduction rate read before it.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAfflictions), "UpdateNormalStatuses")]
    internal static class FinalAscentDeepFreezeThaw
    {
        /// <summary>
        /// Runs ahead of other prefixes, so __state holds hotReductionPerSecond before any of them
        /// can change it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(CharacterAfflictions __instance, out float __state)
        {
            __state = __instance.hotReductionPerSecond;
        }

        private static void Postfix(CharacterAfflictions __instance, float __state)
        {
            if (__instance.character != null && __instance.character.IsLocal && FinalAscentShockFrost.Deep)
            {
                FinalAscentDeepFreeze.Thaw(__instance, __state);
            }
        }
    }

    /// <summary>
    /// The two use entries refuse a destroyable held item while the cold
    /// holds; the item then shatters.
    /// </summary>
    [HarmonyPatch(typeof(Item), "StartUsePrimary")]
    internal static class FinalAscentDeepFreezeUsePrimary
    {
        /// <summary>
        /// If an earlier prefix already skipped the use, this returns true and leaves that decision
        /// alone. Refuse is not called then.
        /// </summary>
        private static bool Prefix(Item __instance, bool __runOriginal)
        {
            return !__runOriginal || !FinalAscentDeepFreeze.Refuse(__instance);
        }
    }

    // An item already in use is left alone.
    [HarmonyPatch(typeof(Item), "StartUseSecondary")]
    internal static class FinalAscentDeepFreezeUseSecondary
    {
        private static bool Prefix(Item __instance, bool __runOriginal)
        {
            // As for the primary use, and an item already using primary or secondary is never
            // refused here.
            return !__runOriginal || __instance.isUsingPrimary || __instance.isUsingSecondary || !FinalAscentDeepFreeze.Refuse(__instance);
        }
    }

    /// <summary>
    /// Reapplies the body-only ice material after every ragdoll physics
    /// tick while a character slides.
    /// </summary>
    [HarmonyPatch(typeof(CharacterRagdoll), "FixedUpdate")]
    internal static class FinalAscentDeepFreezeSlickBody
    {
        /// <summary>
        /// ___character is the ragdoll's private character field, injected by Harmony.
        /// </summary>
        private static void Postfix(CharacterRagdoll __instance, Character ___character)
        {
            if (FinalAscentDeepFreeze.Slicked != null) FinalAscentDeepFreeze.Slick(__instance, ___character);
        }
    }
}
