using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    /// <summary>
    /// Hands the pedestrians' animator systems the animation data of an AnimatorDataPreset: which animation state
    /// each movement state plays, and how an Animator plays and leaves each animation state.
    /// </summary>
    [DisableAutoCreation]
    public partial class AnimatorDataProviderSystem : SystemBase
    {
        public struct LegacyClip
        {
            public int StateHash;
            public int Layer;
        }

        public struct Singleton : IComponentData
        {
            public NativeHashMap<int, int> MovementAnimations;
            public NativeHashMap<int, LegacyClip> LegacyClips;
            public NativeHashMap<int, int> LayerExitStates;
            public int MaxLayer;

            public AnimationState GetAnimationState(MovementState movementState)
            {
                return MovementAnimations.TryGetValue((int)movementState, out var animationState) ? (AnimationState)animationState : AnimationState.None;
            }

            public void PlayAnimation(Animator animator, AnimationState animationState)
            {
                if (LegacyClips.TryGetValue((int)animationState, out var clip))
                {
                    animator.Play(clip.StateHash, clip.Layer);
                }
            }

            /// <summary>Leaves a custom animation: the upper layers go back to their exit states, then the given state plays.</summary>
            public void ExitAnimation(Animator animator, AnimationState animationState)
            {
                for (int layer = 1; layer <= MaxLayer; layer++)
                {
                    if (LayerExitStates.TryGetValue(layer, out var exitStateHash))
                    {
                        animator.Play(exitStateHash, layer);
                    }
                }

                PlayAnimation(animator, animationState);
            }
        }

        public void Initialize(AnimatorDataPreset preset)
        {
            var singleton = new Singleton
            {
                MovementAnimations = new NativeHashMap<int, int>(preset.MovementAnimationBinding.Count, Allocator.Persistent),
                LegacyClips = new NativeHashMap<int, LegacyClip>(preset.LegacyAnimationData.Count, Allocator.Persistent),
                LayerExitStates = new NativeHashMap<int, int>(preset.LegacyAnimationData.Count, Allocator.Persistent),
            };

            foreach (var binding in preset.MovementAnimationBinding)
            {
                singleton.MovementAnimations[(int)binding.Key] = (int)binding.Value;
            }

            foreach (var data in preset.LegacyAnimationData)
            {
                singleton.LegacyClips[(int)data.Key] = new LegacyClip { StateHash = Animator.StringToHash(data.Value.StateName), Layer = data.Value.Layer };
                singleton.LayerExitStates[data.Value.Layer] = Animator.StringToHash(data.Value.ExitStateName);
                singleton.MaxLayer = System.Math.Max(singleton.MaxLayer, data.Value.Layer);
            }

            EntityManager.AddComponentData(SystemHandle, singleton);
        }

        protected override void OnDestroy()
        {
            if (EntityManager.HasComponent<Singleton>(SystemHandle))
            {
                var singleton = EntityManager.GetComponentData<Singleton>(SystemHandle);
                singleton.MovementAnimations.Dispose();
                singleton.LegacyClips.Dispose();
                singleton.LayerExitStates.Dispose();
            }
        }

        protected override void OnUpdate()
        {
        }
    }
}
