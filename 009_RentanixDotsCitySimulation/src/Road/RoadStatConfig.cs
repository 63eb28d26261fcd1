/*
 * Road statistics: total traffic and pedestrian nodes, plus traffic node totals for streaming,
 * dynamic streaming and passive connections.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Road
{
    public struct RoadStatConfig : IComponentData, IQueryTypeParameter
    {
        public int TrafficNodeTotal;
        public int PedestrianNodeTotal;
        public int TrafficNodeStreamingTotal;
        public int TrafficNodeDynamicStreaming;
        public int TrafficNodePassiveConnection;
    }
}
