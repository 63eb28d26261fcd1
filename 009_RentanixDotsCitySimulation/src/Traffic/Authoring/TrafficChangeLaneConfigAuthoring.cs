/*
 * Bakes the inspector's lane-change distances into one read-only blob that sits on an extra entity
 * with no transform. Systems reach the blob through TrafficChangeLaneConfigReference.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public class TrafficChangeLaneConfigAuthoring : MonoBehaviour
    {
        [SerializeField, Tooltip("How far ahead on the parallel lane the change point lies, in metres")]
        private float changeLaneDistance = 12;

        [SerializeField, Tooltip("No lane change starts nearer the path end than this, in metres")]
        private float minChangeLaneOffset = 20;

        [SerializeField, Tooltip("The change ends this near the change point, in metres")]
        private float achieveDistance = 1.5f;

        private class TrafficChangeLaneConfigAuthoringBaker : Baker<TrafficChangeLaneConfigAuthoring>
        {
            public override void Bake(TrafficChangeLaneConfigAuthoring authoring)
            {
                // The config goes on an additional entity with no transform data, apart from the
                // authoring object's own entity.
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);
                // The builder is temporary and is disposed at the end of the scope. Only the blob
                // made with Allocator.Persistent outlives the bake.
                using var builder = new BlobBuilder(Allocator.Temp);
                ref var config = ref builder.ConstructRoot<TrafficChangeLaneConfig>();
                config.ChangeLaneDistance = authoring.changeLaneDistance;
                config.MinChangeLaneOffset = authoring.minChangeLaneOffset;
                // The value is stored squared, as the SQ name says: the default 1.5 m becomes
                // 2.25. A reader must compare it with a squared distance.
                config.AchieveDistanceSQ = authoring.achieveDistance * authoring.achieveDistance;
                AddComponent(entity, new TrafficChangeLaneConfigReference { Config = builder.CreateBlobAssetReference<TrafficChangeLaneConfig>(Allocator.Persistent) });
            }
        }
    }
}
