/*
 * Moves each seated pedestrian's SitState on by at most one step per frame, through a switch whose
 * guards wait on flags. The flags are ProcessEnterSeatNodeTag, SeatAchievedTargetTag,
 * BenchWaitForExitTag and the slot's Exited. Enabled bits and slot fields change at once, while
 * added and removed components go through the begin-simulation command buffer and apply at
 * playback. On leaving, the seat buffer and node capacity are released in place, and
 * ProcessDefaultNodeSystem picks the next destination.
 */
using Rentanix.DotsCity.Simulation.Npc.Navigation;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.Extensions;
using Unity.Entities;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    /// <summary>
    /// Leads a pedestrian that took a bench seat through its sit: at the seat's entry point it sits down, sits for
    /// the bench config's time, gets up once its stand-up animation has left the seat (at once without a skin),
    /// steps back to the entry point, frees the seat and walks on from the bench node.
    /// </summary>
    [UpdateInGroup(typeof(SimulationGroup))]
    [UpdateBefore(typeof(PedestrianStateSystem))]
    [DisableAutoCreation]
    public partial struct PedestrianBenchStateSystem : ISystem
    {
        public void OnCreate(ref SystemState state)
        {
            state.RequireForUpdate(SystemAPI.QueryBuilder().WithAll<SeatSlotLinkedComponent, DestinationComponent>().Build());
            state.RequireForUpdate<BenchConfigReference>();
        }

        public void OnUpdate(ref SystemState state)
        {
            var commandBuffer = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged);
            var timestamp = (float)SystemAPI.Time.ElapsedTime;
            ref var config = ref SystemAPI.GetSingleton<BenchConfigReference>().Config.Value;
            // Seat settings are read-only, while seat buffers and node capacity are writable
            // because a leaving pedestrian frees them.
            var seatSettingsLookup = SystemAPI.GetComponentLookup<NodeSeatSettingsComponent>(true);
            var seatsLookup = SystemAPI.GetBufferLookup<BenchSeatElement>();
            var capacityLookup = SystemAPI.GetComponentLookup<NodeCapacityComponent>();

            // WithPresent lets entities whose SeatAchievedTargetTag or BenchWaitForExitTag is
            // disabled still match, so their enabled bits serve as flags read and flipped here.
            foreach (var (slotRW, destination, nextState, seatAchievedRW, waitForExitRW, worldTransform, entity) in SystemAPI
                .Query<RefRW<SeatSlotLinkedComponent>, RefRW<DestinationComponent>, RefRW<NextStateComponent>, EnabledRefRW<SeatAchievedTargetTag>, EnabledRefRW<BenchWaitForExitTag>, RefRO<LocalToWorld>>()
                .WithPresent<SeatAchievedTargetTag>()
                .WithPresent<BenchWaitForExitTag>()
                .WithEntityAccess())
            {
                ref var slot = ref slotRW.ValueRW;

                switch (slot.SitState)
                {
                    // Once SitState becomes SittingIn, this case can't match again, even though
                    // the tag's removal is only deferred.
                    case SitState.MovingToEnter when state.EntityManager.HasComponent<ProcessEnterSeatNodeTag>(entity):
                        var seatSettings = seatSettingsLookup[slot.SeatEntity];
                        slot.SitState = SitState.SittingIn;
                        slot.SeatPosition = BenchUtils.GetSeatPosition(slot.SeatIndex, seatSettings);
                        slot.SeatRotation = BenchUtils.GetSeatRotation(seatSettings);
                        nextState.ValueRW.TryToSetNextState(ActionState.Sitting);
                        commandBuffer.RemoveComponent<ProcessEnterSeatNodeTag>(entity);
                        // Both movement tags stay until the SittingOut case removes them.
                        commandBuffer.AddComponent<CustomMovementTag>(entity);
                        commandBuffer.AddComponent<BenchCustomMovementTag>(entity);
                        break;
                    case SitState.SittingIn when seatAchievedRW.ValueRO:
                        slot.SitState = SitState.Sitting;
                        // The sit length is random, seeded by timestamp and entity; e.g. at
                        // timestamp 100 with MinSittingTime 5 and MaxSittingTime 15, the
                        // pedestrian gets up between 105 and 115.
                        slot.DeactivateTimestamp = timestamp + UnityMathematicsExtension.GetRandomGen(timestamp, entity, 0).NextFloat(config.MinSittingTime, config.MaxSittingTime);
                        break;
                    // The !waitForExit guard stops this firing again while the stand-up animation
                    // is still running.
                    case SitState.Sitting when !slot.Exited && !waitForExitRW.ValueRO && timestamp >= slot.DeactivateTimestamp:
                        // A skinned pedestrian leaves the seat once its animator has left the sitting animation; one of
                        // the NoSkin type has no HasSkinTag.
                        waitForExitRW.ValueRW = state.EntityManager.HasComponent<HasSkinTag>(entity) && state.EntityManager.IsComponentEnabled<HasSkinTag>(entity);
                        // Without an enabled skin there is no animation to wait for, so Exited is
                        // set here and the next frame takes the Exited case.
                        slot.Exited = !waitForExitRW.ValueRO;

                        if (waitForExitRW.ValueRO)
                        {
                            // Enabled through the command buffer, so the change shows up only when
                            // that buffer plays back.
                            commandBuffer.SetComponentEnabled<ExitCustomAnimationTag>(entity, true);
                        }
                        break;
                    // Doesn't overlap the case above, which needs !Exited.
                    case SitState.Sitting when slot.Exited:
                        slot.SitState = SitState.SittingOut;
                        // Cleared so SittingOut waits for the flag to be set again when the
                        // pedestrian reaches the end of its exit move.
                        seatAchievedRW.ValueRW = false;
                        break;
                    case SitState.SittingOut when seatAchievedRW.ValueRO:
                        slot.SitState = SitState.IdleAfterAchievedExit;
                        seatAchievedRW.ValueRW = false;

                        if (seatsLookup.TryGetBuffer(slot.SeatEntity, out var seats))
                        {
                            // Frees this seat index in the bench's buffer, then releases node
                            // capacity; each step is skipped if the seat entity lacks that data.
                            BenchUtils.LeaveSeat(entity, ref seats, slot.SeatIndex);
                        }

                        if (capacityLookup.TryGetComponent(slot.SeatEntity, out var capacity))
                        {
                            capacityLookup[slot.SeatEntity] = capacity.Leave();
                        }

                        // Removal is deferred, so the entity still matches next frame with
                        // IdleAfterAchievedExit, which no case handles.
                        commandBuffer.RemoveComponent<SeatSlotLinkedComponent>(entity);
                        commandBuffer.RemoveComponent<CustomMovementTag>(entity);
                        commandBuffer.RemoveComponent<BenchCustomMovementTag>(entity);
                        // Chooses the next destination from the node's connections and writes
                        // destination and next state straight into this entity.
                        ProcessDefaultNodeSystem.Process(SystemAPI.GetBufferLookup<NodeConnectionDataElement>(true), SystemAPI.GetComponentLookup<NodeSettingsComponent>(true),
                            capacityLookup, SystemAPI.GetComponentLookup<NodeLightSettingsComponent>(true), SystemAPI.GetComponentLookup<LightHandlerComponent>(true),
                            SystemAPI.GetComponentLookup<LocalToWorld>(true), SystemAPI.GetSingleton<DestinationConfigReference>(), timestamp, entity,
                            ref destination.ValueRW, ref nextState.ValueRW, worldTransform.ValueRO);
                        break;
                }
            }
        }
    }
}
