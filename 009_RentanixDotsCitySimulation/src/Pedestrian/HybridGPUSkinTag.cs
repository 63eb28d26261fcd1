using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// The pedestrian swaps between its GPU skin and a hybrid (Animator) skin: hybrid in view of the camera, GPU out of it.
    /// </summary>
    public struct HybridGPUSkinTag : IComponentData
    {
    }
}
