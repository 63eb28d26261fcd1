/*
 * Holds public vehicles at stations in two passes each update. The first pass takes cars that
 * request a new target node and have no TrafficPublicIdleComponent, and follows their destination
 * lane node to its linked pedestrian node. If that node is a PublicTraffic station, it records the
 * station and a departure time, sets the IdleNode idle state, zeroes the speed and enables the
 * station's wait-queue tag. The second pass releases every held vehicle whose departure time has
 * passed. Component adds and removes go through one command buffer that plays back at the end, so
 * a vehicle stopped in this update is not seen by the second pass until the next one.
 */
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficPublic
{
    /// <summary>
    /// Public vehicles at their stations: a vehicle reaching a lane node linked to a station
    /// (a PublicTraffic pedestrian node) stops there and idles, and the station's queue is open
    /// (NodeProcessWaitQueueTag) while it stands; it leaves after the station's idle time
    /// (NodeIdleComponent.MinIdleTime), or when its TrainBehaviourBase lets it go.
    /// </summary>
    [UpdateInGroup(typeof(TrafficProcessNodeGroup), OrderFirst = true)]
    [DisableAutoCreation]
    public partial struct TrafficPublicStationSystem : ISystem
    {
        public void OnUpdate(ref SystemState state)
        {
            var now = (float)SystemAPI.Time.ElapsedTime;
            // Structural changes cannot happen while a query is being iterated, so adds and
            // removes are recorded here. Enabling a tag with SetComponentEnabled is not
            // structural, so it runs directly.
            var commandBuffer = new EntityCommandBuffer(Allocator.Temp);
            var entityManager = state.EntityManager;

            // WithPresent matches vehicles whether TrafficIdleTag is enabled or not, so the tag
            // can be written through EnabledRefRW. WithNone skips vehicles that are already held
            // at a station.
            foreach (var (destination, stateComponent, speed, idleTag, entity) in SystemAPI.Query<RefRO<TrafficDestinationComponent>, RefRW<TrafficStateComponent>, RefRW<SpeedComponent>, EnabledRefRW<TrafficIdleTag>>()
                .WithAll<TrafficFixedRouteLinkComponent, CarCapacityComponent, TrafficSwitchTargetNodeRequestTag>()
                .WithPresent<TrafficIdleTag>()
                .WithNone<TrafficPublicIdleComponent>()
                .WithEntityAccess())
            {
                var laneNode = destination.ValueRO.DestinationNode;

                // A lane node without a capacity component has no station link, so the vehicle
                // passes through untouched.
                if (!entityManager.HasComponent<TrafficNodeCapacityComponent>(laneNode))
                {
                    continue;
                }

                var station = entityManager.GetComponentData<TrafficNodeCapacityComponent>(laneNode).PedestrianNodeEntity;

                if (!entityManager.HasComponent<NodeSettingsComponent>(station) || entityManager.GetComponentData<NodeSettingsComponent>(station).NodeType != PedestrianNodeType.PublicTraffic)
                {
                    continue;
                }

                // A station without NodeIdleComponent gives zero idle time, so the vehicle leaves
                // on the next update. For example, now 12.0 with MinIdleTime 5 gives a departure
                // at 17.0.
                var idleTime = entityManager.HasComponent<NodeIdleComponent>(station) ? entityManager.GetComponentData<NodeIdleComponent>(station).MinIdleTime : 0;
                commandBuffer.AddComponent(entity, new TrafficPublicIdleComponent { NodeEntity = station, DepartureTime = now + idleTime });
                // AddIdleState takes the enabled-ref by ref, and foreach iteration variables
                // cannot be passed by ref, so it is copied to a local first.
                var idleTagRW = idleTag;
                stateComponent.ValueRW.AddIdleState(ref idleTagRW, TrafficIdleState.IdleNode);
                speed.ValueRW.Value = 0;

                if (entityManager.HasComponent<NodeProcessWaitQueueTag>(station))
                {
                    entityManager.SetComponentEnabled<NodeProcessWaitQueueTag>(station, true);
                }
            }

            foreach (var (stationIdle, stateComponent, idleTag, entity) in SystemAPI.Query<RefRO<TrafficPublicIdleComponent>, RefRW<TrafficStateComponent>, EnabledRefRW<TrafficIdleTag>>()
                .WithAll<CarCapacityComponent>()
                .WithPresent<TrafficIdleTag>()
                .WithEntityAccess())
            {
                // A DepartureTime of float.MaxValue, as TrainBehaviourBase sets it, keeps the
                // vehicle here until that value is lowered.
                if (stationIdle.ValueRO.DepartureTime > now)
                {
                    continue;
                }

                var idleTagRW = idleTag;
                stateComponent.ValueRW.RemoveIdleState(ref idleTagRW, TrafficIdleState.IdleNode);
                commandBuffer.RemoveComponent<TrafficPublicIdleComponent>(entity);

                if (entityManager.HasComponent<NodeProcessWaitQueueTag>(stationIdle.ValueRO.NodeEntity))
                {
                    entityManager.SetComponentEnabled<NodeProcessWaitQueueTag>(stationIdle.ValueRO.NodeEntity, false);
                }
            }

            // Applies the queued adds and removes once both loops have finished iterating.
            commandBuffer.Playback(state.EntityManager);
        }
    }
}
