using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Enabled when the pedestrian has reached its seat.
    /// </summary>
    public struct SeatAchievedTargetTag : IComponentData, IEnableableComponent
    {
    }
}
