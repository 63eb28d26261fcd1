/*
 * Registers each entity whose EntityIDInitTag is still enabled with the binding service under its
 * EntityID value, then disables the tag. The system stays disabled until Initialize hands it the
 * service.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Binding
{
    [UpdateInGroup(typeof(StructuralSystemGroup))]
    [RequireMatchingQueriesForUpdate]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    public partial class EntityBindingSystem : SystemBase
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
            // EnabledRefRW makes the query match only entities whose tag is currently enabled.
            foreach (var (entityIDInitTag, entityID, entity) in SystemAPI.Query<EnabledRefRW<EntityIDInitTag>, EntityID>().WithEntityAccess())
            {
                entityBindingService.RegisterEntity(entity, entityID.Value);
                // Disabling the tag instead of removing it avoids a structural change and keeps
                // the entity out of this query on later updates.
                entityIDInitTag.ValueRW = false;
            }
        }

        public void Initialize(EntityBindingService entityBindingService)
        {
            this.entityBindingService = entityBindingService;
            Enabled = true;
        }
    }
}
