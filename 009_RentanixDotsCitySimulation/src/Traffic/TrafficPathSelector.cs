/*
 * Traffic-specific path selector. Awake takes the base class's path service as
 * TrafficCustomPathService and, when NodeDestination is off, registers PathHashMapSystem so that
 * world positions can be mapped to paths. A chosen world position is forwarded to SetFollowPath
 * for the selected entity. The idle toggle adds or clears TrafficIdleState flags on that entity.
 */
namespace Rentanix.DotsCity.Simulation.Traffic
{
    using Rentanix.DotsCity.Simulation.Road;
    using Unity.Entities;
    using UnityEngine;

    public class TrafficPathSelector : Navigation.PathSelectorBase
    {
        private TrafficCustomPathService trafficCustomPathService;

        protected override Common.EntitySelectionService.EntityType EntityType => Common.EntitySelectionService.EntityType.Traffic;

        protected override void Awake()
        {
            base.Awake();

            trafficCustomPathService = EntityCustomPathService as TrafficCustomPathService;

            // Position-based destinations go through SetFollowPath with a float3, which calls
            // PathHashMapSystem.GetClosestPath, so the hash map is registered only in that mode.
            if (!NodeDestination)
            {
                PathHashMapSystem.Register();
            }
        }

        public override void ChangeIdleState(Entity selectedEntity, bool isIdle)
        {
            if (isIdle)
            {
                EntityManager.AddIdleState(selectedEntity, TrafficIdleState.UserCreated);
            }
            else
            {
                // Clearing PathComplete together with UserCreated lets a car that stopped after
                // finishing its path resume as well.
                EntityManager.RemoveIdleState(selectedEntity, TrafficIdleState.UserCreated | TrafficIdleState.PathComplete);
            }
        }

        protected override bool EntityExist(Entity entity)
        {
            return EntityManager.HasComponent(entity, typeof(TrafficTag));
        }

        protected override void SetFollowPath(Vector3 worldPosition)
        {
            // The Vector3 converts implicitly to float3, selecting the closest-path overload.
            trafficCustomPathService.SetFollowPath(SelectedEntity, worldPosition);
        }
    }
}
