/*
 * Plain struct describing one path during baking. It holds min and max index pairs for waypoints,
 * intersect points and sub nodes, plus lane and connection identifiers, path length, an
 * inversed-connection flag, and priority. Enums classify the path's options, curve, road type,
 * connection type and traffic group.
 */
using Rentanix.Gameplay.Road;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    public struct PathTempSettingsData
    {
        public int InstanceId;

        public int GlobalPathIndex;

        public int MinPathWaypointIndex;
        public int MaxPathWaypointIndex;

        public int MinIntersectPointIndex;
        public int MaxIntersectPointIndex;

        public int MinSubNodeIndex;
        public int MaxSubNodeIndex;

        public int LaneIndex;
        public int ConnectedLaneIndex;
        public int ConnectedPathInstanceId;
        public int ConnectedNodeInstanceId;
        public float PathLength;
        public bool InversedConnection;
        public int Priority;
        public PathOptions Options;
        public PathCurveType PathCurveType;
        public PathRoadType PathRoadType;
        public PathConnectionType PathConnectionType;
        public TrafficGroupType TrafficGroup;
    }
}
