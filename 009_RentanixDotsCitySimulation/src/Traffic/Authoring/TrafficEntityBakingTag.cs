using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    /// <summary>
    /// Temporary baking type marking a car prefab that TrafficEntityBakingSystem turns into a
    /// simulation car.
    /// </summary>
    [TemporaryBakingType]
    public struct TrafficEntityBakingTag : IComponentData { }
}
