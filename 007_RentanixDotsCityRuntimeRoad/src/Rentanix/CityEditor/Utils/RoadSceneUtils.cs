using Rentanix.Gameplay.Road;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rentanix.CityEditor.Utils
{
    /// <summary>
    /// Plain road descriptions (node settings, lane paths, raw polylines) and the lane layout
    /// across a node. A node faces out of its segment: its right (internal) lanes lie on the
    /// -Right side and its left (external) lanes on the +Right side, lane 0 beside the divider.
    /// </summary>
    public static class RoadSceneUtils
    {
        [Serializable]
        public class BaseSettings
        {
            public int LaneCount = 1;
            public Vector2Int CustomLaneCount;
            public int LaneHandDirection = 1;
            public float LaneWidth = 4f;
            public float DividerWidth;
            public bool IsOneWay;
            public bool IsEndOfOneWay;
            public bool AddPedestrianNodes = true;
            public bool AddCrosswalk = true;
            public Vector3 CrosswalkOffset;
            public float CrosswalkWidth = 1f;

            public BaseSettings() { }

            public BaseSettings(BaseSettings settings)
            {
                LaneCount = settings.LaneCount;
                CustomLaneCount = settings.CustomLaneCount;
                LaneHandDirection = settings.LaneHandDirection;
                LaneWidth = settings.LaneWidth;
                DividerWidth = settings.DividerWidth;
                IsOneWay = settings.IsOneWay;
                IsEndOfOneWay = settings.IsEndOfOneWay;
                AddPedestrianNodes = settings.AddPedestrianNodes;
                AddCrosswalk = settings.AddCrosswalk;
                CrosswalkOffset = settings.CrosswalkOffset;
                CrosswalkWidth = settings.CrosswalkWidth;
            }
        }

        [Serializable]
        public class StraightSegmentSettings : BaseSettings
        {
            public bool AddPedestrianAlongLine;
            public float PedestrianNodeSpacing = 10f;

            public StraightSegmentSettings() { }

            public StraightSegmentSettings(BaseSettings settings) : base(settings) { }
        }

        [Serializable]
        public class NodeSettings
        {
            public Vector3 Position;
            public Quaternion Rotation = Quaternion.identity;
            public BaseSettings Settings = new BaseSettings();
            public List<PathData> Paths;
        }

        /// <summary>
        /// A lane path from StartLaneIndex of its node to ConnectedLaneIndex of node
        /// ConnectedNodeIndex. SpeedLimit is in metres per second.
        /// </summary>
        [Serializable]
        public class PathData
        {
            public List<Vector3> Waypoints = new List<Vector3>();
            public int StartLaneIndex;
            public int ConnectedLaneIndex;
            public int ConnectedNodeIndex;
            public float SpeedLimit;
            public int Priority = 10;
            public TrafficGroupType TrafficGroup;
            public string RoadId;
        }

        /// <summary>
        /// A raw road polyline. A SpeedLimit of 0 means the generator's default.
        /// </summary>
        [Serializable]
        public class RawPathData
        {
            public List<Vector3> Waypoints = new List<Vector3>();
            public float SpeedLimit;
            public StraightSegmentSettings StraightSegmentSettings;
        }

        /// <summary>
        /// Offset of two-way lane laneIndex from the node centre: the right side lies along -right
        /// (mirrored by laneHandDirection -1), past half the divider.
        /// </summary>
        public static Vector3 GetLaneOffset(this Vector3 right, float laneWidth, int laneIndex, bool rightSide, float dividerWidth, int laneHandDirection)
        {
            var side = (rightSide ? -1 : 1) * laneHandDirection;
            return right * (side * (dividerWidth / 2f + laneWidth * (laneIndex + 0.5f)));
        }

        /// <summary>
        /// Slot laneIndex of totalLaneCount lanes spread over the full road width, slot 0 on the
        /// +right edge; flip mirrors the layout for a node facing the other way.
        /// </summary>
        public static Vector3 GetOneWaypoint(this Vector3 position, Vector3 right, int totalLaneCount, float laneWidth, int laneIndex, bool flip, int laneHandDirection)
        {
            var side = (flip ? -1 : 1) * laneHandDirection;
            return position + right * (side * (totalLaneCount / 2f - laneIndex - 0.5f) * laneWidth);
        }
    }
}
