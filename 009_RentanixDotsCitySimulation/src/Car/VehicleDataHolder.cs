/*
 * Bakes a vehicle data collection into one blob asset that gives every car indices into shared
 * tables of sound and engine-sound settings. Slot 0 of both tables holds the collection-wide
 * defaults. Each vehicle flagged for custom sound or custom engine gets its own slot after that. A
 * vehicle flagged Overwrite copies the indices of the vehicle named by its source ID. That copy
 * happens at once if the source comes earlier in the list, or is deferred until the source is
 * reached. The finished blob is attached to an extra entity through CarSharedDataConfigReference.
 */
using Rentanix.Attributes;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car.Sound;
using Rentanix.Extensions;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Car
{
    public class VehicleDataHolder : SyncConfigBase
    {
        [DocLinker("https://docs.example/latest/vehicleCollection.html")]
        [SerializeField] private string link;

        [OnValueChanged(nameof(Sync))]
        [SerializeField] private VehicleDataCollection vehicleDataCollection;

        public VehicleDataCollection VehicleDataCollection { get => vehicleDataCollection; private set => vehicleDataCollection = value; }

        /// <summary>
        /// Only a different reference is assigned and marks the object dirty, so setting the same
        /// collection again leaves the object clean.
        /// </summary>
        public void SetConfig(VehicleDataCollection vehicleDataCollection)
        {
            if (VehicleDataCollection != vehicleDataCollection)
            {
                VehicleDataCollection = vehicleDataCollection;
                this.SetObjectDirty();
            }
        }

        public void SetConfig(ScriptableObject cacheContainer)
        {
        }

        private class VehicleDataHolderBaker : Baker<VehicleDataHolder>
        {
            public override void Bake(VehicleDataHolder authoring)
            {
                // Registering the collection as a dependency makes the baker run again when that
                // asset changes.
                DependsOn(authoring.VehicleDataCollection);

                // Without a collection no entity, blob or component is produced.
                if (authoring.VehicleDataCollection == null)
                {
                    return;
                }

                var entity = CreateAdditionalEntity(TransformUsageFlags.Dynamic, false);

                int soundCount = default;

                var vehicleDataCollection = authoring.VehicleDataCollection;

                var vehicleDataList = vehicleDataCollection.VehicleDataList;
                var vehicleDataLen = vehicleDataList.Count;

                // These counts size the blob arrays, so the later loop must hand out exactly one
                // new slot per flagged vehicle.
                int customSoundCount = vehicleDataList.Count(item => item.GetSettingsFlag().HasFlag(VehicleDataCollection.SettingsType.CustomSound));
                int customEngineCount = vehicleDataList.Count(item => item.GetSettingsFlag().HasFlag(VehicleDataCollection.SettingsType.CustomEngine));

                var sharedSoundConfigs = vehicleDataCollection.SharedCarSoundData;
                var sharedSoundDataLen = vehicleDataCollection.SharedCarSoundData.Keys.Count;

                // One shared slot plus one per custom-sound vehicle; for example, 5 vehicles with
                // 2 flagged CustomSound give 3 sound configs.
                soundCount = 1 + customSoundCount;

                using (BlobBuilder blobBuilder = new BlobBuilder(Allocator.Temp))
                {
                    ref CarSharedConfig carSharedConfig = ref blobBuilder.ConstructRoot<CarSharedConfig>();

                    var carDataConfigs = blobBuilder.Allocate(ref carSharedConfig.CarDatas, vehicleDataLen);
                    var soundDataConfigs = blobBuilder.Allocate(ref carSharedConfig.SoundConfigs, soundCount);
                    // Same layout as the sound configs: index 0 is the shared engine setting,
                    // followed by one slot per CustomEngine vehicle.
                    var engineDataConfigs = blobBuilder.Allocate(ref carSharedConfig.SoundEngineConfigs, customEngineCount + 1);
                    // The shared sound list fills slot 0, with one entry per key in the shared
                    // dictionary.
                    var soundData = blobBuilder.Allocate(ref soundDataConfigs[0].Sounds, sharedSoundDataLen);

                    // Entry i holds the sound for the CarSoundType whose value is i; a missing or
                    // null shared entry is stored as -1 and logged.
                    for (int i = 0; i < sharedSoundDataLen; i++)
                    {
                        CarSoundType soundType = (CarSoundType)i;

                        int soundDataID = -1;

                        if (sharedSoundConfigs.TryGetValue(soundType, out var data) && data != null)
                        {
                            soundDataID = data.Id;
                        }
                        else
                        {
                            Debug.Log($"{nameof(VehicleDataHolderBaker)}. {soundType} sound is missing");
                        }

                        soundData[i] = new BlobSoundData
                        {
                            SoundId = soundDataID,
                        };
                    }

                    {
                        // The default engine slot takes its pitch, load-speed and volume limits
                        // from the collection itself.
                        ref var engineData = ref engineDataConfigs[0];

                        engineData = new BlobEngineSoundData
                        {
                            MinPitch = vehicleDataCollection.MinPitch,
                            MaxPitch = vehicleDataCollection.MaxPitch,
                            MaxLoadSpeed = vehicleDataCollection.MaxLoadSpeed,
                            MaxVolumeSpeed = vehicleDataCollection.MaxVolumeSpeed,
                            MinVolume = vehicleDataCollection.MinVolume,
                        };
                    }

                    int carModelIndex = 0;
                    int carEngineIndex = 0;
                    // Maps a source vehicle index to the indices of earlier Overwrite vehicles
                    // still waiting for it; it is created only when the first such vehicle
                    // appears.
                    System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>> cachedCarModelReference = null;

                    for (int j = 0; j < vehicleDataLen; j++)
                    {
                        var vehicleData = vehicleDataList[j];
                        var flag = vehicleData.GetSettingsFlag();

                        // Vehicles without Overwrite decide their own indices from their
                        // CustomSound and CustomEngine flags.
                        if (!flag.HasFlag(VehicleDataCollection.SettingsType.Overwrite))
                        {
                            if (flag.HasFlag(VehicleDataCollection.SettingsType.CustomSound))
                            {
                                // Pre-increment keeps slot 0 for the shared config; for example,
                                // vehicles 0 and 2 flagged CustomSound with vehicle 1 unflagged
                                // get indices 1, 0 and 2.
                                var index = ++carModelIndex;
                                carDataConfigs[j].SoundConfigIndex = index;

                                var sounds = blobBuilder.Allocate(ref soundDataConfigs[carModelIndex].Sounds, sharedSoundDataLen);

                                for (int i = 0; i < sharedSoundDataLen; i++)
                                {
                                    CarSoundType soundType = (CarSoundType)i;

                                    int soundDataID = -1;

                                    // Each sound type falls back to the shared sound when the
                                    // vehicle has no entry for it, and to -1 when neither has one.
                                    if (vehicleData.CarSoundData.ContainsKey(soundType) && vehicleData.CarSoundData[soundType] != null)
                                    {
                                        soundDataID = vehicleData.CarSoundData[soundType].Id;
                                    }
                                    else
                                    {
                                        if (sharedSoundConfigs.TryGetValue(soundType, out var data) && data != null)
                                        {
                                            soundDataID = data.Id;
                                        }
                                    }

                                    sounds[i] = new BlobSoundData
                                    {
                                        SoundId = soundDataID,
                                    };
                                }
                            }
                            else
                            {
                                carDataConfigs[j].SoundConfigIndex = 0;
                            }

                            // Engine slots are numbered by their own counter, separate from the
                            // sound slots, so the two indices of one vehicle can differ.
                            if (flag.HasFlag(VehicleDataCollection.SettingsType.CustomEngine))
                            {
                                var index = ++carEngineIndex;
                                carDataConfigs[j].SoundEngineIndex = index;
                                ref var engineData = ref engineDataConfigs[index];

                                engineData = new BlobEngineSoundData
                                {
                                    MinPitch = vehicleData.MinPitch,
                                    MaxPitch = vehicleData.MaxPitch,
                                    MaxLoadSpeed = vehicleData.MaxLoadSpeed,
                                    MaxVolumeSpeed = vehicleData.MaxVolumeSpeed,
                                    MinVolume = vehicleData.MinVolume,
                                };
                            }
                            else
                            {
                                carDataConfigs[j].SoundEngineIndex = 0;
                            }

                            // Earlier Overwrite vehicles that named this vehicle as their source
                            // could not copy its indices when they were visited, so they receive
                            // them now.
                            if (cachedCarModelReference != null && cachedCarModelReference.ContainsKey(j))
                            {
                                var value = cachedCarModelReference[j];

                                for (int i = 0; i < value.Count; i++)
                                {
                                    var overlapRef = value[i];

                                    carDataConfigs[overlapRef].SoundConfigIndex = carDataConfigs[j].SoundConfigIndex;
                                    carDataConfigs[overlapRef].SoundEngineIndex = carDataConfigs[j].SoundEngineIndex;
                                }

                                // Removing the entry marks these waiting vehicles as resolved.
                                cachedCarModelReference.Remove(j);
                            }
                        }
                        else
                        {
                            // A lookup result of -1 means the source ID was not found, and no
                            // indices are written for this vehicle here.
                            var overlapModelIndex = vehicleDataCollection.GetCarModelIndexByID(vehicleData.SourceVehicleID);

                            if (overlapModelIndex != -1)
                            {
                                // When the source comes earlier in the list, its indices are
                                // already final and can be copied directly.
                                if (j > overlapModelIndex)
                                {
                                    carDataConfigs[j].SoundConfigIndex = carDataConfigs[overlapModelIndex].SoundConfigIndex;
                                    carDataConfigs[j].SoundEngineIndex = carDataConfigs[overlapModelIndex].SoundEngineIndex;
                                }
                                else
                                {
                                    // When the source comes later in the list, this vehicle is
                                    // queued under the source index until the loop reaches the
                                    // source.
                                    cachedCarModelReference ??= new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>>();

                                    if (!cachedCarModelReference.ContainsKey(overlapModelIndex))
                                    {
                                        cachedCarModelReference.Add(overlapModelIndex, new System.Collections.Generic.List<int>());
                                    }

                                    cachedCarModelReference[overlapModelIndex].Add(j);
                                }
                            }
                        }
                    }

                    // The blob is copied into persistent memory, because it must outlive the
                    // temporary builder that is disposed at the end of the using block.
                    var blobAssetReference = blobBuilder.CreateBlobAssetReference<CarSharedConfig>(Allocator.Persistent);

                    // Registering the blob with the baker lets baking deduplicate it by hash and
                    // take charge of its lifetime.
                    AddBlobAsset(ref blobAssetReference, out var hash);

                    // The component gives runtime systems access to the whole per-car sound and
                    // engine table through this entity.
                    AddComponent(entity, new CarSharedDataConfigReference
                    {
                        Config = blobAssetReference,
                    });
                }
            }
        }
    }
}
