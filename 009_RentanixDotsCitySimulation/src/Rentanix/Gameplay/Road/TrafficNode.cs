using Rentanix.CityEditor.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rentanix.Gameplay.Road
{
    /// <summary>
    /// A road end in the scene, facing out of its segment. Cars leave the segment on its right
    /// lanes and enter it on its external (left) lanes; lane 0 of each side lies beside the
    /// divider. Its paths start at its right lanes (its external paths at its external lanes, as
    /// U-turns do). Its crosswalk, when it has one, joins its two crosswalk pedestrian nodes.
    /// </summary>
    public class TrafficNode : MonoBehaviour
    {
        public TrafficNodeType TrafficNodeType;

        public int LaneCount = 1;
        public float LaneWidth = 4f;
        public float DividerWidth;
        public int LaneHandDirection = 1;
        public bool IsOneWay;
        public bool IsEndOfOneWay;

        public float ChanceToSpawn = 1f;
        public float Weight = 1f;
        public float CustomAchieveDistance;
        public bool IsAvailableForSpawn = true;
        public bool IsAvailableForSpawnTarget = true;

        /// <summary>
        /// The crossroad that owns the node, and the index of the crossroad's light handler that
        /// rules its right lanes (-1: no light).
        /// </summary>
        public TrafficLightCrossroad TrafficLightCrossroad;
        public int LightIndex = -1;

        /// <summary>
        /// The node of a neighbouring segment that lies on this one (a road end at a crossroad):
        /// the two share their lanes crosswise, this node's right lanes being the other's external
        /// lanes.
        /// </summary>
        public TrafficNode MergeNode;

        public PedestrianNode CrosswalkNodeRight;
        public PedestrianNode CrosswalkNodeLeft;
        public int CrosswalkIndex = -1;

        public List<Path> Paths = new List<Path>();
        public List<Path> ExternalPaths = new List<Path>();

        public bool HasCrosswalk => CrosswalkNodeRight != null && CrosswalkNodeLeft != null;

        public int GetLaneCount(bool external)
        {
            var hasSide = !IsOneWay || IsEndOfOneWay == external;
            return hasSide ? LaneCount : 0;
        }

        public Vector3 GetLanePosition(int laneIndex, bool external)
        {
            var right = transform.right;

            if (!IsOneWay)
            {
                return transform.position + right.GetLaneOffset(LaneWidth, laneIndex, !external, DividerWidth, LaneHandDirection);
            }

            return transform.position.GetOneWaypoint(right, LaneCount, LaneWidth, laneIndex, IsEndOfOneWay, LaneHandDirection);
        }

        /// <summary>
        /// The rotation of a lane node: cars on right lanes drive out of the segment, along the
        /// node's forward; cars on external lanes drive into it.
        /// </summary>
        public Quaternion GetLaneRotation(bool external)
        {
            return external ? transform.rotation * Quaternion.Euler(0, 180, 0) : transform.rotation;
        }

        /// <summary>
        /// Calls back with each lane index and whether it is external: the right lanes first, then
        /// (with includeExternal) the external ones. With onlyWithPaths, lanes where no path starts
        /// are left out.
        /// </summary>
        public void IterateAllLanes(Action<int, bool> callback, bool includeExternal = true, bool onlyWithPaths = false)
        {
            for (int external = 0; external < (includeExternal ? 2 : 1); external++)
            {
                var isExternal = external == 1;

                for (int i = 0; i < GetLaneCount(isExternal); i++)
                {
                    if (!onlyWithPaths || HasPath(i, isExternal))
                    {
                        callback(i, isExternal);
                    }
                }
            }
        }

        /// <summary>
        /// Calls back with each path starting at the right lanes, then (with includeExternal) at
        /// the external lanes. Missing (destroyed) paths are skipped.
        /// </summary>
        public void IterateAllPaths(Action<Path> callback, bool includeExternal = false)
        {
            IteratePaths(Paths, callback);

            if (includeExternal)
            {
                IteratePaths(ExternalPaths, callback);
            }
        }

        public PedestrianNode GetCrosswalkNode(int index)
        {
            return index == 0 ? CrosswalkNodeRight : index == 1 ? CrosswalkNodeLeft : null;
        }

        public int GetCrosswalkNodeIndex(PedestrianNode node)
        {
            return node == CrosswalkNodeRight ? 0 : node == CrosswalkNodeLeft ? 1 : -1;
        }

        private bool HasPath(int laneIndex, bool external)
        {
            foreach (var path in external ? ExternalPaths : Paths)
            {
                if (path && path.SourceLaneIndex == laneIndex)
                {
                    return true;
                }
            }

            return false;
        }

        private static void IteratePaths(List<Path> paths, Action<Path> callback)
        {
            for (int i = 0; i < paths.Count; i++)
            {
                if (paths[i])
                {
                    callback(paths[i]);
                }
            }
        }
    }
}
