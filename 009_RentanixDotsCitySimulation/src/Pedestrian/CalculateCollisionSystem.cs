/*
 * Each frame, marks pedestrians that overlap or are about to walk into a car and stores that car's
 * position, a push force and the car's faction on their CollisionComponent. OnCreate builds the
 * pedestrian query and waits for the car hash map singleton, and OnUpdate runs CollisionJob in
 * parallel over that query. For each pedestrian, the job scans cars in the nine hash cells around
 * it, skips cars by height and distance, and tests both the pedestrian and a point ahead of it
 * against the car's rotated rectangle. If nothing is hit, the component is reset and
 * HasCollisionTag is disabled.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(SimulationGroup))]
    [DisableAutoCreation, DisableAutoTypeRegistration]
    [BurstCompile]
    public partial struct CalculateCollisionSystem : ISystem
    {
        /// <summary>
        /// Smallest force length kept. A slower car, for example one at 1 unit/s, gets its force
        /// replaced by its own forward axis times 2.
        /// </summary>
        private const float MinimumCollisionDefaultForce = 2.0f;
        /// <summary>
        /// Extra offset handed to the nine-cell lookup together with the car map's cell size.
        /// </summary>
        private const float CustomHashCellOffset = 3f;
        /// <summary>
        /// Shrinks the car extents by 5% for point tests, so a point must be slightly inside the
        /// car box to count.
        /// </summary>
        private const float PointInRectangleObstacleSizeMultiplier = 0.95f;
        /// <summary>
        /// Cars whose height differs from the pedestrian's by 2 or more are ignored, such as a car
        /// on another level.
        /// </summary>
        private const float PedestrianHeight = 2f;
        /// <summary>
        /// When a car moves faster than 1 unit/s, the z extent of its test rectangle is lengthened:
        /// z 2 becomes 3, then 2.85 after the 0.95 shrink.
        /// </summary>
        private const float SpeedSizeMultiplier = 1.5f;

        private EntityQuery npcQuery;
        private SystemHandle carHashMapSystem;

        public void OnCreate(ref SystemState state)
        {
            // WithPresentRW matches pedestrians whose HasCollisionTag is disabled, so the job can
            // enable it again. Entities that have PhysicsVelocity are excluded.
            npcQuery = SystemAPI.QueryBuilder()
                .WithNone<PhysicsVelocity>()
                .WithPresentRW<HasCollisionTag>()
                .WithAllRW<CollisionComponent>()
                .WithAll<LocalToWorld, PedestrianMovementSettings, CircleColliderComponent>()
                .Build();

            carHashMapSystem = state.WorldUnmanaged.GetExistingUnmanagedSystem<CarHashMapSystem>();

            // The system stays idle until there are matching pedestrians and the car hash map
            // singleton exists.
            state.RequireForUpdate(npcQuery);
            state.RequireForUpdate<CarHashMapSystem.Singleton>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            CollisionJob collisionJob = new CollisionJob()
            {
                CarHashMapSingleton = SystemAPI.GetSingleton<CarHashMapSystem.Singleton>(),
                DeltaTime = state.WorldUnmanaged.Time.DeltaTime,
                Timestamp = (float)state.WorldUnmanaged.Time.ElapsedTime,
            };

            state.Dependency = collisionJob.ScheduleParallel(npcQuery, state.Dependency);
        }

        [WithNone(typeof(PhysicsVelocity))]
        [BurstCompile]
        public partial struct CollisionJob : IJobEntity
        {
            [ReadOnly]
            public CarHashMapSystem.Singleton CarHashMapSingleton;

            [ReadOnly]
            public float DeltaTime;

            [ReadOnly]
            public float Timestamp;

            private void Execute(ref CollisionComponent collisionComponent, EnabledRefRW<HasCollisionTag> hasCollisionTagRW, in PedestrianMovementSettings pedestrianSpeed, in CircleColliderComponent pedestrianCollider, in LocalToWorld worldTransform)
            {
                bool hasCollision = false;
                float3 pedestrianPosition = worldTransform.Position.Flat();
                NativeList<int> collisionList = HashMapHelper.GetHashMapPosition9Cells(pedestrianPosition, CarHashMapSystem.CellSize, CustomHashCellOffset, Allocator.Temp);

                for (int i = 0; i < collisionList.Length; i++)
                {
                    int collisionEntityHashPosition = collisionList[i];

                    CarHashMapSystem.Singleton carHashMapSingleton = CarHashMapSingleton;

                    if (carHashMapSingleton.CarHashMap.TryGetFirstValue(collisionEntityHashPosition, out CarHashEntityComponent car, out NativeParallelMultiHashMapIterator<int> carIt))
                    {
                        do
                        {
                            float carHeight = car.Position.y;

                            // Inside the do-while, continue jumps to TryGetNextValue, so it moves
                            // on to the next car in the same cell.
                            if (math.abs(carHeight - worldTransform.Position.y) >= PedestrianHeight)
                                continue;

                            float3 obstaclePosition = car.Position;
                            float3 obstaclePosition2d = obstaclePosition.Flat();

                            float distance = math.distance(pedestrianPosition, obstaclePosition2d);

                            // The car's z size works as a radius for an early distance cut before
                            // the rectangle tests.
                            if (distance >= car.BoundsSize.z)
                                continue;

                            float speed = ((Vector3)car.Velocity).magnitude;
                            Vector3 boundsExtent = car.BoundsExtents;
                            float movementSpeed = pedestrianSpeed.CurrentMovementSpeed;

                            Quaternion rotation = car.Rotation;
                            // Gives the flattened direction scaled by the full 3D speed. A stopped
                            // car gives NaN here, which is handled below.
                            float3 obstacleNormalized = math.normalize(car.Velocity).Flat() * speed;

                            Vector3 squareScale = boundsExtent;

                            if (math.length(obstacleNormalized) > 1.0f)
                            {
                                squareScale = new Vector3(squareScale.x, squareScale.y, squareScale.z * SpeedSizeMultiplier);
                            }

                            ObstacleSquare obstacleAreaSquare = new ObstacleSquare(obstaclePosition2d, rotation, squareScale * PointInRectangleObstacleSizeMultiplier);

                            if (obstacleAreaSquare.Square.PointInRectangle3D(pedestrianPosition))
                            {
                                hasCollision = true;

                                // Also catches the NaN force from a stopped car, because
                                // comparisons with NaN are false and neither length test would
                                // fire.
                                if (math.length(obstacleNormalized) < MinimumCollisionDefaultForce || (math.isnan(obstacleNormalized.x) && math.isnan(obstacleNormalized.z)))
                                    obstacleNormalized = math.mul(rotation, new float3(0, 0, 1) * MinimumCollisionDefaultForce);

                                collisionComponent.CollidablePosition = obstaclePosition;
                                collisionComponent.Position = pedestrianPosition;
                                collisionComponent.Force = obstacleNormalized;
                                collisionComponent.LastDamageDealerID = (int)car.FactionType;
                                break;
                            }

                            ObstacleSquare obstacleSquare = new ObstacleSquare(obstaclePosition2d, rotation, boundsExtent);

                            float squareOffset = pedestrianCollider.Radius;

                            Vector3 pedestrianForwardPoint = pedestrianPosition + worldTransform.Forward * squareOffset;

                            // Tests a segment from the pedestrian to one collider radius ahead
                            // against the car's unshrunk rectangle. Vector3.zero means no
                            // intersection.
                            var result = VectorExtensions.LineWithSquareIntersect(new VectorExtensions.Line(pedestrianPosition, pedestrianForwardPoint), obstacleSquare.Square, true);

                            bool needAddCollisionPos = result != Vector3.zero;
                            float3 pos = default;

                            // A segment hit marks the collision but does not leave the loop, so
                            // later cars in the cell can still overwrite the fields. The search
                            // stops after this cell.
                            if (needAddCollisionPos)
                            {
                                hasCollision = true;
                                pos = new float3(result);
                                collisionComponent.CollidablePosition = obstaclePosition;
                            }

                            // Probe point ahead by radius plus one frame of walking: radius 0.3,
                            // speed 1.5 and dt 0.02 give 0.33. This uses the unflattened position.
                            var offsetForwardPosition = worldTransform.Position + worldTransform.Forward * (squareOffset + movementSpeed * DeltaTime);

                            if (obstacleAreaSquare.Square.PointInRectangle3D(offsetForwardPosition))
                            {
                                hasCollision = true;
                                collisionComponent.CollidablePosition = obstaclePosition;
                                // pos is the segment hit point, or zero if the segment missed.
                                collisionComponent.Position = pos;
                                collisionComponent.Force = obstacleNormalized;
                                collisionComponent.LastDamageDealerID = (int)car.FactionType;
                                break;
                            }
                        }
                        while (carHashMapSingleton.CarHashMap.TryGetNextValue(out car, ref carIt));
                    }

                    // A hit in one cell ends the search, so the remaining cells are not checked.
                    if (hasCollision)
                        break;
                }

                if (!hasCollision)
                {
                    // Resetting also clears FirstCollisionTime, so the next contact records a new
                    // start time.
                    collisionComponent = default;
                }
                else
                {
                    // Zero means no collision in progress, so the start time is kept while the
                    // collision continues from frame to frame.
                    if (collisionComponent.FirstCollisionTime == 0)
                        collisionComponent.FirstCollisionTime = Timestamp;

                    collisionComponent.LastCollisionTimestamp = Timestamp;
                }

                // Writes the enabled bit only when it changes.
                if (hasCollisionTagRW.ValueRW != hasCollision)
                    hasCollisionTagRW.ValueRW = hasCollision;

                // Frees the Temp list of cell hashes that the nine-cell lookup allocated.
                collisionList.Dispose();
            }
        }
    }
}
