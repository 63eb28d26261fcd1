using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficArea
{
    /// <summary>
    /// A car waiting to enter the area, in order.
    /// </summary>
    public struct TrafficAreaEnterCarQueueElement : IBufferElementData
    {
        public Entity TrafficEntity;
    }
}
