/*
 * Adds traffic-feature components to baked cars, after the car model baking system has run, based
 * on which scene-wide config singletons exist and what they enable. OnCreate builds three queries
 * that ignore enabled state. OnUpdate reads the configs once and then walks every car carrying a
 * CarModelComponent and the editor-baking tag. For each car it queues the components that its
 * settings call for, and it plays the whole batch back only after the loop ends.
 */
using Rentanix.DotsCity.Events;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Entities;

using static Rentanix.DotsCity.Simulation.Traffic.TrafficCollisionConfigAuthoring;
using Rentanix.DotsCity.Simulation.Traffic;

namespace Rentanix.DotsCity.Simulation.Car.Authoring
{
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    [UpdateAfter(typeof(CarModelBakingSystem))]
    public partial class TrafficCarEntityEditorBakingSystem : SystemBase
    {
        private EntityQuery bakingCarQuery;
        private EntityQuery triggerNodeConfigQuery;
        private EntityQuery trafficBehaviorConfigQuery;

		protected override void OnCreate()
		{
			base.OnCreate();
            // IgnoreComponentEnabledState keeps these queries matching entities even when the tag
            // or reference component is disabled.
            bakingCarQuery = new EntityQueryBuilder(Allocator.Temp).WithAll<TrafficEntityEditorBakingTag>().WithOptions(EntityQueryOptions.IgnoreComponentEnabledState).Build(this);
            triggerNodeConfigQuery = new EntityQueryBuilder(Allocator.Temp).WithAll<TriggerNodeConfigReference>().WithOptions(EntityQueryOptions.IgnoreComponentEnabledState).Build(this);
            trafficBehaviorConfigQuery = new EntityQueryBuilder(Allocator.Temp).WithAll<TrafficBehaviorConfigReference>().WithOptions(EntityQueryOptions.IgnoreComponentEnabledState).Build(this);

            // The system skips updates unless some car is waiting to be baked and the destination
            // config singleton exists.
            RequireForUpdate(bakingCarQuery);            
            RequireForUpdate<TrafficDestinationConfigReference>();
		}

        protected override void OnUpdate()
        {
            // Structural changes can't be made while the query below is being iterated, so every
            // add is queued here and applied at the end.
            var commandBuffer = new EntityCommandBuffer(Allocator.Temp);

            var trafficDestinationConfigReferenceData = SystemAPI.GetSingleton<TrafficDestinationConfigReference>();           
            // Unlike the destination config, this singleton isn't guarded by RequireForUpdate, so
            // GetSingleton needs exactly one such entity to exist when the update runs.
            var trafficCollisionConfigReferenceData = SystemAPI.GetSingleton<TrafficCollisionConfigReference>();

            bool triggerNodeOn = false;

            // The trigger-node config is optional: when its singleton is absent, triggerNodeOn
            // stays false and no car gets TriggerNodeTag.
            if (triggerNodeConfigQuery.HasSingleton<TriggerNodeConfigReference>())
            {
                var triggerNodeConfig = triggerNodeConfigQuery.GetSingleton<TriggerNodeConfigReference>();
                triggerNodeOn = triggerNodeConfig.Config.Value.IsActivated;
            }

            bool trafficBehaviorOn = false;
            TrafficBehaviorConfigReference trafficBehaviorConfigReference = default;

            // The behavior config is optional too; when it is missing, trafficBehaviorOn stays
            // false and the default reference is never read.
            if (trafficBehaviorConfigQuery.HasSingleton<TrafficBehaviorConfigReference>())
            {
                trafficBehaviorConfigReference = trafficBehaviorConfigQuery.GetSingleton<TrafficBehaviorConfigReference>();
                trafficBehaviorOn = trafficBehaviorConfigReference.Config.Value.CustomBehavior;
            }

            foreach (var (carModel, carEntity) in SystemAPI.Query<CarModelComponent>().WithEntityAccess().WithAll<TrafficEntityEditorBakingTag>())
            {
                if (triggerNodeOn)
                {
                    commandBuffer.AddComponent<TriggerNodeTag>(carEntity);
                    // The tag is added but starts disabled, so cars begin without the trigger-node
                    // state until something turns it on.
                    commandBuffer.SetComponentEnabled<TriggerNodeTag>(carEntity, false);
                }

                // This check reads the live EntityManager rather than the command buffer, so it
                // only sees components that were present before this update's playback.
                if (EntityManager.HasComponent<TrafficDestinationBakingSharedConfig>(carEntity))
                {
                    var trafficDestinationBakingSharedConfig = EntityManager.GetComponentData<TrafficDestinationBakingSharedConfig>(carEntity);

                    commandBuffer.AddSharedComponent<TrafficDestinationSharedConfig>(carEntity, new TrafficDestinationSharedConfig()
                    {
                        MinDistanceToTarget = trafficDestinationBakingSharedConfig.MinDistanceToTarget,
                        MinDistanceToPathPointTarget = trafficDestinationBakingSharedConfig.MinDistanceToPathPointTarget,
                        MaxDistanceFromPreviousLightSQ = trafficDestinationBakingSharedConfig.MaxDistanceFromPreviousLightSQ,
                        MinDistanceToNewLight = trafficDestinationBakingSharedConfig.MinDistanceToNewLight,
                        MinDistanceToTargetRouteNode = trafficDestinationBakingSharedConfig.MinDistanceToTargetRouteNode,
                        MinDistanceToTargetRailRouteNode = trafficDestinationBakingSharedConfig.MinDistanceToTargetRailRouteNode,
                        Unique = true
                    });

                    // Cars that got their own destination thresholds also get this tag.
                    commandBuffer.AddComponent<TrafficCustomTargetingTag>(carEntity);
                }                

                if (trafficBehaviorOn)
                {
                    commandBuffer.AddComponent<TrafficBehaviorInitTag>(carEntity);
                    commandBuffer.AddComponent<TrafficBehaviorComponent>(carEntity);
                }

                // Both conditions must hold: with stuck avoidance off, or with any other avoidance
                // type, no obstacle tag is added.
                if (trafficCollisionConfigReferenceData.Config.Value.AvoidStuckedCollision && trafficCollisionConfigReferenceData.Config.Value.AvoidanceType == AvoidanceType.Advanced)
                {
                    commandBuffer.AddComponent(carEntity, new TrafficObstacleTag());
                    // As with TriggerNodeTag, the obstacle tag is added in a disabled state.
                    commandBuffer.SetComponentEnabled<TrafficObstacleTag>(carEntity, false);                    
                }
            }

            // All queued changes are applied at once here, and the Temp-allocated buffer is then
            // released.
            commandBuffer.Playback(EntityManager);
            commandBuffer.Dispose();
        }
    }
}
