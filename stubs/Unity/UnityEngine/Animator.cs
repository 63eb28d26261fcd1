// Stand-in for UnityEngine.Animator (Unity engine): keeps the state each layer was told to play; nothing is animated.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private Dictionary<int, string> _states = new Dictionary<int, string>();

        internal override Object Clone()
        {
            var copy = (Animator)base.Clone();
            copy._states = new Dictionary<int, string>(_states);
            return copy;
        }

        public AnimatorCullingMode cullingMode { get; set; }

        // A layer of -1 means the base layer, as Unity.
        public void Play(string stateName, int layer = -1) => _states[layer < 0 ? 0 : layer] = stateName;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo(_states.TryGetValue(layerIndex, out var name) ? name : null);
    }
}
