using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    /// <summary>
    /// Marks a pedestrian prefab for the event tags its settings ask for (PedestrianEntityEditorBakingSystem).
    /// </summary>
    [TemporaryBakingType]
    public struct PedestrianEntityEditorBakingTag : IComponentData
    {
    }
}
