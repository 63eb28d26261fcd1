/*
 * Flags each driven traffic car whose forward detection rectangle contains an NPC marked as an
 * obstacle. The system runs after NpcHashMapSystem and reads the NPC multi-hash map it builds, so
 * its job waits on that system's dependency. For each car the job builds four rectangle corners
 * ahead of it and collects the hash cells under the corners and the far-edge midpoint. It then
 * scans those cells' NPCs with a distance filter, a height filter and a rectangle test. The result
 * is written to TrafficNpcObstacleComponent.HasObstacle.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Npc;
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateAfter(typeof(NpcHashMapSystem))]
    [UpdateInGroup(typeof(HashMapGroup))]
    [BurstCompile]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    public partial struct TrafficNpcCalculateObstacleSystem : ISystem
    {
        /// <summary>
        /// Kept so OnUpdate can resolve the hash map system's state and chain onto the jobs that
        /// fill the map.
        /// </summary>
        private SystemHandle npcHashMapSystem;
        private EntityQuery updateQuery;

        public void OnCreate(ref SystemState state)
        {
            npcHashMapSystem = state.WorldUnmanaged.GetExistingUnmanagedSystem<NpcHashMapSystem>();

            updateQuery = SystemAPI.QueryBuilder()
                .WithAll<TrafficNpcObstacleComponent>()
                .Build();

            var configQuery = SystemAPI.QueryBuilder()
                .WithAll<TrafficNpcObstacleConfigReference>()
                .Build();

            // The system stays idle until there are cars to update, a config entity and the hash
            // map singleton.
            state.RequireForUpdate(updateQuery);
            state.RequireForUpdate(configQuery);
            
            state.RequireForUpdate<NpcHashMapSystem.Singleton>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // The hash map system's own Dependency is needed because its writing jobs may still be
            // running.
            ref var updateNpcHashMapSystem = ref state.WorldUnmanaged.ResolveSystemStateRef(npcHashMapSystem);

            var job = new CalcNpcObstacleJob()
            {
                NpcHashMapSingleton = SystemAPI.GetSingleton<NpcHashMapSystem.Singleton>(),
                TrafficNpcObstacleConfigReference =  SystemAPI.GetSingleton<TrafficNpcObstacleConfigReference>(),
            };

            // Combining both handles makes the parallel job read the multi-hash map only after it
            // is fully written.
            state.Dependency = job.ScheduleParallel(JobHandle.CombineDependencies(state.Dependency, updateNpcHashMapSystem.Dependency));
        }

        /// <summary>
        /// Stores each hash cell once, so a bucket is never scanned twice when several corners fall
        /// in the same cell.
        /// </summary>
        private static void TryToAddKey(ref NativeList<int> keys, float3 position)
        {
            var hashKey = HashMapHelper.GetHashMapPosition(position);

            if (!keys.Contains(hashKey))
            {
                keys.Add(hashKey);
            }
        }

        [WithAll(typeof(HasDriverTag))]
        [BurstCompile]
        public partial struct CalcNpcObstacleJob : IJobEntity
        {
            /// <summary>
            /// The shared map is only read, which lets many cars query it in parallel.
            /// </summary>
            [ReadOnly] public NpcHashMapSystem.Singleton NpcHashMapSingleton;
            [ReadOnly] public TrafficNpcObstacleConfigReference TrafficNpcObstacleConfigReference;
            
            private void Execute(Entity entity, ref TrafficNpcObstacleComponent npcObstacleComponent, 
                in SpeedComponent speedComponent,
                in BoundsComponent boundsComponent,
                in LocalTransform transform)
            {
                float3 origin = transform.Position.Flat();

                var forward = transform.Forward();

                // A nonzero Direction multiplies forward by its value, so a negative value points
                // the check backwards. A zero value leaves the transform's forward unchanged.
                if (speedComponent.Direction != 0)
                {
                   forward *= speedComponent.Direction;
                }
                
                // Offset slides the rectangle's origin along the travel direction before the
                // corners are built.
                if (npcObstacleComponent.Offset != 0)
                {
                    origin += forward * npcObstacleComponent.Offset;
                }

                var q = transform.Rotation;

                var extents = boundsComponent.Extents;

                var hasObstacle = false;

                // The front and left corners sit at opposite sides of the car (-x and +x), each
                // widened by SideOffsetX, at a depth of extents.z times RateOffsetZ.
                var front = (origin + math.mul(q, new float3(-extents.x - TrafficNpcObstacleConfigReference.Config.Value.SideOffsetX, 0f, extents.z * TrafficNpcObstacleConfigReference.Config.Value.RateOffsetZ))).Flat();
                var left = (origin + math.mul(q, new float3(extents.x + TrafficNpcObstacleConfigReference.Config.Value.SideOffsetX, 0f, extents.z * TrafficNpcObstacleConfigReference.Config.Value.RateOffsetZ))).Flat();

                // A capacity of 7 matches the most keys that can be added: two far corners, two
                // extended corners, then middle, front and left.
                var keys = new NativeList<int>(7, Allocator.Temp);
                
                // The far corners lie SquareLength ahead of the near ones along the travel
                // direction.
                var right = (front + forward * TrafficNpcObstacleConfigReference.Config.Value.SquareLength).Flat();
                var leftEnd = (left + forward * TrafficNpcObstacleConfigReference.Config.Value.SquareLength).Flat();

                TryToAddKey(ref keys, right);
                TryToAddKey(ref keys, leftEnd);

                var sqrDist = TrafficNpcObstacleConfigReference.Config.Value.CheckDistanceSQ;
                
                // The extended corners are added alongside the original ones, so the cells in
                // between are searched as well.
                if (TrafficNpcObstacleConfigReference.Config.Value.DynamicSpeedArea)
                {
                    if (speedComponent.Value > TrafficNpcObstacleConfigReference.Config.Value.MinMaxSpeedArea.x)
                    {
                        var mult = 1f;
                        // math.unlerp is not clamped. With a range of 5 to 15 and speed 10, mult
                        // is 1.5. With speed 25 it is 3.
                        mult += math.unlerp(TrafficNpcObstacleConfigReference.Config.Value.MinMaxSpeedArea.x, TrafficNpcObstacleConfigReference.Config.Value.MinMaxSpeedArea.y, speedComponent.Value);
                        
                        var newRight = (front + mult * TrafficNpcObstacleConfigReference.Config.Value.SquareLength * forward).Flat();
                        var newLeftEnd = (left + mult * TrafficNpcObstacleConfigReference.Config.Value.SquareLength * forward).Flat();

                        TryToAddKey(ref keys, newRight);
                        TryToAddKey(ref keys, newLeftEnd);

                        right = newRight;
                        leftEnd = newLeftEnd;
                        // The limit is a squared distance, so it scales by mult twice. With mult
                        // 1.5, the limit grows by 2.25.
                        sqrDist *= mult;
                        sqrDist *= mult;
                    }
                }
                
                // This is the midpoint of the far edge, not the rectangle's centre.
                var middle = ((leftEnd + right) / 2f).Flat();

                TryToAddKey(ref keys, middle);
                TryToAddKey(ref keys, front);
                TryToAddKey(ref keys, left);

                // The search stops at the first key whose bucket yields a hit.
                for (int keyIndex = 0; keyIndex < keys.Length; keyIndex++)
                {
                    if (NpcHashMapSingleton.NpcMultiHashMap.TryGetFirstValue(keys[keyIndex], out NpcHashMapSystem.NpcHashEntityComponent item, out NativeParallelMultiHashMapIterator<int> it))
                    {
                        do
                        {
                            if (item.IsObstacle)
                            {
                                var pos = item.Position;
                                var npcPosition = pos.Flat();

                                // A cheap squared-distance test against the origin filters NPCs
                                // before the rectangle test.
                                var localSqrDist = math.distancesq(npcPosition, origin);

                                if (localSqrDist < sqrDist)
                                {
                                    var inArea = false;

                                    // The height difference uses unflattened y values, so NPCs on
                                    // other levels are ignored.
                                    if (math.abs(pos.y - transform.Position.y) < TrafficNpcObstacleConfigReference.Config.Value.MaxYDiff)
                                    {
                                        inArea = front.PointInRectangle3D(left, leftEnd, right, npcPosition);
                                    }

                                    // Once true, hasObstacle is never reset by later NPCs in the
                                    // same bucket.
                                    if (!hasObstacle)
                                    {
                                        hasObstacle = inArea;
                                    }

                                    if (inArea)
                                    {
                                        break;
                                    }
                                }
                            }
                        } while (NpcHashMapSingleton.NpcMultiHashMap.TryGetNextValue(out item, ref it));
                    }

                    // Skips the remaining cells after a hit in this one.
                    if (hasObstacle)
                        break;
                }
                
                keys.Dispose();
                // The flag is recomputed from scratch each update, so it clears once no obstacle
                // is found.
                npcObstacleComponent.HasObstacle = hasObstacle;
            }
        }
    }
}
