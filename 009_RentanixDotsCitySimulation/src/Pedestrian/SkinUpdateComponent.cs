using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// The skin of a hybrid/GPU pedestrian is swapped by the hybrid/GPU skin systems.
    /// </summary>
    public struct SkinUpdateComponent : IComponentData
    {
    }
}
