/*
 * Sets up traffic-light triggers on lanes while baking, running last in the baking group. For each
 * entity carrying trigger baking data, it looks up the source light entity. If the entity also has
 * scope data, each main lane gets a LightTrigger, a binding, a disabled enabled-tag and a buffer
 * of target lights, and those target lights are set to Green with an override tag. The source
 * light is always set to Red and tagged for override. All changes are recorded in one command
 * buffer and applied after the query finishes.
 */
using Rentanix.DotsCity.Core;
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    [RequireMatchingQueriesForUpdate]
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateInGroup(typeof(BakingSystemGroup), OrderLast = true)]
    public partial class TrafficNodeLightTriggerConversionSystem : SimpleSystemBase
    {
        [Preserve]
        protected override void OnUpdate()
        {
            // Recording changes rather than applying them directly keeps structural changes out of
            // the SystemAPI.Query loop.
            EntityCommandBuffer ecb = new(Allocator.Temp);

            foreach (var (bakingData, entity) in SystemAPI.Query<TrafficNodeLightTriggerBakingData>().WithEntityAccess())
            {
                var trafficLightNodeEntity = EntityManager.GetEntity(bakingData.SourceLightEntity);

                if (EntityManager.HasComponent<TrafficNodeScopeBakingData>(entity))
                {
                    var scopeBakingData = EntityManager.GetComponentData<TrafficNodeScopeBakingData>(entity);
                    var mainLaneEntities = scopeBakingData.GetMainLaneEntities();

                    for (int i = 0; i < mainLaneEntities.Length; i++)
                    {
                        var laneEntity = mainLaneEntities[i].Entity;

                        ecb.AddComponent<LightTriggerBinding>(laneEntity);
                        ecb.AddComponent<LightTriggerEnabledTag>(laneEntity);
                        // The tag is added but switched off, so each lane's trigger starts
                        // inactive.
                        ecb.SetComponentEnabled<LightTriggerEnabledTag>(laneEntity, false);

                        // The distance is stored squared, so TriggerDistance 5 becomes 25.
                        ecb.AddComponent(laneEntity, new LightTrigger
                        {
                            TriggerDistanceSQ = bakingData.TriggerDistance * bakingData.TriggerDistance,
                            SourceLightEntity = trafficLightNodeEntity,
                        });

                        var lightTriggerRelatedEntity = ecb.AddBuffer<LightTriggerRelatedEntity>(laneEntity);

                        for (int j = 0; j < bakingData.TargetLightEntities.Length; j++)
                        {
                            var targetLightEntity = EntityManager.GetEntity(bakingData.TargetLightEntities[j]);
                            lightTriggerRelatedEntity.Add(new LightTriggerRelatedEntity { LightEntity = targetLightEntity });

                            // SetState returns a changed copy, which only takes effect through the
                            // ecb.SetComponent call below.
                            var targetLightState = EntityManager.GetComponentData<LightHandlerComponent>(targetLightEntity);
                            targetLightState = targetLightState.SetState(LightState.Green);

                            ecb.AddComponent<LightHandlerOverrideStateTag>(targetLightEntity);
                            ecb.SetComponent(targetLightEntity, targetLightState);
                        }
                    }
                }

                // This runs even without scope data, so the source light is set to Red whether or
                // not any lanes were bound.
                var trafficLightState = EntityManager.GetComponentData<LightHandlerComponent>(trafficLightNodeEntity);
                trafficLightState = trafficLightState.SetState(LightState.Red);

                ecb.SetComponent(trafficLightNodeEntity, trafficLightState);
                ecb.AddComponent<LightHandlerOverrideStateTag>(trafficLightNodeEntity);
            }

            // Playback applies every recorded change at once, and Dispose frees the Temp
            // allocation.
            ecb.Playback(EntityManager);
            ecb.Dispose();
        }
    }
}
