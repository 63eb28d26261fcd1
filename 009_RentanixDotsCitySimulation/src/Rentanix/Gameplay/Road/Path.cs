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

        /// <summary>
        /// The traffic node the path leaves, which holds it.
        /// </summary>
        public TrafficNode SourceTrafficNode => GetComponentInParent<TrafficNode>(true);

        /// <summary>
        /// The index of the waypoint a car at point heads for: the end of the path segment nearest to it.
        /// </summary>
        public int GetTargetWaypointIndexByPoint(Vector3 point)
        {
            var target = 1;
            var nearest = float.MaxValue;

            for (int i = 1; i < WayPoints.Count; i++)
            {
                var segment = WayPoints[i] - WayPoints[i - 1];
                var t = Mathf.Clamp01(Vector3.Dot(point - WayPoints[i - 1], segment) / Mathf.Max(segment.sqrMagnitude, 1e-6f));
                var distance = Vector3.Distance(point, WayPoints[i - 1] + segment * t);

                if (distance < nearest)
                {
                    nearest = distance;
                    target = i;
                }
            }

            return target;
        }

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
