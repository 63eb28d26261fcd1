namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Values are explicit and may be serialized in settings assets, so never renumber existing
    /// members.
    /// </summary>
    public enum NpcRigType
    {
        /// <summary>
        /// Legacy mode using NPC hybrid animation
        /// </summary>
        HybridLegacy = 0,
        /// <summary>
        /// Hybrid GPU animation update mode
        /// </summary>
        PureGPU = 1,
        /// <summary>
        /// Both hybrid and GPU animation update mode
        /// </summary>
        HybridAndGPU = 2,
        /// <summary>
        /// Hybrid conversion triggered by an input. GPU animation is updated as well
        /// </summary>
        HybridOnRequestAndGPU = 3,
        /// <summary>
        /// GPU shape only.
        /// </summary>
        HybridShapeGPU = 4,
        /// <summary>
        /// Hybrid animation powered by 3rd party GPU asset - Rukhanka.
        /// </summary>
        Rukhanka = 5,
        /// <summary>
        /// Combined GPU + Hybrid animation powerd by 3rd party GPU asset - Rukhanka.
        /// </summary>
        RukhankaHybrid = 6,
        /// <summary>
        /// Animation powered by 3rd party GPU asset.
        /// </summary>
        Animatron = 7,
        /// <summary>
        /// Combined GPU + Hybrid animation powerd by 3rd party GPU asset - Animatron.
        /// </summary>
        AnimatronHybrid = 8,
    }
}
