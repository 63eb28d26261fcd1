using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The area ahead of a car in which a pedestrian crossing the road stops it: as wide as the car
    /// plus SideOffsetX on each side, from RateOffsetZ times the car's half length ahead of its
    /// centre, SquareLength long (stretched by up to twice between the speeds of MinMaxSpeedArea,
    /// in m/s, with DynamicSpeedArea), for pedestrians within CheckDistanceSQ (squared metres) and
    /// MaxYDiff of height.
    /// </summary>
    public struct TrafficNpcObstacleConfig
    {
        public float SideOffsetX;
        public float RateOffsetZ;
        public float SquareLength;
        public float CheckDistanceSQ;
        public bool DynamicSpeedArea;
        public float2 MinMaxSpeedArea;
        public float MaxYDiff;
    }
}
