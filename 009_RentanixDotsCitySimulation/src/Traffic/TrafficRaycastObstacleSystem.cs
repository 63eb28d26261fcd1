/*
 * Casts a thin box ahead of each driven traffic car to find an obstacle on its route, and stores
 * the result in the car's TrafficRaycastObstacleComponent. OnCreate lets the system run only when
 * matching cars and the TrafficEnableRaycastSystem singleton exist. OnUpdate reads the collision
 * world, config blobs, path graph and that singleton, then schedules RaycastObstacleJob in
 * parallel over the cars. For each car, the job scales the cast length with speed and aims at the
 * current waypoint or a node further along the route. It then filters the hit by target entity and
 * lane-change state, and writes only to that car's own components.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.Gameplay.Road;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(RaycastGroup))]
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct TrafficRaycastObstacleSystem : ISystem
    {
        /// <summary>
        /// Matches cars that have the driver, traffic and raycast tags plus an obstacle component;
        /// here it is used only as an update requirement.
        /// </summary>
        private EntityQuery raycastGroupQuery;

        public void OnCreate(ref SystemState state)
        {
            ref var builder = ref raycastGroupQuery;

            builder = new EntityQueryBuilder(Allocator.Temp)
                .WithAll<HasDriverTag, TrafficTag, TrafficRaycastTag, TrafficRaycastObstacleComponent>()
                .Build(state.EntityManager);

            // The system skips updates while no car matches or the raycast-enable singleton is
            // missing, since OnUpdate reads that singleton unconditionally.
            state.RequireForUpdate(raycastGroupQuery);

            state.RequireForUpdate<TrafficEnableRaycastSystem.Singleton>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var trafficCommonSettingsConfigReference = SystemAPI.GetSingleton<TrafficCommonSettingsConfigBlobReference>();
            // In the job, true lets a hit on any non-null entity count, instead of only entities
            // the singleton reports through HasEntity.
            var raycastAlways = TrafficEnableRaycastSystem.RaycastAlways(in trafficCommonSettingsConfigReference);

            var raycastObstacleRaycastJob = new RaycastObstacleJob()
            {
                CollisionWorld = SystemAPI.GetSingleton<PhysicsWorldSingleton>().PhysicsWorld.CollisionWorld,
                TrafficEnableRaycastSystemSingleton = SystemAPI.GetSingleton<TrafficEnableRaycastSystem.Singleton>(),
                TrafficChangingLaneEventLookup = SystemAPI.GetComponentLookup<TrafficChangingLaneEventTag>(true),
                TrafficCustomDestinationComponentLookup = SystemAPI.GetComponentLookup<TrafficCustomDestinationComponent>(true),
                TrafficRaycastConfigReference = SystemAPI.GetSingleton<RaycastConfigReference>(),
                TrafficObstacleConfigReference = SystemAPI.GetSingleton<TrafficObstacleConfigReference>(),
                Graph = SystemAPI.GetSingleton<PathGraphSystem.Singleton>(),
                Timestamp = (float)state.WorldUnmanaged.Time.ElapsedTime,
                RaycastAlways = raycastAlways,
            };

            // Chained onto the prior dependency so the job runs after earlier scheduled work on
            // the components it reads and writes.
            state.Dependency = raycastObstacleRaycastJob.ScheduleParallel(state.Dependency);
        }

        [WithAll(typeof(TrafficTag), typeof(HasDriverTag))]
        [BurstCompile]
        public partial struct RaycastObstacleJob : IJobEntity
        {
            [ReadOnly] public CollisionWorld CollisionWorld;
            [ReadOnly] public TrafficEnableRaycastSystem.Singleton TrafficEnableRaycastSystemSingleton;
            [ReadOnly] public ComponentLookup<TrafficChangingLaneEventTag> TrafficChangingLaneEventLookup;
            [ReadOnly] public ComponentLookup<TrafficCustomDestinationComponent> TrafficCustomDestinationComponentLookup;
            [ReadOnly] public RaycastConfigReference TrafficRaycastConfigReference;
            [ReadOnly] public TrafficObstacleConfigReference TrafficObstacleConfigReference;
            [ReadOnly] public PathGraphSystem.Singleton Graph;
            [ReadOnly] public float Timestamp;
            [ReadOnly] public bool RaycastAlways;

            private void Execute(Entity entity, ref TrafficRaycastObstacleComponent trafficRaycastObstacleComponent, EnabledRefRW<TrafficRaycastTag> trafficRaycastTagRW, in TrafficPathComponent pathComponent, in TrafficDestinationComponent destinationComponent, in TrafficSettingsComponent trafficSettingsComponent, in SpeedComponent speedComponent, in BoundsComponent boundsComponent, in LocalToWorld worldTransform)
            {
                // Results are reset before casting, so a miss, a filtered hit or a skipped case
                // leaves no obstacle from the previous pass; the raycast tag is disabled as well.
                trafficRaycastTagRW.ValueRW = false;
                trafficRaycastObstacleComponent.HasObstacle = false;
                trafficRaycastObstacleComponent.ObstacleEntity = Entity.Null;
                // Start offset along the aim direction: the front of the bounds in local z plus
                // CastOffset. For example, center 0, extent 2 and offset 0.5 give 2.5 ahead of the
                // pivot.
                var boxCastForward = boundsComponent.Center.z + boundsComponent.Extents.z + TrafficRaycastConfigReference.Config.Value.CastOffset;

                var carSpeed = speedComponent.Value;
                var carMaxSpeed = trafficSettingsComponent.MaxSpeed;
                // Reduces to speed divided by max speed: 5 of 10 gives 0.5, so the cast length
                // lands midway between MinRayLength and MaxRayLength, and a car at rest uses
                // MinRayLength. math.lerp does not clamp, so a speed above max extends the cast
                // past MaxRayLength.
                var factor = 1 - (carMaxSpeed - carSpeed) / carMaxSpeed;

                var newRayCastLength = math.lerp(TrafficRaycastConfigReference.Config.Value.MinRayLength, TrafficRaycastConfigReference.Config.Value.MaxRayLength, factor);

                var carPosition = worldTransform.Position;
                var destPosition = pathComponent.DestinationWayPoint;

                // A car in an enabled lane-change event or with a custom destination keeps aiming
                // at its path's destination waypoint, with no look-ahead.
                var waitChangingLaneEvent = TrafficChangingLaneEventLookup.HasComponent(entity) && TrafficChangingLaneEventLookup.IsComponentEnabled(entity);
                var hasCustomDestinationEvent = TrafficCustomDestinationComponentLookup.HasComponent(entity);

                if (!waitChangingLaneEvent && !hasCustomDestinationEvent)
                {
                    // Car length, twice the z extent, is the look-ahead threshold.
                    var carHorizontalOffset = boundsComponent.Extents.z * 2;

                    var distanceToWaypoint = destinationComponent.DistanceToWaypoint;

                    // When a forward-moving car is closer to its waypoint than its own length, the
                    // cast aims at a later route node instead of a point nearer than the car's
                    // length.
                    if (distanceToWaypoint < carHorizontalOffset && pathComponent.PathDirection == PathForwardType.Forward)
                    {
                        var routeNodes = Graph.GetRouteNodes(pathComponent.CurrentGlobalPathIndex);
                        // The next node index is clamped so it never passes the last route node.
                        var desiredNodeIndex = math.clamp(pathComponent.LocalPathNodeIndex + 1, pathComponent.LocalPathNodeIndex, routeNodes.Length - 1);

                        if (desiredNodeIndex - 1 >= 0)
                        {
                            var desiredLength = math.distance(routeNodes[desiredNodeIndex].Position, routeNodes[desiredNodeIndex - 1].Position);

                            // If the next segment plus the remaining distance still falls short of the
                            // car's length, the target moves two nodes ahead. E.g. 2 m left, 1 m
                            // segment, 4 m car: 3 < 4, so the node at index +2 is used.
                            if (distanceToWaypoint + desiredLength < carHorizontalOffset)
                            {
                                desiredNodeIndex = math.clamp(pathComponent.LocalPathNodeIndex + 2, pathComponent.LocalPathNodeIndex, routeNodes.Length - 1);
                            }
                        }

                        destPosition = routeNodes[desiredNodeIndex].Position;
                    }
                }


                // normalizesafe returns a zero vector when the car sits exactly on the target,
                // instead of a NaN direction.
                var dir = math.normalizesafe(destPosition - carPosition);

                var rayFrom = worldTransform.Position + new float3(0, TrafficRaycastConfigReference.Config.Value.RayYaxisOffset, 0) + dir * boxCastForward;
                var rotation = worldTransform.Rotation;

                // BoxCast takes half extents, so SideOffset and BoxCastHeight set half the width
                // and half the height. The 0.01 depth makes a thin slab swept along dir, and the
                // box keeps the car's rotation while sweeping toward the target.
                var boxCastSize = new float3(TrafficRaycastConfigReference.Config.Value.SideOffset, TrafficRaycastConfigReference.Config.Value.BoxCastHeight, 0.01f);
                var rayLength = newRayCastLength;

                // Casts only against layers in RaycastFilter; GroupIndex 0 leaves the decision to
                // the layer masks.
                var collideWith = new CollisionFilter
                {
                    BelongsTo = TrafficRaycastConfigReference.Config.Value.RaycastFilter,
                    CollidesWith = TrafficRaycastConfigReference.Config.Value.RaycastFilter,
                    GroupIndex = 0
                };

                // Triggers are ignored, so only non-trigger colliders stop the cast.
                var isHitted = CollisionWorld.BoxCast(rayFrom, rotation, boxCastSize, dir, rayLength, out var hit, collideWith, QueryInteraction.IgnoreTriggers);

                if (isHitted)
                {
                    var entityHit = hit.Entity;

                    // Accepts the hit when RaycastAlways is set and the entity is non-null, or
                    // when the singleton knows the entity. In both cases the car's own collider is
                    // excluded.
                    if ((RaycastAlways && entityHit != Entity.Null || TrafficEnableRaycastSystemSingleton.HasEntity(entityHit)) && entityHit != entity)
                    {
                        var otherEntityWaitChangingLaneEvent = TrafficChangingLaneEventLookup.HasComponent(entityHit) && TrafficChangingLaneEventLookup.IsComponentEnabled(entityHit);

                        // A hit is dropped only when both this car and the hit car are in an
                        // enabled lane-change event.
                        if (!waitChangingLaneEvent || !otherEntityWaitChangingLaneEvent)
                        {
                            // Fraction is the share of the sweep travelled before contact: 0.4 of
                            // a 10 m cast is 4 m.
                            var distance = hit.Fraction * rayLength;

                            // Entity and distance are stored even when the hit lies beyond
                            // MaxDistanceToObstacle; only HasObstacle reflects that limit.
                            bool hasObstacle = distance <= TrafficObstacleConfigReference.Config.Value.MaxDistanceToObstacle;

                            trafficRaycastObstacleComponent.HasObstacle = hasObstacle;
                            trafficRaycastObstacleComponent.ObstacleEntity = entityHit;
                            trafficRaycastObstacleComponent.Distance = distance;
                        }
                    }
                }
            }
        }
    }
}
