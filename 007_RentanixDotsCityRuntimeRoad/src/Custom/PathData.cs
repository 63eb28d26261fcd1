/*
 * Holds one serializable traffic path: its waypoints, its lane and node links, its speed limit,
 * priority and traffic group. It can be filled from a RoadSceneUtils.PathData plus a local index.
 * Equality and hashing rest only on GlobalPathIndex. Clear puts the indices back to their -1 or 0
 * starting values so the object can be filled again.
 */
using Rentanix.CityEditor.Utils;
using Rentanix.Gameplay.Road;
using System;
using System.Collections.Generic;
using UnityEngine;
using TrafficGroupType = Rentanix.Gameplay.Road.TrafficGroupType;

namespace Rentanix.DotsCity.RuntimeRoad.Custom
{
    [Serializable]
    public class PathData : IEquatable<PathData>
    {
        public int GlobalPathIndex = 0;
        public bool External = false;
        public int LocalPathIndex;
        public float SpeedLimit;
        public string RoadId;

        public List<Vector3> Waypoints = new List<Vector3>(9);
        /// <summary>
        /// Both accessors need at least one waypoint: StartPosition reads index 0 and EndPosition
        /// the last one, so with a single waypoint they are the same point.
        /// </summary>
        public Vector3 StartPosition { get => Waypoints[0]; set => Waypoints[0] = value; }
        public Vector3 EndPosition { get => Waypoints[^1]; set => Waypoints[^1] = value; }

        public int SourceLaneIndex = -1;
        public int ConnectedLaneIndex = -1;
        public int ConnectedNodeIndex = -1;

        public int Priority = 10;
        /// <summary>
        /// 10 is both the initializer value and the value Clear restores.
        /// </summary>
        public bool DefaultPriority => Priority == 10;

        public TrafficGroupType TrafficGroup = TrafficGroupType.Default;

        public PathData() { }

        public PathData(RoadSceneUtils.PathData pathData, int localPathIndex)
        {
            // The list reference is taken over, not copied, so later edits to either object's
            // waypoints show in both.
            Waypoints = pathData.Waypoints;
            SourceLaneIndex = pathData.StartLaneIndex;
            ConnectedLaneIndex = pathData.ConnectedLaneIndex;
            ConnectedNodeIndex = pathData.ConnectedNodeIndex;
            LocalPathIndex = localPathIndex;
            SpeedLimit = pathData.SpeedLimit;
            Priority = pathData.Priority;
            TrafficGroup = pathData.TrafficGroup;
            RoadId = pathData.RoadId;
        }

        /// <summary>
        /// Two paths with the same GlobalPathIndex hash and compare equal, whatever their other
        /// fields hold.
        /// </summary>
        public override int GetHashCode()
        {
            return GlobalPathIndex;
        }

        public bool Equals(PathData other)
        {
            return GlobalPathIndex == other.GlobalPathIndex;
        }

        public void SetSpeedLimitByKmh(float speedLimitKmh)
        {
            // Dividing by 3.6 turns km/h into m/s, e.g. 36 km/h gives 10.
            SpeedLimit = speedLimitKmh / 3.6f;
        }

        public void Clear()
        {
            Waypoints.Clear();
            GlobalPathIndex = 0;
            SourceLaneIndex = -1;
            ConnectedLaneIndex = -1;
            ConnectedNodeIndex = -1;
            External = false;
            LocalPathIndex = 0;
            SpeedLimit = 0;
            Priority = 10;
            TrafficGroup = TrafficGroupType.Default;
        }
    }
}
