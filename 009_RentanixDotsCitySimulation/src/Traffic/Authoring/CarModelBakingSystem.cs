/*
 * Runs during baking. For every CarModelBakingData entity, it adds a CarModelComponent holding the
 * model id to the vehicle entity that the data names.
 */
using Rentanix.DotsCity.Simulation.Car;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    /// <summary>
    /// Gives each baked vehicle the car model its authoring named.
    /// </summary>
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    public partial class CarModelBakingSystem : SystemBase
    {
        protected override void OnCreate()
        {
            base.OnCreate();
            // The system does not update while no baking data exists.
            RequireForUpdate<CarModelBakingData>();
        }

        protected override void OnUpdate()
        {
            // Components are added through a command buffer because changing entity structure
            // inside the query loop is not allowed.
            var commandBuffer = new EntityCommandBuffer(Allocator.Temp);

            // IncludePrefab makes the query also match prefab entities.
            foreach (var carModelBakingData in SystemAPI.Query<CarModelBakingData>().WithOptions(EntityQueryOptions.IncludePrefab))
            {
                commandBuffer.AddComponent(carModelBakingData.VehicleEntity, new CarModelComponent { Value = carModelBakingData.CarModel });
            }

            commandBuffer.Playback(EntityManager);
            commandBuffer.Dispose();
        }
    }
}
