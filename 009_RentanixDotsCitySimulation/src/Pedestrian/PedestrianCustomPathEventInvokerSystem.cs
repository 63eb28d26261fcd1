/*
 * Reports status changes of pedestrians on custom routes to managed listeners through a C# event.
 * Each update visits route agents with the custom-reach tag that also carry the status-update flag
 * or the pooled tag. A pending update raises the agent's current status and clears the flag.
 * Otherwise, an agent whose custom-reach tag is still enabled is reported as no longer existing.
 */
using System;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Navigation;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(BeforeDestroyGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial class PedestrianCustomPathEventInvokerSystem : SystemBase
    {
        /// <summary>
        /// Starting with an empty handler means Invoke in RaiseEvent always has a delegate to call,
        /// even before anyone subscribes.
        /// </summary>
        public event Action<Entity, PathStatus> OnStateUpdated = (a, b) => { };

        private EntityQuery updateQuery;

        [UnityEngine.Scripting.Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            updateQuery = new EntityQueryBuilder(Unity.Collections.Allocator.Temp).WithAny<PathAgentUpdateState, PooledEventTag>()
                .WithAll<PathAgentComponent, CustomReachTargetTag>().Build(EntityManager);

            // The system only updates while some route agent has a status update or is pooled.
            RequireForUpdate(updateQuery);
        }

        [UnityEngine.Scripting.Preserve]
        protected override void OnUpdate()
        {
            var updateLookup = GetComponentLookup<PathAgentUpdateState>();
            var arriveTargetLookup = GetComponentLookup<CustomReachTargetTag>(true);

            // This query mirrors updateQuery, so the loop visits the same agents whose presence
            // let the system run.
            foreach (var (pathAgentComponent, entity) in SystemAPI.Query<PathAgentComponent>().WithAll<CustomReachTargetTag>().WithAny<PooledEventTag, PathAgentUpdateState>().WithEntityAccess())
            {
                // HasComponent is checked first because an entity matched only through the pooled
                // tag may not have the update-state component at all.
                if (updateLookup.HasComponent(entity) && updateLookup.IsComponentEnabled(entity))
                {
                    RaiseEvent(entity, pathAgentComponent.Status);
                    // Disabling the flag here makes each status change fire only once, until the
                    // event system enables it again.
                    updateLookup.SetComponentEnabled(entity, false);
                }
                else if (arriveTargetLookup.HasComponent(entity) && arriveTargetLookup.IsComponentEnabled(entity))
                {
                    // This branch is reached only when no enabled update flag is present, which is
                    // the case for pooled agents that still hold an active custom target.
                    RaiseEvent(entity, PathStatus.AgentNotExist);
                }
            }
        }

        internal void RaiseEvent(Entity entity, PathStatus status)
        {
            OnStateUpdated.Invoke(entity, status);
        }
    }
}
