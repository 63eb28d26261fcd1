/*
 * Marks each visible traffic node as available or blocked, depending on whether a car from the
 * spatial car hash map is close enough to overlap it. OnUpdate waits on the job handles of the car
 * hash map system and the culling system, then schedules a parallel job over nodes without
 * CulledEventTag. For each node, the job searches the nine hash cells around its flattened
 * position and tests each car it finds against a size threshold from the overlap config. The
 * result is written to TrafficNodeAvailableComponent only when it differs from the stored value.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using static Rentanix.Extensions.UnityMathematicsExtension;

namespace Rentanix.DotsCity.Simulation.Road
{
    [UpdateAfter(typeof(CarHashMapSystem))]
    [UpdateInGroup(typeof(HashMapGroup))]
    [BurstCompile]
    public partial struct TrafficNodeCalculateOverlapSystem : ISystem
    {
        /// <summary>
        /// LowAccuracy compares distance with the car's length alone; HighAccuracy blends the car's
        /// width and length by the direction from node to car.
        /// </summary>
        public enum CalculateMethod
        {
            LowAccuracy,
            HighAccuracy
        }

        /// <summary>
        /// Both handles are refreshed on every update and used only to read those systems' current
        /// job dependencies.
        /// </summary>
        private SystemHandle carHashMapSystem;
        private SystemHandle calcCullingSystem;
        private EntityQuery updateQuery;

        public void OnCreate(ref SystemState state)
        {
            updateQuery = new EntityQueryBuilder(Unity.Collections.Allocator.Temp)
                    .WithNone<CulledEventTag>()
                    .WithAll<TrafficNodeAvailableComponent>()
                    .Build(ref state);

            // The system runs only when there are visible nodes, the car hash map singleton and the
            // overlap config exist.
            state.RequireForUpdate(updateQuery);
            state.RequireForUpdate<CarHashMapSystem.Singleton>();
            state.RequireForUpdate<TrafficRoadOverlapConfigReference>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Blocks until the work this system scheduled earlier has finished, before a new job
            // is scheduled.
            var dependancy = state.Dependency;
            dependancy.Complete();

            // The traffic initializer creates the car hash map after this system, so both systems
            // are looked up once the hash map's singleton exists.
            carHashMapSystem = state.WorldUnmanaged.GetExistingUnmanagedSystem<CarHashMapSystem>();
            calcCullingSystem = state.WorldUnmanaged.GetExistingUnmanagedSystem<CalcCullingSystem>();

            // Chaining on the other systems' handles orders the job after their latest scheduled
            // jobs without completing them on the main thread.
            var carJobHandle = state.WorldUnmanaged.ResolveSystemStateRef(carHashMapSystem).Dependency;
            var cullJobHandle = state.WorldUnmanaged.ResolveSystemStateRef(calcCullingSystem).Dependency;

            var job = new OverlapNodeJob()
            {
                CarHashMapSingleton = SystemAPI.GetSingleton<CarHashMapSystem.Singleton>(),
                TrafficRoadConfigReference = SystemAPI.GetSingleton<TrafficRoadOverlapConfigReference>()
            };

            state.Dependency = job.ScheduleParallel(JobHandle.CombineDependencies(carJobHandle, cullJobHandle));
        }

        [WithNone(typeof(CulledEventTag))]
        [BurstCompile]
        public partial struct OverlapNodeJob : IJobEntity
        {
            /// <summary>
            /// Marking the hash map and config read-only lets parallel job instances share them.
            /// </summary>
            [ReadOnly]
            public CarHashMapSystem.Singleton CarHashMapSingleton;

            [ReadOnly]
            public TrafficRoadOverlapConfigReference TrafficRoadConfigReference;

            private void Execute(ref TrafficNodeAvailableComponent trafficNodeAvailableComponent, in LocalToWorld worldTransform)
            {
                // A node with no car in any searched cell stays true, so a blocked node becomes
                // free again once cars leave.
                bool available = true;
                // The key list uses the Temp allocator and must be disposed at the end of Execute.
                var hashMapKey = HashMapHelper.GetHashMapPosition9Cells(worldTransform.Position.Flat(), CarHashMapSystem.CellSize, 10, Unity.Collections.Allocator.Temp);

                for (int i = 0; i < hashMapKey.Length; i++)
                {
                    if (CarHashMapSingleton.CarHashMap.TryGetFirstValue(hashMapKey[i], out CarHashEntityComponent carHashEntityComponent, out var iterator))
                    {
                        // do-while is used because TryGetFirstValue has already loaded the first
                        // car; the loop stops early once a car blocks the node.
                        do
                        {
                            var calculatMethod = TrafficRoadConfigReference.Config.Value.CalculateMethod;

                            switch (calculatMethod)
                            {
                                case CalculateMethod.LowAccuracy:

                                    // Example: length 4 with multiplier 1.5 gives 6, so a car 5
                                    // units away blocks the node.
                                    var maxCarSize = carHashEntityComponent.BoundsSize.z * TrafficRoadConfigReference.Config.Value.SizeMultiplier;

                                    if (math.distance(carHashEntityComponent.Position, worldTransform.Position) < maxCarSize)
                                    {
                                        available = false;
                                    }

                                    break;
                                case CalculateMethod.HighAccuracy:

                                    // The direction is flattened, but the distance test below uses
                                    // full 3D positions. With width 2, length 4 and dot 0.5, the
                                    // lerp gives 3 before the multiplier. A car straight ahead of
                                    // or behind the node (dot 1) uses its length, and one to the
                                    // side (dot 0) uses its width.
                                    var normalizedDirection = math.normalize(carHashEntityComponent.Position - worldTransform.Position).Flat();
                                    var dot = math.abs(math.dot(normalizedDirection, worldTransform.Forward));
                                    var value = math.lerp(carHashEntityComponent.BoundsSize.x, carHashEntityComponent.BoundsSize.z, dot);
                                    value *= TrafficRoadConfigReference.Config.Value.SizeMultiplier;

                                    if (math.distance(carHashEntityComponent.Position, worldTransform.Position) < value)
                                    {
                                        available = false;
                                    }

                                    break;
                                // Any other method value tests nothing and leaves the node
                                // available.
                                default:
                                    break;
                            }
                        }
                        while (available && CarHashMapSingleton.CarHashMap.TryGetNextValue(out carHashEntityComponent, ref iterator));
                    }

                    // One blocking car settles the result, so the remaining cells are skipped.
                    if (!available)
                    {
                        break;
                    }
                }

                hashMapKey.Dispose();

                if (trafficNodeAvailableComponent.IsAvailable != available)
                {
                    trafficNodeAvailableComponent.IsAvailable = available;
                }
            }
        }
    }
}
