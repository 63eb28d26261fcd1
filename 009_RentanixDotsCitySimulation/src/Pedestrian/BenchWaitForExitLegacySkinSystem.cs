/*
 * Releases a pedestrian from a bench once its sit animation ends. For each entity with an
 * Animator, a linked seat slot and the wait tag, it polls the sit layer. When that layer reaches
 * the empty state, it marks the slot exited and clears the tag.
 */
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Burst.Intrinsics;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(MainThreadInitGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct BenchWaitForExitLegacySkinSystem : ISystem
    {
        /// <summary>
        /// Animator layer 1; only this layer is checked, so the sit states must live there.
        /// </summary>
        public const int AnimatorLayerSitIndex = 1;
        public const string SitEmptyStateNameIndex = "Empty";

        private EntityQuery updateQuery;

        void ISystem.OnCreate(ref SystemState state)
        {
            updateQuery = state.GetEntityQuery(new EntityQueryBuilder(Unity.Collections.Allocator.Temp)
                .WithAll<BenchWaitForExitTag, Animator>());

            // The update is skipped while no entity has both the wait tag and an Animator.
            state.RequireForUpdate(updateQuery);
        }

        void ISystem.OnUpdate(ref SystemState state)
        {
            foreach (var (animator, seatSlot, tag) in SystemAPI.Query<SystemAPI.ManagedAPI.UnityEngineComponent<Animator>, RefRW<SeatSlotLinkedComponent>, EnabledRefRW<BenchWaitForExitTag>>())
            {
                if (animator.Value.GetCurrentAnimatorStateInfo(AnimatorLayerSitIndex).IsName(SitEmptyStateNameIndex))
                {
                    seatSlot.ValueRW.Exited = true;
                    // Disabling the tag ends the wait, so the slot is flagged exited once.
                    tag.ValueRW = false;
                }
            }
        }
    }
}
