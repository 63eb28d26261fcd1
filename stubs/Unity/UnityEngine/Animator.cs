// Stand-in for UnityEngine.Animator (Unity engine): keeps the state each layer was told to play; nothing is animated.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private static readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        private Dictionary<int, string> _states = new Dictionary<int, string>();

        // The hash of a state name; the stand-in remembers the name so a state played by hash still answers IsName.
        public static int StringToHash(string name)
        {
            var hash = name == null ? 0 : name.GetHashCode();
            lock (_names) _names[hash] = name;
            return hash;
        }

        internal override Object Clone()
        {
            var copy = (Animator)base.Clone();
            copy._states = new Dictionary<int, string>(_states);
            return copy;
        }

        public AnimatorCullingMode cullingMode { get; set; }

        // A layer of -1 means the base layer, as Unity.
        public void Play(string stateName, int layer = -1) => _states[layer < 0 ? 0 : layer] = stateName;

        public void Play(int stateNameHash, int layer = -1)
        {
            lock (_names) Play(_names.TryGetValue(stateNameHash, out var name) ? name : null, layer);
        }

        // Nothing is animated, so the point of the clip the state starts at is not kept.
        public void Play(int stateNameHash, int layer, float normalizedTime) => Play(stateNameHash, layer);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo(_states.TryGetValue(layerIndex, out var name) ? name : null);
    }
}
