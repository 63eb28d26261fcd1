/*
 * Bakes a TrafficBehaviorConfigContainer asset into a read-only blob of behavior parameter ranges
 * and attaches a reference to that blob on a separate entity with no transform. The baker copies
 * the behavior entries into the blob array in list order and sums their weights into a total. It
 * then registers the blob with the baker. Editing the serialized asset field in the inspector
 * triggers Sync.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Traffic.Systems;
using System;
using Unity.Entities;
using UnityEngine;
using Rentanix.Attributes;
using Unity.Collections;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public class TrafficBehaviorConfigAuthoring : SyncConfigBase
    {
        [Expandable]
        [OnValueChanged(nameof(Sync))]
        [SerializeField] private TrafficBehaviorConfigContainer trafficBehaviorConfig;

        private class TrafficBehaviorConfigAuthoringBaker : Baker<TrafficBehaviorConfigAuthoring>
        {
            public override void Bake(TrafficBehaviorConfigAuthoring authoring)
            {
                // The extra entity carries only the config reference, so no transform components
                // are requested. It is named after the authoring GameObject.
                var entity = CreateAdditionalEntity(TransformUsageFlags.None, false, $"{authoring.name}");

                using var builder = new BlobBuilder(Allocator.Temp);
                ref var blob = ref builder.ConstructRoot<TrafficBehaviorConfigArray>();

                TrafficBehaviorConfigContainer config = authoring.trafficBehaviorConfig;

                // With no asset assigned, the root is left as constructed: Data is never allocated
                // and the other fields are not written.
                if (config != null)
                {
                    var behaviors = config.Behaviors;
                    var arrayData = builder.Allocate(ref blob.Data, behaviors.Count);

                    // An enabled flag with an empty list still bakes false, so random selection is
                    // flagged only when there is at least one entry.
                    blob.CustomBehavior = behaviors.Count > 0 ? config.UseRandomBehavior : false;

                    var sumWeight = 0f;

                    for (int i = 0; i < behaviors.Count; i++)
                    {
                        // Weights are stored raw, not normalized. With the four default presets
                        // the total is 0.5 + 0.2 + 0.1 + 0.05 = 0.85.
                        sumWeight += behaviors[i].Weight;

                        arrayData[i].Weight = behaviors[i].Weight;
                        arrayData[i].TailgateRate = behaviors[i].TailgateRate;
                        arrayData[i].AccelerationRate = behaviors[i].AccelerationRate;
                        arrayData[i].SpeedingRate = behaviors[i].SpeedingRate;
                        arrayData[i].IdleInputDuration = behaviors[i].IdleInputDuration;
                        // The authoring field RandomChangeLaneDuration is stored as the blob's
                        // ChangeLaneDuration.
                        arrayData[i].ChangeLaneDuration = behaviors[i].RandomChangeLaneDuration;
                        arrayData[i].ApproachDistanceRate = behaviors[i].ApproachDistanceRate;
                        arrayData[i].ApproachDistanceRateSoft = behaviors[i].ApproachDistanceRateSoft;
                    }

                    blob.SumWeight = sumWeight;
                }

                var blobAssetRef = builder.CreateBlobAssetReference<TrafficBehaviorConfigArray>(Allocator.Persistent);
                // AddBlobAsset hands the persistent blob to the baking blob store, which manages
                // it along with the baked data.
                AddBlobAsset(ref blobAssetRef, out var hash);

                AddComponent(entity, new TrafficBehaviorConfigReference()
                {
                    Config = blobAssetRef
                });
            }
        }
    }
}
