using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Keeps a hybrid/GPU pedestrian on its GPU skin: it is never swapped to a hybrid skin.
    /// </summary>
    public struct PreventHybridSkinTagTag : IComponentData
    {
    }
}
