/*
 * Holds crosswalk behaviour settings edited in the inspector, packs them into a blob asset of
 * CrosswalkConfig, and has its baker attach the wrapping CrosswalkConfigReference component to a
 * separate entity. Inspector changes go to OnInspectorValueUpdated.
 */
using Rentanix.Attributes;
using System;
using Rentanix.DotsCity.Core;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    public class PedestrianCrosswalkConfigAuthoring : RuntimeConfigUpdater<CrosswalkConfigReference, CrosswalkConfig>
    {
        [OnValueChanged(nameof(OnInspectorValueUpdated))]
        [SerializeField, Tooltip("Minimum speed in km/h that will be ignored"), Range(10, 60)] float minSpeed = 25;

        [OnValueChanged(nameof(OnInspectorValueUpdated))]
        [SerializeField, Tooltip("The braking distance will be calculated based on the speed. If the braking distance is close enough, the pedestrian will stop. Braking distance = current speed * braking rate"), Range(0.1f, 3)] float brakingRate = 1f;

        [OnValueChanged(nameof(OnInspectorValueUpdated))]
        [SerializeField, Tooltip("Distance from crosswalk when the system is no longer used for passing pedestrians"), Range(0.1f, 20)] float distanceFromCrosswalk = 2;

        [OnValueChanged(nameof(OnInspectorValueUpdated))]
        [SerializeField, Tooltip("The idle state, which is assigned when the pedestrian is waiting for the car to stop or pass")] ActionState idleAction = ActionState.WaitForGreenLight;


        private class PedestrianCrosswalkConfigAuthoringBaker : Baker<PedestrianCrosswalkConfigAuthoring>
        {
            public override void Bake(PedestrianCrosswalkConfigAuthoring authoring)
            {
                // The config lives on its own extra entity without transform data, not on the
                // authoring GameObject's entity.
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);

                var reference = authoring.CreateConfig(this);
                AddComponent(entity, reference);
            }
        }

        /// <summary>
        /// Wraps a ready blob reference in the component that systems read the settings from.
        /// </summary>
        public override CrosswalkConfigReference CreateConfig(BlobAssetReference<CrosswalkConfig> blobRef)
        {
            return new CrosswalkConfigReference
            {
                Config = blobRef
            };
        }

        protected override BlobAssetReference<CrosswalkConfig> CreateConfigBlob()
        {
            // The builder is temporary scratch memory and is disposed at the end of the method;
            // only the blob it produces uses persistent memory.
            using var builder = new BlobBuilder(Unity.Collections.Allocator.Temp);
            ref var config = ref builder.ConstructRoot<CrosswalkConfig>();

            // The inspector value is in km/h and the blob stores m/s, so the default 25 becomes
            // about 6.94.
            config.MinSpeed = minSpeed / 3.6f;
            config.BrakingRate = brakingRate;
            config.DistanceFromCrosswalk = distanceFromCrosswalk;
            config.IdleAction = idleAction;

            return builder.CreateBlobAssetReference<CrosswalkConfig>(Unity.Collections.Allocator.Persistent);
        }
    }
}
