// Stand-in bookkeeping of live objects for the UnityEngine stand-in (never named by src/).
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    internal static class Registry
    {
        internal static readonly object Gate = new object();
        private static readonly SortedDictionary<int, GameObject> GameObjects = new SortedDictionary<int, GameObject>();
        private static readonly SortedDictionary<int, WeakReference<Object>> Assets = new SortedDictionary<int, WeakReference<Object>>();
        private static int assetPruneAt = 1024;

        /// <summary>Counts the changes of any transform's pose, and of which objects stand live in the scenes (made,
        /// destroyed, (de)activated, moved to a parent or a scene), so that what is worked out of them is kept until
        /// the next one. They start at 1, so that nothing worked out is taken as current before its first reading.</summary>
        internal static int Poses = 1, Members = 1;

        internal static void Touch()
        {
            Poses++;
            Members++;
        }
        private static readonly List<KeyValuePair<Object, float>> DestroyQueue = new List<KeyValuePair<Object, float>>();

        internal static void RegisterGameObject(GameObject go)
        {
            lock (Gate)
            {
                GameObjects[go.instanceId] = go;
                Members++;
            }
        }

        internal static void UnregisterGameObject(GameObject go)
        {
            lock (Gate)
            {
                GameObjects.Remove(go.instanceId);
                Members++;
            }
        }

        internal static void RegisterAsset(Object o)
        {
            lock (Gate)
            {
                Assets[o.instanceId] = new WeakReference<Object>(o);
                if (Assets.Count > assetPruneAt)
                {
                    List<int> dead = new List<int>();
                    foreach (KeyValuePair<int, WeakReference<Object>> kv in Assets)
                    {
                        if (!kv.Value.TryGetTarget(out Object t) || t.destroyed)
                        {
                            dead.Add(kv.Key);
                        }
                    }
                    foreach (int id in dead)
                    {
                        Assets.Remove(id);
                    }
                    assetPruneAt = Math.Max(1024, Assets.Count * 2);
                }
            }
        }

        internal static void UnregisterAsset(Object o)
        {
            lock (Gate)
            {
                Assets.Remove(o.instanceId);
            }
        }

        internal static List<GameObject> AllGameObjects()
        {
            lock (Gate)
            {
                return new List<GameObject>(GameObjects.Values);
            }
        }

        internal static List<Object> AllAssets()
        {
            List<Object> list = new List<Object>();
            lock (Gate)
            {
                foreach (WeakReference<Object> w in Assets.Values)
                {
                    if (w.TryGetTarget(out Object o) && !o.destroyed)
                    {
                        list.Add(o);
                    }
                }
            }
            return list;
        }

        /// <summary>Live objects of a type: GameObjects, their components, and other live objects (assets).</summary>
        internal static List<Object> Find(Type type, bool includeInactive, bool firstOnly, bool includeAssets = true)
        {
            List<Object> result = new List<Object>();
            if (type == null)
            {
                return result;
            }
            bool wantGo = type.IsAssignableFrom(typeof(GameObject));
            bool wantComponents = type.IsInterface || typeof(Component).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(Component));
            if (wantGo || wantComponents)
            {
                foreach (GameObject go in AllGameObjects())
                {
                    if (go.destroyed || (!includeInactive && !go.activeInHierarchy) || (!includeAssets && go.IsAsset))
                    {
                        continue;
                    }
                    if (wantGo)
                    {
                        result.Add(go);
                        if (firstOnly)
                        {
                            return result;
                        }
                    }
                    if (wantComponents)
                    {
                        foreach (Component c in go.components)
                        {
                            if (!c.destroyed && type.IsInstanceOfType(c))
                            {
                                result.Add(c);
                                if (firstOnly)
                                {
                                    return result;
                                }
                            }
                        }
                    }
                }
            }
            if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
            {
                foreach (Object o in AllAssets())
                {
                    if (type.IsInstanceOfType(o) && (includeAssets || !o.persistent))
                    {
                        result.Add(o);
                        if (firstOnly)
                        {
                            return result;
                        }
                    }
                }
            }
            return result;
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            lock (Gate)
            {
                obj.destroyQueued = true;
                DestroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0f, delay)));
            }
        }

        /// <summary>Destroys what Destroy queued and is due (Unity destroys at the end of the frame's phase).</summary>
        internal static void FlushDestroyQueue(bool all)
        {
            List<Object> due = new List<Object>();
            lock (Gate)
            {
                for (int i = 0; i < DestroyQueue.Count; i++)
                {
                    if (all || DestroyQueue[i].Value <= Time.time)
                    {
                        due.Add(DestroyQueue[i].Key);
                        DestroyQueue.RemoveAt(i);
                        i--;
                    }
                }
            }
            foreach (Object o in due)
            {
                Object.DestroyNow(o);
            }
        }

    }
}
