/*
 * Enums for the reaction when there is no destination, the way an out-of-path vehicle is resolved,
 * and parking idle behavior.
 */
namespace Rentanix.DotsCity.Simulation.Traffic
{
    public enum NoDestinationReactType
    {
        Idle,
        DestroyVehicle
    }

    public enum OutOfPathResolveMethod
    {
        Disabled = 0,
        SwitchNode,
        Backward,
        Cull,
    }

    public enum ParkingIdleType
    {
        WaitForPedestrian,
        TempIdleAndStart
    }
}
