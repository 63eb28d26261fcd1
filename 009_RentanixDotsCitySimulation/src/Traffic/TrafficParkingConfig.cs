using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// AligmentAtNode: a car parking at a node first aligns itself with it. IdleDuration: the min
    /// and max seconds a parked car stays, drawn for each car. The alignment turns the car by
    /// RotationSpeed (and, with PrecisePosition, moves it by MovementSpeed) times the frame time of
    /// what is left, until it is within CompleteAngle degrees and AchieveDistanceSQ (squared).
    /// </summary>
    public struct TrafficParkingConfig
    {
        public bool AligmentAtNode;
        public float2 IdleDuration;
        public float RotationSpeed;
        public bool PrecisePosition;
        public float MovementSpeed;
        public float AchieveDistanceSQ;
        public float CompleteAngle;
    }
}
