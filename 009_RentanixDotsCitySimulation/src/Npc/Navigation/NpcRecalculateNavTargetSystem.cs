/*
 * Each update, looks for the nearest car that blocks a nav agent's way to where it is heading and,
 * when timing or obstacle-change rules allow, records that car and enables the agent's
 * UpdateNavTargetTag. OnUpdate fills a parallel job with the car spatial hash map singleton, the
 * elapsed time and read-only lookups. For each agent the job picks a heading point, reads the hash
 * cells around the agent, filters cars by direction, distance, height and a line-versus-rectangle
 * test, and then decides whether to request a new target. The job writes ObstacleEntity,
 * LastObstaclePos and PathEndPosition on the agent.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Npc.Navigation
{
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    [UpdateInGroup(typeof(NavSimulationGroup))]
    public partial struct NpcRecalculateNavTargetSystem : ISystem
    {
        /// <summary>
        /// Matches agents whose UpdateNavTargetTag is disabled; it is used only to gate whether the
        /// system updates.
        /// </summary>
        private EntityQuery updateQuery;

        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder()
                .WithDisabled<UpdateNavTargetTag>()
                .WithAll<NavAgentComponent>()
                .Build();

            // The system skips its update when no such agent exists or when the car hash map
            // singleton is absent.
            state.RequireForUpdate(updateQuery);
            state.RequireForUpdate<CarHashMapSystem.Singleton>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Elapsed time is cast to float so it can be compared with the agent's
            // LastUpdateTimestamp.
            var job = new RecalcuteTargetJob()
            {
                CarHashMapSingleton = SystemAPI.GetSingleton<CarHashMapSystem.Singleton>(),
                Timestamp = (float)state.WorldUnmanaged.Time.ElapsedTime,
                DestinationLookup = SystemAPI.GetComponentLookup<DestinationComponent>(true),
                LocalAvoidanceAgentLookup = SystemAPI.GetComponentLookup<LocalAvoidanceAgentTag>(true),
                EnabledNavigationLookup = SystemAPI.GetComponentLookup<EnabledNavigationTag>(true),
                NavAgentConfigReference = SystemAPI.GetSingleton<NavAgentConfigReference>()
            };

            // The job's handle replaces state.Dependency so later systems wait for these writes.
            var handle = job.ScheduleParallel(state.Dependency);
            state.Dependency = handle;
        }

        [WithNone(typeof(IdleTag), typeof(AchievedNavTargetTag), typeof(CustomMovementTag))]
        [WithDisabled(typeof(UpdateNavTargetTag))]
        [BurstCompile]
        public partial struct RecalcuteTargetJob : IJobEntity
        {
            [ReadOnly]
            public CarHashMapSystem.Singleton CarHashMapSingleton;

            [ReadOnly]
            public ComponentLookup<DestinationComponent> DestinationLookup;

            [ReadOnly]
            public ComponentLookup<LocalAvoidanceAgentTag> LocalAvoidanceAgentLookup;

            [ReadOnly]
            public ComponentLookup<EnabledNavigationTag> EnabledNavigationLookup;

            [ReadOnly]
            public NavAgentConfigReference NavAgentConfigReference;

            /// <summary>
            /// Seconds since world start, shared by every entity in this run of the job.
            /// </summary>
            [ReadOnly]
            public float Timestamp;

            void Execute(
                Entity entity,
                ref NavAgentComponent navAgentComponent,
                EnabledRefRW<UpdateNavTargetTag> updateNavTargetTagRW,
                in LocalTransform transform,
                in NavAgentSteeringComponent navAgentSteeringComponent,
                in CircleColliderComponent collider
                )
            {
                // IsComponentEnabled is used here, so agents reaching this job are expected to
                // carry EnabledNavigationTag.
                bool isNavigationEnabled = EnabledNavigationLookup.IsComponentEnabled(entity);

                // With navigation enabled but no steering target there is nothing to check
                // against, so the agent is skipped.
                if (isNavigationEnabled)
                {
                    if (!navAgentSteeringComponent.HasSteeringTarget)
                    {
                        return;
                    }
                }

                var currentPos = transform.Position;
                var flatCurrentPos = currentPos.Flat();

                float3 destination = float3.zero;
                bool hasDestination = DestinationLookup.HasComponent(entity);

                // Heading point priority: steering target first, then DestinationComponent, then
                // the stored path end.
                if (isNavigationEnabled && navAgentSteeringComponent.HasSteeringTarget)
                {
                    destination = navAgentSteeringComponent.SteeringTargetValue.Flat();
                }
                else if (hasDestination)
                {
                    destination = DestinationLookup[entity].Value;
                }
                else
                {
                    destination = navAgentComponent.PathEndPosition.Flat();
                }

                // The segment from the agent to the heading point is what a car must cross to
                // count as blocking.
                var line = new VectorExtensions.Line(flatCurrentPos, destination);
                var forward = math.normalize(destination - flatCurrentPos);

                // Gathers the hash keys of the 3x3 cells around the agent; the temporary list is
                // disposed after the scan.
                var entities = HashMapHelper.GetHashMapPosition9Cells(flatCurrentPos, CarHashMapSystem.CellSize, 10f, Allocator.Temp);

                var nearestDistanceSQ = float.MaxValue;
                var nearestEntity = Entity.Null;
                var nearestObstaclePos = float3.zero;

                for (int i = 0; i < entities.Length; i++)
                {
                    // The car map holds several values per cell key, so each key is walked with a
                    // first/next iterator.
                    if (CarHashMapSingleton.CarHashMap.TryGetFirstValue(entities[i], out var carHashEntityComponent, out var iterator))
                    {
                        do
                        {
                            var carPos = carHashEntityComponent.Position;
                            var flatCarPos = carPos.Flat();

                            var distanceToObstacle = flatCarPos - flatCurrentPos;

                            var normalizedDistanceToObstacle = math.normalize(distanceToObstacle);

                            var angle = math.dot(forward, normalizedDistanceToObstacle);

                            // A negative dot product means the car is behind the agent; continue
                            // jumps to the while condition, so the scan moves on to the next car
                            // in the cell.
                            if (angle < 0)
                            {
                                continue;
                            }

                            var distanceToObstacleSq = math.distancesq(flatCurrentPos, flatCarPos);

                            // Both the distance limit and the recalc threshold are kept squared so
                            // no square root is needed.
                            if (distanceToObstacleSq < NavAgentConfigReference.Config.Value.MaxDistanceToObstacleSQ)
                            {
                                // The height check uses the unflattened positions so cars on
                                // another level are ignored.
                                if (math.abs(currentPos.y - carPos.y) <= NavAgentConfigReference.Config.Value.MaxHeightDiff)
                                {
                                    var carExtents = carHashEntityComponent.BoundsExtents;

                                    // Growing the car's half-size by the agent radius plus 0.01
                                    // lets a thin line stand in for the agent's body; for example,
                                    // an extent of 1 and a radius of 0.3 give 1.31.
                                    carExtents.x += collider.Radius + 0.01f;
                                    carExtents.z += collider.Radius + 0.01f;

                                    var carRotation = carHashEntityComponent.Rotation;

                                    var carSquare = new ObstacleSquare(flatCarPos, carRotation, carExtents);

                                    // A non-zero intersection point counts as a hit; among hits,
                                    // the closest car by squared distance is kept.
                                    if (line.LineWithSquareIntersect(carSquare.Square) != Vector3.zero)
                                    {
                                        if (nearestDistanceSQ > distanceToObstacleSq)
                                        {
                                            nearestDistanceSQ = distanceToObstacleSq;
                                            nearestEntity = carHashEntityComponent.Entity;
                                            nearestObstaclePos = flatCarPos;
                                        }
                                    }
                                }
                            }
                        }
                        while (CarHashMapSingleton.CarHashMap.TryGetNextValue(out carHashEntityComponent, ref iterator));
                    }
                }

                entities.Dispose();

                if (nearestEntity != Entity.Null)
                {
                    // For example, with Timestamp 12.0, LastUpdateTimestamp 11.5 and
                    // RecalcFrequency 0.4, the gap of 0.5 is larger, so recalc is true.
                    bool recalc = Timestamp - navAgentComponent.LastUpdateTimestamp > NavAgentConfigReference.Config.Value.RecalcFrequency;
                    bool hasAvoidance = LocalAvoidanceAgentLookup.HasComponent(entity);
                    bool hasNewObstacle = navAgentComponent.ObstacleEntity != nearestEntity;

                    bool updateTarget = false;

                    if (!hasAvoidance)
                    {
                        // Because && binds tighter than ||, this is true when a steering target
                        // exists and recalc is due, when navigation is disabled, or when the
                        // blocking car differs from the stored one.
                        updateTarget = (navAgentSteeringComponent.HasSteeringTarget && recalc || !isNavigationEnabled) || hasNewObstacle;
                    }
                    else
                    {
                        // Avoidance agents re-target only when the blocking car has moved far
                        // enough, and this check runs only when recalc is due.
                        bool newObstaclePos = false;

                        if (recalc)
                        {
                            // For example, a last position of (0,0,0) and a new one of (2,0,0)
                            // give 4, which exceeds a threshold of 1, so the stored position is
                            // updated.
                            if (math.distancesq(navAgentComponent.LastObstaclePos, nearestObstaclePos) > NavAgentConfigReference.Config.Value.ObstacleThresholdDistanceSQ)
                            {
                                newObstaclePos = true;
                                navAgentComponent.LastObstaclePos = nearestObstaclePos;
                            }
                        }

                        // Avoidance agents also re-target when recalc is due and navigation is
                        // disabled.
                        updateTarget = (recalc && !isNavigationEnabled || newObstaclePos);
                    }

                    if (updateTarget)
                    {
                        // Storing the car makes hasNewObstacle false for the same car on later
                        // runs.
                        navAgentComponent.ObstacleEntity = nearestEntity;

                        if (hasDestination)
                        {
                            navAgentComponent.PathEndPosition = DestinationLookup[entity].Value;
                        }

                        // Enabling the tag drops the entity from this job's disabled-tag filter
                        // until the tag is disabled again.
                        updateNavTargetTagRW.ValueRW = true;
                    }
                }
            }
        }
    }
}
