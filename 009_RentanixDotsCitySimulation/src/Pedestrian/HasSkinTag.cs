using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Enabled while the pedestrian has its skin (GPU or hybrid) loaded.
    /// </summary>
    public struct HasSkinTag : IComponentData, IEnableableComponent
    {
    }
}
