/*
 * Holds per-node traffic settings: node type, lane side and index, spawn chance, weight, custom
 * achieve distance, and crosswalk and spawn flags.
 */
namespace Rentanix.DotsCity.Simulation.Road
{
    using Rentanix.Gameplay.Road;
    using Unity.Entities;

    public struct TrafficNodeSettingsComponent : IComponentData
    {
        public TrafficNodeType TrafficNodeType;
        public int LaneDirectionSide;
        public int LaneIndex;
        public float ChanceToSpawn;
        public float Weight;
        public float CustomAchieveDistance;
        public bool HasCrosswalk;
        public bool AllowedRouteRandomizeSpawning;
        public bool IsAvailableForSpawn;
        public bool IsAvailableForSpawnTarget;

        /// <summary>
        /// Turns the node type into a one-bit mask; for example, a type value of 3 gives 1 &lt;&lt;
        /// 3 = 8.
        /// </summary>
        public int TrafficNodeTypeFlag => 1 << (int)TrafficNodeType;
    }
}
