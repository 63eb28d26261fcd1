using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    /// <summary>
    /// Temporary baking type marking a car whose config-dependent tags are added at bake time.
    /// </summary>
    [TemporaryBakingType]
    public struct TrafficEntityEditorBakingTag : IComponentData { }
}
