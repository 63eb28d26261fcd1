using System;
using System.Collections.Generic;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car.Sound;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// The car collection: every car model by ID, with the sounds and engine pitch shared by the
    /// models that have none of their own.
    /// </summary>
    [CreateAssetMenu(menuName = "Rentanix/City/Vehicle Data Collection")]
    public class VehicleDataCollection : ScriptableObject
    {
        [Flags]
        public enum SettingsType
        {
            Default = 0,
            CustomSound = 1 << 0,
            CustomEngine = 1 << 1,
            Overwrite = 1 << 2,
        }

        public List<VehicleData> VehicleDataList = new List<VehicleData>();
        public Dictionary<CarSoundType, SoundData> SharedCarSoundData = new Dictionary<CarSoundType, SoundData>();
        public float MinPitch = 0.5f;
        public float MaxPitch = 2f;
        public float MaxLoadSpeed = 20f;
        public float MaxVolumeSpeed = 15f;
        public float MinVolume = 0.3f;

        /// <summary>
        /// The list index of the model with this ID, -1 without one.
        /// </summary>
        public int GetCarModelIndexByID(int id) => VehicleDataList.FindIndex(vehicleData => vehicleData.ID == id);
    }
}
