using Rentanix.DotsCity.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Physics;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Config.Authoring
{
    /// <summary>
    /// The city's general settings in the sub-scene, baked into the general core settings and the
    /// common general settings singletons that the entity baking reads.
    /// </summary>
    public class CommonGeneralSettingsAuthoring : MonoBehaviour
    {
        [SerializeField] private WorldSimulationType worldSimulationType = WorldSimulationType.DOTS;
        [SerializeField] private SimulationType simulationType = SimulationType.UnityPhysics;
        [SerializeField] private bool cullPhysics = true;
        [SerializeField] private bool cullStaticPhysics;
        [SerializeField] private bool propsDamageSupport;

        private class CommonGeneralSettingsAuthoringBaker : Baker<CommonGeneralSettingsAuthoring>
        {
            public override void Bake(CommonGeneralSettingsAuthoring authoring)
            {
                var entity = GetEntity(TransformUsageFlags.None);

                using (var builder = new BlobBuilder(Allocator.Temp))
                {
                    ref var config = ref builder.ConstructRoot<GeneralCoreSettingsData>();
                    config.WorldSimulationType = authoring.worldSimulationType;
                    config.SimulationType = authoring.simulationType;
                    config.CullPhysics = authoring.cullPhysics;
                    config.CullStaticPhysics = authoring.cullStaticPhysics;
                    AddComponent(entity, new GeneralCoreSettingsDataReference { Config = builder.CreateBlobAssetReference<GeneralCoreSettingsData>(Allocator.Persistent) });
                }

                using (var builder = new BlobBuilder(Allocator.Temp))
                {
                    builder.ConstructRoot<CommonGeneralSettingsData>().PropsDamageSupport = authoring.propsDamageSupport;
                    AddComponent(entity, new CommonGeneralSettingsReference { Config = builder.CreateBlobAssetReference<CommonGeneralSettingsData>(Allocator.Persistent) });
                }
            }
        }
    }
}
