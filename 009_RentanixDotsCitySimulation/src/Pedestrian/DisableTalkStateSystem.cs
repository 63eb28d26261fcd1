/*
 * Strips TalkAreaComponent from each entity that still carries it but no longer has TalkComponent,
 * running after StopTalkStateSystem so talk state already stopped this frame is seen.
 */
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Entities;


namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateAfter(typeof(StopTalkStateSystem))]
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    [RequireMatchingQueriesForUpdate]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial class DisableTalkStateSystem : BeginSimulationSystemBase
    {
        [UnityEngine.Scripting.Preserve]
        protected override void OnUpdate()
        {
            var ecb = GetCommandBuffer();

            // Removals are recorded in the command buffer, not made directly, because structural
            // changes are not allowed while the query is being iterated.
            foreach (var (_, entity) in SystemAPI.Query<TalkAreaComponent>().WithNone<TalkComponent>().WithEntityAccess())
            {
                ecb.RemoveComponent<TalkAreaComponent>(entity);
            }

            AddCommandBufferForProducer();
        }
    }
}
