/*
 * Main-thread system that consumes enabled TriggerNodeTag components. For each tagged entity it
 * finds the node reached (a pedestrian's previous destination node or a vehicle's current node),
 * reports it through TriggerNodeService, then disables the tag. It is not auto-created;
 * TriggerNodeService creates it and must call Initialize before any update.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;

namespace Rentanix.DotsCity.Events
{
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [RequireMatchingQueriesForUpdate]
    [UpdateInGroup(typeof(MainThreadEventPlaybackGroup))]
    public partial class TriggerNodeSystem : SimpleSystemBase
    {
        private TriggerNodeService triggerNodeService;

        public void Initialize(TriggerNodeService triggerNodeService)
        {
            this.triggerNodeService = triggerNodeService;
        }

        protected override void OnUpdate()
        {
            var destinationComponent = GetComponentLookup<DestinationComponent>(true);
            var trafficDestinationComponent = GetComponentLookup<TrafficDestinationComponent>(true);
            var triggerNodeComponent = GetComponentLookup<TriggerNodeComponent>(true);

            // Only entities whose tag is enabled are iterated, so disabling it below makes each
            // trigger report once.
            foreach (var (_, entity) in SystemAPI.Query<TriggerNodeTag>().WithEntityAccess())
            {
                var nodeEntity = Entity.Null;

                TriggerNodeType triggerNodeType = TriggerNodeType.Default;

                // Pedestrian data is checked first, so an entity with both components is reported
                // as a pedestrian.
                if (destinationComponent.HasComponent(entity))
                {
                    nodeEntity = destinationComponent[entity].PreviuosDestinationNode;
                    triggerNodeType = TriggerNodeType.Pedestrian;
                }
                else if (trafficDestinationComponent.HasComponent(entity))
                {
                    nodeEntity = trafficDestinationComponent[entity].CurrentNode;
                    triggerNodeType = TriggerNodeType.Traffic;
                }

                if (triggerNodeType != TriggerNodeType.Default)
                {
                    triggerNodeService.RaiseEvent(entity, nodeEntity, triggerNodeType);
                }

                EntityManager.SetComponentEnabled<TriggerNodeTag>(entity, false);

                // With no destination data, nodeEntity stays Entity.Null and fails this check;
                // otherwise a node marked DestroyEntity gets the triggering entity's
                // PooledEventTag enabled.
                if (triggerNodeComponent.HasComponent(nodeEntity))
                {
                    if (triggerNodeComponent[nodeEntity].DestroyEntity)
                    {
                        EntityManager.SetComponentEnabled<PooledEventTag>(entity, true);
                    }
                }
            }
        }
    }
}
