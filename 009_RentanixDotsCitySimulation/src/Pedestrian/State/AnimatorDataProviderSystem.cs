/*
 * Turns an AnimatorDataPreset into five persistent hash maps and stores them in a Singleton on
 * this system's entity. The system does no per-frame work. The maps are keyed by enum values cast
 * to int or by Animator string hashes, and the Singleton's helpers chain them: a GPU animation
 * hash leads to an AnimationState, and that leads to the Animator state and layer to play.
 * Initialize must run before any reader asks for the Singleton, and OnDestroy frees the maps only
 * if it ran.
 */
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
        /// <summary>
        /// The Animator state for an AnimationState: the hash of its state name and the layer it
        /// lives on.
        /// </summary>
        public struct LegacyClip
        {
            public int StateHash;
            public int Layer;
        }

        public struct Singleton : IComponentData
        {
            /// <summary>
            /// MovementState as int to AnimationState as int.
            /// </summary>
            public NativeHashMap<int, int> MovementAnimations;
            public NativeHashMap<int, LegacyClip> LegacyClips;
            /// <summary>
            /// Layer index to the hash of its exit state; every clip on a layer overwrites it, so
            /// the preset's last clip on that layer decides.
            /// </summary>
            public NativeHashMap<int, int> LayerExitStates;
            /// <summary>
            /// AnimationState to the hash of its GPU animation GUID; GPUAnimationStates holds the
            /// reverse.
            /// </summary>
            public NativeHashMap<int, int> GPUAnimations;
            public NativeHashMap<int, int> GPUAnimationStates;
            /// <summary>
            /// Highest layer seen in the legacy data; stays 0 from the struct default when there is
            /// none.
            /// </summary>
            public int MaxLayer;

            /// <summary>The animation state of a GPU animation (its hash), None if the preset has none.</summary>
            public AnimationState GetAnimationState(int gpuHash)
            {
                return GPUAnimationStates.TryGetValue(gpuHash, out var animationState) ? (AnimationState)animationState : AnimationState.None;
            }

            /// <summary>The hash of the GPU animation of an animation state, 0 if the preset has none.</summary>
            public int GetGPUHash(AnimationState animationState)
            {
                return GPUAnimations.TryGetValue((int)animationState, out var hash) ? hash : 0;
            }

            /// <summary>Plays the animation state of a GPU animation on an Animator, at the same point of its clip.</summary>
            public void PlayAnimationByGPUHash(Animator animator, int gpuHash, float startTime, float clipLength)
            {
                if (LegacyClips.TryGetValue((int)GetAnimationState(gpuHash), out var clip))
                {
                    // Normalized time is the start time wrapped into one clip, e.g. startTime 5.5
                    // and clipLength 2 give 1.5 / 2 = 0.75; a length of 0 or less starts at 0 and
                    // avoids dividing by zero.
                    animator.Play(clip.StateHash, clip.Layer, clipLength > 0 ? (startTime % clipLength) / clipLength : 0);
                }
            }

            public AnimationState GetAnimationState(MovementState movementState)
            {
                return MovementAnimations.TryGetValue((int)movementState, out var animationState) ? (AnimationState)animationState : AnimationState.None;
            }

            /// <summary>
            /// Does nothing when the state has no legacy clip.
            /// </summary>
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
                // Starts at 1, so an exit state recorded for layer 0 is never played here; with
                // MaxLayer 0 the loop doesn't run.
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
            // Capacities follow the preset's counts; the legacy count bounds the number of
            // distinct layers.
            var singleton = new Singleton
            {
                MovementAnimations = new NativeHashMap<int, int>(preset.MovementAnimationBinding.Count, Allocator.Persistent),
                LegacyClips = new NativeHashMap<int, LegacyClip>(preset.LegacyAnimationData.Count, Allocator.Persistent),
                LayerExitStates = new NativeHashMap<int, int>(preset.LegacyAnimationData.Count, Allocator.Persistent),
                GPUAnimations = new NativeHashMap<int, int>(preset.PureAnimationData.Count, Allocator.Persistent),
                GPUAnimationStates = new NativeHashMap<int, int>(preset.PureAnimationData.Count, Allocator.Persistent),
            };

            // Both directions are written, so each lookup is one probe; two states sharing a GUID
            // leave GPUAnimationStates pointing at the later one.
            foreach (var data in preset.PureAnimationData)
            {
                var hash = Animator.StringToHash(data.Value.AnimationGUID);
                singleton.GPUAnimations[(int)data.Key] = hash;
                singleton.GPUAnimationStates[hash] = (int)data.Key;
            }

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
            // Guards a system whose Initialize was never called, so there is no Singleton and
            // nothing to dispose.
            if (EntityManager.HasComponent<Singleton>(SystemHandle))
            {
                var singleton = EntityManager.GetComponentData<Singleton>(SystemHandle);
                singleton.MovementAnimations.Dispose();
                singleton.LegacyClips.Dispose();
                singleton.LayerExitStates.Dispose();
                singleton.GPUAnimations.Dispose();
                singleton.GPUAnimationStates.Dispose();
            }
        }

        protected override void OnUpdate()
        {
        }
    }
}
