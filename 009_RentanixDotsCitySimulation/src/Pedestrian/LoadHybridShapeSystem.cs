/*
 * Gives pedestrians in the camera's view a pooled GameObject shape when they have no enabled
 * HybridShapeTag. Each pedestrian is retried at most once per LoadSkinFrequency seconds. The
 * system stays disabled until Initialize supplies the factory. During the query loop it places
 * each shape and queues the tag, transform-copy and world-type changes. The shapes' Transforms are
 * attached to their entities in a second pass, after iteration ends.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    [RequireMatchingQueriesForUpdate]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    public partial class LoadHybridShapeSystem : BeginSimulationSystemBase
    {
        /// <summary>
        /// Minimum seconds between load attempts for one pedestrian. UnloadHybridShapeSystem also
        /// restarts this interval when it unloads a shape.
        /// </summary>
        private const float LoadSkinFrequency = 0.4f;

        private HybridShapeFactory hybridShapeFactory;
        /// <summary>
        /// Reused each frame so that the structural AddComponentObject calls can run after the
        /// query loop.
        /// </summary>
        private List<NpcHybridEntityRef> entities = new List<NpcHybridEntityRef>(100);

        [UnityEngine.Scripting.Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            // Without this, OnUpdate would use a null factory before Initialize is called.
            Enabled = false;
        }

        [UnityEngine.Scripting.Preserve]
        protected override void OnUpdate()
        {
            var commandBuffer = GetCommandBuffer();

            var timestamp = (float)CheckedStateRef.WorldUnmanaged.Time.ElapsedTime;

            entities.Clear();

            foreach (var (destinationComponent, pedestrianData, transform, entity) in
            SystemAPI.Query<RefRW<DestinationComponent>, RefRW<PedestrianCommonSettings>, LocalTransform>()
            .WithDisabled<HybridShapeTag>()
            .WithAll<InViewOfCameraTag>()
            .WithEntityAccess())
            {
                // For example, with LoadSkinTimestamp 10.0, a time of 10.3 gives 0.3 and is
                // skipped; a time of 10.4 gives 0.4 and loads.
                if (timestamp - pedestrianData.ValueRO.LoadSkinTimestamp >= LoadSkinFrequency)
                {
                    pedestrianData.ValueRW.LoadSkinTimestamp = timestamp;

                    var npcHybridShapeRef = hybridShapeFactory.Get(pedestrianData.ValueRO.SkinIndex).GetComponent<NpcHybridEntityRef>();

                    if (npcHybridShapeRef != null)
                    {
                        npcHybridShapeRef.transform.SetPositionAndRotation(transform.Position, transform.Rotation);
                        npcHybridShapeRef.Initialize(entity, EntityManager);
                    }

                    // This is added even when the lookup returns null. The second pass filters
                    // such entries out.
                    entities.Add(npcHybridShapeRef);

                    commandBuffer.SetComponentEnabled<CopyTransformToGameObject>(entity, true);
                    commandBuffer.SetComponentEnabled<HybridShapeTag>(entity, true);
                    commandBuffer.SetSharedComponent(entity, new WorldEntitySharedType(EntityWorldType.HybridEntity));
                }
            }

            for (int i = 0; i < entities.Count; i++)
            {
                var npcHybridShapeRef = entities[i];

                // Unity's bool conversion is false for both null and destroyed objects.
                if (npcHybridShapeRef)
                {
                    // Adding a component is a structural change, so it is done here rather than
                    // inside the query iteration.
                    EntityManager.AddComponentObject(npcHybridShapeRef.RelatedEntity, npcHybridShapeRef.transform);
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
