/*
 * Holds core simulation settings. DOTSSimulation is true only for the DOTS world type, and
 * DOTSPhysics additionally requires the Unity Physics simulation type.
 */
using Unity.Physics;

namespace Rentanix.DotsCity.Core
{
    public struct GeneralCoreSettingsData
    {
        public WorldSimulationType WorldSimulationType;

        public SimulationType SimulationType;

        public bool CullPhysics;
        public bool CullStaticPhysics;

        public bool DOTSPhysics
        {
            get
            {
                return DOTSSimulation && SimulationType == SimulationType.UnityPhysics;
            }
        }

        public bool DOTSSimulation
        {
            get
            {
                return WorldSimulationType == WorldSimulationType.DOTS;
            }
        }
    }
}
