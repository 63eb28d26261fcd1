using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Enabled when the pedestrian has reached an ordinary node and must choose its next one.
    /// </summary>
    public struct ProcessEnterDefaultNodeTag : IComponentData, IEnableableComponent
    {
    }
}
