// Stand-in of the animation module (UnityEngine, UnityEngine.Animations, UnityEngine.Playables),
// written from the mod's callers in src/. Nothing animates; components and playables keep their settings.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2
    }

    public sealed class AnimationClip : Motion
    {
        /// <summary>
        /// This is settable here; Unity's AnimationClip.length is read-only and follows from the
        /// clip's curves.
        /// </summary>
        public float length { get; set; }
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
    }

    public class Motion : Object
    {
    }

    public enum WrapMode
    {
        Default = 0,
        Once = 1,
        Clamp = 1,
        Loop = 2,
        PingPong = 4,
        ClampForever = 8
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, int> _ints = new Dictionary<string, int>();
        private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();

        public AnimatorCullingMode cullingMode { get; set; }
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;

        /// <summary>
        /// Any name is kept and read back here. Unity's Animator holds only the parameters its
        /// controller declares, so an unknown name sets nothing there and reads back 0.
        /// </summary>
        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetBool(string name, bool value) => _bools[name] = value;

        /// <summary>
        /// This is empty here; Unity's Animator.Update advances the state machine and the pose by
        /// deltaTime.
        /// </summary>
        public void Update(float deltaTime)
        {
        }
    }

    public sealed class Animation : Behaviour
    {
        public AnimationClip clip { get; set; }
        public bool isPlaying { get; private set; }

        public bool Play()
        {
            // isPlaying stays true until Stop, since no time passes here; in Unity a clip that
            // does not loop ends and isPlaying turns false.
            isPlaying = clip != null;
            return isPlaying;
        }

        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode
    {
        DSPClock = 0,
        GameTime = 1,
        UnscaledGameTime = 2,
        Manual = 3
    }

    // A graph is a handle to a small state holder, so copies of the struct see the same graph.
    public struct PlayableGraph
    {
        internal sealed class State
        {
            public string name;
            public DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
            public bool playing;
            public bool destroyed;
            public readonly List<Animations.AnimationPlayableOutput> outputs = new List<Animations.AnimationPlayableOutput>();
        }

        internal State state;

        public static PlayableGraph Create() => Create(null);

        public static PlayableGraph Create(string name) => new PlayableGraph { state = new State { name = name } };

        public bool IsValid() => state != null && !state.destroyed;
        public bool IsPlaying() => IsValid() && state.playing;

        public void SetTimeUpdateMode(DirectorUpdateMode value)
        {
            Check();
            state.mode = value;
        }

        public void Play()
        {
            Check();
            // This only sets the flag. A playing Unity graph advances itself each frame under its
            // update mode, but here clip time moves only through Evaluate.
            state.playing = true;
        }

        public void Stop()
        {
            Check();
            state.playing = false;
        }

        // Advances every clip playable fed into an output by deltaTime times its speed.
        public void Evaluate(float deltaTime = 0f)
        {
            Check();
            foreach (var o in state.outputs)
            {
                var src = o.GetSourcePlayable();
                if (src.IsValid())
                {
                    src.SetTime(src.GetTime() + deltaTime * src.GetSpeed());
                }
            }
        }

        public void Destroy()
        {
            Check();
            state.destroyed = true;
            state.outputs.Clear();
        }

        private void Check()
        {
            if (!IsValid())
            {
                throw new InvalidOperationException("This PlayableGraph is invalid");
            }
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable
    {
        internal sealed class State
        {
            public AnimationClip clip;
            public double time;
            public double speed = 1d;
        }

        internal State state;
        internal PlayableGraph graph;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            if (!graph.IsValid())
            {
                throw new InvalidOperationException("This PlayableGraph is invalid");
            }
            return new AnimationClipPlayable { graph = graph, state = new State { clip = clip } };
        }

        public bool IsValid() => state != null && graph.IsValid();
        public double GetTime() => state?.time ?? 0d;
        public double GetSpeed() => state?.speed ?? 0d;

        public void SetTime(double value)
        {
            if (state != null)
            {
                state.time = value;
            }
        }

        public void SetSpeed(double value)
        {
            if (state != null)
            {
                state.speed = value;
            }
        }
    }

    public struct AnimationPlayableOutput
    {
        internal sealed class State
        {
            public string name;
            public Animator target;
            public AnimationClipPlayable source;
        }

        internal State state;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            if (!graph.IsValid())
            {
                throw new InvalidOperationException("This PlayableGraph is invalid");
            }
            var o = new AnimationPlayableOutput { state = new State { name = name, target = target } };
            graph.state.outputs.Add(o);
            return o;
        }

        public AnimationClipPlayable GetSourcePlayable() => state != null ? state.source : default;

        public void SetSourcePlayable(AnimationClipPlayable value)
        {
            if (state != null)
            {
                state.source = value;
            }
        }
    }
}
