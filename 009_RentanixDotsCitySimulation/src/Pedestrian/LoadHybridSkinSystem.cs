/*
 * Spawns a hybrid GameObject skin for each pedestrian entity that is in camera view, marked for
 * the legacy hybrid skin, and has no skin yet, trying each entity at most once per 0.4 seconds.
 * The system stays disabled until Initialize supplies the skin factory. Tag and shared-component
 * changes are recorded in a command buffer. The Transform and Animator are attached in a second
 * pass with EntityManager, because structural changes must not happen while the query is being
 * iterated.
 */
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [RequireMatchingQueriesForUpdate]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    public partial class LoadHybridSkinSystem : BeginSimulationSystemBase
    {
        private const float LoadSkinFrequency = .4f;
        private List<PedestrianEntityRef> entities = new List<PedestrianEntityRef>(100);
        private Rentanix.DotsCity.Simulation.Factory.Pedestrian.PedestrianSkinFactory pedestrianSkinFactory;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            // Without a factory OnUpdate would dereference null, so updates wait for Initialize.
            Enabled = false;
        }

        [Preserve]
        protected override void OnUpdate()
        {
            var ecb = GetCommandBuffer();
            var elapsedTime = (float)CheckedStateRef.WorldUnmanaged.Time.ElapsedTime;

            entities.Clear();

            foreach (var (destinationComponentRW, pedestrianCommonSettingsRW, localTransform, entity) in SystemAPI.Query<RefRW<DestinationComponent>, RefRW<PedestrianCommonSettings>, LocalTransform>()
                .WithDisabled<HasSkinTag>() // Only process pedestrians without a hybrid skin
                .WithAll<HybridLegacySkinTag>()
                .WithAll<Rentanix.DotsCity.Core.InViewOfCameraTag>()
                .WithEntityAccess())
            {
                // Per-entity throttle: with a timestamp of 1.0, a load is skipped at 1.3 (0.3 <
                // 0.4) and happens at 1.4.
                bool loadSkin = (elapsedTime - pedestrianCommonSettingsRW.ValueRO.LoadSkinTimestamp) >= LoadSkinFrequency;

                if (loadSkin)
                {
                    // Stamping before spawning means a failed spawn is not retried until 0.4
                    // seconds later.
                    pedestrianCommonSettingsRW.ValueRW.LoadSkinTimestamp = elapsedTime;

                    var gameObject = pedestrianSkinFactory.SpawnSkin(pedestrianCommonSettingsRW.ValueRO.SkinIndex);

                    var entityRef = gameObject.GetComponent<PedestrianEntityRef>();

                    if (entityRef != null)
                    {
                        entityRef.Transform.SetPositionAndRotation(localTransform.Position, localTransform.Rotation);
                        entityRef.Initialize(entity, EntityManager);
                    }

                    entities.Add(entityRef);

                    ecb.SetComponentEnabled<Rentanix.DotsCity.Simulation.Pedestrian.State.MovementStateChangedEventTag>(entity, true);
                    ecb.SetComponentEnabled<Rentanix.DotsCity.Hybrid.Core.CopyTransformToGameObject>(entity, true);
                    // Once the buffer plays back, this entity no longer matches the query's
                    // disabled HasSkinTag filter.
                    ecb.SetComponentEnabled<HasSkinTag>(entity, true);
                    ecb.SetSharedComponent(entity, new Rentanix.DotsCity.Core.WorldEntitySharedType(Rentanix.DotsCity.Core.EntityWorldType.Hybrid));
                }
            }

            for (int i = 0; i < entities.Count; i++)
            {
                var entityRef = entities[i];

                // Unity's bool conversion skips null or destroyed references collected above.
                if (entityRef)
                {
                    EntityManager.AddComponentObject(entityRef.RelatedEntity, entityRef.Transform);
                    EntityManager.AddComponentObject(entityRef.RelatedEntity, entityRef.Animator);
                }
            }

            AddCommandBufferForProducer();
        }

        public void Initialize(Rentanix.DotsCity.Simulation.Factory.Pedestrian.PedestrianSkinFactory pedestrianSkinFactory)
        {
            this.pedestrianSkinFactory = pedestrianSkinFactory;
            Enabled = true;
        }
    }
}
