/*
 * Each late-simulation frame, pedestrians waiting at a crosswalk are checked against cars on the
 * paths linked to their destination node. A moving car that is ahead of its own nose and close
 * enough for its speed makes the pedestrian idle; otherwise the pedestrian is sent to cross the
 * road. OnCreate makes the system run only when matching pedestrians, the traffic obstacle
 * singleton and the crosswalk config all exist. OnUpdate hands read-only lookups and both
 * singletons to a single-threaded entity job chained onto the existing dependency.
 */
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Traffic.Obstacle;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    [BurstCompile]
    [UpdateInGroup(typeof(LateSimulationGroup))]
    public partial struct PedestrianCrosswalkSystem : ISystem
    {
        private EntityQuery updateGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // This query only gates updates. The job selects its own entities from its attributes
            // and Execute parameters.
            updateGroup = SystemAPI.QueryBuilder().WithAll<CrosswalkIdleTag, DestinationComponent, StateComponent>().Build();
            state.RequireForUpdate(updateGroup);
            state.RequireForUpdate<TrafficObstacleSystem.Singleton>();
            state.RequireForUpdate<CrosswalkConfigReference>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var job = new CrosswalkJob()
            {
                SpeedComponentLookup = SystemAPI.GetComponentLookup<SpeedComponent>(true),
                NodeCrosswalkRelatedPathElementLookup = SystemAPI.GetBufferLookup<NodeCrosswalkRelatedPathElement>(true),

                TrafficObstacleSystemSingleton = SystemAPI.GetSingleton<TrafficObstacleSystem.Singleton>(),
                CrosswalkConfigReference = SystemAPI.GetSingleton<CrosswalkConfigReference>()
            };

            state.Dependency = job.Schedule(state.Dependency);
        }

        [WithPresent(typeof(IdleTag))]
        [WithAll(typeof(CrosswalkIdleTag))]
        [BurstCompile]
        private partial struct CrosswalkJob : IJobEntity
        {
            [ReadOnly] public ComponentLookup<SpeedComponent> SpeedComponentLookup;
            [ReadOnly] public BufferLookup<NodeCrosswalkRelatedPathElement> NodeCrosswalkRelatedPathElementLookup;

            /// <summary>
            /// The car hash map inside this singleton is only read here, so container safety checks
            /// are turned off for it.
            /// </summary>
            [ReadOnly][NativeDisableContainerSafetyRestriction] public TrafficObstacleSystem.Singleton TrafficObstacleSystemSingleton;
            [ReadOnly] public CrosswalkConfigReference CrosswalkConfigReference;

            private void Execute(Entity entity,
                ref NextStateComponent nextStateComponent,
                EnabledRefRW<CrosswalkIdleTag> crosswalkIdleTag,
                EnabledRefRW<IdleTag> idleTag,
                ref DestinationComponent destinationComponent,
                in StateComponent stateComponent,
                in LocalTransform transform)
            {
                // When the state reports neither the configured idle action nor crossing,
                // crosswalk handling no longer applies. Both tags are disabled, so the entity
                // drops out of this job.
                if (!stateComponent.HasActionState(nextStateComponent, CrosswalkConfigReference.Config.Value.IdleAction) && !stateComponent.HasActionState(nextStateComponent, ActionState.CrossingTheRoad))
                {
                    crosswalkIdleTag.ValueRW = false;
                    idleTag.ValueRW = false;
                    return;
                }

                bool foundCar = false;

                // A destination node without this buffer skips the car scan, and the road counts
                // as clear.
                if (NodeCrosswalkRelatedPathElementLookup.TryGetBuffer(destinationComponent.DestinationNode, out var nodeCrosswalkBuffer))
                {
                    ref var carHasMap = ref TrafficObstacleSystemSingleton.CarHashMap;

                    for (int i = 0; i < nodeCrosswalkBuffer.Length; i++)
                    {
                        var pathEntity = nodeCrosswalkBuffer[i].PathIndex;

                        if (carHasMap.TryGetFirstValue(pathEntity, out var carHashData, out var iterator))
                        {
                            do
                            {
                                // Cars slower than MinSpeed never block the pedestrian.
                                if (carHashData.Speed < CrosswalkConfigReference.Config.Value.MinSpeed)
                                    continue;

                                // A negative dot product means the pedestrian lies behind the
                                // car's forward direction, so that car is moving away.
                                if (math.dot(math.normalize(transform.Position - carHashData.Position), carHashData.Forward) < 0)
                                    continue;

                                var dist = math.distance(carHashData.Position, transform.Position);
                                // The blocking radius grows with speed. For example, BrakingRate 2
                                // and speed 5 give 10, so the car blocks only when it is closer
                                // than 10.
                                var targetDist = CrosswalkConfigReference.Config.Value.BrakingRate * carHashData.Speed;

                                if (dist < targetDist)
                                {
                                    foundCar = true;
                                    break;
                                }
                            }
                            while (carHasMap.TryGetNextValue(out carHashData, ref iterator));
                        }

                        // One blocking car is enough, so the path loop stops early.
                        if (foundCar)
                            break;
                    }
                }

                if (!foundCar)
                {
                    // A crossing request is made only on the change out of idle. This keeps it
                    // from being sent again every frame.
                    if (idleTag.ValueRW)
                    {
                        idleTag.ValueRW = false;
                        nextStateComponent.TryToSetNextState(ActionState.CrossingTheRoad);
                    }

                    // The crosswalk tag stays on until the pedestrian is farther than
                    // DistanceFromCrosswalk from the previous destination. Until then, a car that
                    // comes later can still stop the crossing.
                    if (math.distance(transform.Position, destinationComponent.PreviousDestination) > CrosswalkConfigReference.Config.Value.DistanceFromCrosswalk)
                        crosswalkIdleTag.ValueRW = false;
                }
                else
                {
                    // The idle action is requested only when idle turns on, not again while the
                    // car is still there.
                    if (!idleTag.ValueRW)
                    {
                        idleTag.ValueRW = true;
                        nextStateComponent.TryToSetNextState(CrosswalkConfigReference.Config.Value.IdleAction);
                    }
                }
            }
        }
    }
}
