/*
 * Maps each pedestrian's movement state to an animation state through the provider singleton,
 * records it with the current world time as its start time, plays it on the entity's Animator, and
 * then clears the movement-state-changed flag; entities tagged with CustomAnimatorStateTag are
 * skipped.
 */
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [DisableAutoCreation]
    [RequireMatchingQueriesForUpdate]
    [UpdateInGroup(typeof(MainThreadInitGroup))]
    [DisableAutoTypeRegistration]
    public partial struct LegacyAnimatorSystem : ISystem
    {
        void ISystem.OnUpdate(ref SystemState state)
        {
            var animatorDataProviderSystem = SystemAPI.GetSingleton<AnimatorDataProviderSystem.Singleton>();
            // Read once before the loop so every entity updated in this pass gets the same start
            // time.
            var time = (float)state.WorldUnmanaged.Time.ElapsedTime;

            foreach (var (animatorDataComponent, animationStateComponent, movementStateChangedEventTag,  stateComponent) in SystemAPI.Query<SystemAPI.ManagedAPI.UnityEngineComponent<Animator>, RefRW<AnimationStateComponent>, EnabledRefRW<MovementStateChangedEventTag>, StateComponent>()
                .WithNone<CustomAnimatorStateTag>())
            {
                var animationState = animatorDataProviderSystem.GetAnimationState(stateComponent.MovementState);
                animationStateComponent.ValueRW.AnimationState = animationState;
                animationStateComponent.ValueRW.StartTime = time;

                // The Animator is a managed UnityEngine component, so this work runs inline on the
                // main thread rather than in a job.
                animatorDataProviderSystem.PlayAnimation(animatorDataComponent.Value, animationState);

                // Disabling the tag marks this state change as handled.
                movementStateChangedEventTag.ValueRW = false;
            }
        }
    }
}
