/*
 * Harmony patches that put campfires belonging to rest areas, or marked as island fires, under mod
 * control, and that hold hazards still during a rest pause. The hazards are fog, lava, wind, sun,
 * tornadoes, hunger, mob attacks, zombie bites and the Scoutmaster's hunt. FinalAscentRestGrill
 * caches which campfires count as rest fires, and the campfire patches call into it. Several
 * prefixes snapshot a global value and hand it to their postfix through Harmony's __state, so the
 * postfix can restore it. Each guard falls back to the game's own behaviour once it has thrown:
 * the grill as a whole, each named weather gate on its own, and the Scoutmaster guard after
 * FailsAllowed failures.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    /// <summary>
    /// Once Break has run, _broken makes every guard here return its neutral value (false, -1, NaN
    /// or 0) for the rest of the session.
    /// </summary>
    internal static class FinalAscentRestGrill
    {
        private const string FakeMountain = "FakeMountainEnabled";
        /// <summary>
        /// Caches the result of Is per Unity instance ID. A cached false stays until Reset, or
        /// until MarkIsland overwrites it with true.
        /// </summary>
        private static readonly Dictionary<int, bool> Known = new Dictionary<int, bool>();

        /// <summary>
        /// IslandIds answers membership questions, while IslandFires keeps the objects so CatchUp
        /// can walk them. MarkIsland adds to both together.
        /// </summary>
        private static readonly HashSet<int> IslandIds = new HashSet<int>();
        private static readonly List<Campfire> IslandFires = new List<Campfire>();
        /// <summary>
        /// Set only by Break and never cleared, not even by Reset.
        /// </summary>
        private static bool _broken;

        /// <summary>
        /// Clears the caches and island marks but leaves _broken as it is.
        /// </summary>
        internal static void Reset()
        {
            Known.Clear();
            IslandIds.Clear();
            IslandFires.Clear();
        }

        /// <summary>
        /// Guards only act while some rest pause exists or at least one island fire is marked.
        /// Otherwise Is returns false without touching the cache.
        /// </summary>
        private static bool Live => FinalAscentRestPause.Any || IslandIds.Count > 0;

        internal static void MarkIsland(Campfire fire)
        {
            // HashSet.Add returns false for an ID already present, so a fire marked twice appears
            // once in IslandFires.
            if (fire != null && IslandIds.Add(fire.GetInstanceID()))
            {
                IslandFires.Add(fire);
                Known[fire.GetInstanceID()] = true;
            }
        }

        internal static bool IsIsland(Campfire fire)
        {
            return fire != null && IslandIds.Count > 0 && IslandIds.Contains(fire.GetInstanceID());
        }

        internal static bool Is(Campfire fire)
        {
            if (fire == null || !Live) return false;
            int key = fire.GetInstanceID();
            // The first query for a fire computes membership from the island mark or
            // FinalAscentGrow.IsRestPart on its transform and stores it. Later calls reuse the
            // stored answer even if the hierarchy changes.
            if (!Known.TryGetValue(key, out bool in_rest))
            {
                in_rest = IslandIds.Contains(key) || FinalAscentGrow.IsRestPart(fire.transform);
                Known[key] = in_rest;
            }
            return in_rest;
        }

        private static bool Part(Campfire fire)
        {
            // The same test as Is, but uncached and without the Live check; its callers check Live
            // themselves.
            return IslandIds.Contains(fire.GetInstanceID()) || FinalAscentGrow.IsRestPart(fire.transform);
        }

        // -1 = nothing to restore, 0 = flat off, 1 = flat on
        internal static int SaveFlag(Campfire fire)
        {
            if (_broken) return -1;
            try
            {
                // Only a rest fire snapshots PlayersAreResting. Other fires return -1, so
                // RestoreFlag leaves whatever the patched method set.
                OrbFogHandler fog = Is(fire) ? Singleton<OrbFogHandler>.Instance : null;
                return fog != null ? (fog.PlayersAreResting ? 1 : 0) : -1;
            }
            catch (Exception ex) { Break(ex); return -1; }
        }

        internal static void RestoreFlag(int saved)
        {
            // A negative value means the fire was not a rest fire or there was no fog handler, so
            // nothing is written back.
            if (saved < 0 || _broken) return;
            try
            {
                OrbFogHandler fog = Singleton<OrbFogHandler>.Instance;
                if (fog != null) fog.PlayersAreResting = saved == 1;
            }
            catch (Exception ex) { Break(ex); }
        }

        internal static float SaveMountain(Campfire fire)
        {
            if (_broken) return float.NaN;
            try
            {
                // NaN marks "nothing saved": RestoreMountain skips it, so the global
                // FakeMountainEnabled shader value is put back only around rest fires.
                return Is(fire) ? Shader.GetGlobalFloat(FakeMountain) : float.NaN;
            }
            catch (Exception ex) { Break(ex); return float.NaN; }
        }

        internal static void RestoreMountain(float saved)
        {
            if (!float.IsNaN(saved) && !_broken) Shader.SetGlobalFloat(FakeMountain, saved);
        }

        internal static void Unforce(Campfire fire)
        {
            // Runs before Campfire.Awake, so a rest fire enters Awake with forceLit already
            // cleared.
            if (_broken || fire == null || !Live) return;
            try
            {
                if (Part(fire)) fire.forceLit = false;
            }
            catch (Exception ex) { Break(ex); }
        }

        internal static void Hush(Campfire fire)
        {
            // Runs after Awake. Only a rest fire that is still unlit is chilled; a lit one is left
            // alone.
            if (_broken || fire == null || !Live || fire.Lit) return;
            try
            {
                if (Part(fire)) Chill(fire);
            }
            catch (Exception ex) { Break(ex); }
        }

        /// <summary>
        /// Chills the given fire with no Live or membership check; the caller decides which fire.
        /// </summary>
        internal static void Cold(Campfire fire)
        {
            if (_broken) return;
            try
            {
                Chill(fire);
            }
            catch (Exception ex) { Break(ex); }
        }

        /// <summary>
        /// Forces the fire into the Off state and its unlit look, whatever Awake or earlier code
        /// set.
        /// </summary>
        private static void Chill(Campfire fire)
        {
            fire.forceLit = false;
            fire.state = Campfire.FireState.Off;
            // Deactivating enableWhenLit when it is the campfire's own GameObject would hide the
            // whole campfire, so that case is skipped.
            if (fire.enableWhenLit != null && fire.enableWhenLit != fire.gameObject) fire.enableWhenLit.SetActive(false);
            if (fire.disableWhenLit != null) fire.disableWhenLit.SetActive(true);
            ParticleSystem[] parked = new ParticleSystem[] { fire.smokeParticlesOff, fire.smokeParticlesLit, fire.fireParticles };
            foreach (ParticleSystem fx in parked)
            {
                if (fx == null) continue;
                ParticleSystem.MainModule main = fx.main;
                // With playOnAwake cleared, these systems do not start again by themselves when
                // their objects are re-enabled. Flame restarts the fire particles once the fire is
                // lit.
                main.playOnAwake = false;
                // StopEmittingAndClear also removes particles already in the air, and true applies
                // the stop to child systems.
                fx.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        internal static bool LightAlone(Campfire fire)
        {
            if (_broken) return false;
            try
            {
                // Acts only on a rest fire that is Off and unlit. A false return lets
                // Interact_CastFinished run normally.
                if (!Is(fire) || fire.state != Campfire.FireState.Off || fire.Lit) return false;
                // A non-master client flagged by FinalAscentCatchUp.JustArrived gets true with
                // nothing sent, so its finished cast does nothing.
                if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient
                    && FinalAscentCatchUp.JustArrived)
                    return true;
                PhotonView view = fire.GetComponent<PhotonView>();
                if (view == null) return false;
                // Otherwise lighting goes out as Light_Rpc to every client, and true makes the
                // patch skip the game's own finish. A fire without a PhotonView falls back to the
                // game.
                view.RPC("Light_Rpc", RpcTarget.All, false, 0f);
                return true;
            }
            catch (Exception ex) { Break(ex); return false; }
        }

        internal static void Flame(Campfire fire)
        {
            if (_broken) return;
            try
            {
                // Called after Light_Rpc: a lit rest fire whose flame particles are stopped, for
                // instance by Chill, has them started again.
                ParticleSystem flame = Is(fire) && fire.Lit ? fire.fireParticles : null;
                if (flame != null && !flame.isPlaying) flame.Play(true);
            }
            catch (Exception ex) { Break(ex); }
        }

        internal static bool Refuse(Campfire fire)
        {
            if (_broken) return false;
            // True for a rest fire in any state other than Off. The Light_Rpc prefix then skips
            // lighting, so a rest fire lights only from Off.
            try { return Is(fire) && fire.state != Campfire.FireState.Off; }
            catch (Exception ex) { Break(ex); return false; }
        }
        private static void Break(Exception ex)
        {
            // Only the first failure is logged; after that every guard is already off.
            if (_broken) return;
            _broken = true;
            Plugin.Log.LogWarning("[FinalAscent] Rest grill guard failed and stays off: " + ex.Message);
        }

        internal static int CatchUp(Photon.Realtime.Player to)
        {
            // Only the master client sends this, and only to one target player.
            if (_broken || to == null || !PhotonNetwork.IsMasterClient) return 0;
            int warmed = 0;
            try
            {
                foreach (FinalAscentRestArea rest in FinalAscentRestPause.All)
                {
                    if (rest == null) continue;
                    // The true argument includes inactive child campfires. A fire that is both
                    // under a rest area and marked as an island fire is sent twice.
                    Campfire[] fires = rest.GetComponentsInChildren<Campfire>(true);
                    for (int i = 0; i < fires.Length; i++) warmed += SendSpent(fires[i], to);
                }
                // Example: two rest areas with one Spent fire each, plus one Spent island fire,
                // send three Extinguish_Rpc calls and return 3.
                for (int f = 0; f < IslandFires.Count; f++) warmed += SendSpent(IslandFires[f], to);
            }
            catch (Exception ex) { Break(ex); }
            return warmed;
        }

        private static int SendSpent(Campfire fire, Photon.Realtime.Player to)
        {
            PhotonView view = fire != null && fire.state == Campfire.FireState.Spent
                ? fire.GetComponent<PhotonView>() : null;
            // Only Spent fires count. A view with ViewID 0 has no network identity to route an RPC
            // through, so it is skipped.
            if (view == null || view.ViewID == 0) return 0;
            view.RPC("Extinguish_Rpc", to);
            return 1;
        }
    }

    [HarmonyPatch(typeof(Campfire), "ApplyCampfireProtection")]
    internal static class FinalAscentRestGrillProtection
    {
        /// <summary>
        /// Harmony passes the out __state from this prefix to the postfix. The fog resting flag
        /// read before ApplyCampfireProtection is written back after it.
        /// </summary>
        private static void Prefix(Campfire __instance, out int __state)
        {
            __state = FinalAscentRestGrill.SaveFlag(__instance);
        }
        private static void Postfix(int __state)
        {
            FinalAscentRestGrill.RestoreFlag(__state);
        }
    }

    [HarmonyPatch(typeof(Campfire), "Extinguish_Rpc")]
    internal static class FinalAscentRestGrillOut
    {
        /// <summary>
        /// Same save-and-restore of PlayersAreResting, around Extinguish_Rpc.
        /// </summary>
        private static void Prefix(Campfire __instance, out int __state)
        {
            __state = FinalAscentRestGrill.SaveFlag(__instance);
        }
        private static void Postfix(int __state)
        {
            FinalAscentRestGrill.RestoreFlag(__state);
        }
    }

    [HarmonyPatch(typeof(Campfire), "Light_Rpc")]
    internal static class FinalAscentRestGrillLit
    {
        private static void Prefix(Campfire __instance, out float __state)
        {
            __state = FinalAscentRestGrill.SaveMountain(__instance);
        }
        /// <summary>
        /// The global shader value is put back first, then the flame particles are restarted if the
        /// fire ended up lit.
        /// </summary>
        private static void Postfix(Campfire __instance, float __state)
        {
            FinalAscentRestGrill.RestoreMountain(__state);
            FinalAscentRestGrill.Flame(__instance);
        }
    }

    // refuse a raise on a pit that is already burning or spent
    [HarmonyPatch(typeof(Campfire), "Light_Rpc")]
    internal static class FinalAscentRestGrillOnce
    {
        /// <summary>
        /// Priority 800 places this prefix ahead of default-priority prefixes on Light_Rpc.
        /// </summary>
        [HarmonyPriority(800)]
        private static bool Prefix(Campfire __instance)
        {
            // Returning false skips Light_Rpc for a rest fire that is already burning or spent.
            return !FinalAscentRestGrill.Refuse(__instance);
        }
    }

    [HarmonyPatch(typeof(Campfire), "Awake")]
    internal static class FinalAscentRestGrillCold
    {
        private static void Prefix(Campfire __instance)
        {
            FinalAscentRestGrill.Unforce(__instance);
        }
        private static void Postfix(Campfire __instance)
        {
            FinalAscentRestGrill.Hush(__instance);
        }
    }

    [HarmonyPatch(typeof(Campfire), "Interact_CastFinished")]
    internal static class FinalAscentRestGrillLight
    {
        private static bool Prefix(Campfire __instance)
        {
            // The game's finish is skipped whenever LightAlone has handled the cast, or
            // deliberately swallowed it.
            return !FinalAscentRestGrill.LightAlone(__instance);
        }
    }

    [HarmonyPatch(typeof(Campfire), "GetInteractionText")]
    internal static class FinalAscentRestGrillPrompt
    {
        private static void Postfix(Campfire __instance, ref string __result)
        {
            // An Off rest fire always shows the localized LIGHT prompt, replacing whatever text
            // the game chose.
            if (__instance != null && __instance.state == Campfire.FireState.Off
                && FinalAscentRestGrill.Is(__instance))
                __result = LocalizedText.GetText("LIGHT", true);
        }
    }

    [HarmonyPatch(typeof(OrbFogHandler), "Move")]
    internal static class FinalAscentRestFogMove
    {
        private static bool Prefix()
        {
            // The fog does not move or count down to moving while the rest pause is on.
            return !FinalAscentRestPause.Paused;
        }
    }

    [HarmonyPatch(typeof(OrbFogHandler), "WaitToMove")]
    internal static class FinalAscentRestFogWait
    {
        private static bool Prefix()
        {
            return !FinalAscentRestPause.Paused;
        }
    }

    // while the rest span is up, ReadyToStart answers false so the lava holds still
    [HarmonyPatch(typeof(LavaRising), "ReadyToStart")]
    internal static class FinalAscentRestRiseReady
    {
        private static void Postfix(ref bool __result)
        {
            // Only a true result is flipped; a false answer is never changed to true.
            if (__result && FinalAscentRestPause.Paused) __result = false;
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
    internal static class FinalAscentRestHunger
    {
        private static bool Prefix(CharacterAfflictions __instance,
            CharacterAfflictions.STATUSTYPE statusType, float amount, ref bool __result)
        {
            // Only positive hunger gains are considered; other statuses, zero, negative and NaN
            // amounts pass through untouched.
            if (statusType != CharacterAfflictions.STATUSTYPE.Hunger || !(amount > 0f)) return true;
            if (FinalAscentModLog.Natural <= 0 || !FinalAscentRestPause.Shelters(
                __instance != null ? __instance.character : null)) return true;
            // For a sheltered character, with FinalAscentModLog.Natural above zero, AddStatus
            // reports false and the original is skipped.
            __result = false;
            return false;
        }
    }

    // a gate whose body throws falls through to retail and stays off
    internal static class FinalAscentRestWeatherGates
    {
        private static readonly HashSet<string> Broken = new HashSet<string>();

        internal static bool Paused(string gate)
        {
            if (Broken.Contains(gate)) return false;
            try { return FinalAscentRestPause.Paused; }
            catch (Exception ex) { Broke(gate, ex); return false; }
        }

        internal static bool Spares(string gate, Character who)
        {
            if (Broken.Contains(gate)) return false;
            try { return FinalAscentRestPause.Spares(who); }
            catch (Exception ex) { Broke(gate, ex); return false; }
        }

        internal static bool IsBroken(string gate)
        {
            return Broken.Contains(gate);
        }

        internal static void Broke(string gate, Exception ex)
        {
            // Add returns false for a gate already broken, so each gate is logged once.
            if (!Broken.Add(gate)) return;
            Plugin.Log.LogWarning("[FinalAscent] Rest pause gate '" + gate
                + "' failed and stays off: " + ex.Message);
        }
    }

    /// <summary>
    /// Every prefix here uses Priority.Last, so it runs after other prefixes on the same methods.
    /// </summary>
    [HarmonyPatch(typeof(WindChillZone))]
    internal static class FinalAscentRestZone
    {
        [HarmonyPatch("HandleTime")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool Clock(WindChillZone __instance)
        {
            // While the wind is blowing, HandleTime always runs; only a calm zone is held during
            // the pause.
            return __instance.windActive || !FinalAscentRestWeatherGates.Paused("zone clock");
        }

        [HarmonyPatch("ApplyStatus")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool Status(WindChillZone __instance, Character character)
        {
            if (!FinalAscentRestWeatherGates.Spares("zone status", character)) return true;
            // For a spared character the zone's windPlayerFactor is zeroed and ApplyStatus is
            // skipped.
            __instance.windPlayerFactor = 0f;
            return false;
        }

        [HarmonyPatch("FixedUpdate")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool Push()
        {
            // FixedUpdate is skipped entirely while the pause is on.
            return !FinalAscentRestWeatherGates.Paused("zone push");
        }

        [HarmonyPatch("AddWindForceToCharacter")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool Shove(Character character)
        {
            return !FinalAscentRestWeatherGates.Spares("zone shove", character);
        }
    }

    [HarmonyPatch(typeof(HotSun), "Update")]
    internal static class FinalAscentRestMesaSun
    {
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix()
        {
            // HotSun.Update is skipped on this client whenever the local character is spared.
            return !FinalAscentRestWeatherGates.Spares("mesa sun", Character.localCharacter);
        }
    }

    [HarmonyPatch(typeof(TornadoSpawner), "Update")]
    internal static class FinalAscentRestTornado
    {
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix()
        {
            return !FinalAscentRestWeatherGates.Paused("tornado spawn");
        }
    }

    // spared characters ride the tornado's ignore list for the length of one FixedUpdate
    [HarmonyPatch(typeof(Tornado), "FixedUpdate")]
    internal static class FinalAscentRestTornadoPull
    {
        private const string Gate = "tornado pull";
        /// <summary>
        /// Records exactly the characters this prefix put on the ignore list, so the Finalizer
        /// removes only those. Characters the tornado already ignored stay.
        /// </summary>
        private static readonly List<Character> Added = new List<Character>();
        private static AccessTools.FieldRef<Tornado, List<Character>> _ignored;

        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Tornado __instance)
        {
            // Starts each frame empty, even on the paths that return early.
            Added.Clear();
            if (__instance == null || !FinalAscentRestPause.Any
                || FinalAscentRestWeatherGates.IsBroken(Gate)) return;
            try
            {
                // The accessor for the private ignoredCharacters field is built on first use and
                // then reused.
                _ignored = _ignored ?? AccessTools.FieldRefAccess<Tornado, List<Character>>("ignoredCharacters");
                List<Character> ignored = _ignored(__instance);
                if (ignored == null) return;
                List<Character> all = Character.AllCharacters;
                for (int i = 0; i < all.Count; i++)
                {
                    Character who = all[i];
                    if (who != null && !ignored.Contains(who) && FinalAscentRestPause.Spares(who))
                    {
                        ignored.Add(who);
                        Added.Add(who);
                    }
                }
            }
            catch (Exception ex) { FinalAscentRestWeatherGates.Broke(Gate, ex); }
        }

        /// <summary>
        /// Harmony runs the Finalizer even when FixedUpdate throws, so the temporary entries are
        /// removed either way.
        /// </summary>
        private static Exception Finalizer(Tornado __instance, Exception __exception)
        {
            if (Added.Count > 0)
            {
                try
                {
                    // Added is non-empty only after the prefix has built _ignored, so the accessor
                    // is set here.
                    List<Character> ignored = _ignored(__instance);
                    for (int i = 0; i < Added.Count; i++) ignored?.Remove(Added[i]);
                }
                catch (Exception ex) { FinalAscentRestWeatherGates.Broke(Gate, ex); }
                Added.Clear();
            }
            // Returning the incoming exception unchanged lets any error from FixedUpdate propagate
            // as before.
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Mob), "Attacking")]
    internal static class FinalAscentRestMobAttack
    {
        private static AccessTools.FieldRef<Mob, Character> _target;

        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(Mob __instance)
        {
            if (__instance == null || !FinalAscentRestPause.Any
                || FinalAscentRestWeatherGates.IsBroken("mob attack")) return true;
            Character target;
            try
            {
                // Reads the private _targetChar field; a failure here breaks the gate and lets the
                // attack run.
                _target = _target ?? AccessTools.FieldRefAccess<Mob, Character>("_targetChar");
                target = _target(__instance);
            }
            catch (Exception ex) { FinalAscentRestWeatherGates.Broke("mob attack", ex); return true; }
            if (!FinalAscentRestWeatherGates.Spares("mob attack", target)) return true;
            try
            {
                // A spared target is attacked only by a mob that FinalAscentBloodMoon.Summoned
                // reports for its view.
                return FinalAscentBloodMoon.Summoned(__instance.photonView);
            }
            catch (Exception ex) { FinalAscentRestWeatherGates.Broke("mob attack", ex); return true; }
        }
    }

    [HarmonyPatch(typeof(MushroomZombieBiteCollider), "OnTriggerEnter")]
    internal static class FinalAscentRestZombieBite
    {
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(MushroomZombieBiteCollider __instance, UnityEngine.Collider other)
        {
            Character who = null;
            try
            {
                // The bitten character is looked up only when a rest pause exists, the gate is
                // intact and the pause is not active. Otherwise who stays null and goes to Spares
                // as is.
                if (other != null && FinalAscentRestPause.Any
                    && !FinalAscentRestWeatherGates.IsBroken("zombie bite")
                    && !FinalAscentRestPause.Paused)
                    CharacterRagdoll.TryGetCharacterFromCollider(other, out who);
            }
            catch (System.Exception ex) { FinalAscentRestWeatherGates.Broke("zombie bite", ex); return true; }
            if (!FinalAscentRestWeatherGates.Spares("zombie bite", who)) return true;
            try
            {
                MushroomZombie parent = __instance != null ? __instance.parentZombie : null;
                // For a spared character the bite proceeds only with no parent zombie, or when the
                // parent was summoned by the blood moon or raised by the spore cloud.
                return parent == null ||
                    FinalAscentBloodMoon.Summoned(parent.photonView) ||
                    FinalAscentSporeCloud.Raised(parent.photonView);
            }
            catch (System.Exception ex) { FinalAscentRestWeatherGates.Broke("zombie bite", ex); return true; }
        }
    }


    // the Scoutmaster's safe ground: rest areas and the Lagoon
    [HarmonyPatch]
    internal static class FinalAscentScoutmasterSafe
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// LookEvery is in the same unit as sinceLookForTarget. GrabNear is a distance between
        /// character centres. FailsAllowed counts guard failures.
        /// </summary>
        private const float LookEvery = 30f;
        private const float LagoonBelow = 200f;
        private const float LagoonAbove = 120f;
        private const float GrabNear = 4f;
        private const int FailsAllowed = 3;

        private static readonly AccessTools.FieldRef<Scoutmaster, float> Since =
            AccessTools.FieldRefAccess<Scoutmaster, float>("sinceLookForTarget");
        private static readonly AccessTools.FieldRef<Scoutmaster, float> ForcedUntil =
            AccessTools.FieldRefAccess<Scoutmaster, float>("targetForcedUntil");
        private static readonly AccessTools.FieldRef<Scoutmaster, bool> Throwing =
            AccessTools.FieldRefAccess<Scoutmaster, bool>("isThrowing");
        /// <summary>
        /// Bound to the private SetCurrentTarget so Verify can clear the target with a null
        /// character and 0.
        /// </summary>
        private static readonly System.Action<Scoutmaster, Character, float> SetTarget =
            AccessTools.MethodDelegate<System.Action<Scoutmaster, Character, float>>(
                AccessTools.Method(typeof(Scoutmaster), "SetCurrentTarget"));

        private static bool _broken;
        private static int _fails;
        /// <summary>
        /// Holds "name/reason" for the last refusal, so Look logs again only when the highest scout
        /// or the reason changes.
        /// </summary>
        private static string _lastRefusal;

        internal static string SafeWhy(Character who)
        {
            // Returns null when the character is not safe or the chain build is off. The rest-area
            // shelter is checked before the Lagoon.
            if (who == null || who.data == null || !FinalAscent.Active
                || !FinalAscentBuilder.ChainBuild) return null;
            if (FinalAscentRestPause.Shelters(who)) return "rest area";
            if (InLagoon(who.Center)) return "Lagoon";
            return null;
        }

        internal static bool InRest(Character who)
        {
            return who != null && who.data != null && FinalAscent.Active && FinalAscentBuilder.ChainBuild
                && FinalAscentRestPause.Shelters(who);
        }

        internal static bool Holding(Scoutmaster him, Character who)
        {
            Character a = him != null ? him.GetComponent<Character>() : null;
            if (a == null || who == null) return false;
            if (a.data != null && a.data.grabJoint != null) return true;
            // Counts as holding when the Scoutmaster has a grab joint, anyone grabs the target, or
            // the two centres are under GrabNear apart.
            return FinalAscentBallBody.GrabberOf(who) != null
                || UnityEngine.Vector3.Distance(a.Center, who.Center) < GrabNear;
        }

        internal static bool InLagoon(UnityEngine.Vector3 at)
        {
            if (!FinalAscentBuilder.ChainBuild) return false;
            System.Collections.Generic.IReadOnlyList<int> places = FinalAscentShoreFlat.Places;
            for (int i = 0; i < places.Count; i++)
            {
                ChainInstance o = FinalAscentChain.Instances[places[i]];
                // Each shore-flat chain instance gets a box measured relative to its Offset: |x|
                // up to 200, z from -24 to reach, and y from -199.5 to 120.5.
                UnityEngine.Vector3 q = at - o.Offset;
                // reach works out to ShiftOf(o) - 50. For example, a shift of 100 lets z run from
                // -24 up to 50.
                float reach = -104f + FinalAscentShoreFlat.ShiftOf(o) + 54f;
                if (Mathf.Abs(q.x) <= LagoonBelow && q.z >= -24f && q.z <= reach
                    && q.y >= -199.5f && q.y <= 120.5f) return true;
            }
            return false;
        }

        [HarmonyPatch(typeof(Scoutmaster), "LookForTarget")]
        [HarmonyPriority(Priority.High)]
        [HarmonyPrefix]
        private static bool Look(Scoutmaster __instance)
        {
            // Before the 30-unit wait has passed, the game decides as usual.
            if (_broken || __instance == null || Since(__instance) < LookEvery
                || !FinalAscentBuilder.ChainBuild)
                return true;
            try
            {
                Character high = Highest();
                string safe = SafeWhy(high);
                if (safe == null) return true;
                // Resetting the counter and skipping the original means no target is picked, and
                // the next attempt waits a full LookEvery again.
                Since(__instance) = 0f;
                string key = high.characterName + "/" + safe;
                if (key != _lastRefusal)
                {
                    _lastRefusal = key;
                    Plugin.Log.LogInfo("[FinalAscent] Scoutmaster: the highest scout '" + high.characterName
                        + "' is in a " + safe + " - no hunt pick.");
                }
                return false;
            }
            catch (System.Exception ex) { Broke(ex); return true; }
        }

        [HarmonyPatch(typeof(Scoutmaster), "VerifyTarget")]
        [HarmonyPriority(Priority.High)]
        [HarmonyPrefix]
        private static bool Verify(Scoutmaster __instance)
        {
            if (_broken || __instance == null || !FinalAscentBuilder.ChainBuild) return true;
            try
            {
                Character defender = __instance.currentTarget;
                // An active forced-target period, a throw in progress or a target already held
                // keeps the game's own check.
                if (defender == null || UnityEngine.Time.time < ForcedUntil(__instance)
                    || Throwing(__instance) || Holding(__instance, defender)) return true;
                string safe = SafeWhy(defender);
                if (safe == null) return true;
                // A target found in safe ground is cleared, and the refusal key is set so Look
                // does not log the same scout again.
                SetTarget(__instance, (Character)null, 0f);
                _lastRefusal = defender.characterName + "/" + safe;
                Plugin.Log.LogInfo("[FinalAscent] Scoutmaster: hunt on '" + defender.characterName
                    + "' dropped - in a " + safe + ".");
                return false;
            }
            catch (System.Exception ex) { Broke(ex); return true; }
        }

        internal static Character Highest()
        {
            Character best = null;
            // Skips bots, the dead and the fully passed out, and picks the highest Center.y; on a
            // tie the first one found stays. With nobody left it returns null, which SafeWhy
            // treats as not safe.
            foreach (Character c in Character.AllCharacters)
            {
                if (c == null || c.isBot)
                    continue;
                if (c.data == null || c.data.dead || c.data.fullyPassedOut)
                    continue;
                if (best == null || c.Center.y > best.Center.y)
                    best = c;
            }
            return best;
        }

        private static void Broke(System.Exception ex)
        {
            // The first two failures are logged and the game decides that call; the third sets
            // _broken for the rest of the session.
            _fails++;
            if (_fails < FailsAllowed)
            {
                Plugin.Log.LogWarning(Tag + " Scoutmaster safe ground failed (" + _fails + " of "
                    + FailsAllowed + ") - vanilla decides this time: " + ex);
                return;
            }
            _broken = true;
            Plugin.Log.LogWarning(Tag + " Scoutmaster safe ground failed " + _fails
                + "x and stays off - vanilla hunts everywhere: " + ex);
        }
    }
}
