/*
 * Marks a pedestrian's path as complete once its node buffer is empty, for entities with both
 * ReachTargetTag and CustomReachTargetTag, and enables PathAgentUpdateState so its change is
 * flagged.
 */
using Rentanix.DotsCity.Simulation.Navigation;
using Unity.Burst;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(MainThreadEventGroup), OrderFirst = true)]
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [RequireMatchingQueriesForUpdate]
    public partial struct PedestrianPathfindingAchieveSystem : ISystem
    {
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // WithPresentRW matches entities even while PathAgentUpdateState is disabled, which
            // lets this loop enable it.
            foreach (var (pathAgent, agentState, nodes) in SystemAPI.Query<RefRW<PathAgentComponent>, EnabledRefRW<PathAgentUpdateState>, DynamicBuffer<NodeSequenceElement>>()
                .WithAll<ReachTargetTag, CustomReachTargetTag>().WithPresentRW<PathAgentUpdateState>())
            {
                // Agents that still have nodes in the buffer are left unchanged.
                if (nodes.Length <= 0)
                {
                    pathAgent.ValueRW.Status = PathStatus.Complete;
                    agentState.ValueRW = true;
                }
            }
        }
    }
}
