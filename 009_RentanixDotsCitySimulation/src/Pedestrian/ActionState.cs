using System;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// What a pedestrian is doing. Flags, so sets of states (idle states, allowed next states) fit in one value.
    /// </summary>
    [Flags]
    public enum ActionState
    {
        Default = 0,
        Idle = 1 << 0,
        MovingToNextTargetPoint = 1 << 1,
        WaitForGreenLight = 1 << 2,
        CrossingTheRoad = 1 << 3,
        Sitting = 1 << 4,
    }
}
