/*
 * Starts custom animations for skinned pedestrians on the main thread. For each entity whose
 * update tag is enabled, it saves the current AnimationState as PreviousAnimationState and makes
 * NewAnimationState current. It stamps StartTime and calls Reset on the component, then asks the
 * animator data provider singleton to play the new state. The saved PreviousAnimationState is what
 * LegacyAnimatorCustomExitStateSystem later restores.
 */
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Entities;
using static Unity.Entities.SystemAPI.ManagedAPI;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [UpdateInGroup(typeof(MainThreadInitGroup))]
    public partial struct LegacyAnimatorCustomStateSystem : ISystem
    {
        private EntityQuery updateQuery;

        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder().WithAllRW<UpdateCustomAnimationTag, AnimationStateComponent>().WithAll<Animator, HasSkinTag>().Build();
            // OnUpdate is skipped in frames where no entity has a pending custom animation
            // request.
            state.RequireForUpdate(updateQuery);
        }

        public void OnUpdate(ref SystemState state)
        {
            var animatorDataProviderSystem = SystemAPI.GetSingleton<AnimatorDataProviderSystem.Singleton>();
            // The time is read once, so every entity started this frame gets the same StartTime.
            var time = (float)state.WorldUnmanaged.Time.ElapsedTime;

            foreach ((UnityEngineComponent<Animator> animator,
                RefRW<AnimationStateComponent> stateComponent,
                EnabledRefRW<UpdateCustomAnimationTag> animationTag) in
                SystemAPI.Query<
                UnityEngineComponent<Animator>,
                RefRW<AnimationStateComponent>,
                EnabledRefRW<UpdateCustomAnimationTag>>().WithAll<HasSkinTag>())
            {
                var nextState = stateComponent.ValueRW.NewAnimationState;

                // This copy must come before AnimationState is overwritten. For example, current
                // Default and new X gives previous Default and current X.
                stateComponent.ValueRW.PreviousAnimationState = stateComponent.ValueRO.AnimationState;
                stateComponent.ValueRW.AnimationState = nextState;
                stateComponent.ValueRW.StartTime = time;
                stateComponent.ValueRW.Reset();

                // The Animator is driven only after the component holds the new state.
                animatorDataProviderSystem.PlayAnimation(animator.Value, nextState);
                // Disabling the tag makes each request start its animation once.
                animationTag.ValueRW = false;
            }
        }
    }
}
