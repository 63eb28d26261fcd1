using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// Speeds in m/s: Value is signed (negative when reversing); CurrentLimit is the target the input drives toward; LaneLimit comes from the lane, 0 for the default.
    /// </summary>
    public struct SpeedComponent : IComponentData
    {
        public float Value;
        public float CurrentLimit;
        public float LaneLimit;

        public float ValueAbs => math.abs(Value);

        /// <summary>
        /// 1 driving forward, -1 reversing, 0 standing.
        /// </summary>
        public int Direction => (int)math.sign(Value);
    }
}
