/*
 * Bakes two booleans into two separate blob assets, ignition and stop engine. Each blob is
 * referenced from its own additional entity without a transform, so the two configs always sit on
 * different entities.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Car.Authoring
{
    /// <summary>
    /// Bakes the ignition and stop-engine configs.
    /// </summary>
    public class CarEngineConfigAuthoring : MonoBehaviour
    {
        [SerializeField] private bool hasIgnition = true;
        [SerializeField] private bool hasStopEngine = true;

        private class CarEngineConfigAuthoringBaker : Baker<CarEngineConfigAuthoring>
        {
            public override void Bake(CarEngineConfigAuthoring authoring)
            {
                // The temp builders are disposed by using at the end of Bake. The blobs they
                // create are allocated Persistent and outlive them.
                using var ignition = new BlobBuilder(Allocator.Temp);
                ignition.ConstructRoot<CarIgnitionConfig>().HasIgnition = authoring.hasIgnition;
                AddComponent(CreateAdditionalEntity(TransformUsageFlags.None), new CarIgnitionConfigReference { Config = ignition.CreateBlobAssetReference<CarIgnitionConfig>(Allocator.Persistent) });

                using var stopEngine = new BlobBuilder(Allocator.Temp);
                stopEngine.ConstructRoot<CarStopEngineConfig>().HasStopEngine = authoring.hasStopEngine;
                AddComponent(CreateAdditionalEntity(TransformUsageFlags.None), new CarStopEngineConfigReference { Config = stopEngine.CreateBlobAssetReference<CarStopEngineConfig>(Allocator.Persistent) });
            }
        }
    }
}
