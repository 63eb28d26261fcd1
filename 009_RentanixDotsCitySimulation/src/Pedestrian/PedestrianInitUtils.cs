/*
 * Queues the component values that turn an instantiated pedestrian into a walker or a talker.
 * Every write goes through the caller's command buffer and takes effect at its playback.
 */
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Entities;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public static class PedestrianInitUtils
    {
        /// <summary>
        /// Places a new pedestrian and sends it to its destination.
        /// </summary>
        public static void Initialize(ref EntityCommandBuffer commandBuffer, Entity pedestrian, in SpawnParams spawnParams, in BlobAssetReference<PedestrianSettings> pedestrianSettings)
        {
            // SetComponent needs each component present. LocalTransform, DestinationComponent,
            // PedestrianCommonSettings, NextStateComponent, HasTargetTag and IdleTag all come with
            // the runtime set of PedestrianEntityBakingUtils.
            commandBuffer.SetComponent(pedestrian, LocalTransform.FromPositionRotation(spawnParams.RigidTransform.pos, spawnParams.RigidTransform.rot));
            commandBuffer.SetComponent(pedestrian, spawnParams.DestinationComponent);
            // The whole component is replaced, so any other field it has returns to its default.
            commandBuffer.SetComponent(pedestrian, new PedestrianCommonSettings { SkinIndex = spawnParams.SkinIndex });
            commandBuffer.SetComponent(pedestrian, new NextStateComponent(ActionState.MovingToNextTargetPoint));
            commandBuffer.SetComponentEnabled<HasTargetTag>(pedestrian, true);
            commandBuffer.SetComponentEnabled<IdleTag>(pedestrian, false);
        }

        /// <summary>
        /// The pedestrian stands talking until the end time (elapsed time), switching its talking animation from the
        /// start.
        /// </summary>
        public static void InitTalkState(ref EntityCommandBuffer commandBuffer, Entity pedestrian, float talkEndTime)
        {
            // TalkComponent and CustomAnimatorStateTag are not in the runtime set, so they are
            // added rather than set.
            commandBuffer.AddComponent(pedestrian, new TalkComponent { StopTalkingTime = talkEndTime });
            commandBuffer.AddComponent<CustomAnimatorStateTag>(pedestrian);
            commandBuffer.SetComponent(pedestrian, new NextStateComponent(ActionState.Idle));
            commandBuffer.SetComponentEnabled<IdleTag>(pedestrian, true);
        }
    }
}
