using Rentanix.DotsCity.Simulation.Road;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public static class TrafficSpawnUtils
    {
        private static Vector3 GetSpawnData(in PathGraphSystem.Singleton graph, in PathGraphSystem.PathData path,
        float normalizedLength, ref int targetWaypointIndex, ref Quaternion spawnRotation)
        {
            float pathLength = path.PathLength;
            float totalDistance = 0.0f;
            float lastDistance = 0;

            var nodeArray = graph.GetRouteNodes(in path);

            for (int i = 0; i < nodeArray.Length - 1; i++)
            {
                Vector3 from = nodeArray[i].Position;
                Vector3 to = nodeArray[i + 1].Position;

                totalDistance += Vector3.Distance(from, to);

                // The last segment is always taken, so a target past the summed node distances
                // extrapolates along it.
                if (totalDistance >= (normalizedLength * pathLength) || i == nodeArray.Length - 2)
                {
                    // Offset into this segment: length 10 at 0.5 targets 5; with 3 already
                    // covered, the point lies 2 past from.
                    var normalizedLocalLength = (normalizedLength * pathLength) - lastDistance;
                    var newPosition = from + (to - from).normalized * normalizedLocalLength;

                    var nodeDirection = nodeArray[i].ForwardNodeDirection ? to - from : from - to;
                    spawnRotation = quaternion.LookRotationSafe(nodeDirection.normalized, math.up());

                    targetWaypointIndex = i + 1;
                    return newPosition;
                }

                lastDistance = totalDistance;
            }

            // Reached only with fewer than two nodes; the ref values stay unchanged.
            return default;
        }
    }
}
