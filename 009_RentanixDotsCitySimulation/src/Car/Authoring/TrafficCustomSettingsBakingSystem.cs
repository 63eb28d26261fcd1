/*
 * Copies per-vehicle speed and steering limits from baking-data entities onto the vehicles they
 * reference, as the first system in the baking group. Each CustomSettingsBakingData entity names a
 * target VehicleEntity. That vehicle's TrafficSettingsComponent is overwritten and given
 * CustomSteeringData, through a command buffer applied after the loop.
 */
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car.Authoring
{
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateInGroup(typeof(BakingSystemGroup), OrderFirst = true)]
    public partial class TrafficCustomSettingsBakingSystem : SystemBase
    {
        private EntityQuery bakingCarQuery;

		protected override void OnCreate()
		{
			base.OnCreate();
            bakingCarQuery = new EntityQueryBuilder(Allocator.Temp).WithAll<CustomSettingsBakingData>().WithOptions(EntityQueryOptions.IgnoreComponentEnabledState).Build(this);

            RequireForUpdate(bakingCarQuery);
		}              

        protected override void OnUpdate()
        {
            var commandBuffer = new EntityCommandBuffer(Allocator.Temp);            

            // Disabled baking-data components are processed too.
            foreach (var customSettingsBakingData in SystemAPI.Query<CustomSettingsBakingData>().WithOptions(EntityQueryOptions.IgnoreComponentEnabledState))
            {
                var vehicleEntity = customSettingsBakingData.VehicleEntity;
                // GetComponentData returns a copy and needs the vehicle to already have
                // TrafficSettingsComponent. The edits below only take effect once SetComponent
                // writes the copy back.
                var trafficSettingsComponent = EntityManager.GetComponentData<TrafficSettingsComponent>(vehicleEntity);

                trafficSettingsComponent.MaxSpeed = customSettingsBakingData.MaxCarSpeed;
                trafficSettingsComponent.MaxSteerAngle = customSettingsBakingData.MaxSteeringAngle;

                commandBuffer.SetComponent(vehicleEntity, trafficSettingsComponent);
                // The steering angle is written twice: once into the traffic settings, and once
                // into this separate custom steering component.
                commandBuffer.AddComponent(vehicleEntity, new Custom.CustomSteeringData { MaxSteeringAngle = customSettingsBakingData.MaxSteeringAngle });
            }            

            // All the queued writes are applied together here, after the iteration has finished.
            commandBuffer.Playback(EntityManager);
            commandBuffer.Dispose();
        }      
    }
}
