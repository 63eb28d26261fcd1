/*
 * Forwards light state changes from the ECS world to TrafficLightHybridService. On each update it
 * reports the id and current state of every light handler whose state-update tag is enabled, then
 * disables that tag so each change is sent once. The system starts disabled until Initialize
 * supplies the service.
 */
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Road
{
    [RequireMatchingQueriesForUpdate]
    public partial class TrafficLightHybridEventSystem : SystemBase
    {
        private TrafficLightHybridService trafficLightHybridService;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            // Kept off so OnUpdate never calls a service that has not been set.
            Enabled = false;
        }

        [Preserve]
        protected override void OnUpdate()
        {
            foreach (var (id, lightHandler, entity) in SystemAPI.Query<RefRO<LightHandlerID>, RefRO<LightHandlerComponent>>().WithAll<LightHandlerStateUpdateTag>().WithEntityAccess())
            {
                trafficLightHybridService.UpdateState(id.ValueRO.Value, lightHandler.ValueRO.State);

                // Disabling the tag drops the entity from the query until something, such as
                // SetForceState, enables it again.
                EntityManager.SetComponentEnabled<LightHandlerStateUpdateTag>(entity, false);
            }
        }

        public void Initialize(TrafficLightHybridService trafficLightHybridService)
        {
            this.trafficLightHybridService = trafficLightHybridService;
            Enabled = true;
        }
    }
}
