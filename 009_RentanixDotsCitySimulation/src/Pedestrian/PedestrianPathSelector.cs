/*
 * Path selector for pedestrians. It turns off custom destinations, reports the Pedestrian entity
 * type, and treats any entity with PedestrianMovementSettings as existing.
 */
using Unity.Entities;
using Rentanix.DotsCity.Simulation.Common;
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.DotsCity.Simulation.Pedestrian.State;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public class PedestrianPathSelector : PathSelectorBase
    {
        protected override bool CustomDestinationAvailable => false;
        protected override EntitySelectionService.EntityType EntityType => EntitySelectionService.EntityType.Pedestrian;

        /// <summary>
        /// Setting IdleTag's enabled flag to isIdle is what IsFollowingPath reads. The forced next
        /// state then becomes Idle or MovingToNextTargetPoint to match.
        /// </summary>
        public override void ChangeIdleState(Entity selectedEntity, bool isIdle)
        {
            EntityManager.SetComponentEnabled<State.IdleTag>(selectedEntity, isIdle);

            if (isIdle)
            {
                EntityManager.TryToSetNextState(selectedEntity, ActionState.Idle, true);
            }
            else
            {
                EntityManager.TryToSetNextState(selectedEntity, ActionState.MovingToNextTargetPoint, true);
            }
        }

        protected override bool EntityExist(Entity entity)
        {
            return EntityManager.HasComponent<PedestrianMovementSettings>(entity);
        }
    }
}
