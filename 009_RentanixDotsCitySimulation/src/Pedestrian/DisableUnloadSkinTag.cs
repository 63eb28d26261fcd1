using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Marks a pedestrian whose skin stays loaded out of view.
    /// </summary>
    public struct DisableUnloadSkinTag : IComponentData
    {
    }
}
