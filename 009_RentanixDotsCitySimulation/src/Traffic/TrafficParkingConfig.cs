using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// AligmentAtNode: a car parking at a node first aligns itself with it. IdleDuration: the min
    /// and max seconds a parked car stays, drawn for each car.
    /// </summary>
    public struct TrafficParkingConfig
    {
        public bool AligmentAtNode;
        public float2 IdleDuration;
    }
}
