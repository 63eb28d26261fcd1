/*
 * Lists movement modes with explicit values from 0 to 3.
 */
namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    public enum MovementState
    {
        Default = 0,
        Idle = 1,
        Walking = 2,
        Running = 3
    }
}
