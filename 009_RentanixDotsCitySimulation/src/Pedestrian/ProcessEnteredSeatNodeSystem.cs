/*
 * Handles pedestrians tagged as entering a seat node that have no seat link yet. The job checks
 * whether the destination node has seat settings, free capacity, and whether the pedestrian may
 * switch to sitting. If all hold, it claims capacity, takes a seat and points the destination at
 * that seat's entry position. Otherwise the destination is swapped back. In both cases the target
 * tag is enabled and the processing tag removed through a command buffer, so these structural
 * changes take effect only when that buffer is played back.
 */
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(StructuralSystemGroup))]
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct ProcessEnteredSeatNodeSystem : ISystem
    {
        private EntityQuery updateGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateGroup = SystemAPI.QueryBuilder()
                .WithAll<ProcessEnterSeatNodeTag>()
                .WithNone<SeatSlotLinkedComponent>()
                .Build();

            // The update is skipped entirely while no entity matches the tag-without-link query.
            state.RequireForUpdate(updateGroup);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var commandBufferSingleton = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>();
            var benchConfigReference = SystemAPI.GetSingleton<BenchConfigReference>();

            var commandBuffer = commandBufferSingleton.CreateCommandBuffer(state.WorldUnmanaged);

            var job = new EnteredSitNodeJob()
            {
                CommandBuffer = commandBuffer,
                BenchSeatLookup = SystemAPI.GetBufferLookup<BenchSeatElement>(),
                NodeCapacityLookup = SystemAPI.GetComponentLookup<NodeCapacityComponent>(),
                NodeSeatSettingsLookup = SystemAPI.GetComponentLookup<NodeSeatSettingsComponent>(true),
                BenchConfigReference = benchConfigReference
            };

            // Run executes on the main thread, one entity after another. A capacity write for one
            // pedestrian is therefore visible to the next pedestrian heading to the same node.
            job.Run();
        }

        [WithAll(typeof(ProcessEnterSeatNodeTag))]
        [WithNone(typeof(SeatSlotLinkedComponent))]
        [BurstCompile]
        public partial struct EnteredSitNodeJob : IJobEntity
        {
            public EntityCommandBuffer CommandBuffer;

            public BufferLookup<BenchSeatElement> BenchSeatLookup;
            public ComponentLookup<NodeCapacityComponent> NodeCapacityLookup;

            [ReadOnly]
            public ComponentLookup<NodeSeatSettingsComponent> NodeSeatSettingsLookup;

            [ReadOnly]
            public BenchConfigReference BenchConfigReference;

            private void Execute(Entity entity, ref DestinationComponent destinationComponent, ref NextStateComponent nextStateComponent)
            {
                var destinationNodeEntity = destinationComponent.DestinationNode;
                var hasSeat = NodeSeatSettingsLookup.HasComponent(destinationNodeEntity);

                // Capacity is read before the seat check, so every destination node must carry a
                // capacity component, including nodes without seat settings.
                var nodeCapacityComponent = NodeCapacityLookup[destinationNodeEntity];

                if (hasSeat)
                {
                    // A seat is taken only when the node has room and the pedestrian's state
                    // allows switching to sitting.
                    hasSeat = nodeCapacityComponent.IsAvailable() && nextStateComponent.CanSwitchState(ActionState.Sitting);
                }

                if (hasSeat)
                {
                    nodeCapacityComponent = nodeCapacityComponent.Enter();
                    // The lookup returns a copy. Without writing it back, the entry would not be
                    // counted against the node.
                    NodeCapacityLookup[destinationNodeEntity] = nodeCapacityComponent;
                    nextStateComponent.TryToSetNextState(ActionState.MovingToNextTargetPoint);
                    var benchSettings = NodeSeatSettingsLookup[destinationNodeEntity];
                    var seatsBuffer = BenchSeatLookup[destinationNodeEntity];
                    // The seat index chosen here drives both the entry position and the link
                    // stored below.
                    BenchUtils.EnterAnySeat(entity, ref seatsBuffer, out var index);

                    var enterPos = BenchUtils.GetEnterPosition(index, benchSettings);
                    destinationComponent.Value = enterPos;
                    // Arrival at the entry point uses the configured entry distance instead of the
                    // default.
                    destinationComponent.SetCustomAchieveDistance(BenchConfigReference.Config.Value.EntryDistance);

                    var seatSlotLinkedComponent = new SeatSlotLinkedComponent()
                    {
                        SeatEntity = destinationNodeEntity,
                        SeatIndex = index,
                        EnterSeatPosition = enterPos
                    };

                    // Once played back, this component removes the entity from the query, so it is
                    // not processed twice.
                    CommandBuffer.AddComponent(entity, seatSlotLinkedComponent);
                }
                else
                {
                    // The pedestrian gets its destination swapped back instead of sitting.
                    destinationComponent = destinationComponent.SwapBack();
                }

                CommandBuffer.SetComponentEnabled<HasTargetTag>(entity, true);
                CommandBuffer.RemoveComponent<ProcessEnterSeatNodeTag>(entity);
            }
        }
    }
}
