using System.Collections.Generic;
using UnityEngine;

namespace Rentanix.Gameplay.Road
{
    /// <summary>
    /// A lane path in the scene: it leaves lane SourceLaneIndex of the traffic node that lists it
    /// and ends at lane ConnectedLaneIndex of ConnectedTrafficNode (an external lane there for a
    /// path listed under the node's Paths, a right lane for one under its ExternalPaths), along
    /// its waypoints (world positions, first and last on the two lanes).
    /// </summary>
    public class Path : MonoBehaviour
    {
        public int SourceLaneIndex;
        public TrafficNode ConnectedTrafficNode;
        public int ConnectedLaneIndex;

        public List<Vector3> WayPoints = new List<Vector3>();

        /// <summary>
        /// In m/s; 0 leaves the lane at the traffic's default speed.
        /// </summary>
        public float SpeedLimit;
        public TrafficGroupType TrafficGroup = TrafficGroupType.Default;
        public PathCurveType PathCurveType;
        public PathRoadType PathRoadType;
        public PathConnectionType PathConnectionType;

        public float PathLength
        {
            get
            {
                var length = 0f;

                for (int i = 1; i < WayPoints.Count; i++)
                {
                    length += Vector3.Distance(WayPoints[i - 1], WayPoints[i]);
                }

                return length;
            }
        }
    }
}
