/*
 * Holds pedestrian animation settings as an asset made from the Create menu. It keeps three
 * Inspector-editable dictionaries: the legacy animation data for each animation state, the GPU
 * animation data for each animation state, and which animation state each movement state plays.
 * Read-only properties expose these dictionaries to other code.
 */
using Rentanix.Collections.Dictionary;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using System;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [CreateAssetMenu(fileName = "PedestrianAnimatorDataPreset", menuName = "Rentanix/City/Level/Presets/Factory/PedestrianAnimatorDataPreset")]
    public class AnimatorDataPreset : ScriptableObject
    {
        /// <summary>
        /// Concrete non-generic subclasses are declared so the generic serializable dictionary can
        /// be marked Serializable and stored as a field.
        /// </summary>
        [Serializable]
        public class LegacyAnimationStateDictionary : AbstractSerializableDictionary<AnimationState, LegacyAnimationData> { }

        [Serializable]
        public class PureAnimationStateDictionary : AbstractSerializableDictionary<AnimationState, GPUAnimationData> { }

        /// <summary>
        /// Binds a movement state to the animation state it plays, so it looks up a key for the two
        /// data dictionaries above.
        /// </summary>
        [Serializable]
        public class MovementAnimationStateDictionary : AbstractSerializableDictionary<MovementState, AnimationState> { }

        [SerializeField]
        private LegacyAnimationStateDictionary legacyAnimationData = new LegacyAnimationStateDictionary();

        [SerializeField]
        private PureAnimationStateDictionary pureAnimationData = new PureAnimationStateDictionary();

        [SerializeField]
        private MovementAnimationStateDictionary movementAnimationBinding = new MovementAnimationStateDictionary();

        public LegacyAnimationStateDictionary LegacyAnimationData => legacyAnimationData;
        public PureAnimationStateDictionary PureAnimationData => pureAnimationData;
        public MovementAnimationStateDictionary MovementAnimationBinding => movementAnimationBinding;
    }

    [Serializable]
    public class GPUAnimationData
    {
        /// <summary>
        /// Identifies a GPU animation by a GUID string, not by an object reference.
        /// </summary>
        public string AnimationGUID;
    }
}
