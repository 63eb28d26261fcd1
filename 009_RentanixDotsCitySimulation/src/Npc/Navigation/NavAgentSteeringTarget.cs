/*
 * Integer codes for the steering target; a zeroed SteeringTarget reads as None.
 */
namespace Rentanix.DotsCity.Simulation.Npc.Navigation
{
    /// <summary>
    /// Values of NavAgentSteeringComponent.SteeringTarget.
    /// </summary>
    public static class NavAgentSteeringTarget
    {
        public const int None = 0;
        public const int Obstacle = 1;
    }
}
