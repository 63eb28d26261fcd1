/*
 * Abstract base for initializers that expose city settings, with a shortcut that reads the DOTS
 * simulation flag from the general settings.
 */
using Rentanix.DotsCity.Core.Settings;
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    public abstract class CitySettingsInitializerBase : InitializerBase
    {
        public abstract TSettings GetSettings<TSettings>() where TSettings : GeneralSettingDataCore;
        public bool DOTSSimulation => GetSettings<GeneralSettingDataCore>().DOTSSimulation;

        public static CitySettingsInitializerBase EditorInstance { get; }

        public static bool DotsSimulationStatic
        {
            get
            {
                // Returns true regardless of any settings instance.
                return true;
            }
        }
    }
}
