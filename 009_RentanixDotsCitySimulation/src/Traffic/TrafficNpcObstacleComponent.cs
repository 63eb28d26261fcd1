using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficNpcObstacleComponent : IComponentData
    {
        public bool HasObstacle;

        /// <summary>
        /// How far along the car's forward axis the pedestrian check area is moved.
        /// </summary>
        public float Offset;
    }
}
