using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficPublic
{
    /// <summary>
    /// Baking: a public-transport vehicle prefab whose exit tags TrafficPublicEntityBakingSystem starts off.
    /// </summary>
    public struct TrafficPublicEntityBakingTag : IComponentData
    {
    }
}
