// Stand-in for the engine's animation types (Animator, RuntimeAnimatorController, AnimatorOverrideController,
// AnimationClip, AnimationEvent, Avatar and the state/clip/parameter records; the engine is not available
// here). Nothing is animated: the animator keeps its parameters, layer weights and the state last played.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public sealed class Avatar : Object { }

    public sealed class AnimationEvent
    {
        public string functionName { get; set; } = "";
        public float time { get; set; }
    }

    public sealed class AnimationClip : Object
    {
        AnimationEvent[] _events = new AnimationEvent[0];
        public float length { get; set; }
        public AnimationEvent[] events { get => (AnimationEvent[])_events.Clone(); set => _events = (AnimationEvent[])(value ?? new AnimationEvent[0]).Clone(); }
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        // What an authored controller declares; whoever builds one (the game stand-in) fills these.
        internal AnimationClip[] clips = new AnimationClip[0];
        internal AnimatorControllerParameter[] declaredParameters = new AnimatorControllerParameter[0];
        internal int layers = 1;
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<AnimationClip, AnimationClip> _overrides = new Dictionary<AnimationClip, AnimationClip>();
        RuntimeAnimatorController _controller;
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set
            {
                _controller = value; _overrides.Clear();
                clips = value?.clips ?? new AnimationClip[0];
                declaredParameters = value?.declaredParameters ?? new AnimatorControllerParameter[0];
                layers = value?.layers ?? 1;
            }
        }
        public AnimationClip this[AnimationClip original]
        {
            get => original != null && _overrides.TryGetValue(original, out var c) ? c : null;
            set { if (original != null) _overrides[original] = value; }
        }
        // Each of the controller's clips with the clip now standing in for it (null when none).
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (AnimationClip c in clips.Distinct()) overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(c, this[c]));
        }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (var p in overrides) this[p.Key] = p.Value;
        }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> _flags = new Dictionary<string, bool>();
        readonly Dictionary<int, float> _layerWeights = new Dictionary<int, float>();
        readonly Dictionary<int, (int hash, float time)> _states = new Dictionary<int, (int, float)>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }
        public int layerCount => runtimeAnimatorController != null ? runtimeAnimatorController.layers : 0;
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController?.declaredParameters.ToArray() ?? new AnimatorControllerParameter[0];

        public void SetBool(string name, bool value) => _flags[name] = value;
        // A trigger stays set until a state machine consumes it; none runs here.
        public void SetTrigger(string name) => _flags[name] = true;

        public float GetLayerWeight(int layerIndex) => _layerWeights.TryGetValue(layerIndex, out float w) ? w : layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) => _layerWeights[layerIndex] = weight;

        /// <summary>
        /// When no time is given, the time is always set to 0 here, where Unity continues a state
        /// that is already playing from its current time. Layer -1 always lands on layer 0 here,
        /// and any hash is stored, whereas Unity looks for a state of that hash across the layers.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
            => _states[Math.Max(layer, 0)] = (stateNameHash, float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var s = _states.TryGetValue(layerIndex, out var v) ? v : (hash: 0, time: 0f);
            return new AnimatorStateInfo { fullPathHash = s.hash, normalizedTime = s.time };
        }
        // No clip plays here.
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
        public void Rebind() { _flags.Clear(); _states.Clear(); }
        /// <summary>
        /// Does nothing here, unlike Unity, where it evaluates the animator by the given time,
        /// advancing states and consuming triggers.
        /// </summary>
        public void Update(float deltaTime) { }
    }
}
