using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Where a car starts: on global path GlobalPathIndex, leaving lane node NodeEntity, heading for
    /// its route node TargetWaypointIndex. customInitIndex is the caller's id of the car.
    /// </summary>
    public struct TrafficSpawnParams
    {
        public Entity NodeEntity;
        public int GlobalPathIndex;
        public float3 Position;
        public quaternion Rotation;
        public int TargetWaypointIndex;
        public int customInitIndex;
    }
}
