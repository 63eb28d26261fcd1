/*
 * Pairs a sub traffic node entity with its local waypoint index.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    public struct TempSubTrafficNodeData
    {
        public Entity Entity;
        public int LocalWaypointIndex;
    }
}
