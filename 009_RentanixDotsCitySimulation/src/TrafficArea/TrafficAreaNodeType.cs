/*
 * Roles a traffic-area node can have: default, enter, queue or exit.
 */
namespace Rentanix.DotsCity.Simulation.TrafficArea
{
    public enum TrafficAreaNodeType
    {
        Default,
        Enter,
        Queue,
        Exit,
    }
}
