/*
 * Bakes how a rail vehicle is kept on its rail line into a persistent blob on an additional entity
 * with no transform. All three values are copied unchanged.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public class TrafficRailConfigAuthoring : MonoBehaviour
    {
        [SerializeField, Tooltip("Distance in metres off the rail line from which a rail vehicle is pulled back to it")]
        private float maxDistanceToRailLine = 0.2f;

        [SerializeField, Tooltip("Sideways speed in m/s that pulls a rail vehicle back to its rail line")]
        private float lateralSpeed = 0.5f;

        [SerializeField, Tooltip("Turn rate of a rail vehicle with rail rotation lerp")]
        private float rotationLerpSpeed = 5f;

        private class TrafficRailConfigAuthoringBaker : Baker<TrafficRailConfigAuthoring>
        {
            public override void Bake(TrafficRailConfigAuthoring authoring)
            {
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);
                using var builder = new BlobBuilder(Allocator.Temp);
                ref var root = ref builder.ConstructRoot<TrafficRailConfig>();
                // The 0.2 m default stays plain, not squared, unlike the distances in several
                // other configs.
                root.MaxDistanceToRailLine = authoring.maxDistanceToRailLine;
                root.LateralSpeed = authoring.lateralSpeed;
                // Copied as it is; how it is applied as a turn rate is left to the systems that
                // read this blob.
                root.RotationLerpSpeed = authoring.rotationLerpSpeed;
                AddComponent(entity, new TrafficRailConfigReference { Config = builder.CreateBlobAssetReference<TrafficRailConfig>(Allocator.Persistent) });
            }
        }
    }
}
