using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Components.Data
{
    /// <summary>
    /// Marks a pedestrian prefab baked from its authoring, for the pedestrian baking system to give it its runtime components.
    /// </summary>
    [TemporaryBakingType]
    public struct BakingTag : IComponentData
    {
    }
}
