/*
 * Puts baked road entities into scene sections when road streaming is on. Each crossroad's
 * SegmentComponent.SectionIndex becomes a SceneSection of the road scene's hash, set on the right
 * and left lane entities of every node scope of that crossroad. A pedestrian node tied to a
 * crossroad gets that crossroad's section. All changes are queued and played back together at the
 * end.
 */
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Pedestrian.Authoring;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    /// <summary>
    /// With road streaming, puts the lane nodes and pedestrian nodes of each segment into the
    /// scene section of their segment.
    /// </summary>
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    [UpdateAfter(typeof(TrafficNodeConversionSystem))]
    public partial class TrafficSectionConversionSystem : SimpleSystemBase
    {
        protected override void OnCreate()
        {
            base.OnCreate();
            // Both singletons are read on every update: the scene hash and the streaming flag.
            RequireForUpdate<RoadSceneData>();
            RequireForUpdate<RoadStreamingConfigReference>();
        }

        protected override void OnUpdate()
        {
            var sceneGuid = SystemAPI.GetSingleton<RoadSceneData>().Hash128;

            if (!SystemAPI.GetSingleton<RoadStreamingConfigReference>().Config.Value.StreamingIsEnabled)
            {
                return;
            }

            // Setting a shared component moves an entity to another chunk, which cannot happen
            // while the queries below are iterated, so the changes go through a command buffer.
            var ecb = new EntityCommandBuffer(Unity.Collections.Allocator.Temp);

            foreach (var (crossroad, segment) in SystemAPI.Query<CrossroadBakingData, SegmentComponent>())
            {
                var section = new SceneSection { SceneGUID = sceneGuid, Section = segment.SectionIndex };

                for (int i = 0; i < crossroad.TrafficNodeScopes.Length; i++)
                {
                    var scope = EntityManager.GetComponentData<TrafficNodeScopeBakingData>(crossroad.TrafficNodeScopes[i]);

                    foreach (var lane in scope.RightLaneEntities)
                    {
                        ecb.SetSharedComponent(lane.Entity, section);
                    }

                    foreach (var lane in scope.LeftLaneEntities)
                    {
                        ecb.SetSharedComponent(lane.Entity, section);
                    }
                }
            }

            foreach (var (node, entity) in SystemAPI.Query<PedestrianNodeBakingData>().WithEntityAccess())
            {
                // A pedestrian node with no crossroad keeps whatever section it already has.
                if (node.CrossroadEntity != Entity.Null)
                {
                    ecb.SetSharedComponent(entity, new SceneSection { SceneGUID = sceneGuid, Section = EntityManager.GetComponentData<SegmentComponent>(node.CrossroadEntity).SectionIndex });
                }
            }

            ecb.Playback(EntityManager);
            ecb.Dispose();
        }
    }
}
