/*
 * Temporary intersection point with a byte local node index and the instance id of the intersected
 * path.
 */
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    public struct TempIntersectPointData
    {
        public Vector3 Point;
        public byte LocalNodeIndex;
        public int IntersectedPathInstanceId;
    }
}
