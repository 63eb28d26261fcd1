/*
 * Runs on the main thread each frame, after the events that mark a car at a trigger node and
 * before TrafficIdleAtParkingNodeSystem. The job writes the node's capacity record straight
 * through its lookup. Every change to the car itself (the tag turned off, the link added, the idle
 * component added) is recorded into the begin-simulation command buffer, so it appears only when
 * that buffer plays back. The one exception is the idle tag, which is set at once through its
 * enabled reference.
 */
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Road;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// A car that has entered a parking point (TrafficEnteredTriggerNodeTag, or its engine stopped
    /// there instead) takes the place: the node holds it (TrafficNodeCapacityComponent.CarEntity),
    /// the car is linked to the node (TrafficNodeLinkedComponent) and stays there
    /// (TrafficIdleParkingNodeProcessComponent, idle state IdleNode) until
    /// TrafficIdleAtParkingNodeSystem lets it go.
    /// </summary>
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    [UpdateBefore(typeof(TrafficIdleAtParkingNodeSystem))]
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct TrafficEnterParkingNodeSystem : ISystem
    {
        public void OnUpdate(ref SystemState state)
        {
            new EnterJob
            {
                CommandBuffer = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged),
                NodeSettingsLookup = SystemAPI.GetComponentLookup<TrafficNodeSettingsComponent>(true),
                NodeCapacityLookup = SystemAPI.GetComponentLookup<TrafficNodeCapacityComponent>(),
            }.Run();
        }

        [WithAll(typeof(TrafficTag))]
        [WithAny(typeof(TrafficEnteredTriggerNodeTag), typeof(CarStoppingEngineStartedTag))]
        [WithNone(typeof(TrafficNodeLinkedComponent))]
        [WithPresent(typeof(TrafficIdleTag))]
        [BurstCompile]
        private partial struct EnterJob : IJobEntity
        {
            public EntityCommandBuffer CommandBuffer;
            [ReadOnly] public ComponentLookup<TrafficNodeSettingsComponent> NodeSettingsLookup;
            public ComponentLookup<TrafficNodeCapacityComponent> NodeCapacityLookup;

            private void Execute(Entity entity, ref TrafficStateComponent trafficStateComponent, EnabledRefRW<TrafficIdleTag> trafficIdleTagRW, in TrafficDestinationComponent destinationComponent)
            {
                var node = destinationComponent.CurrentNode;

                // A current node without a capacity record, or of another node type, is left
                // alone; the car keeps matching the query and is checked again on every later run.
                if (!NodeCapacityLookup.HasComponent(node) || NodeSettingsLookup[node].TrafficNodeType != Gameplay.Road.TrafficNodeType.ParkingPoint)
                {
                    return;
                }

                // The lookup hands out a copy, so the changed record must be written back, as the
                // next line does.
                var capacity = NodeCapacityLookup[node];
                capacity.CarEntity = entity;
                NodeCapacityLookup[node] = capacity;
                CommandBuffer.SetComponentEnabled<TrafficEnteredTriggerNodeTag>(entity, false);
                CommandBuffer.AddComponent(entity, new TrafficNodeLinkedComponent { LinkedPlace = node });
                // The parking component is added and the idle tag enabled only when the IdleNode
                // bit was not yet set.
                TrafficStateExtension.AddIdleState<TrafficIdleParkingNodeProcessComponent>(ref CommandBuffer, entity, ref trafficStateComponent, ref trafficIdleTagRW, TrafficIdleState.IdleNode);
            }
        }
    }
}
