// Stand-in for UnityEngine.Animator, AnimatorStateInfo, AnimatorClipInfo, AnimationClip and StateMachineBehaviour (the
// engine is not here): parameters are kept by name hash, so Get* returns what Set* stored; Play/CrossFade record the
// state. Nothing is animated and there are no clips, so every state has length 0 and is already over when asked.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> integers = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        private readonly HashSet<int> triggers = new HashSet<int>();
        private readonly Dictionary<int, int> layerStates = new Dictionary<int, int>();

        public float speed { get; set; } = 1f;
        public bool keepAnimatorControllerStateOnDisable { get; set; }

        // Animator.StringToHash: a stable 32-bit hash of the name (FNV-1a here).
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name ?? string.Empty)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out float value) ? value : 0f;

        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => integers[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => integers.TryGetValue(id, out int value) ? value : 0;

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => bools.TryGetValue(id, out bool value) && value;

        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        /// <summary>
        /// A trigger stays set until ResetTrigger, unlike Unity, where a transition that uses the
        /// trigger clears it.
        /// </summary>
        public void SetTrigger(int id) => triggers.Add(id);
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => triggers.Remove(id);

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        /// <summary>
        /// A negative layer records on layer 0 and normalizedTime is ignored; Unity, given layer
        /// -1, plays the first layer that holds the state.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => layerStates[Math.Max(layer, 0)] = stateNameHash;

        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity, float normalizedTransitionTime = 0f)
        {
            Play(StringToHash(stateName), layer, normalizedTimeOffset);
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f)
        {
            Play(stateHashName, layer, 0f);
        }

        /// <summary>
        /// Does nothing here; Unity advances the animator by deltaTime.
        /// </summary>
        public void Update(float deltaTime)
        {
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            // A layer that was never played gives hash 0 here; Unity reports its default state.
            layerStates.TryGetValue(layerIndex, out int hash);
            return new AnimatorStateInfo(hash);
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
        public int GetNextAnimatorClipInfoCount(int layerIndex) => 0;
    }

    public partial struct AnimatorStateInfo
    {
        internal AnimatorStateInfo(int shortNameHash)
        {
            this.shortNameHash = shortNameHash;
        }

        public int shortNameHash { get; }
        public float length => 0f;
        // A zero-length state has completed endlessly many loops by the time it is read.
        public float normalizedTime => float.PositiveInfinity;
    }

    public partial struct AnimatorClipInfo
    {
        public AnimationClip clip { get; private set; }
    }

    public partial class AnimationClip : Object
    {
        // No keyframes here, so a clip lasts 0 s.
        public float length => 0f;
    }

    public abstract partial class StateMachineBehaviour : ScriptableObject
    {
        /// <summary>
        /// Never called here, as no state is ever entered; Unity calls it on entering a state.
        /// </summary>
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
        }

        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
        }
    }
}
