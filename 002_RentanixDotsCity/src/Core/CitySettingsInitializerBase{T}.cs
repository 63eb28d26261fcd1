/*
 * Concrete settings initializer that holds one serialized settings asset of type T.
 */
using Rentanix.DotsCity.Core.Settings;
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    public class CitySettingsInitializerBase<T> : CitySettingsInitializerBase where T : GeneralSettingDataCore
    {
        [SerializeField] private T settings;

        public T Settings
        {
            get
            {
                return settings;
            }
            set
            {
                settings = value;
            }
        }

        public override TSettings GetSettings<TSettings>()
        {
            // The as cast yields null when the stored settings are not a TSettings, such as a
            // request for an unrelated subclass.
            return settings as TSettings;
        }
    }
}
