/*
 * Unregisters bound entities that carry an EntityBindingCleanup component from the binding
 * service, then removes that component through a command buffer so each entity is handled only
 * once. The system stays disabled until Initialize supplies the service and enables it.
 */
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Binding
{
    [UpdateInGroup(typeof(CleanupGroup))]
    [RequireMatchingQueriesForUpdate]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    public partial class EntityBindingCleanupSystem : BeginSimulationSystemBase
    {
        private EntityBindingService entityBindingService;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            Enabled = false;
        }

        [Preserve]
        protected override void OnUpdate()
        {
            var ecb = GetCommandBuffer();

            foreach (var (entityBindingCleanup, entity) in SystemAPI.Query<EntityBindingCleanup>().WithAll<EntityID>().WithEntityAccess())
            {
                // Unregisters by the value stored in the cleanup component, not by the entity
                // itself.
                entityBindingService.UnregisterEntity(entityBindingCleanup.Value);
                // Removal is queued on the command buffer because components cannot be removed
                // while the query is being iterated.
                ecb.RemoveComponent<EntityBindingCleanup>(entity);
            }

            AddCommandBufferForProducer();
        }

        public void Initialize(EntityBindingService entityBindingService)
        {
            this.entityBindingService = entityBindingService;
            Enabled = true;
        }
    }
}
