/*
 * Bakes the fallback values for driving to a custom point, plus the slow-down near a point off to
 * the side, into a persistent blob. The blob sits on an additional entity with no transform.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public class TrafficCustomDestinationConfigAuthoring : MonoBehaviour
    {
        [SerializeField, Tooltip("Speed limit in km/h toward a custom point that sets none")]
        private float defaultSpeedLimit = 10;

        [SerializeField, Tooltip("Metres from a custom point at which it is reached, when the point sets none")]
        private float defaultAchieveDistance = 1;

        [SerializeField, Tooltip("Seconds of driving to a custom point before the car gives it up, when the point sets none (0: no limit)")]
        private float defaultDuration = 10;

        [SerializeField, Tooltip("Slow down near a custom point off to the car's side")]
        private bool checkSidePoint = true;

        [SerializeField, Tooltip("Metres from a custom point off to the side within which the car slows down")]
        private float sidePointDistance = 5;

        [SerializeField, Tooltip("Speed limit in km/h near a custom point off to the side")]
        private float sidePointSpeedLimit = 5;

        private class TrafficCustomDestinationConfigAuthoringBaker : Baker<TrafficCustomDestinationConfigAuthoring>
        {
            public override void Bake(TrafficCustomDestinationConfigAuthoring authoring)
            {
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);
                using var builder = new BlobBuilder(Allocator.Temp);
                ref var config = ref builder.ConstructRoot<TrafficCustomDestinationConfig>();
                // Both speed limits are converted from km/h to m/s. The default 10 km/h is stored
                // as about 2.78 m/s, and the side limit of 5 km/h as about 1.39 m/s.
                config.DefaultSpeedLimit = authoring.defaultSpeedLimit / 3.6f;
                // Distances and the duration are copied unchanged in metres and seconds. The
                // achieve distance stays plain, not squared, so a reader compares it with an
                // unsquared distance.
                config.DefaultAchieveDistance = authoring.defaultAchieveDistance;
                config.DefaultDuration = authoring.defaultDuration;
                config.CheckSidePoint = authoring.checkSidePoint;
                config.SidePointDistance = authoring.sidePointDistance;
                config.SidePointSpeedLimit = authoring.sidePointSpeedLimit / 3.6f;
                // Allocator.Persistent lets the blob outlive the temporary builder, which is
                // disposed when Bake returns.
                AddComponent(entity, new TrafficCustomDestinationConfigReference { Config = builder.CreateBlobAssetReference<TrafficCustomDestinationConfig>(Allocator.Persistent) });
            }
        }
    }
}
