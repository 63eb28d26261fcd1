/*
 * Bakes a VehicleDataCollection through a VehicleDataHolder in the sub-scene into a shared-data
 * blob. The test then reads which sound set and engine config each car model points to. Model 0
 * uses the shared sounds, and model 2 has its own ignition sound and engine. Model 1 overwrites
 * from model 2 even though it is listed first.
 */
using System.Collections.Generic;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Car.Sound;
using Unity.Entities;
using Unity.Scenes;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Car
{
    public class VehicleDataTests
    {
        /// <summary>
        /// A SoundData with only its Id set, so each sound can be traced by number in the baked
        /// config.
        /// </summary>
        private static SoundData Sound(int id)
        {
            var sound = ScriptableObject.CreateInstance<SoundData>();
            sound.Id = id;
            return sound;
        }

        [Fact]
        public void VehicleCollectionBakesEachModelsSoundSetAndEngineWithOverwritesTakingTheirSources()
        {
            using var city = new CityWorld();
            var collection = ScriptableObject.CreateInstance<VehicleDataCollection>();
            // The shared set: 10 for engine loop, 11 for ignition and 12 for engine stop.
            collection.SharedCarSoundData = new Dictionary<CarSoundType, SoundData> { [CarSoundType.EngineLoop] = Sound(10), [CarSoundType.Ignition] = Sound(11), [CarSoundType.EngineStop] = Sound(12) };
            // With no custom settings, model 0 points at sound config 0, built from the shared
            // set.
            collection.VehicleDataList.Add(new VehicleData { ID = 0 });
            // The overwrite comes before its source, so it takes the source's sets once those are made.
            collection.VehicleDataList.Add(new VehicleData { ID = 1, SettingsType = VehicleDataCollection.SettingsType.Overwrite, SourceVehicleID = 2 });
            collection.VehicleDataList.Add(new VehicleData
            {
                ID = 2,
                SettingsType = VehicleDataCollection.SettingsType.CustomSound | VehicleDataCollection.SettingsType.CustomEngine,
                CarSoundData = new Dictionary<CarSoundType, SoundData> { [CarSoundType.Ignition] = Sound(21) },
                MaxPitch = 3f,
            });
            // The holder must sit under the sub-scene content to be baked; SetConfig hands it the
            // collection.
            CityWorld.Add<SubScene>("EntitySubScene", subScene =>
            {
                var holder = new GameObject("Vehicle Data").AddComponent<VehicleDataHolder>();
                holder.transform.SetParent(subScene.Content, false);
                holder.SetConfig(collection);
            });
            city.Frames(1);

            // Read by ref, so the fields are read straight from the baked blob.
            ref var config = ref city.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<CarSharedDataConfigReference>()).GetSingleton<CarSharedDataConfigReference>().Config.Value;
            Assert.Equal(0, config.CarDatas[0].SoundConfigIndex);
            Assert.Equal(1, config.CarDatas[2].SoundConfigIndex);
            Assert.Equal(1, config.CarDatas[2].SoundEngineIndex);
            Assert.Equal(1, config.CarDatas[1].SoundConfigIndex);
            Assert.Equal(1, config.CarDatas[1].SoundEngineIndex);
            // Config 0 keeps the shared ignition 11. Config 1 has the custom ignition 21 and still
            // takes engine loop 10 from the shared set, so a custom set replaces only the sounds
            // it lists.
            Assert.Equal(11, config.SoundConfigs[0].Sounds[(int)CarSoundType.Ignition].SoundId);
            Assert.Equal(21, config.SoundConfigs[1].Sounds[(int)CarSoundType.Ignition].SoundId);
            Assert.Equal(10, config.SoundConfigs[1].Sounds[(int)CarSoundType.EngineLoop].SoundId);
            // Engine config 1 carries model 2's MaxPitch of 3.
            Assert.Equal(3f, config.SoundEngineConfigs[1].MaxPitch);
        }
    }
}
