using Rentanix.Extensions;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Places the members of a talking group around its centre, facing it: the second across from the first, the
    /// third and fourth between them.
    /// </summary>
    public static class TalkPeopleSpawnHelper
    {
        private const float GroupRadius = 0.7f;
        private static readonly int[] MemberAngles = { 0, 180, 90, 270 };

        public static void GetSpawnPosition(int memberIndex, int angle, Vector3 center, uint seed, ref int spawnedCount, out Vector3 pos, out Quaternion rot)
        {
            var random = new Unity.Mathematics.Random(seed.ModifySeed(memberIndex));
            var memberAngle = angle + MemberAngles[spawnedCount % MemberAngles.Length];
            var radius = GroupRadius * random.NextFloat(0.9f, 1.1f);

            pos = center + Quaternion.Euler(0, memberAngle, 0) * Vector3.forward * radius;
            rot = Quaternion.LookRotation(new Vector3(center.x - pos.x, 0, center.z - pos.z), Vector3.up);
            spawnedCount++;
        }
    }
}
