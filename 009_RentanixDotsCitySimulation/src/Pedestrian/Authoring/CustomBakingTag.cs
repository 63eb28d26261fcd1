using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    /// <summary>
    /// Marks a pedestrian prefab for the project's custom baking systems (PedestrianEntityCustomBakingSystemBase).
    /// </summary>
    [TemporaryBakingType]
    public struct CustomBakingTag : IComponentData
    {
    }
}
