/*
 * Bakes one blob with the squared sound enable distance and references it from an additional
 * entity without a transform.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Car.Sound
{
    /// <summary>
    /// Bakes the distance from the cull point within which car sounds are on (stored squared).
    /// </summary>
    public class CarSoundCommonConfigAuthoring : MonoBehaviour
    {
        [SerializeField, Range(0, 500)] private float enableDistance = 60f;

        private class CarSoundCommonConfigAuthoringBaker : Baker<CarSoundCommonConfigAuthoring>
        {
            public override void Bake(CarSoundCommonConfigAuthoring authoring)
            {
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);
                using var builder = new BlobBuilder(Allocator.Temp);
                ref var config = ref builder.ConstructRoot<CarSoundCommonConfig>();
                // The default of 60 gives 3600; the inspector range of 0 to 500 caps it at 250000.
                config.EnableDistanceSq = authoring.enableDistance * authoring.enableDistance;
                var blob = builder.CreateBlobAssetReference<CarSoundCommonConfig>(Allocator.Persistent);
                // AddBlobAsset registers the blob with the baker, which then keeps track of it.
                AddBlobAsset(ref blob, out _);
                AddComponent(entity, new CarSoundCommonConfigReference { Config = blob });
            }
        }
    }
}
