/*
 * Bakes one additional entity that holds the pedestrian settings blobs and a buffer with every
 * prefab listed in the prefab data. Each blob is built in a temporary BlobBuilder, created
 * persistent and registered with the baker, which then owns it. When PedestrianInitializer finds
 * the PedestrianEntityPrefabContainer buffer, it skips its own settings and prefab.
 */
using Rentanix.DotsCity.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    /// <summary>
    /// The sub-scene's pedestrians: the prefabs of its prefab data, baked by the pedestrian baking systems
    /// (EntityBakingType.UseInternalBaker) into the PedestrianEntityPrefabContainer, with the settings they are baked
    /// with. A PedestrianInitializer in the scene then uses them instead of its own prefab.
    /// </summary>
    public class PedestrianSettingsAuthoring : MonoBehaviour
    {
        [SerializeField] private PedestrianPrefabEntityData prefabData;
        [SerializeField] private NpcSkinType skinType = NpcSkinType.RigShowOnlyInView;
        [SerializeField] private NpcRigType rigType = NpcRigType.HybridLegacy;
        [SerializeField] private float achieveDistance = 0.5f;
        [SerializeField] private bool invokeSpawnEvent;
        [SerializeField] private bool invokePostReachEvent;
        [SerializeField] private bool triggerSupport = true;
        [SerializeField] private bool benchSystemSupport = true;
        [SerializeField] private bool talkingSupport = true;

        private class PedestrianSettingsAuthoringBaker : Baker<PedestrianSettingsAuthoring>
        {
            public override void Bake(PedestrianSettingsAuthoring authoring)
            {
                // One extra entity carries all the settings and the prefab list, and it needs no
                // transform.
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);

                using (var builder = new BlobBuilder(Allocator.Temp))
                {
                    ref var general = ref builder.ConstructRoot<PedestrianGeneralSettingsData>();
                    // The type is UseInternalBaker rather than Runtime, so
                    // PedestrianEntityBakingUtils.Bake adds no SpawnEventTag even with
                    // invokeSpawnEvent set.
                    general.EntityBakingType = EntityBakingType.UseInternalBaker;
                    general.HasPedestrian = true;
                    general.InvokeSpawnEvent = authoring.invokeSpawnEvent;
                    general.TriggerSupport = authoring.triggerSupport;
                    general.BenchSystemSupport = authoring.benchSystemSupport;
                    general.TalkingSupport = authoring.talkingSupport;
                    AddComponent(entity, new PedestrianGeneralSettingsReference { Config = Blob<PedestrianGeneralSettingsData>(builder) });
                }

                using (var builder = new BlobBuilder(Allocator.Temp))
                {
                    ref var settings = ref builder.ConstructRoot<PedestrianSettings>();
                    // Rotation lerp is always on here; this authoring exposes no switch for it.
                    settings.LerpRotation = true;
                    settings.SkinType = authoring.skinType;
                    settings.RigType = authoring.rigType;
                    AddComponent(entity, new PedestrianSettingsReference { Config = Blob<PedestrianSettings>(builder) });
                }

                using (var builder = new BlobBuilder(Allocator.Temp))
                {
                    ref var destination = ref builder.ConstructRoot<DestinationConfig>();
                    // Stored squared: the default 0.5 gives 0.25.
                    destination.AchieveDistanceSQ = authoring.achieveDistance * authoring.achieveDistance;
                    destination.InvokePostReachEvent = authoring.invokePostReachEvent;
                    AddComponent(entity, new DestinationConfigReference { Config = Blob<DestinationConfig>(builder) });
                }

                using (var builder = new BlobBuilder(Allocator.Temp))
                {
                    // All fields keep their defaults.
                    builder.ConstructRoot<MiscConversionSettings>();
                    AddComponent(entity, new MiscConversionSettingsReference { Config = Blob<MiscConversionSettings>(builder) });
                }

                var prefabs = AddBuffer<PedestrianEntityPrefabContainer>(entity);

                // Every list of every entry is flattened into one buffer in the collection's
                // enumeration order. A prefab listed twice gives two entries.
                foreach (var list in authoring.prefabData.PedestrianEntityPrefabData.Values)
                {
                    foreach (var prefab in list.List)
                    {
                        // Dynamic, since pedestrians move. GetEntity also makes the prefab a
                        // dependency of this bake.
                        prefabs.Add(new PedestrianEntityPrefabContainer { PrefabEntity = GetEntity(prefab, TransformUsageFlags.Dynamic) });
                    }
                }
            }

            /// <summary>
            /// Each blob is created persistent and then registered with the baker. The baker may
            /// deduplicate it, and through the ref it can swap in an identical blob it already
            /// stores; the returned reference is the one the baker keeps.
            /// </summary>
            private BlobAssetReference<T> Blob<T>(BlobBuilder builder) where T : unmanaged
            {
                var blob = builder.CreateBlobAssetReference<T>(Allocator.Persistent);
                AddBlobAsset(ref blob, out _);
                return blob;
            }
        }
    }
}
