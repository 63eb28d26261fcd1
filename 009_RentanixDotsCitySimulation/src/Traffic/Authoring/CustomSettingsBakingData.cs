/*
 * Baking-only per-vehicle values for maximum car speed and maximum steering angle.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    [Unity.Entities.TemporaryBakingType]
    public struct CustomSettingsBakingData : IComponentData, IQueryTypeParameter
    {
        public Entity VehicleEntity;
        public float MaxCarSpeed;
        public float MaxSteeringAngle;
    }
}
