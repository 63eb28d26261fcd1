using Rentanix.DotsCity.Simulation.Npc.Navigation;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// The end of a pedestrian's path local avoidance.
    /// </summary>
    public static class DisableAvoidanceSystem
    {
        /// <summary>
        /// Drops the obstacle the pedestrian steers around and its steering target, and turns the avoidance off.
        /// </summary>
        public static void ClearAvoidance(ref NavAgentComponent navAgentComponent, ref NavAgentSteeringComponent navAgentSteeringComponent, ref EnabledRefRW<PathLocalAvoidanceEnabledTag> pathLocalAvoidanceEnabledTagRW)
        {
            navAgentComponent.ObstacleEntity = Entity.Null;
            navAgentSteeringComponent.SteeringTarget = NavAgentSteeringTarget.None;
            navAgentSteeringComponent.SteeringTargetValue = default;
            pathLocalAvoidanceEnabledTagRW.ValueRW = false;
        }
    }
}
