/*
 * Reports path status changes of fixed-route traffic agents to managed subscribers through the
 * OnStateUpdated event. It runs only when some entity has PathAgentComponent and
 * TrafficFixedRouteTag plus an enabled PathAgentUpdateState or PooledEventTag. An enabled
 * PathAgentUpdateState, which TrafficCustomPathEventSystem sets on StartPath, yields the agent's
 * current status and is then switched off, so each status change is reported once.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.DotsCity.Simulation.TrafficPublic;
using Unity.Collections;
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(BeforeDestroyGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial class TrafficCustomPathEventInvokerSystem : SystemBase
    {
        /// <summary>
        /// The default no-op handler lets the event be raised when nobody has subscribed.
        /// </summary>
        public event System.Action<Entity, PathStatus> OnStateUpdated = (a, b) => { };

        private EntityQuery updateQuery;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            // Same filter as the loop in OnUpdate, so the system does not update when the loop
            // would find nothing.
            updateQuery = new EntityQueryBuilder(Allocator.Temp).WithAny<PathAgentUpdateState, PooledEventTag>()
                .WithAll<PathAgentComponent, TrafficFixedRouteTag>().Build(EntityManager);

            RequireForUpdate(updateQuery);
        }

        [Preserve]
        protected override void OnUpdate()
        {
            var updateLookup = GetComponentLookup<PathAgentUpdateState>();

            foreach (var (pathAgentComponent, entity) in SystemAPI.Query<PathAgentComponent>().WithEntityAccess().WithAll<TrafficFixedRouteTag>().WithAny<PathAgentUpdateState, PooledEventTag>())
            {
                if (updateLookup.HasComponent(entity))
                {
                    // Disabled here means the entity matched the query through PooledEventTag
                    // alone, so it is reported as having no active agent.
                    if (updateLookup.IsComponentEnabled(entity))
                    {
                        RaiseEvent(entity, pathAgentComponent.Status);

                        // Disabling the flag stops the same status from being raised again next
                        // frame.
                        updateLookup.SetComponentEnabled(entity, false);
                    }
                    else
                    {
                        RaiseEvent(entity, PathStatus.AgentNotExist);
                    }
                }
            }
        }

        internal void RaiseEvent(Entity entity, PathStatus status)
        {
            OnStateUpdated?.Invoke(entity, status);
        }
    }
}
