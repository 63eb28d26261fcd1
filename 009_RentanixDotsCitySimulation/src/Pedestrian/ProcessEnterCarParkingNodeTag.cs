using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Added when the pedestrian enters a car parking node.
    /// </summary>
    public struct ProcessEnterCarParkingNodeTag : IComponentData
    {
    }
}
