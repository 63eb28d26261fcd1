/*
 * A bake-time pass over every TrafficLightObjectBakingData, prefabs included. It records all
 * changes in a command buffer and plays them back after the loop, because structural changes
 * cannot happen during the query. Each frame entity gets its lamps and position index, a None
 * light state, and a disabled update tag.
 */
using Rentanix.Gameplay.Road;
using Unity.Entities;
using Unity.Rendering;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    /// <summary>
    /// Turns each baked traffic light into frame entities that the world-light systems switch:
    /// lamps start dark, and the light entity holds its frames.
    /// </summary>
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    public partial class TrafficLightObjectBakingSystem : SystemBase
    {
        protected override void OnUpdate()
        {
            var ecb = new EntityCommandBuffer(Unity.Collections.Allocator.Temp);

            foreach (var (bakingData, entity) in SystemAPI.Query<TrafficLightObjectBakingData>().WithEntityAccess().WithOptions(EntityQueryOptions.IncludePrefab))
            {
                // The buffer is filled now and is added with its contents at playback.
                var holder = ecb.AddBuffer<LightFrameEntityHolderElement>(entity);

                foreach (var frame in bakingData.FrameEntities)
                {
                    holder.Add(new LightFrameEntityHolderElement { FrameEntity = frame.FrameEntity });

                    ecb.AddComponent(frame.FrameEntity, new LightFrameData
                    {
                        IndexPosition = frame.IndexPosition,
                        RedEntity = frame.RedEntity,
                        YellowEntity = frame.YellowEntity,
                        GreenEntity = frame.GreenEntity,
                    });

                    ecb.AddComponent(frame.FrameEntity, new LightFrameHandlerStateComponent { CurrentLightState = LightState.None });
                    ecb.AddComponent<LightHandlerStateUpdateTag>(frame.FrameEntity);
                    // The tag is added but disabled, so switching a frame later needs no
                    // structural change.
                    ecb.SetComponentEnabled<LightHandlerStateUpdateTag>(frame.FrameEntity, false);

                    foreach (var lamp in new[] { frame.RedEntity, frame.YellowEntity, frame.GreenEntity })
                    {
                        // A frame may lack some lamps, and null lamps are skipped.
                        if (lamp != Entity.Null)
                        {
                            ecb.AddComponent<MaterialMeshInfo>(lamp);
                            // Disabling MaterialMeshInfo stops the lamp from rendering but keeps
                            // its mesh data, so showing it later is only a flag change.
                            ecb.SetComponentEnabled<MaterialMeshInfo>(lamp, false);
                        }
                    }
                }

                // The frame list is freed once it has been copied and must not be read after this
                // point.
                bakingData.FrameEntities.Dispose();
            }

            ecb.Playback(EntityManager);
            ecb.Dispose();
        }
    }
}
