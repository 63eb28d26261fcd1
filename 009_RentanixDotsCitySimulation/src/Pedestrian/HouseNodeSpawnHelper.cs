/*
 * Places a pedestrian spawned at a house node exactly at that node's world position and gives it
 * the default moving state, with no crosswalk or light checks.
 */
using Unity.Entities;
using Unity.Mathematics;
using System.Runtime.CompilerServices;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    using static DefaultNodeSpawnHelper;

    public static class HouseNodeSpawnHelper
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetSpawnPositionAndSetCustomParams(ref EntityCommandBuffer commandBuffer, ref PedestrianSpawnUtils.SpawnRequestParams spawnRequestParams)
        {
            AddDefaultMovementState(ref commandBuffer, ref spawnRequestParams);

            return spawnRequestParams.WorldTransformLookup[spawnRequestParams.SourceEntity].Position;
        }
    }
}
