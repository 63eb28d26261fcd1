/*
 * Works out where a traffic agent spawns and which way it faces. The agent starts on one path
 * leaving a graph node. GetSpawnParams takes the path from the node's PathConnectionElement
 * buffer. GetSpawnData then walks that path's route nodes, adding up segment lengths until it
 * reaches the requested fraction of the path length. It places the agent on that segment and faces
 * it along the segment. Any given position and rotation replace the computed ones, but the target
 * waypoint is always computed.
 */
using Rentanix.DotsCity.Simulation.Road;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public static class TrafficSpawnUtils
    {
        /// <summary>
        /// A car leaving nodeEntity on its path defaultCustomInitIndex (the index in the node's
        /// PathConnectionElement buffer), at defaultNormalizedPoint of the path's length, or at
        /// currentPosition and currentRotation when given.
        /// </summary>
        public static TrafficSpawnParams GetSpawnParams(ref PathGraphSystem.Singleton graph, EntityManager entityManager, Entity nodeEntity,
            LocationType startTrafficAgentLocation, TrafficCustomInitType customInitType, int defaultCustomInitIndex, float defaultNormalizedPoint,
            Vector3? currentPosition = null, Quaternion? currentRotation = null)
        {
            // An index outside the node's connection buffer throws here.
            var globalPathIndex = entityManager.GetBuffer<PathConnectionElement>(nodeEntity)[defaultCustomInitIndex].GlobalPathIndex;
            var targetWaypointIndex = 0;
            var rotation = Quaternion.identity;
            // This still runs when currentPosition and currentRotation are supplied, because
            // TargetWaypointIndex comes only from defaultNormalizedPoint.
            var position = GetSpawnData(in graph, graph.GetPathData(globalPathIndex), defaultNormalizedPoint, ref targetWaypointIndex, ref rotation);

            return new TrafficSpawnParams
            {
                NodeEntity = nodeEntity,
                GlobalPathIndex = globalPathIndex,
                Position = currentPosition ?? position,
                Rotation = currentRotation ?? rotation,
                TargetWaypointIndex = targetWaypointIndex,
                customInitIndex = defaultCustomInitIndex,
            };
        }

        private static Vector3 GetSpawnData(in PathGraphSystem.Singleton graph, in PathGraphSystem.PathData path,
        float normalizedLength, ref int targetWaypointIndex, ref Quaternion spawnRotation)
        {
            float pathLength = path.PathLength;
            float totalDistance = 0.0f;
            float lastDistance = 0;

            var nodeArray = graph.GetRouteNodes(in path);

            // Example with segments of 4 and 6 and PathLength 10 at 0.5 (target 5). At i=0 the
            // total is 4, so lastDistance becomes 4. At i=1 the total is 10, which is at least 5,
            // giving a local length of 1 past node 1 and targetWaypointIndex 2.
            for (int i = 0; i < nodeArray.Length - 1; i++)
            {
                Vector3 from = nodeArray[i].Position;
                Vector3 to = nodeArray[i + 1].Position;

                totalDistance += Vector3.Distance(from, to);

                // The last segment is always taken, so a target beyond the summed node distances
                // extrapolates past the final node.
                if (totalDistance >= (normalizedLength * pathLength) || i == nodeArray.Length - 2)
                {
                    var normalizedLocalLength = (normalizedLength * pathLength) - lastDistance;
                    var newPosition = from + (to - from).normalized * normalizedLocalLength;

                    // When the node's ForwardNodeDirection is false, the rotation faces back along
                    // the segment.
                    var nodeDirection = nodeArray[i].ForwardNodeDirection ? to - from : from - to;
                    spawnRotation = quaternion.LookRotationSafe(nodeDirection.normalized, math.up());

                    targetWaypointIndex = i + 1;
                    return newPosition;
                }

                lastDistance = totalDistance;
            }

            // Reached only when there are fewer than two route nodes: the position is zero, the
            // waypoint stays 0 and the rotation is left as passed in.
            return default;
        }
    }
}
