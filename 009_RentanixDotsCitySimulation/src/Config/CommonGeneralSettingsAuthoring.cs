/*
 * Bakes two blobs onto one additional entity without a transform. The first is
 * GeneralCoreSettingsData, with the world simulation type set to DOTS and the two physics culling
 * flags. The second is CommonGeneralSettings, with the props damage flag. Each blob has its own
 * builder scope, is allocated Persistent, is registered with AddBlobAsset and is referenced by its
 * own component.
 */
using Rentanix.DotsCity.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Config
{
    /// <summary>
    /// Bakes the city's general settings: physics culling (GeneralCoreSettingsDataReference) and
    /// props damage (CommonGeneralSettingsReference).
    /// </summary>
    public class CommonGeneralSettingsAuthoring : MonoBehaviour
    {
        [SerializeField] private bool cullPhysics = true;
        /// <summary>
        /// Defaults to false, unlike the other two flags, and has no public property.
        /// </summary>
        [SerializeField] private bool cullStaticPhysics;
        [SerializeField] private bool propsDamageSupport = true;

        public bool CullPhysics { get => cullPhysics; set => cullPhysics = value; }
        public bool PropsDamageSupport { get => propsDamageSupport; set => propsDamageSupport = value; }

        private class CommonGeneralSettingsAuthoringBaker : Baker<CommonGeneralSettingsAuthoring>
        {
            public override void Bake(CommonGeneralSettingsAuthoring authoring)
            {
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);

                // This builder is disposed at the end of the block, before the second one is made.
                // The blob was already copied into Persistent memory by then.
                using (var builder = new BlobBuilder(Allocator.Temp))
                {
                    ref var core = ref builder.ConstructRoot<GeneralCoreSettingsData>();
                    // Always DOTS here; the authoring offers no other choice.
                    core.WorldSimulationType = WorldSimulationType.DOTS;
                    core.CullPhysics = authoring.cullPhysics;
                    core.CullStaticPhysics = authoring.cullStaticPhysics;
                    var blob = builder.CreateBlobAssetReference<GeneralCoreSettingsData>(Allocator.Persistent);
                    AddBlobAsset(ref blob, out _);
                    AddComponent(entity, new GeneralCoreSettingsDataReference { Config = blob });
                }

                using (var builder = new BlobBuilder(Allocator.Temp))
                {
                    ref var common = ref builder.ConstructRoot<CommonGeneralSettings>();
                    common.PropsDamageSupport = authoring.propsDamageSupport;
                    var blob = builder.CreateBlobAssetReference<CommonGeneralSettings>(Allocator.Persistent);
                    AddBlobAsset(ref blob, out _);
                    AddComponent(entity, new CommonGeneralSettingsReference { Config = blob });
                }
            }
        }
    }
}
