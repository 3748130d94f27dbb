// The stand-in's controls for the host program and the tests: frames, scenes, keys. Not part of Unity; src/ never names it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class Host
    {
        public enum Phase
        {
            FixedUpdate,
            Update,
            EndOfFrame
        }

        /// <summary>Unscaled length of one frame (seconds).</summary>
        public static float FrameDelta { get; set; } = 1f / 60f;

        private static readonly List<AsyncOperation> PendingOperations = new List<AsyncOperation>();
        private static readonly System.Collections.Concurrent.ConcurrentQueue<Action> MainThreadWork = new System.Collections.Concurrent.ConcurrentQueue<Action>();

        /// <summary>The thread that runs frames (the first to touch the host, then the first to run a frame).</summary>
        public static int MainThreadId { get; private set; } = System.Threading.Thread.CurrentThread.ManagedThreadId;

        private static bool mainThreadFixed;

        internal static void RunOnMainThread(Action action)
        {
            if (System.Threading.Thread.CurrentThread.ManagedThreadId == MainThreadId)
            {
                action();
            }
            else
            {
                MainThreadWork.Enqueue(action);
            }
        }

        internal static void TrackOperation(AsyncOperation op)
        {
            lock (PendingOperations)
            {
                PendingOperations.Add(op);
            }
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            foreach (GameObject go in Registry.AllGameObjects())
            {
                if (go.destroyed || !go.activeInHierarchy || go.IsAsset)
                {
                    continue;
                }
                foreach (Component c in go.components)
                {
                    if (c is MonoBehaviour mb && !mb.destroyed && mb.enabledField)
                    {
                        list.Add(mb);
                    }
                }
            }
            return list.OrderBy(mb => Lifecycle.ExecutionOrder(mb.GetType())).ToList();
        }

        private static void CallAll(List<MonoBehaviour> behaviours, Lifecycle.Hook hook)
        {
            foreach (MonoBehaviour mb in behaviours)
            {
                if (mb.isActiveAndEnabled && mb.startCalled && Lifecycle.HasHook(mb, hook))
                {
                    Lifecycle.Call(mb, hook);
                }
            }
        }

        private static void StartPending(List<MonoBehaviour> behaviours)
        {
            foreach (MonoBehaviour mb in behaviours)
            {
                if (!mb.startCalled && mb.isActiveAndEnabled && mb.awakeCalled)
                {
                    mb.startCalled = true;
                    Lifecycle.Call(mb, Lifecycle.Hook.Start);
                }
            }
        }

        private static bool nativeRegistered;

        private static void RegisterNative()
        {
            if (nativeRegistered)
            {
                return;
            }
            nativeRegistered = true;
            LowLevel.PlayerLoop.SetNative(typeof(PlayerLoop.TimeUpdate.WaitForLastPresentationAndUpdateTime), () => Time.AdvanceFrame(FrameDelta));
            LowLevel.PlayerLoop.SetNative(typeof(PlayerLoop.EarlyUpdate.UnityWebRequestUpdate), CompleteOperations);
            LowLevel.PlayerLoop.SetNative(typeof(PlayerLoop.EarlyUpdate.UpdateInputManager), () =>
            {
                InputState.BeginFrame();
            });
            LowLevel.PlayerLoop.SetNative(typeof(PlayerLoop.EarlyUpdate.ScriptRunDelayedStartupFrame), () => StartPending(LiveBehaviours()));
            LowLevel.PlayerLoop.SetNative(typeof(PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate), () =>
            {
                Time.fixedTimeValue += Time.fixedDeltaTime;
                Time.fixedUnscaledTimeValue += Time.fixedDeltaTime;
                Coroutines.fixedSteps++;
                Time.inFixedStep = true;
                try
                {
                    CallAll(LiveBehaviours(), Lifecycle.Hook.FixedUpdate);
                }
                finally
                {
                    Time.inFixedStep = false;
                }
            });
            LowLevel.PlayerLoop.SetNative(typeof(PlayerLoop.FixedUpdate.PhysicsFixedUpdate), () =>
            {
                if (Physics.simulationMode == SimulationMode.FixedUpdate)
                {
                    Time.inFixedStep = true;
                    try
                    {
                        Simulation.Step(Time.fixedDeltaTime);
                    }
                    finally
                    {
                        Time.inFixedStep = false;
                    }
                }
            });
            LowLevel.PlayerLoop.SetNative(typeof(PlayerLoop.FixedUpdate.ScriptRunDelayedFixedFrameRate), () =>
            {
                Time.inFixedStep = true;
                try
                {
                    Coroutines.Step(Phase.FixedUpdate);
                }
                finally
                {
                    Time.inFixedStep = false;
                }
                Registry.FlushDestroyQueue(false);
            });
            LowLevel.PlayerLoop.SetNative(typeof(PlayerLoop.Update.ScriptRunBehaviourUpdate), () =>
            {
                List<MonoBehaviour> behaviours = LiveBehaviours();
                StartPending(behaviours);
                CallAll(behaviours, Lifecycle.Hook.Update);
            });
            LowLevel.PlayerLoop.SetNative(typeof(PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate), () =>
            {
                Invoker.Step();
                Coroutines.Step(Phase.Update);
                Registry.FlushDestroyQueue(false);
            });
            LowLevel.PlayerLoop.SetNative(typeof(PlayerLoop.PreLateUpdate.ParticleSystemBeginUpdateAll), ParticleSystem.UpdateAll);
            LowLevel.PlayerLoop.SetNative(typeof(PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate), () =>
            {
                CallAll(LiveBehaviours(), Lifecycle.Hook.LateUpdate);
                Registry.FlushDestroyQueue(false);
            });
            LowLevel.PlayerLoop.SetNative(typeof(PlayerLoop.PostLateUpdate.TriggerEndOfFrameCallbacks), () =>
            {
                Coroutines.Step(Phase.EndOfFrame);
                Registry.FlushDestroyQueue(false);
            });
        }

        /// <summary>
        /// Runs one frame by walking the current player loop: Time advances, keys pressed by PressKey turn current,
        /// Start (once) then FixedUpdate, the physics step, Update, Invoke timers and coroutines, particles, LateUpdate, end-of-frame coroutines,
        /// Destroy; systems the mod inserted in the loop run at their places. Scene loads asked for by
        /// SceneManager.LoadScene happen first.
        /// </summary>
        public static void RunFrame()
        {
            if (!mainThreadFixed)
            {
                mainThreadFixed = true;
                MainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            }
            RegisterNative();
            SceneManager.LoadPending();
            LowLevel.PlayerLoop.RunOnce();
            Registry.FlushDestroyQueue(false);
        }

        private static void CompleteOperations()
        {
            int work = MainThreadWork.Count;
            while (work-- > 0 && MainThreadWork.TryDequeue(out Action action))
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            AsyncOperation[] ops;
            lock (PendingOperations)
            {
                ops = PendingOperations.ToArray();
            }
            foreach (AsyncOperation op in ops)
            {
                if (op.isDone)
                {
                    lock (PendingOperations)
                    {
                        PendingOperations.Remove(op);
                    }
                    op.FireCompleted();
                }
            }
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                RunFrame();
            }
        }

        /// <summary>Runs frames until the condition holds or maxFrames ran; true when it holds.</summary>
        public static bool RunFramesUntil(Func<bool> condition, int maxFrames, int sleepMillisecondsPerFrame = 0)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition())
                {
                    return true;
                }
                RunFrame();
                if (sleepMillisecondsPerFrame > 0)
                {
                    System.Threading.Thread.Sleep(sleepMillisecondsPerFrame);
                }
            }
            return condition();
        }

        /// <summary>Loads a scene at once (Single): the loaded scenes' objects are destroyed but DontDestroyOnLoad ones; sceneLoaded then activeSceneChanged fire.</summary>
        public static Scene LoadScene(string name)
        {
            Registry.FlushDestroyQueue(true);
            return SceneManager.LoadNow(name, LoadSceneMode.Single);
        }

        /// <summary>Registers what a scene of the game holds: on every load of that scene the builder places its objects before sceneLoaded fires.</summary>
        public static void OnSceneLoad(string sceneName, Action<Scene> build) => SceneManager.Builders[sceneName] = build;

        /// <summary>The key reads wasPressedThisFrame and isPressed during the next frame; wasReleasedThisFrame the frame after.</summary>
        public static void PressKey(Key key) => InputState.Press(key);

        /// <summary>Holds the key down from the next frame on (wasPressedThisFrame that frame) until ReleaseKey; wasReleasedThisFrame the frame after that.</summary>
        public static void HoldKey(Key key) => InputState.Hold(key, true);

        public static void ReleaseKey(Key key) => InputState.Hold(key, false);

        /// <summary>Holds a mouse button (0 left, 1 right, 2 middle) as HoldKey holds a key.</summary>
        public static void HoldMouseButton(int button) => InputState.Hold(InputState.MouseLeft + button, true);

        public static void ReleaseMouseButton(int button) => InputState.Hold(InputState.MouseLeft + button, false);

        /// <summary>Registers an asset under a Resources path (Resources.Load finds it). A GameObject becomes a prefab: in no scene, not found by FindObjectsOfType, not updated.</summary>
        public static void AddResource(string path, Object asset) => Resources.Add(path, asset);

        /// <summary>Names a layer (the game's project settings; Unity's built-in layers are named already).</summary>
        public static void SetLayerName(int layer, string name) => LayerMask.Names[layer] = name;

        public static void SetDataPath(string path) => Application.dataPath = path.Replace('\\', '/');

        /// <summary>Sets the player's data folder; the player log (Application.consoleLogPath) starts there.</summary>
        public static void SetPersistentDataPath(string path)
        {
            Application.persistentDataPath = path.Replace('\\', '/');
            Debug.OpenLogFile();
        }
    }
}
