// Stand-in of UnityEngine.LowLevel (PlayerLoop, PlayerLoopSystem) and the UnityEngine.PlayerLoop phase types (UnityEngine), written from the mod's callers in src/.
// The stand-in's frame (StandIn.Host.RunFrame) walks the current loop: the engine's own systems are the marker types below, and
// every system the mod inserts runs its updateDelegate at its place.
using System;
using System.Collections.Generic;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        /// <summary>
        /// updateFunction and loopConditionFunction are never set or read in this stub: engine work
        /// runs only through the types registered with SetNative. So a system that carries only an
        /// updateFunction does nothing here, unlike Unity, which calls that native pointer.
        /// </summary>
        public IntPtr updateFunction;
        public IntPtr loopConditionFunction;

        public override string ToString() => type != null ? type.Name : "null";
    }

    public class PlayerLoop
    {
        private static PlayerLoopSystem current = BuildDefault();
        private static readonly Dictionary<Type, Action> NativeSystems = new Dictionary<Type, Action>();

        public static PlayerLoopSystem GetDefaultPlayerLoop() => BuildDefault();

        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(current);

        public static void SetPlayerLoop(PlayerLoopSystem loop)
        {
            current = Copy(loop);
        }

        private static PlayerLoopSystem Copy(PlayerLoopSystem s)
        {
            PlayerLoopSystem c = s;
            if (s.subSystemList != null)
            {
                c.subSystemList = new PlayerLoopSystem[s.subSystemList.Length];
                for (int i = 0; i < s.subSystemList.Length; i++)
                {
                    c.subSystemList[i] = Copy(s.subSystemList[i]);
                }
            }
            return c;
        }

        private static PlayerLoopSystem Group(Type type, params Type[] systems)
        {
            PlayerLoopSystem[] subs = new PlayerLoopSystem[systems.Length];
            for (int i = 0; i < systems.Length; i++)
            {
                subs[i] = new PlayerLoopSystem { type = systems[i] };
            }
            return new PlayerLoopSystem { type = type, subSystemList = subs };
        }

        /// <summary>
        /// Each phase holds only some of the systems Unity's default loop has, so a search for a
        /// Unity system that is missing from this list finds nothing to insert before or after.
        /// </summary>
        private static PlayerLoopSystem BuildDefault()
        {
            return new PlayerLoopSystem
            {
                type = null,
                subSystemList = new[]
                {
                    Group(typeof(UnityEngine.PlayerLoop.TimeUpdate),
                        typeof(UnityEngine.PlayerLoop.TimeUpdate.WaitForLastPresentationAndUpdateTime)),
                    Group(typeof(UnityEngine.PlayerLoop.Initialization),
                        typeof(UnityEngine.PlayerLoop.Initialization.ProfilerStartFrame),
                        typeof(UnityEngine.PlayerLoop.Initialization.PlayerUpdateTime),
                        typeof(UnityEngine.PlayerLoop.Initialization.AsyncUploadTimeSlicedUpdate),
                        typeof(UnityEngine.PlayerLoop.Initialization.SynchronizeInputs),
                        typeof(UnityEngine.PlayerLoop.Initialization.SynchronizeState)),
                    Group(typeof(UnityEngine.PlayerLoop.EarlyUpdate),
                        typeof(UnityEngine.PlayerLoop.EarlyUpdate.UnityWebRequestUpdate),
                        typeof(UnityEngine.PlayerLoop.EarlyUpdate.ExecuteMainThreadJobs),
                        typeof(UnityEngine.PlayerLoop.EarlyUpdate.UpdatePreloading),
                        typeof(UnityEngine.PlayerLoop.EarlyUpdate.UpdateInputManager),
                        typeof(UnityEngine.PlayerLoop.EarlyUpdate.ScriptRunDelayedStartupFrame),
                        typeof(UnityEngine.PlayerLoop.EarlyUpdate.DispatchEventQueueEvents)),
                    Group(typeof(UnityEngine.PlayerLoop.FixedUpdate),
                        typeof(UnityEngine.PlayerLoop.FixedUpdate.ClearLines),
                        typeof(UnityEngine.PlayerLoop.FixedUpdate.AudioFixedUpdate),
                        typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate),
                        typeof(UnityEngine.PlayerLoop.FixedUpdate.DirectorFixedUpdate),
                        typeof(UnityEngine.PlayerLoop.FixedUpdate.PhysicsFixedUpdate),
                        typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunDelayedFixedFrameRate)),
                    Group(typeof(UnityEngine.PlayerLoop.PreUpdate),
                        typeof(UnityEngine.PlayerLoop.PreUpdate.PhysicsUpdate),
                        typeof(UnityEngine.PlayerLoop.PreUpdate.NewInputUpdate),
                        typeof(UnityEngine.PlayerLoop.PreUpdate.SendMouseEvents),
                        typeof(UnityEngine.PlayerLoop.PreUpdate.WindUpdate)),
                    Group(typeof(UnityEngine.PlayerLoop.Update),
                        typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate),
                        typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate),
                        typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedTasks),
                        typeof(UnityEngine.PlayerLoop.Update.DirectorUpdate)),
                    Group(typeof(UnityEngine.PlayerLoop.PreLateUpdate),
                        typeof(UnityEngine.PlayerLoop.PreLateUpdate.DirectorUpdateAnimationBegin),
                        typeof(UnityEngine.PlayerLoop.PreLateUpdate.LegacyAnimationUpdate),
                        typeof(UnityEngine.PlayerLoop.PreLateUpdate.DirectorUpdateAnimationEnd),
                        typeof(UnityEngine.PlayerLoop.PreLateUpdate.ParticleSystemBeginUpdateAll),
                        typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate),
                        typeof(UnityEngine.PlayerLoop.PreLateUpdate.ConstraintManagerUpdate)),
                    Group(typeof(UnityEngine.PlayerLoop.PostLateUpdate),
                        typeof(UnityEngine.PlayerLoop.PostLateUpdate.PlayerSendFrameStarted),
                        typeof(UnityEngine.PlayerLoop.PostLateUpdate.UpdateRectTransform),
                        typeof(UnityEngine.PlayerLoop.PostLateUpdate.PlayerUpdateCanvases),
                        typeof(UnityEngine.PlayerLoop.PostLateUpdate.UpdateAudio),
                        typeof(UnityEngine.PlayerLoop.PostLateUpdate.ParticleSystemEndUpdateAll),
                        typeof(UnityEngine.PlayerLoop.PostLateUpdate.UpdateAllRenderers),
                        typeof(UnityEngine.PlayerLoop.PostLateUpdate.UpdateAllSkinnedMeshes),
                        typeof(UnityEngine.PlayerLoop.PostLateUpdate.GPUResidentDrawer),
                        typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering),
                        typeof(UnityEngine.PlayerLoop.PostLateUpdate.PlayerSendFrameComplete),
                        typeof(UnityEngine.PlayerLoop.PostLateUpdate.PresentAfterDraw),
                        typeof(UnityEngine.PlayerLoop.PostLateUpdate.TriggerEndOfFrameCallbacks),
                        typeof(UnityEngine.PlayerLoop.PostLateUpdate.ProfilerEndFrame))
                }
            };
        }

        /// <summary>The stand-in's frame registers what the engine's own systems do.</summary>
        internal static void SetNative(Type systemType, Action action)
        {
            NativeSystems[systemType] = action;
        }

        /// <summary>Runs one pass of the current loop.</summary>
        internal static void RunOnce()
        {
            Run(current);
        }

        /// <summary>
        /// Every system runs exactly once per pass, because loopConditionFunction is never checked.
        /// So the FixedUpdate group runs once per frame here, unlike Unity, which repeats it zero
        /// or more times to keep pace with the fixed time step.
        /// </summary>
        private static void Run(PlayerLoopSystem system)
        {
            if (system.type != null && NativeSystems.TryGetValue(system.type, out Action native))
            {
                native();
            }
            if (system.updateDelegate != null)
            {
                try
                {
                    system.updateDelegate();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            if (system.subSystemList != null)
            {
                PlayerLoopSystem[] subs = system.subSystemList;
                for (int i = 0; i < subs.Length; i++)
                {
                    Run(subs[i]);
                }
            }
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct TimeUpdate
    {
        public struct WaitForLastPresentationAndUpdateTime { }
    }

    public struct Initialization
    {
        public struct ProfilerStartFrame { }
        public struct PlayerUpdateTime { }
        public struct AsyncUploadTimeSlicedUpdate { }
        public struct SynchronizeInputs { }
        public struct SynchronizeState { }
    }

    public struct EarlyUpdate
    {
        public struct UnityWebRequestUpdate { }
        public struct ExecuteMainThreadJobs { }
        public struct UpdatePreloading { }
        public struct UpdateInputManager { }
        public struct ScriptRunDelayedStartupFrame { }
        public struct DispatchEventQueueEvents { }
    }

    public struct FixedUpdate
    {
        public struct ClearLines { }
        public struct AudioFixedUpdate { }
        public struct ScriptRunBehaviourFixedUpdate { }
        public struct DirectorFixedUpdate { }
        public struct PhysicsFixedUpdate { }
        public struct ScriptRunDelayedFixedFrameRate { }
    }

    public struct PreUpdate
    {
        public struct PhysicsUpdate { }
        public struct NewInputUpdate { }
        public struct SendMouseEvents { }
        public struct WindUpdate { }
    }

    public struct Update
    {
        public struct ScriptRunBehaviourUpdate { }
        public struct ScriptRunDelayedDynamicFrameRate { }
        public struct ScriptRunDelayedTasks { }
        public struct DirectorUpdate { }
    }

    public struct PreLateUpdate
    {
        public struct DirectorUpdateAnimationBegin { }
        public struct LegacyAnimationUpdate { }
        public struct DirectorUpdateAnimationEnd { }
        public struct ParticleSystemBeginUpdateAll { }
        public struct ScriptRunBehaviourLateUpdate { }
        public struct ConstraintManagerUpdate { }
    }

    public struct PostLateUpdate
    {
        public struct PlayerSendFrameStarted { }
        public struct UpdateRectTransform { }
        public struct PlayerUpdateCanvases { }
        public struct UpdateAudio { }
        public struct ParticleSystemEndUpdateAll { }
        public struct UpdateAllRenderers { }
        public struct UpdateAllSkinnedMeshes { }
        public struct GPUResidentDrawer { }
        public struct FinishFrameRendering { }
        public struct PlayerSendFrameComplete { }
        public struct PresentAfterDraw { }
        public struct TriggerEndOfFrameCallbacks { }
        public struct ProfilerEndFrame { }
    }
}
