/*
 * Bakes the spawner config into a blob and lets game code change the number of traffic cars at run
 * time. ChangeDensity writes the new count straight into that shared blob. It then either asks
 * TrafficSpawnerSystem to add cars or, when removeExcess is set, returns the farthest excess cars
 * to the pool by enabling their PooledEventTag.
 */
using Rentanix.DotsCity.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public class TrafficSpawnerSettingsAuthoring : MonoBehaviour
    {
        public static TrafficSpawnerConfigBlobReference CreateConfigStatic(IBaker baker, TrafficSettings settings)
        {
            using var builder = new BlobBuilder(Allocator.Temp);
            ref var config = ref builder.ConstructRoot<TrafficSpawnerConfigBlob>();
            config.MaxCarsCount = settings.TrafficSpawnerConfig.MaxCarsCount;
            config.MinSpawnCarDistance = settings.TrafficSpawnerConfig.MinSpawnCarDistance;
            return new TrafficSpawnerConfigBlobReference { Reference = builder.CreateBlobAssetReference<TrafficSpawnerConfigBlob>(Allocator.Persistent) };
        }

        /// <summary>
        /// Sets how many traffic cars drive. With removeExcess the cars past the new count go back to
        /// the pool, the farthest from the camera first and none nearer to it than minCameraDistance;
        /// missing cars are added at once.
        /// </summary>
        public void ChangeDensity(int maxCarsCount, bool removeExcess, Camera camera, float minCameraDistance)
        {
            var world = World.DefaultGameObjectInjectionWorld;
            var entityManager = world.EntityManager;
            var configQuery = entityManager.CreateEntityQuery(typeof(TrafficSpawnerConfigBlobReference));
            // GetSingleton needs exactly one entity with this component. The write goes into the
            // blob itself, so every reader of the spawner config sees the new count.
            configQuery.GetSingleton<TrafficSpawnerConfigBlobReference>().Reference.Value.MaxCarsCount = maxCarsCount;

            // Driving cars are traffic cars whose PooledEventTag is present but disabled, leaving
            // out vehicles with UserSpawnedVehicleTag.
            var drivingQuery = new EntityQueryBuilder(Allocator.Temp).WithAll<TrafficTag, LocalTransform>().WithDisabled<PooledEventTag>()
                .WithNone<global::DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin.UserSpawnedVehicleTag>().Build(entityManager);

            var cars = drivingQuery.ToEntityArray(Allocator.Temp);
            var spawner = world.GetExistingSystemManaged<TrafficSpawnerSystem>();

            // At exactly the target count, the code falls through and removes nothing, because the
            // excess is zero.
            if (cars.Length < maxCarsCount)
            {
                spawner.AddCars(true);
                return;
            }

            if (!removeExcess)
            {
                return;
            }

            float3 cameraPosition = camera != null ? camera.transform.position : Vector3.zero;
            var distances = new NativeArray<float>(cars.Length, Allocator.Temp);

            for (int i = 0; i < cars.Length; i++)
            {
                distances[i] = math.distance(entityManager.GetComponentData<LocalTransform>(cars[i]).Position, cameraPosition);
            }

            // Each pass picks the farthest car at or beyond minCameraDistance. With distances 10,
            // 40, 25, 60 and 5, a target of 3 and a minimum of 20, the car at 60 goes first, then
            // the car at 40.
            for (int removed = 0, excess = cars.Length - maxCarsCount; removed < excess; removed++)
            {
                var farthest = -1;

                for (int i = 0; i < cars.Length; i++)
                {
                    if (distances[i] >= minCameraDistance && (farthest < 0 || distances[i] > distances[farthest]))
                    {
                        farthest = i;
                    }
                }

                // In that case with a minimum of 50, only the car at 60 qualifies, so four cars
                // stay driving.
                if (farthest < 0)
                {
                    return;
                }

                entityManager.SetComponentEnabled<PooledEventTag>(cars[farthest], true);
                // Setting -1 keeps a removed car from being picked on later passes, as long as
                // minCameraDistance is not below -1.
                distances[farthest] = -1;
            }
        }
    }
}
