using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    /// <summary>
    /// Two mods search the whole scene for every component of their own type. Their
    /// calls to FindObjectsByType of that type are redirected to a registry. The type's
    /// own Awake or Start fills the registry, and destroyed objects are purged from it.
    /// </summary>
    internal static class FinalAscentThriftMods
    {
        private const string Tag = "[FinalAscent]";
        private static readonly Dictionary<Type, Shelf> Shelves = new Dictionary<Type, Shelf>();
        private static int _served, _plain, _seeds;
        internal static FinalAscentThrift.Part Fix;

        /// <summary>
        /// Hooks both mods. The part joins only if at least one of their scans was replaced.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            int hooked = Hook(harmony, "sPEAKer", "sPEAKer.Scripts.Controller", "Awake",
                "sPEAKer.Scripts.TheObserver", "FindsPEAKerController", "FindAllsPEAKerControllers")
                + Hook(harmony, "Cube-X", "StormVisual", "Start", "CubeX.Runtime.World.SceneEnvironmentRuntime", "RefreshRainBindings");
            if (hooked == 0) return;
            Fix = FinalAscentThrift.Join("mod scans", null, null, Purge, Census, null, true);
        }

        /// <summary>
        /// Adds a registry for a type that derives from MonoBehaviour and seeds it from
        /// the scene once, then rewrites the owner's searches to read it. Returns the
        /// searches replaced, zero when the owner, the type or its birthplace is missing.
        /// </summary>
        private static int Hook(Harmony harmony, string mod, string typeName, string birth, string ownerName, params string[] searches)
        {
            Type owner = FinalAscentModProbe.Find(ownerName);
            if (owner == null) return 0;
            Type t = FinalAscentModProbe.Find(typeName);
            System.Reflection.MethodInfo birthplace = t != null ? AccessTools.Method(t, birth) : null;
            if (t == null || birthplace == null || !typeof(MonoBehaviour).IsAssignableFrom(t))
            {
                Plugin.Log.LogInfo(Tag + " " + mod + " found but '" + typeName + "." + birth + "' changed - its scan stays as it is.");
                return 0;
            }
            try
            {
                var shelf = new Shelf { Type = t, Owner = mod };
                // The registry must exist before the Awake or Start postfix is patched in, since
                // Register only adds to types already in Shelves.
                Shelves[t] = shelf; // before the patches that feed it: one that joins late finds it already there
                // Inactive objects are included so the seed also holds objects that are switched
                // on later; Served filters them out per call.
                UnityEngine.Object[] alive = UnityEngine.Object.FindObjectsByType(t, FindObjectsInactive.Include, FindObjectsSortMode.None);
                for (int i = 0; i < alive.Length; i++) Add(shelf, alive[i] as MonoBehaviour);
                // Instances woken after the seed scan arrive through this postfix; those woken
                // before it come from the seed, and Add drops any duplicate.
                harmony.Patch(birthplace, postfix: new HarmonyMethod(typeof(FinalAscentThriftMods), nameof(Register)));
                int seeded = 0;
                foreach (string search in searches)
                {
                    System.Reflection.MethodInfo walk = AccessTools.DeclaredMethod(owner, search);
                    if (walk == null)
                    {
                        Plugin.Log.LogInfo(Tag + " " + mod + ": " + ownerName + "." + search + " not found, that scan stays as it is.");
                        continue;
                    }
                    try
                    {
                        harmony.Patch(walk, transpiler: new HarmonyMethod(typeof(FinalAscentThriftMods), nameof(Swap)));
                        seeded++;
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogInfo(Tag + " " + mod + ": " + search + " changed, its scan stays as it is (" + (e.InnerException ?? e).Message + ").");
                    }
                }
                if (seeded > 0) Plugin.Log.LogInfo(Tag + " " + mod + " found: " + ownerName + " searches every MonoBehaviour for " + t.Name + " (~70-100 ms on a grown mountain); in TFA runs it reads a registry instead.");
                else Shelves.Remove(t);
                return seeded;
            }
            catch (Exception e)
            {
                // A partly hooked type is dropped, so Swap no longer matches it and Register no
                // longer fills it.
                Shelves.Remove(t);
                Plugin.Log.LogWarning(Tag + " " + mod + ": registry for " + t.Name + " not hooked in (" + (e.InnerException ?? e).Message + ").");
                return 0;
            }
        }

        /// <summary>A watched type woke: add it now, so the first answer finds it.</summary>
        private static void Register(MonoBehaviour __instance)
        {
            if (__instance == null) return;
            foreach (Shelf shelf in Shelves.Values)
                if (shelf.Type.IsInstanceOfType(__instance)) Add(shelf, __instance);
        }

        /// <summary>Adds an instance to the registry once.</summary>
        private static void Add(Shelf shelf, MonoBehaviour one)
        {
            // The hash set keeps each instance listed once, while the list keeps the order for
            // serving.
            if (one != null && shelf.Listed.Add(one)) shelf.Items.Add(one);
        }

        /// <summary>
        /// The type comes out of the walk that names it: FindObjectsByType of a watched
        /// type, and only such calls - a walk for any other type keeps its scan.
        /// </summary>
        private static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> code)
        {
            var list = new List<CodeInstruction>(code);
            int replaced = 0;
            foreach (CodeInstruction instruction in list)
            {
                if (instruction.opcode != System.Reflection.Emit.OpCodes.Call && instruction.opcode != System.Reflection.Emit.OpCodes.Callvirt) continue;
                // Only the one-argument generic FindObjectsByType of a registered type is matched,
                // so Served receives the same sort mode argument and the stack stays unchanged.
                if (!(instruction.operand is System.Reflection.MethodInfo call) || !call.IsGenericMethod || call.DeclaringType != typeof(UnityEngine.Object)
                    || call.Name != "FindObjectsByType" || call.GetParameters().Length != 1 || !Shelves.ContainsKey(call.GetGenericArguments()[0])) continue;
                // Call is forced because Served is static; a callvirt on it would not be valid.
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = typeof(FinalAscentThriftMods)
                    .GetMethod(nameof(Served), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                    .MakeGenericMethod(call.GetGenericArguments()[0]);
                replaced++;
            }
            // Throwing makes Harmony reject the patch, and Hook then logs that scan as left
            // unchanged instead of counting it.
            if (replaced == 0) throw new InvalidOperationException("no FindObjectsByType of a registered type found");
            return list;
        }

        /// <summary>
        /// The method both mods call instead of the native one, for their own types only.
        /// The registry is seeded with one scan whenever the active scene changes, and
        /// once more after the mountain is built; otherwise the answer comes from the
        /// list, active objects in a valid scene only. Any fault falls back to the
        /// native scan.
        /// </summary>
        private static T[] Served<T>(FindObjectsSortMode mode) where T : UnityEngine.Object
        {
            bool mine = Shelves.TryGetValue(typeof(T), out Shelf shelf);
            bool verified = FinalAscentBuilder.Done && !FinalAscentBuilder.Building;
            // Until the mountain is finished, the flag is cleared so that the first call after the
            // build seeds again and picks up objects from the build.
            if (mine && !verified) shelf.SeededBuilt = false; // seeded again once the mountain is built
            // Any call for a type without a registry, or while the part is off or failed, goes to
            // the native scan and is counted as plain.
            if (!FinalAscentThrift.Live(Fix) || !mine) { _plain++; return UnityEngine.Object.FindObjectsByType<T>(mode); }

            try
            {
                Scene scene = SceneManager.GetActiveScene();
                // Scene handles differ for each loaded scene, so a scene change compares unequal
                // and forces one new scan of the whole scene.
                int key = (int)scene.handle;
                if (key != shelf.SeededScene || (verified && !shelf.SeededBuilt))
                {
                    shelf.SeededScene = key;
                    shelf.SeededBuilt = verified;
                    _seeds++;
                    T[] all = UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                    for (int i = 0; i < all.Length; i++) Add(shelf, all[i] as MonoBehaviour);
                }
                var found = new List<T>(4);
                for (int i = 0; i < shelf.Items.Count; i++)
                {
                    MonoBehaviour one = shelf.Items[i];
                    // Unity's null check catches destroyed objects that Purge has not yet removed;
                    // inactive ones are skipped to match the native default.
                    if (one == null || !one.gameObject.activeInHierarchy) continue;
                    if (!one.gameObject.scene.IsValid()) continue;
                    // The list can hold subclasses and other matching types, so each entry is
                    // type-checked before it is returned as T.
                    if (one is T typed) found.Add(typed);
                }
                _served++;
                return found.ToArray();
            }
            catch (Exception e)
            {
                FinalAscentThrift.Fail(Fix, e);
                _plain++;
                return UnityEngine.Object.FindObjectsByType<T>(mode);
            }
        }

        private static readonly Predicate<MonoBehaviour> Gone = m => m == null;

        /// <summary>One type's registry: every instance, the moment it is awake, until it retires.</summary>
        private sealed class Shelf
        {
            internal Type Type;
            internal string Owner;
            internal readonly List<MonoBehaviour> Items = new List<MonoBehaviour>();
            internal readonly HashSet<MonoBehaviour> Listed = new HashSet<MonoBehaviour>();
            /// <summary>
            /// -1 forces a seed on the first served call.
            /// </summary>
            internal int SeededScene = -1;
            internal bool SeededBuilt;
        }

        private static void Purge()
        {
            // The hash set is only walked when the list actually lost entries, which keeps the
            // common case cheap.
            foreach (Shelf shelf in Shelves.Values) if (shelf.Items.RemoveAll(Gone) > 0) shelf.Listed.RemoveWhere(Gone);
        }

        private static string Census(float seconds)
        {
            int kept = 0;
            var mix = new System.Text.StringBuilder();
            foreach (Shelf shelf in Shelves.Values) { kept += shelf.Items.Count; mix.Append(mix.Length > 0 ? ", " : "").Append(shelf.Owner).Append(' ').Append(shelf.Items.Count); }
            string line = "mod scans served " + _served + ", plain " + _plain + ", registry " + kept + " (" + mix + "), seeds " + _seeds;
            // The counters are reset on each census, so each report covers one interval only.
            _served = 0; _plain = 0; _seeds = 0;
            return line;
        }
    }
}
