using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.TrafficPublic
{
    /// <summary>
    /// A public vehicle standing at a station: the station's pedestrian node and when the vehicle leaves; stays when the vehicle is destroyed until TrafficPublicStationCleanupSystem closes the station's queue.
    /// </summary>
    public struct TrafficPublicIdleComponent : IComponentData, ICleanupComponentData
    {
        public Entity NodeEntity;
        public float DepartureTime;
    }
}
