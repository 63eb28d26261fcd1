/*
 * Chooses where a pedestrian spawned at a node starts and which state it enters next, recording
 * the choice through a command buffer. When the source and target nodes sit on different
 * crosswalks, or the source has none, and the target node's spawn chance is above zero, the
 * pedestrian starts at a random spot and moves on. Otherwise it stands idle at the source, waiting
 * for a green light.
 */
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Entities;
using Unity.Mathematics;
using System.Runtime.CompilerServices;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public static class DefaultNodeSpawnHelper
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetSpawnPositionAndSetCustomParams(ref EntityCommandBuffer commandBuffer, ref PedestrianSpawnUtils.SpawnRequestParams spawnRequestParams, float3 sourcePosition, float3 targetPosition, Random randomGen)
        {
            float3 spawnPosition;

            var sourceCrosswalkId = spawnRequestParams.NodeLightSettingsLookup[spawnRequestParams.SourceEntity].CrosswalkIndex;
            var dstCrosswalkId = spawnRequestParams.NodeLightSettingsLookup[spawnRequestParams.DstEntity].CrosswalkIndex;

            var nodeSettings = spawnRequestParams.TargetNodeSettings;

            // Example: source crosswalk 3 and target crosswalk 3 are the same crosswalk, so the
            // else branch holds the pedestrian at the source. A source of -1 always takes this
            // branch when the chance is above zero.
            if ((sourceCrosswalkId != dstCrosswalkId || sourceCrosswalkId == -1) && nodeSettings.ChanceToSpawn > 0)
            {
                AddDefaultMovementState(ref commandBuffer, ref spawnRequestParams);

                spawnPosition = PedestrianSpawnUtils.GetRandomSpawnPosition(sourcePosition, targetPosition, randomGen);
            }
            else
            {
                spawnPosition = sourcePosition;
                commandBuffer.SetComponentEnabled<HasTargetTag>(spawnRequestParams.PedestrianEntity, false);
                commandBuffer.SetComponentEnabled<IdleTag>(spawnRequestParams.PedestrianEntity, true);
                commandBuffer.SetComponent(spawnRequestParams.PedestrianEntity, new NextStateComponent(ActionState.WaitForGreenLight));
            }

            return spawnPosition;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AddDefaultMovementState(ref EntityCommandBuffer commandBuffer, ref PedestrianSpawnUtils.SpawnRequestParams spawnRequestParams)
        {
            commandBuffer.SetComponent(spawnRequestParams.PedestrianEntity, new NextStateComponent(ActionState.MovingToNextTargetPoint));
        }
    }
}
