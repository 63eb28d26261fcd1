using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    /// <summary>
    /// How close a car makes a traffic node unavailable (TrafficNodeCalculateOverlapSystem): within
    /// its length, or within its length along the node and its width across it (HighAccuracy),
    /// times the size multiplier.
    /// </summary>
    public class TrafficRoadOverlapConfigAuthoring : MonoBehaviour
    {
        [SerializeField] private TrafficNodeCalculateOverlapSystem.CalculateMethod calculateMethod = TrafficNodeCalculateOverlapSystem.CalculateMethod.HighAccuracy;
        [SerializeField] private float sizeMultiplier = 1f;

        private class TrafficRoadOverlapConfigAuthoringBaker : Baker<TrafficRoadOverlapConfigAuthoring>
        {
            public override void Bake(TrafficRoadOverlapConfigAuthoring authoring)
            {
                using var builder = new BlobBuilder(Allocator.Temp);
                ref var config = ref builder.ConstructRoot<TrafficRoadOverlapConfig>();
                config.CalculateMethod = authoring.calculateMethod;
                config.SizeMultiplier = authoring.sizeMultiplier;
                AddComponent(CreateAdditionalEntity(TransformUsageFlags.None), new TrafficRoadOverlapConfigReference { Config = builder.CreateBlobAssetReference<TrafficRoadOverlapConfig>(Allocator.Persistent) });
            }
        }
    }
}
