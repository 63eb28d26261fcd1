using System;
using System.Collections.Generic;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car.Sound;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// A car model of the vehicle collection: its own sounds and engine pitch, or (Overwrite) those
    /// of the model SourceVehicleID.
    /// </summary>
    [Serializable]
    public class VehicleData
    {
        public int ID;
        public string Name;
        public VehicleDataCollection.SettingsType SettingsType;
        public int SourceVehicleID = -1;
        public Dictionary<CarSoundType, SoundData> CarSoundData = new Dictionary<CarSoundType, SoundData>();
        public float MinPitch = 0.5f;
        public float MaxPitch = 2f;
        public float MaxLoadSpeed = 20f;
        public float MaxVolumeSpeed = 15f;
        public float MinVolume = 0.3f;

        public VehicleDataCollection.SettingsType GetSettingsFlag() => SettingsType;
    }
}
