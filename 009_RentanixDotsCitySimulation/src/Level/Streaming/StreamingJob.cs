/*
 * Decides for each scene section whether to request its loading or drop that request, based on the
 * squared distance between the section's bounding box and the cull position. Changes are recorded
 * into a command buffer rather than applied directly.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Level.Streaming
{
    [BurstCompile]
    public partial struct StreamingJob : IJobEntity
    {
        public EntityCommandBuffer CommandBuffer;
        public float3 CullPosition;
        public Hash128 MainSectionGUID;

        [ReadOnly]
        public StreamingLevelConfig StreamingLevelConfig;

        [ReadOnly]
        public ComponentLookup<RequestSceneLoaded> RequestSceneLoadedLookup;

        public void Execute(Entity entity, in SceneSectionData sceneData)
        {
            // The main road section is skipped, so it stays loaded whatever its distance.
            if (sceneData.SceneGUID == this.MainSectionGUID)
            {
                return;
            }

            var chunkAABB = (AABB)sceneData.BoundingVolume;
            var dstSQ = chunkAABB.DistanceSq(this.CullPosition);

            if (this.RequestSceneLoadedLookup.HasComponent(entity))
            {
                // The two squared thresholds leave a gap: with in 100 and out 400, a section at
                // distance 15 (225) keeps its current state, whether loaded or not.
                if (dstSQ > this.StreamingLevelConfig.DistanceForStreamingOutSQ)
                {
                    this.CommandBuffer.RemoveComponent<RequestSceneLoaded>(entity);
                }
            }
            else
            {
                if (dstSQ < this.StreamingLevelConfig.DistanceForStreamingInSQ)
                {
                    this.CommandBuffer.AddComponent(entity, new RequestSceneLoaded()
                    {
                        LoadFlags = SceneLoadFlags.LoadAdditive
                    });
                }
            }
        }
    }
}
