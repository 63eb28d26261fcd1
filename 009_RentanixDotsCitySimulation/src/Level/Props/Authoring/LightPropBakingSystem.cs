/*
 * Runs in baking worlds after TrafficLightObjectBakingSystem and walks the
 * LightFrameEntityHolderElement buffers of light props. IncludePrefab brings prefab light props
 * into the walk too.
 */
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Road.Authoring;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Level.Props.Authoring
{
    /// <summary>
    /// The light frames of a light prop share its damage: each gets PropsDamagedTag, off.
    /// </summary>
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    [UpdateAfter(typeof(TrafficLightObjectBakingSystem))]
    public partial class LightPropBakingSystem : SystemBase
    {
        protected override void OnUpdate()
        {
            // Commands are recorded rather than applied, because adding components while iterating
            // the query's buffers would be a structural change. They all take effect at Playback.
            var commandBuffer = new EntityCommandBuffer(Allocator.Temp);

            foreach (var frames in SystemAPI.Query<DynamicBuffer<LightFrameEntityHolderElement>>().WithAll<LightPropTag>().WithOptions(EntityQueryOptions.IncludePrefab))
            {
                foreach (var frame in frames)
                {
                    commandBuffer.AddComponent<PropsDamagedTag>(frame.FrameEntity);
                    // The tag is added disabled, so frames start undamaged and can later be
                    // flagged by enabling it, without a structural change.
                    commandBuffer.SetComponentEnabled<PropsDamagedTag>(frame.FrameEntity, false);
                }
            }

            commandBuffer.Playback(EntityManager);
            commandBuffer.Dispose();
        }
    }
}
