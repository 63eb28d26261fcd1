/*
 * ScriptableObject asset holding a DOTS simulation switch, on by default, read and written through
 * DOTSSimulation.
 */
using UnityEngine;

namespace Rentanix.DotsCity.Core.Settings
{
    public class GeneralSettingDataCore : ScriptableObject
    {
        [SerializeField] private bool dotsSimulation = true;

        public bool DOTSSimulation
        {
            get => dotsSimulation;
            set => dotsSimulation = value;
        }
    }
}
