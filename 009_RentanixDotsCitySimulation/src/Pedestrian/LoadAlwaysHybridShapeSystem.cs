/*
 * Gives pedestrian entities with the disable-unload tag and a disabled hybrid shape tag a
 * GameObject, taken from a factory by skin index and placed at the entity's transform. Each entity
 * retries at most every 0.4 seconds of elapsed time. The system starts disabled and runs only
 * after Initialize supplies the factory.
 */
namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using global::Rentanix.DotsCity.Core;
    using global::Rentanix.DotsCity.Hybrid.Core;
    using Unity.Burst;
    using Unity.Entities;
    using UnityEngine.Scripting;
    using UnityEngine;
    using Unity.Transforms;
    using Unity.Collections;

    [UpdateInGroup(typeof(Rentanix.DotsCity.MainThreadEventGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [RequireMatchingQueriesForUpdate]
    public partial class LoadAlwaysHybridShapeSystem : BeginSimulationSystemBase
    {
        private const float LoadSkinFrequency = 0.4f;

        private List<Rentanix.DotsCity.Hybrid.Core.NpcHybridEntityRef> entities = new List<Rentanix.DotsCity.Hybrid.Core.NpcHybridEntityRef>(100);
        private HybridShapeFactory hybridShapeFactory;

        protected override void OnCreate()
        {
            base.OnCreate();
            // Kept off until Initialize sets the factory, because OnUpdate calls it without a null
            // check.
            Enabled = false;
        }

        protected override void OnUpdate()
        {
            var ecb = GetCommandBuffer();
            var elapsedTime = (float)CheckedStateRef.WorldUnmanaged.Time.ElapsedTime;
            entities.Clear();

            foreach (var (spawnDataRW, pedestrianSettingsRW, localTransform, entity) in SystemAPI.Query<RefRW<DestinationComponent>, RefRW<PedestrianCommonSettings>, LocalTransform>()
                .WithDisabled<HybridShapeTag>()
                .WithAll<DisableUnloadSkinTag>().WithEntityAccess())
            {
                // For example, with a timestamp of 1.0 and elapsed time 1.3, the difference is
                // 0.3, so the entity is skipped; at 1.4 or later it proceeds.
                if (elapsedTime - pedestrianSettingsRW.ValueRO.LoadSkinTimestamp < LoadSkinFrequency)
                    continue;

                pedestrianSettingsRW.ValueRW.LoadSkinTimestamp = elapsedTime;

                var go = hybridShapeFactory.Get(pedestrianSettingsRW.ValueRO.SkinIndex);
                var characterAuthoring = go.GetComponent<Rentanix.DotsCity.Hybrid.Core.NpcHybridEntityRef>();

                if (characterAuthoring != null)
                {
                    characterAuthoring.transform.SetPositionAndRotation(localTransform.Position, localTransform.Rotation);
                    characterAuthoring.Initialize(entity, EntityManager);
                }

                // A null reference is added too; the check in the second loop filters it out.
                entities.Add(characterAuthoring);

                // Tag and world-type changes go through the command buffer, since structural
                // changes during query iteration would invalidate it.
                ecb.SetComponentEnabled<CopyTransformToGameObject>(entity, true);
                ecb.SetComponentEnabled<HybridShapeTag>(entity, true);
                ecb.SetSharedComponent(entity, new WorldEntitySharedType(EntityWorldType.Hybrid));
            }

            // The transform components are added only after the query loop ends, for the same
            // reason.
            for (int i = 0; i < entities.Count; i++)
            {
                var entityRef = entities[i];

                if (entityRef)
                {
                    EntityManager.AddComponentObject(entityRef.RelatedEntity, entityRef.transform);
                }
            }

            AddCommandBufferForProducer();
        }

        public void Initialize(HybridShapeFactory hybridShapeFactory)
        {
            this.hybridShapeFactory = hybridShapeFactory;
            Enabled = true;
        }
    }
}
