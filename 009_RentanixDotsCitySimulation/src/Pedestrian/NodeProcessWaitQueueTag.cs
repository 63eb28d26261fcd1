using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Enabled on a station node while a public vehicle stands at it, so its waiting pedestrians board.
    /// </summary>
    public struct NodeProcessWaitQueueTag : IComponentData, IEnableableComponent
    {
    }
}
