// Stand-in for UnityEngine's animation (Unity engine): legacy Animation with states that run for their clip's length, Animator and the playables as holders, the Rigging Rig; no curves are sampled.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine.Experimental.Animations;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public sealed class AnimationClip : Object
    {
        public float length { get; internal set; }
        public float frameRate { get; set; } = 60f;
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
    }

    [Serializable]
    public sealed class AnimationState
    {
        public AnimationClip clip { get; internal set; }
        public string name { get; set; }
        public bool enabled { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public float weight { get; set; }
        public WrapMode wrapMode { get; set; }
        public float length => clip != null ? clip.length : 0f;
        public float normalizedTime { get => length > 0f ? time / length : 0f; set => time = value * length; }
    }

    // A state plays while enabled; each frame its time moves by deltaTime * speed and its wrap mode decides the end.
    public sealed class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> _states = new List<AnimationState>();

        public AnimationClip clip { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool isPlaying => _states.Exists(s => s.enabled);
        public AnimationState this[string name] => _states.Find(s => s.name == name);

        public void AddClip(AnimationClip clip, string newName)
        {
            _states.RemoveAll(s => s.name == newName);
            _states.Add(new AnimationState { clip = clip, name = newName, wrapMode = clip.wrapMode });
            if (this.clip == null) this.clip = clip;
        }

        public bool IsPlaying(string name) => this[name]?.enabled == true;

        public bool Play() => clip != null && Play(clip.name);

        // Stops the others; the state keeps its time.
        public bool Play(string animation)
        {
            var state = this[animation];
            if (state == null) return false;
            foreach (var s in _states)
                if (s != state) { s.enabled = false; s.time = 0f; }
            state.enabled = true;
            state.weight = 1f;
            return true;
        }

        /// <summary>
        /// Ignores fadeLength and switches at once, at full weight, unlike Unity, which fades the
        /// new state in over fadeLength seconds.
        /// </summary>
        public void CrossFade(string animation, float fadeLength = 0.3f) => Play(animation);

        public void Stop()
        {
            foreach (var s in _states) { s.enabled = false; s.time = 0f; }
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, where it applies the current state of the
        /// animations to the object.
        /// </summary>
        public void Sample() { }

        public IEnumerator GetEnumerator() => _states.ToArray().GetEnumerator();

        void Update()
        {
            float dt = Time.deltaTime;
            foreach (var s in _states)
            {
                if (!s.enabled) continue;
                s.time += dt * s.speed;
                float len = s.length;
                var mode = s.wrapMode != WrapMode.Default ? s.wrapMode : wrapMode;
                // PingPong wraps like Loop here, unlike Unity, where time runs back and forth.
                if (mode == WrapMode.Loop || mode == WrapMode.PingPong)
                {
                    if (len > 0f) s.time = ((s.time % len) + len) % len;
                }
                else if (mode == WrapMode.ClampForever) s.time = Mathf.Clamp(s.time, 0f, len);
                else if (s.time >= len || s.time < 0f) { s.enabled = false; s.time = 0f; }
            }
        }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    // Holds parameters and the state each layer was told to play; its controller's states are its clips' names, on one base layer.
    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> _values = new Dictionary<int, float>();
        readonly Dictionary<int, int> _playing = new Dictionary<int, int>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public int layerCount => runtimeAnimatorController != null ? 1 : 0;
        /// <summary>
        /// Always empty in this stub, unlike Unity, which lists the controller's parameters.
        /// </summary>
        public AnimatorControllerParameter[] parameters => new AnimatorControllerParameter[0];

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        /// <summary>
        /// Any id is stored without a check against the controller, unlike Unity, which warns about
        /// a parameter that does not exist.
        /// </summary>
        public void SetFloat(int id, float value) => _values[id] = value;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public float GetFloat(int id) => _values.TryGetValue(id, out var v) ? v : 0f;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public void SetBool(string name, bool value) => SetFloat(name, value ? 1f : 0f);

        /// <summary>
        /// Only records the state's hash for the layer; normalizedTime is ignored and nothing is
        /// animated, unlike Unity, which plays the state from that time.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
            => _playing[Math.Max(0, layer)] = StringToHash(stateName);

        public bool HasState(int layerIndex, int stateID)
        {
            if (layerIndex != 0 || runtimeAnimatorController == null) return false;
            foreach (var c in runtimeAnimatorController.animationClips)
                if (c != null && StringToHash(c.name) == stateID) return true;
            return false;
        }

        public int GetLayerIndex(string layerName) => layerCount > 0 && layerName == "Base Layer" ? 0 : -1;
        public int GetCurrentAnimatorClipInfoCount(int layerIndex) => _playing.ContainsKey(layerIndex) && HasState(layerIndex, _playing[layerIndex]) ? 1 : 0;
        /// <summary>
        /// Empty in this stub, unlike Unity, where it advances the Animator by deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
    }
}

namespace UnityEngine.Animations.Rigging
{
    public class Rig : MonoBehaviour
    {
        public float weight { get; set; } = 1f;
    }
}

namespace UnityEngine.Experimental.Animations
{
    public enum AnimationStreamSource { DefaultValues, PreviousInputs }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public struct PlayableGraph
    {
        internal sealed class Data
        {
            internal string name;
            internal bool playing, destroyed;
            internal DirectorUpdateMode mode;
        }

        internal Data data;

        public static PlayableGraph Create(string name = null) => new PlayableGraph { data = new Data { name = name } };
        public bool IsValid() => data != null && !data.destroyed;
        public bool IsPlaying() => IsValid() && data.playing;
        /// <summary>
        /// Only sets a flag; no playable is evaluated, unlike Unity, where a playing graph drives
        /// its outputs.
        /// </summary>
        public void Play() { if (IsValid()) data.playing = true; }
        public void Stop() { if (IsValid()) data.playing = false; }
        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (IsValid()) data.mode = value; }
        public void Destroy() { if (data != null) data.destroyed = true; }
    }
}

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable
    {
        internal PlayableGraph graph;
        internal AnimationClip clip;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { graph = graph, clip = clip };
    }

    public struct AnimationPlayableOutput
    {
        sealed class Data
        {
            internal PlayableGraph graph;
            internal string name;
            internal Animator target;
            internal AnimationClipPlayable source;
            internal AnimationStreamSource streamSource;
            internal ushort order;
            internal float weight = 1f;
        }

        Data data;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
            => new AnimationPlayableOutput { data = new Data { graph = graph, name = name, target = target } };

        public bool IsOutputValid() => data != null && data.graph.IsValid();
        public void SetSourcePlayable(AnimationClipPlayable value) => data.source = value;
        public void SetAnimationStreamSource(AnimationStreamSource streamSource) => data.streamSource = streamSource;
        public void SetSortingOrder(ushort order) => data.order = order;
        public void SetWeight(float value) => data.weight = value;
    }
}
