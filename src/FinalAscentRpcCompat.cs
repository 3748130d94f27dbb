/*
 * Calls game RPC methods by name through reflection, so an absent or differently shaped method is
 * skipped with a one-time warning instead of failing to bind. Each wrapper passes a target and
 * boxed arguments to Call. Call asks Method for the shortest overload whose leading parameters
 * exactly match the argument types, fills any further parameters with defaults and invokes it.
 * Resolved methods are cached in Found and failed lookups in Missing, both keyed by full type
 * name, method name and argument count. SelfTest checks these matching rules against the private
 * Probe class.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace TrueFinalAscent
{
    internal static class FinalAscentRpcCompat
    {
        private const string Tag = "[FinalAscent]";

        internal static void Fall(Character who, float seconds, float shake)
        {
            Call(who, "RPCA_Fall", new object[] { seconds, shake });
        }

        internal static void UnFall(Character who)
        {
            Call(who, "RPCA_UnFall", Array.Empty<object>());
        }

        internal static void PassOut(Character who)
        {
            Call(who, "RPCA_PassOut", Array.Empty<object>());
        }

        internal static void Unstick(Character who)
        {
            Call(who, "RPCA_Unstick", Array.Empty<object>());
        }

        internal static void AddForceAtPosition(Character who, UnityEngine.Vector3 force, UnityEngine.Vector3 at, float radius)
        {
            Call(who, "RPCA_AddForceAtPosition", new object[] { force, at, radius });
        }

        internal static void SetInstanceId(TrackableNetworkObject item, int id, int max, bool autoSpawnTracker)
        {
            Call(item, "SetInstanceIDRPC", new object[] { id, max, autoSpawnTracker });
        }

        internal static void SetInstanceId(Beehive hive, int id, int max)
        {
            Call(hive, "SetInstanceIDRPC", new object[] { id, max });
        }

        internal static void SyncHoldsPeople(BreakableBridge bridge, int holdsPeople)
        {
            Call(bridge, "SyncHoldsPeopleRPC", new object[] { holdsPeople });
        }

        private static void Call(object target, string name, params object[] given)
        {
            // A destroyed Unity object compares equal to null through UnityEngine.Object's
            // operator, so calls on destroyed characters or items return quietly.
            if (target == null || target is UnityEngine.Object unityObject && unityObject == null)
            {
                return;
            }
            MethodInfo method = Method(target.GetType(), name, given);
            if (method == null)
            {
                return;
            }
            ParameterInfo[] parameters = method.GetParameters();
            object[] arguments = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                // Parameters past the given arguments get Default values: SetId(3, 9, true) on a
                // four-parameter method passes null as the fourth.
                arguments[i] = i < given.Length ? given[i] : Default(parameters[i]);
            }
            try
            {
                method.Invoke(target, arguments);
            }
            catch (TargetInvocationException failure) when (failure.InnerException != null)
            {
                // Rethrows the exception raised inside the RPC itself, with its original stack
                // trace, instead of the reflection wrapper.
                ExceptionDispatchInfo.Capture(failure.InnerException).Throw();
            }
        }

        private static MethodInfo Method(Type type, string name, object[] given)
        {
            // The key holds the argument count but not the argument types, so once a method is
            // cached for a count, later calls with that count get it back without a type check.
            string key = type.FullName + "." + name + "/" + given.Length;
            if (Found.TryGetValue(key, out MethodInfo known))
            {
                return known;
            }
            MethodInfo best = null;
            foreach (MethodInfo candidate in type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (candidate.Name != name)
                {
                    continue;
                }
                ParameterInfo[] parameters = candidate.GetParameters();
                bool fits = parameters.Length >= given.Length;
                for (int i = 0; i < given.Length && fits; i++)
                {
                    // Matching is exact on runtime types: a null argument fails, a float given for
                    // an int parameter fails, and a subclass does not match its base type.
                    fits = given[i] != null && parameters[i].ParameterType == given[i].GetType();
                }
                // Among fitting overloads the one with the fewest parameters wins, so the fewest
                // trailing defaults have to be made up.
                if (fits && (best == null || parameters.Length < best.GetParameters().Length))
                {
                    best = candidate;
                }
            }
            // Missing.Add returns false after the first time, so the warning appears once per key.
            // Misses are not stored in Found, so each later call rescans the type.
            if (best == null && Missing.Add(key))
            {
                Plugin.Log?.LogWarning(string.Format("{0} {1}.{2} taking {3} value(s) is missing in this PEAK version - call skipped.", Tag, type.Name, name, given.Length));
            }
            if (best != null)
            {
                Found[key] = best;
            }
            return best;
        }

        /// <summary>
        /// Uses the declared optional value if there is one, null for reference types, and a zeroed
        /// struct for value types, such as 0, false or a zero vector.
        /// </summary>
        private static object Default(ParameterInfo want)
        {
            if (want.HasDefaultValue)
            {
                return want.DefaultValue;
            }
            if (!want.ParameterType.IsValueType)
            {
                return null;
            }
            return Activator.CreateInstance(want.ParameterType);
        }

        /// <summary>
        /// Returns one line per check, starting with ok or FAIL. The float overload of Push must be
        /// rejected because its first parameter is float while a Vector3 is given.
        /// </summary>
        internal static List<string> SelfTest()
        {
            List<string> results = new List<string>();
            void Check(string what, bool ok)
            {
                results.Add((ok ? "ok " : "FAIL ") + "rpc compat: " + what);
            }
            MethodInfo push = Method(typeof(Probe), "Push", new object[] { UnityEngine.Vector3.one, UnityEngine.Vector3.zero, 2f });
            Check("vectors and a float find the vector overload", push != null && push.GetParameters()[0].ParameterType == typeof(UnityEngine.Vector3));
            MethodInfo setId = Method(typeof(Probe), "SetId", new object[] { 3, 9, true });
            Check("ints and a bool find the longer info overload", setId != null && setId.GetParameters().Length == 4);
            Check("wrong types find nothing", Method(typeof(Probe), "SetId", new object[] { 3f }) == null);
            return results;
        }

        private static readonly Dictionary<string, MethodInfo> Found = new Dictionary<string, MethodInfo>(StringComparer.Ordinal);
        private static readonly HashSet<string> Missing = new HashSet<string>(StringComparer.Ordinal);

        private sealed class Probe
        {
            internal void Push(float x, float y, float z)
            {
            }

            internal void Push(UnityEngine.Vector3 force, UnityEngine.Vector3 at, float radius)
            {
            }

            internal void SetId(int id, int max, bool auto, object info)
            {
            }
        }
    }
}
