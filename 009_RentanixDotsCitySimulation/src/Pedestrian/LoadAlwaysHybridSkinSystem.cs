/*
 * For pedestrian entities marked DisableUnloadSkinTag whose HasSkinTag is disabled, spawns a skin
 * GameObject from the factory, at most once per LoadSkinFrequency seconds per entity. It places
 * the skin at the entity's transform and links the skin to the entity. Component enables and the
 * world-type change go into the command buffer from GetCommandBuffer. Transform and Animator
 * objects are attached directly after the query loop. The system stays idle until Initialize
 * supplies the factory.
 */
using System.Collections.Generic;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation.Factory.Pedestrian;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Entities;
using Unity.Scenes;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    // Forcibly loads Skin for pedestrians whose skin unloading is disabled

    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [RequireMatchingQueriesForUpdate]
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    public partial class LoadAlwaysHybridSkinSystem : BeginSimulationSystemBase
    {
        /// <summary>
        /// Minimum seconds between spawn attempts for one entity. For example, with a timestamp of
        /// 1.0 and an elapsed time of 1.3 the gap is 0.3, so nothing spawns until the elapsed time
        /// reaches 1.4.
        /// </summary>
        private const float LoadSkinFrequency = 0.4f;

        private PedestrianSkinFactory pedestrianSkinFactory;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            // Stays disabled until Initialize sets the factory, because OnUpdate calls it.
            Enabled = false;
        }

        /// <summary>
        /// Reused every update to collect spawned skins, and cleared at the start of each update.
        /// </summary>
        private List<PedestrianEntityRef> entities = new List<PedestrianEntityRef>(100);

        [Preserve]
        protected override void OnUpdate()
        {
            var cmb = GetCommandBuffer();
            var elapsedTime = (float)World.Time.ElapsedTime;

            entities.Clear();

            foreach (var (destinationComponentRef, commonSettingsRef, transform, entity) in
                    SystemAPI.Query<
                        RefRW<DestinationComponent>,
                        RefRW<PedestrianCommonSettings>,
                        LocalTransform>()
                        .WithDisabled<HasSkinTag>()
                        .WithAll<DisableUnloadSkinTag>()
                        .WithEntityAccess())
            {
                // A local copy that keeps SkinIndex and the old timestamp, while the write below
                // goes through the reference.
                var commonSettings = commonSettingsRef.ValueRW;

                if (elapsedTime - commonSettings.LoadSkinTimestamp >= LoadSkinFrequency)
                {
                    commonSettingsRef.ValueRW.LoadSkinTimestamp = elapsedTime;
                    var pedestrianSkinGameObject = pedestrianSkinFactory.SpawnSkin(commonSettings.SkinIndex);
                    
                    var pedestrianEntityRef = pedestrianSkinGameObject.GetComponent<PedestrianEntityRef>();
                    
                    if (pedestrianEntityRef != null)
                    {
                        pedestrianEntityRef.Transform.SetPositionAndRotation(transform.Position, transform.Rotation);
                        pedestrianEntityRef.Initialize(entity, EntityManager);
                    }

                    // A null entry can be added here, and the later Unity object check skips it.
                    entities.Add(pedestrianEntityRef);

                    cmb.SetComponentEnabled<MovementStateChangedEventTag>(entity, true);
                    cmb.SetComponentEnabled<CopyTransformToGameObject>(entity, true);
                    cmb.SetComponentEnabled<HasSkinTag>(entity, true);

                    cmb.SetSharedComponent(entity, new WorldEntitySharedType(EntityWorldType.HybridPedestrian));
                }
            }

            // Managed components are added only after the query loop, because this structural
            // change would disturb the running SystemAPI.Query iteration.
            for (int i = 0; i < entities.Count; i++)
            {
                var entityRef = entities[i];

                if (entityRef)
                {
                    EntityManager.AddComponentObject(entityRef.RelatedEntity, entityRef.Transform);
                    EntityManager.AddComponentObject(entityRef.RelatedEntity, entityRef.Animator);
                }
            }

            AddCommandBufferForProducer();
        }

        public void Initialize(PedestrianSkinFactory pedestrianSkinFactory)
        {
            this.pedestrianSkinFactory = pedestrianSkinFactory;
            Enabled = true;
        }
    }
}
