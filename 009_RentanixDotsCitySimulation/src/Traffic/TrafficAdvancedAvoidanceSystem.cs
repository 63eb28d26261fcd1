/*
 * Runs a per-car avoidance state machine for driven traffic cars in a parallel Burst job. Each
 * frame it reads the car's raycast obstacle, path position and timers, then advances its
 * AvoidanceState. Decisions are not applied here: they become AvoidanceEventData items on the
 * queue owned by TrafficAvoidanceEventPlaybackSystem's singleton. A Default car with a hornable
 * obstacle ahead may wait for a player obstacle, reverse when too close, move to a parallel lane,
 * or steer round a corner found by CalcCircleDistances; a car that keeps throttle but barely moves
 * for a set time starts collision avoidance instead. Two cars on different paths blocking each
 * other are detected from TrafficObstacleSystem's hash maps and resolved by backing one of them
 * up.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic.Obstacle;
using Rentanix.DotsCity.Simulation.TrafficArea;
using Rentanix.Extensions;
using Rentanix.Gameplay.Road;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using static Rentanix.DotsCity.Simulation.Traffic.TrafficAvoidanceEventPlaybackSystem;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(TrafficSimulationGroup))]
    [UpdateAfter(typeof(TrafficObstacleSystem))]
    [BurstCompile]
    [DisableAutoCreation]
    public partial struct TrafficAdvancedAvoidanceSystem : ISystem
    {
        /// <summary>
        /// Cars that have both a driver and an avoidance component. This query is used only as the
        /// update requirement; the job's own attributes choose the entities it runs on.
        /// </summary>
        private EntityQuery trafficGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            trafficGroup = SystemAPI.QueryBuilder()
                .WithAll<HasDriverTag, TrafficAvoidanceComponent>()
                .Build();

            // OnUpdate, including its singleton reads, is skipped entirely while no car matches
            // trafficGroup.
            state.RequireForUpdate(trafficGroup);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Every component lookup is requested read-only, so the job writes only to the
            // executing car's own components, the enabled bits of its two tags, and the event
            // queue. CurrentTimestamp narrows the world's elapsed time to float, and every timer
            // in the job (NextTime, SavedTimestamp) is compared against it.
            var job = new AvoidanceJob()
            {
                EventQueue = SystemAPI.GetSingleton<TrafficAvoidanceEventPlaybackSystem.Singleton>().EventQueue.AsParallelWriter(),

                Graph = SystemAPI.GetSingleton<PathGraphSystem.Singleton>(),

                TrafficCollisionConfigReference = SystemAPI.GetSingleton<TrafficCollisionConfigReference>(),
                TrafficAreaAlignedTagLookup = SystemAPI.GetComponentLookup<TrafficAreaAlignedTag>(true),
                BoundsComponentLookup = SystemAPI.GetComponentLookup<BoundsComponent>(true),
                LocalToWorldLookup = SystemAPI.GetComponentLookup<LocalToWorld>(true),
                TrafficCustomDestinationLookup = SystemAPI.GetComponentLookup<TrafficCustomDestinationComponent>(true),
                TrafficChangingLaneEventTagLookup = SystemAPI.GetComponentLookup<TrafficChangingLaneEventTag>(true),
                TrafficObstacleLookup = SystemAPI.GetComponentLookup<TrafficObstacleTag>(true),
                VehicleInputReaderLookup = SystemAPI.GetComponentLookup<VehicleInputReader>(true),

                TrafficAvoidanceConfigReference = SystemAPI.GetSingleton<TrafficAvoidanceConfigReference>(),

                ObstacleSystemSingleton = SystemAPI.GetSingleton<TrafficObstacleSystem.Singleton>(),
                CurrentTimestamp = (float)state.WorldUnmanaged.Time.ElapsedTime,
            };

            // Scheduled in parallel across chunks and chained on the incoming dependency; the
            // queue's parallel writer lets several worker threads append events in the same run.
            state.Dependency = job.ScheduleParallel(state.Dependency);
        }

        [WithAll(typeof(TrafficTag), typeof(HasDriverTag))]
        [WithPresent(typeof(TrafficCustomRaycastTargetTag), typeof(TrafficAvoidanceTag))]
        [WithNone(typeof(TrafficPlayerControlTag), typeof(TrafficInitTag), typeof(TrafficCustomMovementTag), typeof(TrafficCollidedTag))]
        [BurstCompile]
        public partial struct AvoidanceJob : IJobEntity
        {
            /// <summary>
            /// Container safety checks are disabled on the queue so that all worker threads can
            /// enqueue through the same parallel writer; Execute only appends to it and never reads
            /// it.
            /// </summary>
            [NativeDisableContainerSafetyRestriction]
            public UnsafeQueue<AvoidanceEventData>.ParallelWriter EventQueue;

            [ReadOnly]
            public PathGraphSystem.Singleton Graph;

            [ReadOnly]
            public TrafficCollisionConfigReference TrafficCollisionConfigReference;

            [ReadOnly]
            public ComponentLookup<TrafficAreaAlignedTag> TrafficAreaAlignedTagLookup;

            [ReadOnly]
            public ComponentLookup<BoundsComponent> BoundsComponentLookup;

            [ReadOnly]
            public ComponentLookup<LocalToWorld> LocalToWorldLookup;

            [ReadOnly]
            public ComponentLookup<TrafficCustomDestinationComponent> TrafficCustomDestinationLookup;

            [ReadOnly]
            public ComponentLookup<TrafficChangingLaneEventTag> TrafficChangingLaneEventTagLookup;

            [ReadOnly]
            public ComponentLookup<TrafficObstacleTag> TrafficObstacleLookup;

            [ReadOnly]
            public ComponentLookup<VehicleInputReader> VehicleInputReaderLookup;

            [ReadOnly]
            public TrafficAvoidanceConfigReference TrafficAvoidanceConfigReference;

            /// <summary>
            /// Supplies CarHashMap and CarObstacleHashMap, the per-path and per-entity car
            /// snapshots used by cyclic-obstacle detection and by CheckBackwardAvailability.
            /// </summary>
            [ReadOnly]
            public TrafficObstacleSystem.Singleton ObstacleSystemSingleton;

            /// <summary>
            /// Elapsed world time in seconds, the same value for every car in one run of the job.
            /// </summary>
            [ReadOnly]
            public float CurrentTimestamp;

            /// <summary>
            /// Keyed by global path index, with one value per car on that path;
            /// CheckBackwardAvailability walks all values stored under one key.
            /// </summary>
            private NativeParallelMultiHashMap<int, CarHashData> CarHashMap => ObstacleSystemSingleton.CarHashMap;
            /// <summary>
            /// Keyed by car entity; each value holds that car's path index, its distance to the end
            /// of its path, and the entity it treats as its obstacle.
            /// </summary>
            private NativeParallelHashMap<Entity, CarHashData> CarObstacleHashMap => ObstacleSystemSingleton.CarObstacleHashMap;

            /// <summary>
            /// Runs once per qualifying car. The first switch advances the current AvoidanceState:
            /// states that return there skip everything below, and states that break continue to
            /// the hornable-obstacle analysis and then to the stuck-timer check. A new obstacle
            /// avoidance, lane change, reverse or player wait can start only when the state is
            /// Default or when trafficAvoidanceComponent.RecalcObstacle is set.
            /// </summary>
            private void Execute(
                Entity entity,
                ref TrafficObstacleComponent trafficObstacleComponent,
                ref TrafficAvoidanceComponent trafficAvoidanceComponent,
                ref TrafficPathComponent trafficPathComponent,
                ref TrafficRaycastObstacleComponent trafficRaycastObstacleComponent,
                ref TrafficDestinationComponent destinationComponent,
                EnabledRefRW<TrafficCustomRaycastTargetTag> trafficCustomRaycastTargetTag,
                EnabledRefRW<TrafficAvoidanceTag> trafficAvoidanceTag,
                in TrafficLightDataComponent trafficLightDataComponent,
                in LocalTransform transform)
            {
                // Both flags can become true only outside the Default state.
                // playerCustomDestination is set when the car carries a
                // TrafficCustomDestinationComponent, and playerInsideTrigger when that component
                // also reports Passed; most states treat Passed as the end of their current
                // manoeuvre.
                bool playerInsideTrigger = false;
                bool playerCustomDestination = false;

                // Stays at its default value when the lookup is skipped, so DestinationState in
                // the ObstacleAvoidance case comes from the real component only when
                // playerInsideTrigger is true.
                TrafficCustomDestinationComponent destinationData = default;

                if (trafficAvoidanceComponent.State != AvoidanceState.Default && TrafficCustomDestinationLookup.TryGetComponent(entity, out destinationData))
                {
                    playerCustomDestination = true;

                    if (destinationData.Passed)
                    {
                        playerInsideTrigger = true;
                    }
                }

                // Read with the indexer and no presence check, so every car this job runs on must
                // have a BoundsComponent.
                var boundsComponent = BoundsComponentLookup[entity];

                switch (trafficAvoidanceComponent.State)
                {
                    case AvoidanceState.Default:
                        {
                            if (playerInsideTrigger)
                            {
                                trafficRaycastObstacleComponent.IgnoreTarget = false;
                            }
                            else
                            {
                                // Outside a finished manoeuvre, the raycast target is ignored
                                // while it is farther than ReverseDistanceToObstacle. For example,
                                // with 2.5 configured, a target at 4 is ignored and one at 2 is
                                // not. Several states below repeat this rule while they wait.
                                trafficRaycastObstacleComponent.IgnoreTarget = (trafficRaycastObstacleComponent.Distance > TrafficCollisionConfigReference.Config.Value.ReverseDistanceToObstacle);
                            }

                            // Cyclic-obstacle check. Both this car and the entity named by its
                            // TrafficObstacleComponent must be present in the per-entity snapshot
                            // before the indexer reads their values.
                            if (CarObstacleHashMap.ContainsKey(trafficObstacleComponent.ObstacleEntity) && CarObstacleHashMap.ContainsKey(entity))
                            {
                                var carHashData = CarObstacleHashMap[entity];
                                var obstacleCarHashData = CarObstacleHashMap[trafficObstacleComponent.ObstacleEntity];

                                // A cycle means the two cars are on different paths and each one's
                                // snapshot names the other as its obstacle. Resolution runs only
                                // when ResolveCyclicObstacle is enabled in the avoidance config.
                                if (carHashData.PathIndex != obstacleCarHashData.PathIndex
                                    && obstacleCarHashData.ObstacleEntity == entity
                                    && carHashData.ObstacleEntity == obstacleCarHashData.Entity
                                    && TrafficAvoidanceConfigReference.Config.Value.ResolveCyclicObstacle)
                                {
                                    // A smaller DistanceToEnd means further along the path. If the
                                    // obstacle is further along, this car backs up whenever its
                                    // own backward space is free. Otherwise it backs up only when
                                    // it has space and the obstacle does not. Given the same
                                    // snapshot, at most one car of the pair qualifies, because
                                    // each car runs the mirror of this test.
                                    bool obstacleIsFurther = obstacleCarHashData.DistanceToEnd < carHashData.DistanceToEnd;

                                    bool nextAllowed = false;

                                    // currentDestination is the free point behind this car that it
                                    // would reverse to. It is computed even when the obstacle's
                                    // result decides the outcome.
                                    bool currentResult = CheckBackwardAvailability(carHashData.PathIndex, carHashData, out var currentDestination);

                                    if (obstacleIsFurther)
                                    {
                                        nextAllowed = currentResult;
                                    }
                                    else
                                    {
                                        // Only the obstacle's availability is needed here; its
                                        // destination is discarded.
                                        bool obstacleResult = CheckBackwardAvailability(obstacleCarHashData.PathIndex, obstacleCarHashData, out var obstacleDestination);

                                        if (currentResult && !obstacleResult)
                                        {
                                            nextAllowed = true;
                                        }
                                    }

                                    if (nextAllowed)
                                    {
                                        // Marks the obstacle as ignored for avoidance while the
                                        // reverse runs; CyclicObstacleAvoidance sets IgnoreType
                                        // back to None when it completes.
                                        trafficObstacleComponent.IgnoreType = IgnoreType.Avoidance;

                                        // Reverses toward the free point behind the car, steering
                                        // by the backward bounds point, until within
                                        // CustomAchieveDistance.
                                        EventQueue.Enqueue(new AvoidanceEventData
                                        {
                                            Entity = entity,
                                            Destination = currentDestination,
                                            CustomProcess = true,
                                            ReverseMovement = true,
                                            VehicleBoundsPoint = VehicleBoundsPoint.BackwardPoint,
                                            AchieveDistance = TrafficAvoidanceConfigReference.Config.Value.CustomAchieveDistance
                                        });

                                        trafficAvoidanceComponent.State = AvoidanceState.CyclicObstacleAvoidance;
                                        // Returning here skips the hornable-obstacle and stuck
                                        // checks for this frame.
                                        return;
                                    }
                                }
                            }

                            break;
                        }
                    // Entered from the cyclic resolution above, or from a stuck trigger in Default
                    // at the end of Execute. It finishes only when a custom destination exists and
                    // reports Passed. The raycast target is then restored, a RemoveComponent event
                    // is queued, and IgnoreType and State return to None and Default. Until then
                    // the distance rule for IgnoreTarget applies and the case falls through to the
                    // checks below.
                    case AvoidanceState.CyclicObstacleAvoidance:
                        {
                            bool ignoreCompleted = false;
                            bool playerCustomDestinationWait = false;

                            if (playerCustomDestination)
                            {
                                playerCustomDestinationWait = true;

                                if (!ignoreCompleted)
                                {
                                    ignoreCompleted = playerInsideTrigger;
                                }
                            }

                            if (!ignoreCompleted)
                            {
                                trafficRaycastObstacleComponent.IgnoreTarget = (trafficRaycastObstacleComponent.Distance > TrafficCollisionConfigReference.Config.Value.ReverseDistanceToObstacle);
                            }

                            if (ignoreCompleted)
                            {
                                trafficRaycastObstacleComponent.IgnoreTarget = false;

                                if (playerCustomDestinationWait)
                                {
                                    EventQueue.Enqueue(new AvoidanceEventData
                                    {
                                        Entity = entity,
                                        EventType = EventType.RemoveComponent
                                    });
                                }

                                trafficObstacleComponent.IgnoreType = IgnoreType.None;
                                trafficAvoidanceComponent.State = AvoidanceState.Default;
                            }

                            break;
                        }
                    // Entered when the car came too close to a hornable obstacle and SetReverse
                    // queued a backward move. On Passed, State returns to the value saved in
                    // PreviousState, NextTime is pushed by PostActivationDelay, and the stuck
                    // clock restarts at the current position. The case always returns, so a
                    // reversing car never runs the later checks.
                    case AvoidanceState.ReverseClose:
                        {
                            if (playerInsideTrigger)
                            {
                                trafficRaycastObstacleComponent.IgnoreTarget = false;
                                IgnoreCollisionAvoidance(ref trafficAvoidanceComponent);
                                // A forced restart, so the stuck timer measures from the end of
                                // the reverse, not from before it.
                                ResetTimings(ref trafficAvoidanceComponent, in transform, CurrentTimestamp, true);

                                trafficAvoidanceComponent.State = trafficAvoidanceComponent.PreviousState;

                                EventQueue.Enqueue(new AvoidanceEventData
                                {
                                    Entity = entity,
                                    EventType = EventType.RemoveComponent
                                });
                            }
                            else
                            {
                                trafficRaycastObstacleComponent.IgnoreTarget = (trafficRaycastObstacleComponent.Distance > TrafficCollisionConfigReference.Config.Value.ReverseDistanceToObstacle);
                            }

                            return;
                        }
                    // Entered from CollisionAvoidance after a stuck ResumeToTarget, with
                    // PreviousState still ResumeToTarget. On Passed that state is restored, and a
                    // new resume target is queued from the stored Dst rather than from
                    // ObstaclePos.
                    case AvoidanceState.RetryStuckResume:
                        {
                            if (playerInsideTrigger)
                            {
                                trafficRaycastObstacleComponent.IgnoreTarget = false;
                                IgnoreCollisionAvoidance(ref trafficAvoidanceComponent);
                                trafficAvoidanceComponent.State = trafficAvoidanceComponent.PreviousState;

                                SetResumeTarget(entity, ref trafficAvoidanceComponent, trafficPathComponent, destinationComponent, trafficAvoidanceComponent.Dst);
                            }
                            else
                            {
                                trafficRaycastObstacleComponent.IgnoreTarget = (trafficRaycastObstacleComponent.Distance > TrafficCollisionConfigReference.Config.Value.ReverseDistanceToObstacle);
                            }

                            break;
                        }
                    // Entered when the stuck timer fired in a state other than Default; Default is
                    // redirected to CyclicObstacleAvoidance. On Passed, the next step depends on
                    // PreviousState, the state the car was in when it got stuck. State is set to
                    // Default first, so the final else branch leaves it there.
                    case AvoidanceState.CollisionAvoidance:
                        {
                            if (playerInsideTrigger)
                            {
                                trafficAvoidanceComponent.State = AvoidanceState.Default;

                                trafficRaycastObstacleComponent.IgnoreTarget = false;
                                IgnoreCollisionAvoidance(ref trafficAvoidanceComponent);

                                if (trafficAvoidanceComponent.PreviousState == AvoidanceState.WaitingForChange)
                                {
                                    trafficAvoidanceComponent.State = trafficAvoidanceComponent.PreviousState;
                                }
                                else if (trafficAvoidanceComponent.PreviousState == AvoidanceState.ObstacleAvoidance)
                                {
                                    trafficAvoidanceComponent.State = trafficAvoidanceComponent.PreviousState;

                                    trafficAvoidanceComponent.RetryCount++;
                                    // Each retry moves the lateral target further out along the
                                    // stored avoidance direction. For example, Dst (2,0,10),
                                    // AvoidanceDir (1,0,0) and LateralRetryOffset 0.5 give
                                    // (2.5,0,10), then (3,0,10) on the next retry. Dst is stored
                                    // before the limit check, so it keeps the shifted point even
                                    // when retries run out.
                                    var newDst = trafficAvoidanceComponent.Dst + trafficAvoidanceComponent.AvoidanceDir * TrafficCollisionConfigReference.Config.Value.LateralRetryOffset;

                                    trafficAvoidanceComponent.Dst = newDst;

                                    // A MaxRetryCount of 0 means no limit. With a limit of 3,
                                    // retries 1 to 3 each issue a new corner, and the fourth
                                    // resets RetryCount and switches to RecalcObstacle.
                                    if (TrafficCollisionConfigReference.Config.Value.MaxRetryCount == 0 || trafficAvoidanceComponent.RetryCount <= TrafficCollisionConfigReference.Config.Value.MaxRetryCount)
                                    {
                                        SetAvoidanceCorner(entity, ref trafficAvoidanceComponent, trafficAvoidanceComponent.AvoidanceDir, newDst);
                                    }
                                    else
                                    {
                                        trafficAvoidanceComponent.RetryCount = 0;
                                        trafficAvoidanceComponent.State = AvoidanceState.RecalcObstacle;
                                    }
                                }
                                else if (trafficAvoidanceComponent.PreviousState == AvoidanceState.ResumeToTarget)
                                {
                                    // Retry point ahead of the car and toward the side it avoided
                                    // on. With LeftAvoidance, position (0,0,0), forward +Z, right
                                    // +X, ReturnRetryDistance 4 and LateralRetryOffset 1, dest is
                                    // (-1,0,4).
                                    var direction = trafficAvoidanceComponent.LeftAvoidance ? -1 : 1;
                                    var dest = transform.Position + transform.Forward() * TrafficCollisionConfigReference.Config.Value.ReturnRetryDistance + direction * TrafficCollisionConfigReference.Config.Value.LateralRetryOffset * transform.Right();

                                    trafficAvoidanceComponent.RetryCount++;

                                    if (TrafficCollisionConfigReference.Config.Value.MaxRetryCount == 0 || trafficAvoidanceComponent.RetryCount <= TrafficCollisionConfigReference.Config.Value.MaxRetryCount)
                                    {
                                        SetAvoidanceCorner(entity, ref trafficAvoidanceComponent, trafficAvoidanceComponent.AvoidanceDir, dest);
                                        // PreviousState stays ResumeToTarget here, so finishing
                                        // this retry in RetryStuckResume restores ResumeToTarget.
                                        trafficAvoidanceComponent.State = AvoidanceState.RetryStuckResume;
                                    }
                                    else
                                    {
                                        trafficAvoidanceComponent.RetryCount = 0;
                                        trafficAvoidanceComponent.State = AvoidanceState.RecalcObstacle;
                                    }
                                }
                                else
                                {
                                    // Any other previous state ends avoidance. The removal event
                                    // is queued, both enabled tags are cleared, and PreviousState
                                    // is reset.
                                    EventQueue.Enqueue(new AvoidanceEventData
                                    {
                                        Entity = entity,
                                        EventType = EventType.RemoveComponent
                                    });

                                    trafficAvoidanceTag.ValueRW = false;
                                    trafficCustomRaycastTargetTag.ValueRW = false;

                                    trafficAvoidanceComponent.PreviousState = AvoidanceState.Default;
                                }
                            }
                            else
                            {
                                trafficRaycastObstacleComponent.IgnoreTarget = (trafficRaycastObstacleComponent.Distance > TrafficCollisionConfigReference.Config.Value.ReverseDistanceToObstacle);
                            }

                            return;
                        }
                    // The car is steering toward the corner set by SetAvoidanceCorner. On Passed,
                    // the raycast direction returns to Default, and if the destination is Achieved
                    // the car switches to ResumeToTarget with a return point derived from
                    // ObstaclePos. Without Passed, each time NextTime elapses while the raycast
                    // still reports the same obstacle, the corner moves one LateralRetryOffset
                    // further along AvoidanceDir and NextTime moves on by PostActivationDelay.
                    case AvoidanceState.ObstacleAvoidance:
                        {
                            if (playerInsideTrigger)
                            {
                                trafficRaycastObstacleComponent.RaycastDirFlags = RaycastDirFlags.Default;

                                if (destinationData.DestinationState == DestinationState.Achieved)
                                {
                                    trafficAvoidanceComponent.State = AvoidanceState.ResumeToTarget;

                                    ResetTimings(ref trafficAvoidanceComponent, in transform, CurrentTimestamp, true);
                                    SetResumeTarget(entity, ref trafficAvoidanceComponent, trafficPathComponent, destinationComponent, trafficAvoidanceComponent.ObstaclePos);
                                }
                            }
                            else if (CurrentTimestamp >= trafficAvoidanceComponent.NextTime)
                            {
                                if (trafficAvoidanceComponent.ObstacleEntity == trafficRaycastObstacleComponent.ObstacleEntity)
                                {
                                    IgnoreCollisionAvoidance(ref trafficAvoidanceComponent);
                                    trafficAvoidanceComponent.State = AvoidanceState.ObstacleAvoidance;

                                    var dir = trafficAvoidanceComponent.AvoidanceDir;

                                    var newCorner = trafficAvoidanceComponent.Dst + dir * TrafficCollisionConfigReference.Config.Value.LateralRetryOffset;

                                    SetAvoidanceCorner(entity, ref trafficAvoidanceComponent, trafficAvoidanceComponent.AvoidanceDir, newCorner);
                                }
                            }

                            break;
                        }
                    // When the return point is reached, the car goes back to normal path
                    // following. Tags, both states and the custom destination are cleared. The
                    // path component is then pointed at the node nearest the car, on the current
                    // path or, when NextPath is set, on the next path.
                    case AvoidanceState.ResumeToTarget:
                        {
                            if (playerInsideTrigger)
                            {
                                trafficCustomRaycastTargetTag.ValueRW = false;
                                trafficAvoidanceTag.ValueRW = false;
                                trafficAvoidanceComponent.State = AvoidanceState.Default;
                                trafficAvoidanceComponent.PreviousState = AvoidanceState.Default;

                                EventQueue.Enqueue(new AvoidanceEventData
                                {
                                    Entity = entity,
                                    EventType = EventType.RemoveComponent
                                });

                                var nextPath = trafficAvoidanceComponent.NextPath;

                                var globalIndex = nextPath ? destinationComponent.NextGlobalPathIndex : trafficPathComponent.CurrentGlobalPathIndex;

                                Graph.GetClosestPoint(globalIndex, transform.Position, out var localNodeIndex);

                                // Clamped to 1 so that localNodeIndex - 1 below is a valid
                                // previous node; the car then aims along the segment from node 0
                                // to node 1.
                                if (localNodeIndex == 0)
                                {
                                    localNodeIndex = 1;
                                }

                                trafficPathComponent.LocalPathNodeIndex = localNodeIndex;

                                var prevNode = Graph.GetPathNodeData(globalIndex, localNodeIndex - 1).Position;
                                var currentNode = Graph.GetPathNodeData(globalIndex, localNodeIndex).Position;

                                // The new waypoint keeps the car's lane LateralOffset on the
                                // segment that ends at the chosen node.
                                trafficPathComponent.DestinationWayPoint = TrafficTargetUtils.GetLateralPoint(prevNode, currentNode, trafficPathComponent.LateralOffset);
                                trafficPathComponent.CurrentGlobalPathIndex = globalIndex;

                                // After moving onto the next path nothing further is queued. The
                                // destination becomes the end of that path, and the next-node
                                // fields are cleared to Entity.Null and -1.
                                if (nextPath)
                                {
                                    destinationComponent.Destination = Graph.GetEndPosition(globalIndex);
                                    destinationComponent.NextDestinationNode = Entity.Null;
                                    destinationComponent.NextGlobalPathIndex = -1;
                                }

                                ResetTimings(ref trafficAvoidanceComponent, in transform, CurrentTimestamp, true);
                            }

                            break;
                        }
                    // NextTime was set one second after the lane-change event was queued. When it
                    // elapses, an enabled TrafficChangingLaneEventTag moves the car to
                    // WaitingForChange. Otherwise the ChangeLander flag is added and the car
                    // returns to Default after PostActivationDelay. The case always returns.
                    case AvoidanceState.ChangeLane:
                        {
                            if (CurrentTimestamp >= trafficAvoidanceComponent.NextTime)
                            {
                                if (TrafficChangingLaneEventTagLookup.HasComponent(entity) && TrafficChangingLaneEventTagLookup.IsComponentEnabled(entity))
                                {
                                    trafficAvoidanceComponent.State = AvoidanceState.WaitingForChange;
                                    return;
                                }

                                trafficAvoidanceComponent.Flags = trafficAvoidanceComponent.Flags.AddFlag(AvoidanceFlags.ChangeLander);

                                trafficAvoidanceComponent.State = AvoidanceState.Default;
                                IgnoreCollisionAvoidance(ref trafficAvoidanceComponent);
                            }

                            return;
                        }
                    // Waits until TrafficChangingLaneEventTag is disabled, then returns to Default
                    // with the post-activation delay.
                    case AvoidanceState.WaitingForChange:
                        {
                            if (!TrafficChangingLaneEventTagLookup.IsComponentEnabled(entity))
                            {
                                trafficAvoidanceComponent.State = AvoidanceState.Default;
                                IgnoreCollisionAvoidance(ref trafficAvoidanceComponent);
                            }
                            break;
                        }
                    // Waits up to PlayerWaitDuration for a player obstacle to move. The wait ends
                    // early when the raycast loses its obstacle or reports a different non-null
                    // entity; the IsPlayer flag is then cleared as well. When the wait ends either
                    // way, the car returns to Default and the stuck clock starts if it was unset.
                    case AvoidanceState.WaitForPlayer:
                        {
                            bool resetCondition = false;

                            resetCondition = !trafficRaycastObstacleComponent.HasObstacle 
                                || ((trafficRaycastObstacleComponent.ObstacleEntity != Entity.Null) && trafficRaycastObstacleComponent.ObstacleEntity != trafficAvoidanceComponent.ObstacleEntity);

                            if (resetCondition)
                            {
                                trafficAvoidanceComponent.Flags = trafficAvoidanceComponent.Flags.RemoveFlag(AvoidanceFlags.IsPlayer);
                            }

                            if (CurrentTimestamp >= trafficAvoidanceComponent.NextTime || resetCondition)
                            {
                                trafficAvoidanceComponent.State = AvoidanceState.Default;
                                IgnoreCollisionAvoidance(ref trafficAvoidanceComponent);
                                ResetTimings(ref trafficAvoidanceComponent, in transform, CurrentTimestamp);
                            }
                            else
                            {
                                // Still waiting: every check below is skipped this frame.
                                return;
                            }

                            break;
                        }
                }

                // Cars with TrafficAreaAlignedTag never treat an obstacle as hornable, and they
                // use a tighter, longer stuck rule further down.
                bool isAlignedCar = TrafficAreaAlignedTagLookup.HasComponent(entity);

                bool isHornableObstacle = false;
                var trafficObstacleType = TrafficObstacleType.Dynamic;

                LocalToWorld obstacleTransform = default;

                // Only considered in Default state with a raycast hit. An obstacle qualifies when
                // it has an enabled TrafficObstacleTag, whose ObstacleType is kept for the player
                // check later. It also qualifies when it is a vehicle with zero throttle facing
                // against this car.
                if (!isAlignedCar
                    && trafficAvoidanceComponent.State == AvoidanceState.Default
                    && trafficRaycastObstacleComponent.HasObstacle)
                {
                    if (TrafficObstacleLookup.TryGetComponent(trafficRaycastObstacleComponent.ObstacleEntity, out var trafficObstacle) && TrafficObstacleLookup.IsComponentEnabled(trafficRaycastObstacleComponent.ObstacleEntity))
                    {
                        isHornableObstacle = true;
                        trafficObstacleType = trafficObstacle.ObstacleType;
                    }
                    else if (VehicleInputReaderLookup.TryGetComponent(trafficRaycastObstacleComponent.ObstacleEntity, out var inputReader) && inputReader.Throttle == 0)
                    {
                        // Counts only when the two forward vectors are more than 90 degrees apart,
                        // so their dot product is negative, as with an oncoming car.
                        obstacleTransform = LocalToWorldLookup[trafficRaycastObstacleComponent.ObstacleEntity];

                        // Check is backward obstacle.
                        if (math.dot(transform.Forward(), obstacleTransform.Forward) < 0)
                        {
                            isHornableObstacle = true;
                        }
                    }
                }

                // Closer to the path end than DistanceToEndCheckLight, an obstacle stays hornable
                // only while the target node's light is Red or RedYellow; under any other light
                // state the flag is dropped.
                if (isHornableObstacle && destinationComponent.DistanceToEndOfPath < TrafficCollisionConfigReference.Config.Value.DistanceToEndCheckLight)
                {
                    if (trafficLightDataComponent.LightStateOfTargetNode != LightState.Red &&
                        trafficLightDataComponent.LightStateOfTargetNode != LightState.RedYellow)
                    {
                        isHornableObstacle = false;
                    }
                }

                float3 hitPoint = default;

                // Has collision obstacle.
                if (isHornableObstacle)
                {
                    trafficRaycastObstacleComponent.IgnoreTarget = false;

                    obstacleTransform = LocalToWorldLookup[trafficRaycastObstacleComponent.ObstacleEntity];

                    hitPoint = obstacleTransform.Position;

                    // Unit vector from this car to the obstacle. Its dot with the car's forward
                    // must exceed -0.3, so the obstacle must lie within about 107 degrees of
                    // straight ahead; anything further behind cancels avoidance.
                    float3 normalDirection = math.normalize(obstacleTransform.Position - transform.Position);

                    // Has availability to perfom avoidance
                    isHornableObstacle = math.dot(normalDirection, transform.Forward()) > -0.3f;

                    // Within 10 units of the path end, the destination must not lie behind the
                    // obstacle, checked against the same -0.3 limit. If it does, avoidance is
                    // cancelled and the raycast target is ignored.
                    if (isHornableObstacle && destinationComponent.DistanceToEndOfPath < 10)
                    {
                        float3 dirToDestinationEnd = math.normalize(destinationComponent.Destination - hitPoint);

                        isHornableObstacle = math.dot(dirToDestinationEnd, transform.Forward()) > -0.3f;

                        if (!isHornableObstacle)
                        {
                            trafficRaycastObstacleComponent.IgnoreTarget = true;
                        }
                    }
                }
                else if (trafficAvoidanceComponent.State == AvoidanceState.Default)
                {
                    // No hornable obstacle in Default state, so the raycast target is no longer
                    // ignored.
                    trafficRaycastObstacleComponent.IgnoreTarget = false;
                }

                // Entered for a fresh hornable obstacle or for a recalculation requested through
                // RecalcObstacle. A recalculation uses the stored ObstacleEntity instead of the
                // current raycast hit, and falls back to Default when that entity has no
                // LocalToWorld.
                if (isHornableObstacle || trafficAvoidanceComponent.RecalcObstacle)
                {
                    var currentObstacleEntity = trafficRaycastObstacleComponent.ObstacleEntity;

                    if (!trafficAvoidanceComponent.RecalcObstacle)
                    {
                        trafficAvoidanceComponent.ObstacleEntity = currentObstacleEntity;
                    }
                    else
                    {
                        currentObstacleEntity = trafficAvoidanceComponent.ObstacleEntity;

                        if (LocalToWorldLookup.TryGetComponent(currentObstacleEntity, out var hornedVehicleTransform))
                        {
                            currentObstacleEntity = trafficAvoidanceComponent.ObstacleEntity;
                            obstacleTransform = hornedVehicleTransform;
                            hitPoint = obstacleTransform.Position;
                        }
                        else
                        {
                            trafficAvoidanceComponent.State = AvoidanceState.Default;
                            return;
                        }
                    }

                    // An obstacle without bounds is treated as having extents (1, 3, 1).
                    if (!BoundsComponentLookup.TryGetComponent(currentObstacleEntity, out var hitVehicleBounds))
                    {
                        hitVehicleBounds = new BoundsComponent
                        {
                            Extents = new Vector3(1, 3, 1),
                        };
                    }

                    // The circle around the obstacle reaches its corner, offset by half its length
                    // along its forward axis and half its width along its right axis. With unit
                    // orthogonal axes and the fallback extents, radius = sqrt(1 + 1) ≈ 1.41.
                    float3 hornedCenterPoint = hitPoint + obstacleTransform.Forward * hitVehicleBounds.Extents.z + obstacleTransform.Right * hitVehicleBounds.Extents.x;

                    float radius = math.distance(hitPoint, hornedCenterPoint);

                    // Yields how far the circle extends to the left and to the right of the
                    // current path line, plus the tangent point on each side.
                    CalcCircleDistances(trafficPathComponent, Graph, hitPoint, radius, out var cornerDistanceLeft, out var cornerDistanceRight, out var hitCornerLeft, out var hitCornerRight);

                    // This applies only to a player obstacle not yet waited for, and only when
                    // PlayerWaitDuration is positive; such an obstacle gets the IsPlayer flag. If
                    // even the smaller side overlap exceeds PlayerMinOverlap, the car enters
                    // WaitForPlayer until PlayerWaitDuration has passed instead of steering.
                    if (!trafficAvoidanceComponent.RecalcObstacle && trafficObstacleType == TrafficObstacleType.Player && !trafficAvoidanceComponent.WaitedForPlayer)
                    {
                        if (TrafficCollisionConfigReference.Config.Value.PlayerWaitDuration > 0)
                        {
                            trafficAvoidanceComponent.Flags = trafficAvoidanceComponent.Flags.AddFlag(AvoidanceFlags.IsPlayer);

                            if (math.min(cornerDistanceLeft, cornerDistanceRight) > TrafficCollisionConfigReference.Config.Value.PlayerMinOverlap)
                            {
                                trafficAvoidanceComponent.State = AvoidanceState.WaitForPlayer;
                                trafficAvoidanceComponent.NextTime = CurrentTimestamp + TrafficCollisionConfigReference.Config.Value.PlayerWaitDuration;
                                return;
                            }
                        }
                    }

                    var vehicleForwardPoint = boundsComponent.ForwardPoint(transform.Position, transform.Forward());
                    // Free gap between this car's front and the obstacle's near end: the distance
                    // from the front point to the obstacle centre, minus the obstacle's half
                    // length. For example, a distance of 5 with Extents.z 2 leaves 3.
                    var obstacleFlatLeft = math.distance(hitPoint, vehicleForwardPoint) - hitVehicleBounds.Extents.z;

                    // Handling stuck
                    if (obstacleFlatLeft < TrafficCollisionConfigReference.Config.Value.MaxDistanceToObstacle)
                    {
                        // Too close to steer round, so the car reverses. The current state is
                        // saved in PreviousState so that ReverseClose can restore it.
                        SetReverse(entity, transform, boundsComponent);

                        trafficAvoidanceComponent.PreviousState = trafficAvoidanceComponent.State;
                        trafficAvoidanceComponent.State = AvoidanceState.ReverseClose;
                        return;
                    }
                    else if (Graph.GetPathData(trafficPathComponent.CurrentGlobalPathIndex).ParallelCount > 0 && !trafficAvoidanceComponent.ChangeFailed)
                    {
                        // A lane change is tried only when the current path has parallel paths and
                        // ChangeFailed is not set. lateralSpace is the distance between the start
                        // points of the current path and the first parallel path, minus
                        // LaneGapLateral. For example, start points 3.5 apart and a gap of 0.5
                        // give 3.
                        var parallelPaths = Graph.GetParallelPaths(trafficPathComponent.CurrentGlobalPathIndex, false);

                        var currentPathStart = Graph.GetStartPosition(trafficPathComponent.CurrentGlobalPathIndex);
                        var parallelPathStart = Graph.GetStartPosition(parallelPaths[0]);

                        float lateralSpace = math.distance(currentPathStart, parallelPathStart) - TrafficCollisionConfigReference.Config.Value.LaneGapLateral;
                        float vehicleHalfWidth = boundsComponent.Extents.x;

                        int parallelPickIndex = -1;

                        // With one parallel path, the left overlap is tested when HasParallelLane
                        // returns true for a true argument, otherwise the right one. The lane is
                        // usable when lateralSpace minus that overlap still exceeds the car's half
                        // width and the overlap is at least MinOffsetToChangeLane. For example,
                        // space 3, overlap 1.2 and half width 1 leave 1.8 > 1.
                        if (parallelPaths.Length == 1)
                        {
                            bool nextLane = Graph.HasParallelLane(trafficPathComponent.CurrentGlobalPathIndex, true);

                            bool valid = false;

                            if (nextLane)
                            {
                                if ((lateralSpace - cornerDistanceLeft) > vehicleHalfWidth)
                                {
                                    valid = cornerDistanceLeft >= TrafficCollisionConfigReference.Config.Value.MinOffsetToChangeLane;
                                }
                            }
                            else
                            {
                                if ((lateralSpace - cornerDistanceRight) > vehicleHalfWidth)
                                {
                                    valid = cornerDistanceRight >= TrafficCollisionConfigReference.Config.Value.MinOffsetToChangeLane;
                                }
                            }

                            if (valid)
                            {
                                parallelPickIndex = parallelPaths[0];
                            }
                        }
                        else
                        {
                            // With two parallel paths, index 0 is paired with the left side and
                            // index 1 with the right. When both sides pass, the side with the
                            // smaller overlap is chosen.
                            bool canChangeLeft = (lateralSpace - cornerDistanceLeft) > vehicleHalfWidth && cornerDistanceLeft >= TrafficCollisionConfigReference.Config.Value.MinOffsetToChangeLane;
                            bool canChangeRight = (lateralSpace - cornerDistanceRight) > vehicleHalfWidth && cornerDistanceRight >= TrafficCollisionConfigReference.Config.Value.MinOffsetToChangeLane;

                            if (canChangeLeft == true && canChangeRight == false)
                            {
                                parallelPickIndex = parallelPaths[0];
                            }
                            else if (canChangeLeft == false && canChangeRight == true)
                            {
                                parallelPickIndex = parallelPaths[1];
                            }
                            else if (canChangeLeft == true && canChangeRight == true)
                            {
                                parallelPickIndex = cornerDistanceLeft < cornerDistanceRight ? parallelPaths[0] : parallelPaths[1];
                            }
                        }

                        // The chosen path's global index goes out in a ChangeLane event, and the
                        // ChangeLane state checks the outcome one second later.
                        if (parallelPickIndex != -1)
                        {
                            ResetTimings(ref trafficAvoidanceComponent, in transform, CurrentTimestamp);

                            trafficAvoidanceComponent.State = AvoidanceState.ChangeLane;
                            trafficAvoidanceComponent.NextTime = CurrentTimestamp + 1;

                            EventQueue.Enqueue(new AvoidanceEventData
                            {
                                Entity = entity,
                                EventType = EventType.ChangeLane,
                                CustomValue = parallelPickIndex,
                            });

                            return;
                        }
                    }

                    // Steers round the side where the obstacle extends less past the path line; on
                    // a tie the right side is used. During a recalculation the side is forced to
                    // the opposite of the one stored from the previous attempt.
                    bool leftAvoidance = cornerDistanceRight > cornerDistanceLeft;

                    if (trafficAvoidanceComponent.RecalcObstacle)
                    {
                        if ((leftAvoidance && trafficAvoidanceComponent.LeftAvoidance) || (!leftAvoidance && !trafficAvoidanceComponent.LeftAvoidance))
                        {
                            leftAvoidance = !leftAvoidance;
                        }
                    }

                    var selectedAvoidanceHitRelativeCorner = leftAvoidance ? hitCornerLeft : hitCornerRight;

                    // Both points are set to the car's height, so the avoidance direction is
                    // horizontal.
                    selectedAvoidanceHitRelativeCorner.y = transform.Position.y;
                    hitPoint.y = transform.Position.y;

                    var avoidanceDir = math.normalize(selectedAvoidanceHitRelativeCorner - hitPoint);

                    // The target lies beyond the tangent point by the car's half width plus
                    // LateralAvoidanceOffset. For example, corner (-1,0,5) from hit (1,0,5) gives
                    // direction (-1,0,0), and half width 1 with offset 0.5 puts the target at
                    // (-2.5,0,5).
                    var absoluteAvoidancePoint = selectedAvoidanceHitRelativeCorner + avoidanceDir * (boundsComponent.Extents.x + TrafficCollisionConfigReference.Config.Value.LateralAvoidanceOffset);

                    SetAvoidanceCorner(entity, ref trafficAvoidanceComponent, avoidanceDir, absoluteAvoidancePoint);

                    trafficCustomRaycastTargetTag.ValueRW = true;
                    trafficAvoidanceTag.ValueRW = true;

                    // Clears every flag, including IsPlayer and ChangeLander, before LeftDirection
                    // may be added back below.
                    trafficAvoidanceComponent.Flags = AvoidanceFlags.None;

                    trafficAvoidanceComponent.State = AvoidanceState.ObstacleAvoidance;
                    // The first lateral retry in ObstacleAvoidance comes no sooner than one second
                    // from now.
                    trafficAvoidanceComponent.NextTime = CurrentTimestamp + 1;
                    trafficAvoidanceComponent.ObstaclePos = hitPoint.Flat();
                    trafficAvoidanceComponent.RetryCount = 0;

                    // The lateral raycast is switched to the avoidance side only when a parallel
                    // lane exists on that side.
                    if (Graph.HasParallelLane(trafficPathComponent.CurrentGlobalPathIndex, leftAvoidance))
                    {
                        trafficRaycastObstacleComponent.RaycastDirFlags = leftAvoidance ? RaycastDirFlags.LateralLeft : RaycastDirFlags.LateralRight;
                    }

                    if (leftAvoidance)
                    {
                        trafficAvoidanceComponent.Flags = trafficAvoidanceComponent.Flags.AddFlag(AvoidanceFlags.LeftDirection);
                    }

                    return;
                }

                // Stuck detection for cars not handled above. The car's own VehicleInputReader is
                // read with the indexer, so every processed car must have one.
                var vehicleInputReader = VehicleInputReaderLookup[entity];

                bool triggerAvoidance = false;
                bool resetSavedTiming = true;

                // Handling waiting motions. Moving in circle, out fo obstacle's sight, etc.
                if (vehicleInputReader.Throttle != 0)
                {
                    ResetTimings(ref trafficAvoidanceComponent, in transform, CurrentTimestamp);

                    // Squared horizontal distance from the saved position; SavedPosition.y stores
                    // the world z coordinate.
                    float stopDistanceSQ = (transform.Position.x - trafficAvoidanceComponent.SavedPosition.x) * (transform.Position.x - trafficAvoidanceComponent.SavedPosition.x) + (transform.Position.z - trafficAvoidanceComponent.SavedPosition.y) * (transform.Position.z - trafficAvoidanceComponent.SavedPosition.y);

                    // Aligned cars use a fixed 0.04, which is 0.2 units, and three extra seconds.
                    // For example, with StuckDuration 2 an aligned car must stay within 0.2 units
                    // for more than 5 seconds.
                    float stuckDistanceSQ = !isAlignedCar ? TrafficCollisionConfigReference.Config.Value.StuckDistanceSQ : 0.04f;
                    float stuckDuration = !isAlignedCar ? TrafficCollisionConfigReference.Config.Value.StuckDuration : TrafficCollisionConfigReference.Config.Value.StuckDuration + 3;

                    // Stuck means the car has throttle, is still within the radius of its saved
                    // position, is more than 3 units from the path end, and the duration has
                    // passed. Example: saved at t = 10, now t = 12.5, moved 0.1 units,
                    // StuckDistanceSQ 0.25 and StuckDuration 2 give 0.01 < 0.25 and 2.5 > 2, so
                    // avoidance triggers. Inside the radius but before the duration,
                    // resetSavedTiming is cleared so the clock keeps running.
                    if (stopDistanceSQ < stuckDistanceSQ)
                    {
                        if (destinationComponent.DistanceToEndOfPath > 3)
                        {
                            if (CurrentTimestamp - trafficAvoidanceComponent.SavedTimestamp > stuckDuration)
                            {
                                triggerAvoidance = true;
                            }
                            else
                            {
                                resetSavedTiming = false;
                            }
                        }
                    }
                }

                // If doesn't have avoidance to perform, return
                if (trafficAvoidanceComponent.NextTime > CurrentTimestamp)
                {
                    return;
                }

                if (resetSavedTiming || triggerAvoidance)
                {
                    // Setting SavedTimestamp to 0 marks the clock as unset, so the next
                    // ResetTimings call with throttle restarts it from the car's position at that
                    // moment. This happens when the car left the radius, had no throttle, was near
                    // the path end, or just triggered.
                    if (trafficAvoidanceComponent.SavedTimestamp != 0)
                    {
                        trafficAvoidanceComponent.SavedPosition = new float2(transform.Position.x, transform.Position.z);
                        trafficAvoidanceComponent.SavedTimestamp = 0;
                    }
                }

                if (triggerAvoidance)
                {
                    // A triggered car enables both tags and enters CollisionAvoidance with its
                    // former state saved. That former state decides what CollisionAvoidance does
                    // once the custom destination is passed.
                    trafficCustomRaycastTargetTag.ValueRW = true;
                    trafficAvoidanceTag.ValueRW = true;

                    trafficAvoidanceComponent.PreviousState = trafficAvoidanceComponent.State;
                    trafficAvoidanceComponent.State = AvoidanceState.CollisionAvoidance;

                    if (trafficAvoidanceComponent.PreviousState == AvoidanceState.Default)
                    {
                        // From Default the car backs off along its path. On a forward path it
                        // reverses to a point behind it by half its length plus half its width
                        // plus DefaultReverseDistance, steering by its backward point. On a
                        // backward path the sign flips and it drives forward by the same amount
                        // using its forward point. For example, Extents.z 2, Extents.x 1 and
                        // DefaultReverseDistance 3 give 6 units.
                        bool forward = trafficPathComponent.PathDirection == PathForwardType.Forward;
                        int multiplyDir = forward ? 1 : -1;
                        var position = transform.Position - ((boundsComponent.Extents.z + boundsComponent.Extents.x + TrafficCollisionConfigReference.Config.Value.DefaultReverseDistance) * multiplyDir) * transform.Forward();
                        VehicleBoundsPoint customPath = forward ? VehicleBoundsPoint.BackwardPoint : VehicleBoundsPoint.ForwardPoint;

                        // Collisions are ignored during this move, and State is then overridden to
                        // CyclicObstacleAvoidance, whose completion resets IgnoreType to None and
                        // State to Default.
                        trafficObstacleComponent.IgnoreType = IgnoreType.Collision;

                        EventQueue.Enqueue(new AvoidanceEventData
                        {
                            Entity = entity,
                            Destination = position,
                            VehicleBoundsPoint = customPath,
                            ReverseMovement = forward,
                            CustomProcess = true,
                            CustomDuration = TrafficCollisionConfigReference.Config.Value.DefaultReverseDuration,
                        });

                        trafficAvoidanceComponent.State = AvoidanceState.CyclicObstacleAvoidance;
                    }
                    else
                    {
                        // From any other state the car reverses by the stuck-reverse settings and
                        // stays in CollisionAvoidance.
                        SetReverse(entity, transform, boundsComponent);
                    }
                }
            }

            /// <summary>
            /// Queues a forward move back onto the road, ReturnTargetPathDistance from obstaclePos
            /// along the current path. When that point is the current path's end and a next path is
            /// known, it is replaced by the closest point of the next path, found from
            /// clockwiseIndex, and the NextPath flag is added. ResumeToTarget picks its path from
            /// trafficAvoidanceComponent.NextPath.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void SetResumeTarget(Entity entity, ref TrafficAvoidanceComponent trafficAvoidanceComponent, in TrafficPathComponent trafficPathComponent, in TrafficDestinationComponent destinationComponent, float3 obstaclePos)
            {
                var dest = Graph.GetPositionOnRoad(trafficPathComponent.CurrentGlobalPathIndex, obstaclePos, TrafficCollisionConfigReference.Config.Value.ReturnTargetPathDistance, out var clockwiseIndex);

                // Compares float3 values exactly, so only a result that equals the path's end
                // position takes this branch.
                if (dest.Equals(Graph.GetEndPosition(trafficPathComponent.CurrentGlobalPathIndex)))
                {
                    if (destinationComponent.NextGlobalPathIndex != -1)
                    {
                        dest = Graph.GetClosestPoint(destinationComponent.NextGlobalPathIndex, clockwiseIndex);
                        trafficAvoidanceComponent.Flags = trafficAvoidanceComponent.Flags.AddFlag(AvoidanceFlags.NextPath);
                    }
                }

                EventQueue.Enqueue(new AvoidanceEventData
                {
                    Entity = entity,
                    Destination = dest,
                    VehicleBoundsPoint = VehicleBoundsPoint.ForwardPoint,
                    CustomProcess = true,
                    AchieveDistance = TrafficCollisionConfigReference.Config.Value.ReturnTargetAchieveDistance,
                    CustomDuration = -1,
                });
            }

            /// <summary>
            /// Models the obstacle as a circle and measures it against the nearby path line. The
            /// normal is oriented to the left of the path direction, so leftTangentPoint and
            /// rightTangentPoint are the circle's extreme points on the two sides. Each overlap is
            /// that point's distance from the centre's projection onto the line, or 0 on a side the
            /// circle does not reach.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static void CalcCircleDistances(in TrafficPathComponent trafficPathComponent, in PathGraphSystem.Singleton graph, float3 center, float radius, out float overlapDistanceLeft, out float overlapDistanceRight, out float3 leftTangentPoint, out float3 rightTangentPoint)
            {
                // Segment ending at the car's current target node; the route needs at least two
                // nodes.
                int currentNodeIndex = trafficPathComponent.LocalPathNodeIndex - 1;
                int nextNodeIndex = trafficPathComponent.LocalPathNodeIndex;

                // Means trafficPathComponent.LocalPathNodeIndex == 0;
                if (currentNodeIndex < 0)
                {
                    currentNodeIndex = 0;
                    nextNodeIndex = 1;
                }

                var nodes = graph.GetRouteNodes(trafficPathComponent.CurrentGlobalPathIndex);

                float3 currentPoint = nodes[currentNodeIndex].Position;
                float3 nextPoint = nodes[nextNodeIndex].Position;

                // Starting from the current node, the node nearest the centre wins, and the
                // segment from it to its successor is used. The last node is never a start, so
                // nodes[i + 1] stays in range. For example, with 5 nodes and current index 1,
                // nodes 1, 2 and 3 are compared.
                if (nodes.Length > 2 && currentNodeIndex + 1 < nodes.Length - 1)
                {
                    float minDistSq = math.distancesq(nodes[currentNodeIndex].Position, center);

                    for (int i = currentNodeIndex + 1; i < nodes.Length - 1; i++)
                    {
                        float distSQ = math.distancesq(nodes[i].Position, center);

                        if (distSQ < minDistSq)
                        {
                            minDistSq = distSQ;
                            currentPoint = nodes[i].Position;
                            nextPoint = nodes[i + 1].Position;
                        }
                    }
                }

                currentPoint = currentPoint.Flat();
                nextPoint = nextPoint.Flat();

                center = center.Flat();

                var pathNormalDirection = math.normalize(nextPoint - currentPoint);

                // Example: segment (0,0,0) to (0,0,10), centre (1,0,5), radius 2 gives projection
                // (0,0,5), normal (-1,0,0), tangent points (-1,0,5) and (3,0,5), left overlap 1
                // and right overlap 3. A centre at (-1,0,5) gives 3 and 1 instead.
                float dot = math.dot(center - currentPoint, pathNormalDirection);
                float3 pointProj = currentPoint + pathNormalDirection * dot;

                // A centre on the path line takes the path's perpendicular, so the obstacle still has two sides.
                var normal = math.normalizesafe(pointProj - center, math.cross(pathNormalDirection, math.up()));
                // The normal is horizontal and perpendicular to the path, so this dot is ±1;
                // multiplying by it points the normal to the left of pathNormalDirection whichever
                // side the centre is on.
                float dotNormal = math.dot(math.cross(normal, math.down()), pathNormalDirection);

                normal *= dotNormal;

                leftTangentPoint = center + radius * (normal);
                rightTangentPoint = center - radius * (normal);

                // Calculate overlap distance

                var overlapLeft = math.normalize(leftTangentPoint - pointProj);
                float dotLeft = math.dot(normal, overlapLeft);

                overlapDistanceLeft = 0;
                overlapDistanceRight = 0;

                // A left tangent point lying left of the line means the circle reaches left. The
                // right overlap is then measured only when the left overlap is under the diameter,
                // which means the circle also crosses to the right.
                if (dotLeft > 0)
                {
                    overlapDistanceLeft = math.distance(leftTangentPoint, pointProj);

                    if (overlapDistanceLeft < radius * 2)
                    {
                        overlapDistanceRight = math.distance(rightTangentPoint, pointProj);
                    }
                }
                else
                {
                    overlapDistanceRight = math.distance(rightTangentPoint, pointProj);
                }
            }

            /// <summary>
            /// Delays the stuck trigger and the timed state checks by PostActivationDelay. For
            /// example, at t = 20 with a delay of 1.5 they next act at 21.5.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void IgnoreCollisionAvoidance(ref TrafficAvoidanceComponent trafficAvoidanceComponent)
            {
                trafficAvoidanceComponent.NextTime = CurrentTimestamp + TrafficCollisionConfigReference.Config.Value.PostActivationDelay;
            }

            /// <summary>
            /// Queues a move to point and stores point and direction in Dst and AvoidanceDir. The
            /// retry branches in ObstacleAvoidance and CollisionAvoidance extend these by
            /// LateralRetryOffset.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void SetAvoidanceCorner(Entity entity, ref TrafficAvoidanceComponent trafficAvoidanceComponent, float3 dirToCorner, float3 point)
            {
                EventQueue.Enqueue(new AvoidanceEventData
                {
                    Entity = entity,
                    Destination = point,
                    AchieveDistance = TrafficCollisionConfigReference.Config.Value.LateralAvoidanceAchieveDistance,
                    CustomDuration = -1,
                    CustomProcess = true,
                });

                trafficAvoidanceComponent.Dst = point;
                trafficAvoidanceComponent.AvoidanceDir = dirToCorner;
            }

            /// <summary>
            /// Queues a reverse to a point ReverseOnStuckDistance behind the car's backward bounds
            /// point, bounded by ReverseOnStuckAchieve and ReverseOnStuckDuration.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void SetReverse(Entity entity, in LocalTransform transform, in BoundsComponent boundsComponent)
            {
                var directionPos = boundsComponent.BackwardPoint(transform.Position, transform.Forward()) - transform.Forward() * TrafficCollisionConfigReference.Config.Value.ReverseOnStuckDistance;

                EventQueue.Enqueue(new AvoidanceEventData
                {
                    Entity = entity,
                    Destination = directionPos,
                    VehicleBoundsPoint = VehicleBoundsPoint.BackwardPoint,
                    ReverseMovement = true,
                    CustomProcess = true,
                    AchieveDistance = TrafficCollisionConfigReference.Config.Value.ReverseOnStuckAchieve,
                    CustomDuration = TrafficCollisionConfigReference.Config.Value.ReverseOnStuckDuration,
                });
            }

            /// <summary>
            /// Starts the stuck clock at time and at the car's xz position, but only while no clock
            /// is running (SavedTimestamp 0) unless force is set. Forced calls restart it after a
            /// manoeuvre completes.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static void ResetTimings(ref TrafficAvoidanceComponent trafficAvoidanceComponent, in LocalTransform transform, float time, bool force = false)
            {
                if (trafficAvoidanceComponent.SavedTimestamp == 0 || force)
                {
                    trafficAvoidanceComponent.SavedTimestamp = time;
                    trafficAvoidanceComponent.SavedPosition = new float2(transform.Position.x, transform.Position.z);
                }
            }

            /// <summary>
            /// Reports whether the car can reverse without running into a car behind it on the same
            /// path. destination is the backward bounds point moved back by the car's
            /// Bounds.Size.x. Each other car on pathIndex that is not further along is tested; if
            /// destination and the source car lie on opposite sides of that car's forward point,
            /// the method returns false. A path with at most one car returns true without scanning.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private bool CheckBackwardAvailability(int pathIndex, CarHashData sourceCarHashData, out float3 destination)
            {
                destination = sourceCarHashData.BackwardPoint - sourceCarHashData.Forward * sourceCarHashData.Bounds.Size.x;

                if (CarHashMap.CountValuesForKey(pathIndex) > 1)
                {
                    if (CarHashMap.TryGetFirstValue(pathIndex, out var item, out var it))
                    {
                        do
                        {
                            if (sourceCarHashData.Entity == item.Entity)
                            {
                                continue;
                            }

                            // check obstacle is further
                            if (item.DistanceToEnd < sourceCarHashData.DistanceToEnd)
                            {
                                continue;
                            }

                            // For example, a source at z = 10 moving +Z has destination z = 6. A
                            // car behind with its front at z = 7 sees directions -Z and +Z, giving
                            // a dot of -1, so the way is blocked. With its front at z = 4 both
                            // directions are +Z and it is no obstacle.
                            float3 sourceDirection = math.normalize(destination - item.ForwardPoint);

                            float3 obstacleDirection = math.normalize(sourceCarHashData.Position - item.ForwardPoint);

                            if (math.dot(sourceDirection, obstacleDirection) < 0)
                            {
                                return false;
                            }
                        } while (CarHashMap.TryGetNextValue(out item, ref it));
                    }
                }

                return true;
            }
        }
    }
}
