/*
 * Simple physics modes: driven by car input or following a target.
 */
namespace Rentanix.DotsCity.Simulation.Traffic
{
    public enum SimplePhysicsSimulationType
    {
        CarInput,
        FollowTarget
    }
}
