using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficArea
{
    /// <summary>
    /// An enter lane node of the area.
    /// </summary>
    public struct TrafficAreaEnterNodeElement : IBufferElementData
    {
        public Entity NodeEntity;
    }
}
