using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.ThirdParty.DormeLin
{
    /// <summary>
    /// One sample point on a lane, linking a world position to its edge, path and road.
    /// </summary>
    public class LanePoint
    {
        // The 3D position (World-space) for the lane point
        public float3 Position { get; set; }

        // The orientation (quaternion) for the lane point
        public quaternion Rotation { get; set; }

        // The start node entity of the edge this point is on
        public Entity StartNodeEntity { get; set; }

        // The end node entity of the edge this point is on
        public Entity EndNodeEntity { get; set; }

        // The normalized position along the edge (0.0 to 1.0)
        public float NormalizedPosition { get; set; }

        // The global index of the path in the overall paths list
        public int GlobalPathIndex { get; set; }

        // The index of the path within its road (local path index)
        public int LocalPathIndex { get; set; }

        // The index of the waypoint within the path
        public int LocalWaypointIndex { get; set; }

        // The ID of the road to which this lane point belongs
        public string RoadId { get; set; }
    }
}
