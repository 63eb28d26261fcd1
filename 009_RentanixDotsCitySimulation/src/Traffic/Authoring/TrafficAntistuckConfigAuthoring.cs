/*
 * Bakes the inspector's anti-stuck values into a blob asset and attaches it, through
 * TrafficAntistuckConfigReference, to an extra entity without a transform.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public class TrafficAntistuckConfigAuthoring : MonoBehaviour
    {
        [SerializeField, Tooltip("Seconds a car may stand held up before it goes back to the pool")]
        private float obstacleStuckTime = 30;

        [SerializeField, Tooltip("Moving more than this many metres restarts the time")]
        private float stuckDistanceDiff = 1;

        [SerializeField, Tooltip("Only cars out of the camera's view go back to the pool")]
        private bool cullOutOfTheCameraOnly;

        private class TrafficAntistuckConfigAuthoringBaker : Baker<TrafficAntistuckConfigAuthoring>
        {
            public override void Bake(TrafficAntistuckConfigAuthoring authoring)
            {
                // A separate entity carries only the config reference, so it needs no transform.
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);
                // The builder is Temp and is disposed by using. CreateBlobAssetReference first
                // copies the built data into a Persistent blob.
                using var builder = new BlobBuilder(Allocator.Temp);
                ref var config = ref builder.ConstructRoot<TrafficAntistuckConfig>();
                config.ObstacleStuckTime = authoring.obstacleStuckTime;
                config.StuckDistanceDiff = authoring.stuckDistanceDiff;
                config.CullOutOfTheCameraOnly = authoring.cullOutOfTheCameraOnly;
                AddComponent(entity, new TrafficAntistuckConfigReference { Config = builder.CreateBlobAssetReference<TrafficAntistuckConfig>(Allocator.Persistent) });
            }
        }
    }
}
