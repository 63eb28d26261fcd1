/*
 * Phases of sitting, declared in order from moving to enter through idling after exit.
 */
namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    public enum SitState
    {
        MovingToEnter,
        SittingIn,
        Sitting,
        SittingOut,
        IdleAfterAchievedExit
    }
}
